/*
 * Drops a depth charge from a vessel's depth-charge mount into the sim, spending one round and
 * placing the charge at the vessel's current position.
 */
using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim.Commands;

/// <summary>Release a depth charge off a stern rack.</summary>
public sealed class DropDepthChargeCommand : SimCommand
{
    public DropDepthChargeCommand(int vesselId, string hardpointId, double fuseDepth)
    { VesselId = vesselId; HardpointId = hardpointId; FuseDepth = fuseDepth; }

    public int VesselId { get; }
    public string HardpointId { get; }
    public double FuseDepth { get; }

    internal override void Apply(SimState state)
    {
        var vessel = state.FindVessel(VesselId);
        var mount = vessel?.Mounts.Find(m => m.HardpointId == HardpointId);
        if (mount == null || mount.Weapon.Type != "depth_charge") return;
        if (!mount.TryConsumeRound()) return;

        // The fuse depth is raised to at least 1, so an order of 0.3 arms at 1.0; NextEntityId++
        // hands out the current id and then advances it.
        state.DepthCharges.Add(new DepthCharge(
            state.NextEntityId++, mount.Weapon, vessel!.X, vessel.Y,
            Math.Max(1.0, FuseDepth)));
    }
}
