/*
 * Underwater ordnance whose Update advances one tick. A depth charge sinks at a fixed rate and
 * bursts on touching terrain or on reaching its fuse depth. A mine waits out an arming count; a
 * magnetic mine then drifts toward the nearest hostile hull, and any mine bursts once a hostile
 * hull is within trigger range. Either burst adds a DetonationSnapshot and damages every sea-going
 * vessel within blast range. AddToHash feeds each object's fields into a StateHash, and ToSnapshot
 * gives the outward view.
 */
using CyvaNia.Sim.Data;

namespace CyvaNia.Sim.Entities;

internal sealed class DepthCharge {
    public DepthCharge(int id, WeaponSpec weapon, double x, double y, double fuseDepth) {
        Id = id;
        Weapon = weapon;
        X = x;
        Y = y;
        FuseDepth = fuseDepth;
    }

    public int Id { get; }
    public WeaponSpec Weapon { get; }
    public double X { get; }
    public double Y { get; }
    public double FuseDepth { get; }
    public double Depth { get; private set; }
    public bool Detonated { get; private set; }

    public void Update(SimState state) {
        // The per-tick step is SinkRate / TicksPerSecond, so SinkRate 4 at 20 ticks per second
        // adds 0.2 to Depth on each call.
        Depth += Weapon.DepthCharge.SinkRate * (1d / Scenario.TicksPerSecond);
        // Terrain is tested before the fuse, at z = -Depth. A charge that meets seabed shallower
        // than its fuse still bursts, at the depth it reached.
        if (state.TerrainQuery.Contains(X, Y, -Depth)) {
            Detonate(state, Depth);
            return;
        }
        if (Depth < FuseDepth) {
            return;
        }
        // Bursts at FuseDepth rather than Depth so overshoot in the last step doesn't move the
        // blast. With fuse 50 and depth going 48 then 52, it bursts at 50.
        Detonate(state, FuseDepth);
    }

    private void Detonate(SimState state, double depth) {
        Detonated = true;
        state.DetonationsThisTick.Add(new DetonationSnapshot(X, Y, depth));
        double r = Weapon.DepthCharge.BlastRadius;
        // Every naval vessel in range is hit, whatever its side; as with mines, land-based units
        // are out of reach of an underwater blast.
        foreach (Vessel vessel in state.Vessels) {
            if (vessel.Spec.IsLandBased) {
                continue;
            }
            double dx = vessel.X - X;
            double dy = vessel.Y - Y;
            double dz = vessel.Depth - depth;
            double d = System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (d > r) {
                continue;
            }
            // Full damage out to half the radius, then linear down to zero at the edge. With r 40
            // and d 30 this gives 2*(1-0.75)=0.5, and both pieces equal 1 at d=r/2.
            double falloff = d <= r / 2d ? 1d : 2d * (1d - d / r);
            vessel.ApplyHit(new WeaponSpec.DamageSpec {
                Penetration = Weapon.Damage.Penetration,
                Amount = Weapon.Damage.Amount * falloff,
                Flooding = Weapon.Damage.Flooding * falloff
            }, state.Rng);
        }
    }

    public void AddToHash(ref StateHash hash) {
        hash.Add((ulong)Id);
        hash.Add(X);
        hash.Add(Y);
        hash.Add(Depth);
        hash.Add(FuseDepth);
    }

    public DepthChargeSnapshot ToSnapshot() => new(Id, X, Y, Depth);
}

public sealed record DepthChargeSnapshot(int Id, double X, double Y, double Depth);
public sealed record DetonationSnapshot(double X, double Y, double Depth);

internal sealed class Mine {
    private int _ticksUntilArmed;

    public Mine(int id, WeaponSpec weapon, int ownerSide, double x, double y, double depth) {
        Id = id;
        Weapon = weapon;
        OwnerSide = ownerSide;
        X = x;
        Y = y;
        Depth = depth;
        // Rounded up so any positive arming time costs at least one tick. 2.5 s at 20 ticks per
        // second gives 50 ticks, and 0.01 s gives 1.
        _ticksUntilArmed = (int)System.Math.Ceiling(weapon.Mine.ArmingSeconds * Scenario.TicksPerSecond);
    }

