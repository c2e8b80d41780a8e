using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim.Commands;

/// <summary>
/// Fire one round from the gun mount at the given bearing and elevation.
/// </summary>
public sealed class FireGunCommand : SimCommand
{
    /// <summary>
    /// Vessels deeper than 1 m are never picked as gun targets.
    /// </summary>
    private const double SurfaceDepthThreshold = 1.0;

    public FireGunCommand(int vesselId, string hardpointId, double bearing, double elevation)
    {
        VesselId = vesselId;
        HardpointId = hardpointId;
        Bearing = bearing;
        Elevation = elevation;
    }

    public int VesselId { get; }
    public string HardpointId { get; }
    public double Bearing { get; }
    public double Elevation { get; }

    internal override void Apply(SimState state)
    {
        var vessel = state.FindVessel(VesselId);
        var mount = vessel?.Mounts.Find(m => m.HardpointId == HardpointId);
        if (mount?.Weapon.Gun is null) return;
        if (!mount.TryConsumeRound()) return;

        // Record the nearest surface hull along the bearing within gun range as the target.
        mount.FiringAtVesselId = NearestTargetAlong(state, vessel!, mount.Weapon.Gun.Range)?.Id ?? 0;

        var loaded = mount.Weapon.Gun.VariantFor(mount.LoadedAmmo);
        // With no variant for the loaded ammo, the gun's base muzzle velocity is used.
        double v0 = loaded?.MuzzleVelocity ?? mount.Weapon.Gun.MuzzleVelocity;
        // Small random dispersion in bearing.
        double wander = (state.Rng.NextDouble() - 0.5) * 2 * Ballistics.GunDispersionRadians;

        state.Shells.Add(new Shell(
            state.NextEntityId++, mount.Weapon, VesselId,
            vessel!.X, vessel.Y, Bearing + wander, Elevation, v0,
            vessel.Spec.IsLandBased ? -vessel.Depth : 0.0,
            loaded?.Damage, mount.LoadedAmmo));
    }

    /// <summary>
    /// The hull on the muzzle's straight bearing, nearest first — what a shell aimed along it
    /// would reach `range` metres out.
    /// </summary>
    private Vessel? NearestTargetAlong(SimState state, Vessel shooter, double range)
    {
        var bX = SimMath.Cos(Bearing);
        var bY = SimMath.Sin(Bearing);

        Vessel? best = null;
        double bestR = double.MaxValue;
        foreach (var t in state.Vessels)
        {
            if (t.Id == shooter.Id || t.Depth > SurfaceDepthThreshold) continue;
            double dX = t.X - shooter.X;
            double dY = t.Y - shooter.Y;

            double along = dX * bX + dY * bY;           // metres out along the bearing
            // A value of zero or less means the target is behind the muzzle or level with it.
            if (along <= 0 || along > range) continue;

            // Perpendicular miss distance. A hull counts if it is within half its length, whatever
            // its heading.
            double across = Math.Abs(-dX * bY + dY * bX);
            if (across > t.Spec.Hull.Length / 2) continue;   // off to one side

            if (along < bestR) { best = t; bestR = along; }
        }
        return best;
    }
}
