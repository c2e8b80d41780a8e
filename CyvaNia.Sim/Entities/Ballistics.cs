namespace CyvaNia.Sim.Entities;

/// <summary>
/// The ballistic model and spawn dispersion: gravity-only arcs, trig-free resolve,
/// clamped subtractive dispersion. Centralized so rebalancing is a one-file change.
/// </summary>
public static class Ballistics
{
    /// <summary>The gun dispersion half-width, radians.</summary>
    public const double GunDispersionRadians = 0.003;
    /// <summary>The autocannon's range-scaling increment, radians per metre of range.</summary>
    public const double AutoDispersionPerMetre = 0.000001;

    /// <summary>The autocannon's half-width at <paramref name="range"/> — level flight at
    /// the given slant range; the aim line's cone is exactly this half-width.</summary>
    public static double AutoDispersionHalfWidth(double range) =>
        GunDispersionRadians + AutoDispersionPerMetre * range;

    /// <summary>Spawn velocity from the firing geometry: components along the bearing and
    /// elevation, scaled by speed.</summary>
    public static (double Vx, double Vy, double Vz) SpawnVelocity(double bearing, double elevation, double speed)
    {
        // At zero elevation all of the speed is horizontal and vz is 0.
        var horizontal = speed * SimMath.Cos(elevation);
        var vz = speed * SimMath.Sin(elevation);
        var vx = horizontal * SimMath.Cos(bearing);      // the relative offset is unit(bearing, elevation)
        var vy = horizontal * SimMath.Sin(bearing);
        return (vx, vy, vz);
    }

    /// <summary>One ballistic tick: gravity drag, then semi-implicit position advance
    /// by the updated velocity. Type-independent — the role provides stats, not behavior.</summary>
    public static void Step(ref double x, ref double y, ref double z,
        double vx, double vy, ref double vz)
    {
        // This is semi-implicit Euler: vz changes first, and z then moves by the new vz.
        const double dt = 1.0 / Scenario.TicksPerSecond;
        // 9.81 m/s² × (1/30) s = 0.327 m/s lost per tick.
        vz -= 0.327;                                     // g·dt at 30 ticks per second
        x += vx * dt;
        y += vy * dt;
        z += vz * dt;
    }

    /// <summary>The level-fire max range for a muzzle velocity — the selection input the
    /// director compares against engagement range.</summary>
    public static double MaxRange(double muzzleVelocity) =>
        muzzleVelocity * muzzleVelocity / 9.81;

    /// <summary>The elevation angle (radians) for a level-fire shot at <paramref name="range"/>:
    /// ½·asin(clamp(range·g / v²)), evaluated via Atan2.</summary>
    public static double ElevationFor(double range, double muzzleVelocity)
    {
        // For v = 300 and range 4500, this gives 4500·9.81/90000 = 0.4905. Any range past MaxRange
        // clamps to 1, which gives π/4 (45°).
        var sinDoubleAngle = System.Math.Clamp(range * 9.81
            / (muzzleVelocity * muzzleVelocity), 0, 1);
        // Atan2(s, √(1 − s²)) equals asin(s) for s in [0, 1]. Halving it always gives the low arc,
        // at most π/4.
        return 0.5 * SimMath.Atan2(sinDoubleAngle,
            System.Math.Sqrt(1 - sinDoubleAngle * sinDoubleAngle));
    }

    /// <summary>The elevation for a shot with a height difference: the level-fire elevation, refined up to
    /// twice by shifting the range by the height difference over the current slope (at least 1 metre).</summary>
    public static double ElevationForHeights(double range, double muzzleVelocity, double heightDiff)
    {
        var elevation = ElevationFor(range, muzzleVelocity);
        // At zero height difference the level-fire answer is returned unchanged.
        if (heightDiff == 0) return elevation;
        for (var i = 0; i < 2; i++)
        {
            // The slope is tan(elevation).
            var slope = SimMath.Sin(elevation) / SimMath.Cos(elevation);
            // If the elevation is nearly flat (tan at most 1e-6), refinement stops so the division
            // below stays bounded.
            if (slope <= 1e-6) break;
            // For example, heightDiff 10 at slope 0.1 adds 100 m to the range. The range is never
            // less than 1 m.
            elevation = ElevationFor(System.Math.Max(range + heightDiff / slope, 1), muzzleVelocity);
        }
        return elevation;
    }
}
