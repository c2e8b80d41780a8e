namespace CyvaNia.Sim.Commands;

/// <summary>
/// Full repair of one vessel.
/// </summary>
public sealed class RepairCommand : SimCommand
{
    public RepairCommand(int vesselId) => VesselId = vesselId;

    public int VesselId { get; }

    internal override void Apply(SimState state)
    {
        // An unknown vessel id is ignored.
        state.FindVessel(VesselId)?.FullRepair();
    }
}
