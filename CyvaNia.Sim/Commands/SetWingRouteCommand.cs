namespace CyvaNia.Sim.Commands;

/// <summary>
/// Re-route a whole wing at once: every aircraft whose wing membership matches
/// <see cref="WingId"/> gets the new route. Wing 0 means "no wing" and never matches.
/// </summary>
public sealed class SetWingRouteCommand : SimCommand
{
    public SetWingRouteCommand(int wingId, IReadOnlyList<(double X, double Y)> waypoints)
    {
        WingId = wingId;
        Waypoints = waypoints;
    }

    public int WingId { get; }
    public IReadOnlyList<(double X, double Y)> Waypoints { get; }

    internal override void Apply(SimState state)
    {
        // An empty route is ignored so a wing is never left without waypoints.
        if (Waypoints.Count == 0)
            return;

        foreach (var aircraft in state.Aircraft)
        {
            // GetValueOrDefault yields 0 for an aircraft with no membership entry; the WingId != 0
            // test keeps wing 0 from re-routing all of them.
            if (state.WingMembership.GetValueOrDefault(aircraft.Id) == WingId && WingId != 0)
                aircraft.SetRoute(Waypoints);
        }
    }
}
