/*
 * Tracks one fired round as a point moving in three dimensions. The constructor gets the spawn
 * velocity from Ballistics.SpawnVelocity, and each Update call advances the position and vertical
 * velocity one step through Ballistics.Step, while the horizontal velocity stays fixed. The damage
 * row and ammo kind are set when the round is fired; if no damage row is passed, the weapon's own
 * row is used. Hits tests a vessel against the shell's horizontal position only, and AddToHash and
 * ToSnapshot expose the shell's state for hashing and display.
 */
using CyvaNia.Sim.Data;

namespace CyvaNia.Sim.Entities;

internal sealed class Shell
{
    /// <summary>
    /// Hits rejects only Depth &gt; threshold, so a vessel at exactly 1 depth is still eligible.
    /// </summary>
    private const double SurfaceDepthThreshold = 1; // < 1m depth → vessel-eligible

    public Shell(int id, WeaponSpec weapon, int ownerId, double x, double y,
        double bearing, double elevation, double muzzleVelocity, double z0 = 0,
        WeaponSpec.DamageSpec? damage = null, AmmoKind ammo = AmmoKind.Default)
    {
        Id = id;
        Weapon = weapon;
        OwnerId = ownerId;
        Damage = damage ?? weapon.Damage; // variant-resolved row per round fired
        Ammo = ammo;          // stamped at fire time
        X = x;
        Y = y;
        Z = z0;          // spawn height
        (Vx, Vy, Vz) = Ballistics.SpawnVelocity(bearing, elevation, muzzleVelocity);
    }

    public int Id { get; }
    public WeaponSpec Weapon { get; }
    public int OwnerId { get; }
    public WeaponSpec.DamageSpec Damage { get; } // this shell's fire-time damage row
    public AmmoKind Ammo { get; }
    public double X { get; private set; }
    public double Y { get; private set; }
    public double Z { get; private set; }
    public double Vx { get; private set; }
    public double Vy { get; private set; }
    public double Vz { get; private set; } // vertical velocity

    public void Update()
    {
        var x = X;
        var y = Y;
        var z = Z;
        var vz = Vz;
        // Properties can't be passed by ref, so the state is copied into locals and written back
        // afterwards; Vx and Vy are passed by value and never change.
        Ballistics.Step(ref x, ref y, ref z, Vx, Vy, ref vz);
        X = x;
        Y = y;
        Z = z;
        Vz = vz;
    }

    // depth ≤ 1 + within the target's hull rectangle, turned to its heading
    public bool Hits(Vessel vessel)
    {
        if (vessel.Id == OwnerId) return false;
        if (vessel.Depth > SurfaceDepthThreshold) return false;
        var dx = X - vessel.X;
        var dy = Y - vessel.Y;
        var ch = SimMath.Cos(vessel.Heading);
        var sh = SimMath.Sin(vessel.Heading);
        var localY = dx * ch + dy * sh;       // local forward
        var localX = -dx * sh + dy * ch;      // local starboard
        // At heading 0, localY = dx and localX = dy, so a hull 100 long and 10 wide is hit within
        // 50 along its length and 5.5 across, because the beam gets a 0.5 margin.
        return Math.Abs(localY) <= vessel.Spec.Hull.Length / 2
               && Math.Abs(localX) <= vessel.Spec.Hull.Beam / 2 + 0.5;
    }

    public void AddToHash(ref StateHash hash)
    {
        hash.Add((ulong)Id);
        hash.Add(X);
        hash.Add(Y);
        hash.Add(Z);
        hash.Add(Vx);
        hash.Add(Vy);
        hash.Add(Vz);
        hash.Add((ulong)OwnerId);
        // Fold ammo and damage only for non-default shells so default-ammo hashes stay unchanged.
        if (Ammo != AmmoKind.Default)
        {
            hash.Add((ulong)Ammo);
            hash.Add((ulong)Damage.Penetration);
            hash.Add(Damage.Amount);
            hash.Add(Damage.Flooding);
        }
    }

    public ShellSnapshot ToSnapshot() => new(Id, X, Y, Z, Ammo);
}
