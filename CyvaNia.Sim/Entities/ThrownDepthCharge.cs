using CyvaNia.Sim.Data;

namespace CyvaNia.Sim.Entities;

/// <summary>
/// A depth charge in flight after a deck-gun depth-charge projector throw.
/// While in the air it's a ballistic projectile with a z floor
/// at sea level, not a submerging <see cref="DepthCharge"/>; on reaching
/// z &lt;= 0 it splashes down and hands over to a sinking
/// <see cref="DepthCharge"/> with its fuse depth.
/// </summary>
internal sealed class ThrownDepthCharge
{
    private readonly double _fuseDepth;

    public ThrownDepthCharge(int id, WeaponSpec weapon, int ownerId, double x, double y,
                             double bearing, double elevation, double throwVelocity, double fuseDepth)
    {
        Id = id;
        Weapon = weapon;
        OwnerId = ownerId;
        X = x;
        Y = y;
        // Starts at sea level, so a throw that doesn't climb on its first step splashes down that
        // same tick.
        Z = 0.0;
        _fuseDepth = fuseDepth;
        (Vx, Vy, Vz) = Ballistics.SpawnVelocity(bearing, elevation, throwVelocity);
    }

    public int Id { get; }
    public WeaponSpec Weapon { get; }
    public int OwnerId { get; }
    public double X { get; private set; }
    public double Y { get; private set; }
    public double Z { get; private set; }
    public double Vx { get; private set; }
    public double Vy { get; private set; }
    public double Vz { get; private set; }
    public bool SplashedDown { get; private set; }

    /// <summary>Advances the charge one tick; on splashdown, spawns the
    /// armed, sinking <see cref="DepthCharge"/> that takes over from here
    /// and marks this charge for removal.</summary>
    public void Update(SimState state)
    {
        // Properties can't be passed by ref, so the state goes through locals and is written back.
        double x = X;
        double y = Y;
        double z = Z;
        double vz = Vz;
        Ballistics.Step(ref x, ref y, ref z, Vx, Vy, ref vz);
        X = x;
        Y = y;
        Z = z;
        Vz = vz;

        // Exactly 0 counts as splashdown, not flight.
        if (Z > 0.0)
            return;

        // Splashed down — the charge takes over as a submerging DepthCharge
        // with a fresh entity id.
        state.DepthCharges.Add(new DepthCharge(state.NextEntityId++, Weapon, X, Y, _fuseDepth));
        // Update has no guard on this flag, so the caller must drop the charge now or a second
        // DepthCharge would spawn next tick.
        SplashedDown = true;
    }

    /// <summary>Folds this charge's state into the running tick hash.</summary>
    public void AddToHash(ref StateHash hash)
    {
        // Field order is part of the hash, so reordering changes every tick hash.
        hash.Add((ulong)Id);
        hash.Add(X);
        hash.Add(Y);
        hash.Add(Z);
        hash.Add(Vx);
        hash.Add(Vy);
        hash.Add(Vz);
        hash.Add((ulong)OwnerId);
    }

    public ThrownDepthChargeSnapshot ToSnapshot() => new(Id, X, Y, Z);
}
