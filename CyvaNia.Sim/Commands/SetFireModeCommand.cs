/*
 * Sets the fire mode of one mount, found by vessel id and hardpoint id.
 */
namespace CyvaNia.Sim.Commands;

public sealed class SetFireModeCommand : SimCommand
{
    public SetFireModeCommand(int vesselId, string hardpointId, Entities.FireMode mode)
    {
        VesselId = vesselId;
        HardpointId = hardpointId;
        Mode = mode;
    }

    public int VesselId { get; }
    public string HardpointId { get; }
    public Entities.FireMode Mode { get; }

    internal override void Apply(SimState state)
    {
        var vessel = state.FindVessel(VesselId);
        var mount = vessel?.Mounts.Find(m => m.HardpointId == HardpointId);
        // A missing vessel or hardpoint means no change; any mode value is stored as given.
        if (mount == null) return;
        mount.Mode = Mode;
    }
}
