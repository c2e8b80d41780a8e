namespace CyvaNia.Sim.Commands;

/// <summary>
/// Move a vessel to a new position, for deployment/test harnesses. The one sanctioned way
/// to poke a vessel's position directly; it goes through the same command path as every
/// other intent so it's recorded and replayable like everything else.
/// </summary>
public sealed class TeleportCommand(int vesselId, double x, double y) : SimCommand
{
    public int VesselId { get; } = vesselId;
    public double X { get; } = x;
    public double Y { get; } = y;

    internal override void Apply(SimState state)
    {
        // An unknown vessel ID is ignored; no terrain or land check is made on the new position.
        if (state.FindVessel(VesselId) is { } vessel)
            vessel.Teleport(X, Y);
    }
}