    public int Id { get; }
    public WeaponSpec Weapon { get; }
    public int OwnerSide { get; }
    public double X { get; private set; }
    public double Y { get; private set; }
    public double Depth { get; }
    public bool Armed => _ticksUntilArmed <= 0;
    public bool Detonated { get; private set; }

    public void Update(SimState state) {
        // The tick that brings the counter to zero still returns, so a mine with N arming ticks
        // first drifts or triggers on call N+1.
        if (_ticksUntilArmed > 0) {
            _ticksUntilArmed--;
            return;
        }
        WeaponSpec.MineSpec spec = Weapon.Mine;
        if (spec.Kind == "magnetic") {
            Vessel? attractor = FindAttractor(state, spec.AttractionRadius);
            if (attractor is not null) {
                double dx = attractor.X - X;
                double dy = attractor.Y - Y;
                // Exactly on top of the target there is no direction to move, so the mine stays
                // put. Drift is horizontal only; Depth never changes.
                if (dx != 0d || dy != 0d) {
                    double heading = SimMath.Atan2(dy, dx);
                    double step = spec.DriftSpeed * (1d / Scenario.TicksPerSecond);
                    X += step * SimMath.Cos(heading);
                    Y += step * SimMath.Sin(heading);
                }
            }
        }
        // Drift runs first, so a mine can close the gap and burst in the same tick.
        if (FindTrigger(state, spec.TriggerRadius) is not null) {
            Detonate(state);
        }
    }

    private Vessel? FindAttractor(SimState state, double range) {
        Vessel? best = null;
        double bestDistance = double.MaxValue;
        foreach (Vessel vessel in state.Vessels) {
            if (!IsHostileHull(vessel)) {
                continue;
            }
            double dx = vessel.X - X;
            double dy = vessel.Y - Y;
            double d = System.Math.Sqrt(dx * dx + dy * dy);
            // The range is inclusive, and the strict comparison keeps the earliest vessel in list
            // order when two are equally near.
            if (d > range || d >= bestDistance) {
                continue;
            }
            bestDistance = d;
            best = vessel;
        }
        return best;
    }

    private Vessel? FindTrigger(SimState state, double radius) {
        foreach (Vessel vessel in state.Vessels) {
            if (!IsHostileHull(vessel)) {
                continue;
            }
            double dx = vessel.X - X;
            double dy = vessel.Y - Y;
            double dz = vessel.Depth - Depth;
            if (System.Math.Sqrt(dx * dx + dy * dy + dz * dz) <= radius) {
                return vessel;
            }
        }
        return null;
    }

    /// <summary>
    /// Attraction and triggering skip land units and non-hostile sides, yet the blast in Detonate
    /// reaches any sea-going vessel, friendly ones included.
    /// </summary>
    private bool IsHostileHull(Vessel vessel) =>
        !vessel.Spec.IsLandBased && Iff.Hostile(OwnerSide, vessel.Side);

    private void Detonate(SimState state) {
        Detonated = true;
        state.DetonationsThisTick.Add(new DetonationSnapshot(X, Y, Depth));
        double r = Weapon.Mine.BlastRadius;
        foreach (Vessel vessel in state.Vessels) {
            if (vessel.Spec.IsLandBased) {
                continue;
            }
            double dx = vessel.X - X;
            double dy = vessel.Y - Y;
            double dz = vessel.Depth - Depth;
            double d = System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (d > r) {
                continue;
            }
            double falloff = d <= r / 2d ? 1d : 2d * (1d - d / r);
            vessel.ApplyHit(new WeaponSpec.DamageSpec {
                Penetration = Weapon.Damage.Penetration,
                Amount = Weapon.Damage.Amount * falloff,
                Flooding = Weapon.Damage.Flooding * falloff
            }, state.Rng);
        }
    }

    public void AddToHash(ref StateHash hash) {
        hash.Add((ulong)Id);
        hash.Add(X);
        hash.Add(Y);
        hash.Add(Depth);
        hash.Add((ulong)OwnerSide);
        // The counter never goes below zero, so the ulong cast is exact, and arming progress is
        // part of the hash.
        hash.Add((ulong)_ticksUntilArmed);
    }

    public MineSnapshot ToSnapshot() => new(Id, X, Y, Depth, Armed, Weapon.Mine.Kind);
}
