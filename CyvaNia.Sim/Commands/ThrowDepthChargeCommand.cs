using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim.Commands;

/// <summary>
/// A depth-charge thrower hurling one charge. Resolves the mount by hardpoint ID,
/// consumes a single round and spawns one <see cref="ThrownDepthCharge"/> from the vessel's
/// position along the given absolute bearing and elevation, fused at
/// <see cref="FuseDepth"/> (never shallower than 1 m). Does nothing if the mount is missing,
/// is not a thrower, or has no round to consume.
/// </summary>
public sealed class ThrowDepthChargeCommand(int vesselId, string hardpointId, double bearing, double elevation, double fuseDepth) : SimCommand
{
    public int VesselId { get; } = vesselId;
    public string HardpointId { get; } = hardpointId;
    public double Bearing { get; } = bearing;
    public double Elevation { get; } = elevation;
    public double FuseDepth { get; } = fuseDepth;

    internal override void Apply(SimState state)
    {
        var vessel = state.FindVessel(VesselId);
        var mount = vessel?.Mounts.Find(m => m.HardpointId == HardpointId);
        // A missing vessel, missing mount or non-depth-charge weapon returns before any round is
        // spent.
        if (vessel is null || mount is null || mount.Weapon.Type != "depth_charge")
            return;

        var charge = mount.Weapon.DepthCharge;
        // The negated > rejects zero, negative and NaN throw velocities alike.
        if (charge is null || !(charge.ThrowVelocity > 0.0))
            return;

        // Consumed only after every check passes, so a round is spent only when a charge is
        // actually spawned.
        if (!mount.TryConsumeRound())
            return;

        // The fuse depth is floored at 1 m, e.g. 0.4 becomes 1.0; the charge starts at the
        // vessel's position.
        state.ThrownDepthCharges.Add(new ThrownDepthCharge(
            state.NextEntityId++, mount.Weapon, vessel.Id,
            vessel.X, vessel.Y, Bearing, Elevation, charge.ThrowVelocity, Math.Max(1.0, FuseDepth)));
    }
}
