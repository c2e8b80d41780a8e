using System;

namespace CyvaNia.Sim.Terrain;

/// <summary>
/// The pure arithmetic of vessel-terrain interaction -- separated from
/// <see cref="TerrainQuery"/> so the formulas themselves are directly
/// testable, not only through full-simulation goldens.
/// </summary>
/// <remarks>
/// It is not a collision model and not a physics engine: it computes a
/// clearance and a contact damage, nothing more.
/// </remarks>
public static class Grounding
{
    /// <summary>
    /// Flank damage factor for striking the bottom at exactly maximum
    /// speed: <c>hullHp &#42; 0.64 &#42; (current/max)^2</c>. A 500 HP hull
    /// takes 320 at full flank.
    /// </summary>
    public const double FlankDamageFraction = 0.64;

    /// <summary>
    /// The "beached" threshold: contact damage at or above 0.16 of
    /// maximum HP.
    /// </summary>
    public const double BeachedDamageFraction = 0.16;

    /// <summary>
    /// Damage factor for running aground astern rather than with the prow.
    /// </summary>
    public const double AgroundAsternFraction = 0.25;

    /// <summary>
    /// The fraction of maximum speed above which a vessel that runs hard
    /// aground is treated as beaching.
    /// </summary>
    public const double BeachingSpeedFraction = 0.5;

    /// <summary>
    /// Water depth at a point: negative terrain is underwater, so depth is
    /// its negation.
    /// </summary>
    public static double WaterDepthAt(double terrainHeight) => -terrainHeight;

    /// <summary>
    /// Water under the keel: depth minus draft, negative when the hull
    /// reaches into the bottom.
    /// </summary>
    public static double Clearance(double terrainHeight, double draft) => -terrainHeight - draft;

    /// <summary>
    /// True when the clearance is strictly below zero.
    /// </summary>
    public static bool IsTouchingBottom(double terrainHeight, double draft) =>
        Clearance(terrainHeight, draft) < 0;

    /// <summary>
    /// The flank formula. <paramref name="speed"/> is signed along the
    /// hull's long axis (positive forward); the speed ratio is clamped to
    /// [-1, 1] before it is squared.
    /// </summary>
    public static double ContactDamage(double speed, double maxSpeed, double hullHp)
    {
        // A zero or negative maximum speed or HP gives no damage and avoids dividing by zero.
        if (maxSpeed <= 0 || hullHp <= 0)
        {
            return 0;
        }

        double ratio = speed / maxSpeed;
        // Overspeed counts as full speed, and squaring makes astern equal to ahead at the same
        // magnitude. At half speed a 500 HP hull takes 500 * 0.64 * 0.25 = 80.
        ratio = Math.Clamp(ratio, -1.0, 1.0);
        return hullHp * FlankDamageFraction * ratio * ratio;
    }

    /// <summary>
    /// Inclusive, so half-speed contact (80 of 500, exactly 0.16) already counts as beached.
    /// </summary>
    public static bool IsBeached(double contactDamage, double hullHp) =>
        hullHp > 0 && contactDamage >= hullHp * BeachedDamageFraction;
}
