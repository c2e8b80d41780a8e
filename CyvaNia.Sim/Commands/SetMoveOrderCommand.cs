using CyvaNia.Sim.Ai;

namespace CyvaNia.Sim.Commands;

/// <summary>
/// Order a ship to move. By default this <b>replaces</b> any standing brief and starts from
/// scratch; with <see cref="Append"/> the waypoints extend an already-commanded move instead
/// (and only a commanded ship can be extended, so any other ship is simply given a
/// new move).
///
/// Telegraph is clamped to [0, 1] by the command, not trusted from the caller.
/// </summary>
public sealed class SetMoveOrderCommand(
    int vesselId,
    IReadOnlyList<(double X, double Y)> waypoints,
    double telegraph,
    bool append = false) : SimCommand
{
    public int VesselId { get; } = vesselId;
    public IReadOnlyList<(double X, double Y)> Waypoints { get; } = waypoints;
    public double Telegraph { get; } = telegraph;
    public bool Append { get; } = append;

    internal override void Apply(SimState state)
    {
        var vessel = state.FindVessel(VesselId);
        // An empty waypoint list is ignored outright, so it never clears or replaces an existing
        // brief.
        if (vessel is null || Waypoints.Count == 0)
            return;

        // Clamped to [0, 1], unlike SetTelegraphCommand: a move order never runs astern, e.g. 1.5
        // becomes 1.0 and -0.2 becomes 0.
        var telegraph = Math.Clamp(Telegraph, 0.0, 1.0);

        // Append on a vessel whose AI is not CommandedAi falls through to a fresh move.
        if (Append && vessel.Ai is CommandedAi commanded)
        {
            commanded.AppendWaypoints(Waypoints, telegraph);
            return;
        }

        vessel.Ai = CommandedAi.Move(Waypoints, telegraph);
    }
}
