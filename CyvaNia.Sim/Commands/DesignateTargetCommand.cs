/*
 * Points one weapon mount, found by vessel id and hardpoint id, at a target vessel by storing that
 * vessel's id on the mount.
 */
namespace CyvaNia.Sim.Commands;

public sealed class DesignateTargetCommand : SimCommand
{
    public DesignateTargetCommand(int vesselId, string hardpointId, int targetVesselId)
    {
        VesselId = vesselId;
        HardpointId = hardpointId;
        TargetVesselId = targetVesselId;
    }

    public int VesselId { get; }
    public string HardpointId { get; }
    public int TargetVesselId { get; }

    internal override void Apply(SimState state)
    {
        var vessel = state.FindVessel(VesselId);
        var mount = vessel?.Mounts.Find(m => m.HardpointId == HardpointId);
        // An unknown vessel or hardpoint leaves state unchanged; the target id itself is not
        // checked.
        if (mount == null) return;
        mount.DesignatedTargetId = TargetVesselId;
    }
}
