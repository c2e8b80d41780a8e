using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using CyvaNia.Sim.Ai;
using CyvaNia.Sim.Commands;
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Detection;
using CyvaNia.Sim.Entities;
using CyvaNia.Sim.Missions;
using CyvaNia.Sim.Terrain;

namespace CyvaNia.Sim;

/// <summary>
/// The deterministic simulation root. Given the same seed and the same command
/// stream, it produces the same tick stream and the same <see cref="StateHash"/>
/// on every machine -- that is the central promise of the system.
/// </summary>
/// <remarks>
/// This is the whole exposed surface: the caller queues commands, advances ticks,
/// and reads immutable snapshots. Nothing outside holds a mutable reference to
/// simulation internals -- encapsulation is the determinism boundary.
/// </remarks>
public sealed class Simulation
{
    /// <summary>
    /// The only mutable state. It is never handed out except through the live crew pool, so every
    /// change goes through commands or Tick.
    /// </summary>
    private readonly SimState _state;

    // Optional combat data. Detection runs only with detection data; vessel AI
    // runs only when both detection and AI data are present.
    private readonly DetectionSpec? _detection;
    private readonly AiSpec? _ai;
    private readonly double _seaState;

    /// <summary>
    /// Commands wait here until the next Tick. Enqueue does not touch the state, so calls between
    /// ticks cannot change the state at mid-tick.
    /// </summary>
    private readonly Queue<SimCommand> _pending = new();

    // A vessel deeper than this is submerged and cannot be engaged by guns.
    private const double SurfaceDepthThreshold = 1.0;

    /// <summary>
    /// The fixed step. Tick 90 is 90 / 30 = 3.0 seconds of simulated time.
    /// </summary>
    private const double SecondsPerTick = 1.0 / Scenario.TicksPerSecond;

    public Simulation(ulong seed, DetectionSpec? detection = null, AiSpec? ai = null, double seaState = 1.0)
    {
        _state = new SimState(seed);
        _detection = detection;
        _ai = ai;
        _seaState = seaState;
    }

    // ----- command intake -----

    /// <summary>
    /// Queues a command to be applied at the start of the next tick. Commands are
    /// processed in the order they were received.
    /// </summary>
    public void Enqueue(SimCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        _pending.Enqueue(command);
    }

    // ----- simulation loop -----

    /// <summary>
    /// Advances the simulation by exactly one fixed 30 Hz tick.
    /// </summary>
    public void Tick()
    {
        // Per-tick event lists are cleared first. A snapshot taken after Tick then shows only the
        // pings, detonations and downs of that one tick.
        _state.PingsThisTick.Clear();
        _state.DetonationsThisTick.Clear();
        _state.AircraftDownsThisTick.Clear();

        // All queued commands are applied in arrival order before any entity moves, so they take
        // effect in this same tick. Replays depend on this order.
        while (_pending.Count > 0)
        {
            _pending.Dequeue().Apply(_state);
        }

        // Both specs are needed because the AI update takes both. The AI acts before movement, so
        // its orders shape this tick's motion.
        if (_ai is not null && _detection is not null)
        {
            foreach (Vessel vessel in _state.Vessels)
            {
                vessel.Ai?.Update(vessel, _state, _ai, _detection);
            }
        }

        foreach (Vessel vessel in _state.Vessels)
        {
            vessel.Update(_state.TerrainQuery);
        }

        foreach (Aircraft aircraft in _state.Aircraft)
        {
            aircraft.Update(_state);
            aircraft.UpdateTerrainInteraction(_state);
        }

        // Every vessel is visited; a vessel without an air group is skipped by the null check.
        foreach (Vessel carrier in _state.Vessels)
        {
            carrier.AirGroup?.Update(carrier, _state);
        }

        // Guns and AA fire after all movement, so range checks use this tick's positions.
        UpdateArmaments();

        // This sweep runs after armaments, so an aircraft shot down this tick is reported in this
        // tick's downs. Recovery is checked first, so an aircraft that is both recovered and down
        // counts as recovered.
        _state.Aircraft.RemoveAll(aircraft =>
        {
            if (aircraft.Recovered)
            {
                // A recovered aircraft goes back to its home carrier to rearm.
                _state.FindVessel(aircraft.HomeCarrierId)?.AirGroup?.BeginRearm(
                    aircraft.Spec.Id,
                    aircraft.FuelReturning
                        ? _state.WingMembership.GetValueOrDefault(aircraft.Id)
                        : 0,
                    aircraft.FuelReturning ? aircraft.Side : 0,
                    aircraft.FuelReturning ? aircraft.ResumeRoute : null);
                // Wing membership is dropped on every removal, so no entry outlives its aircraft.
                _state.WingMembership.Remove(aircraft.Id);
                return true;
            }

            if (aircraft.IsDown)
            {
                _state.AircraftDownsThisTick.Add(
                    new AircraftDownSnapshot(aircraft.Id, aircraft.X, aircraft.Y));
                _state.WingMembership.Remove(aircraft.Id);
                return true;
            }

            return false;
        });

        // Detection runs after aircraft have moved and been removed, so it never sees an aircraft
        // that is already gone.
        if (_detection is not null)
        {
            DetectionSystem.Update(_state, _detection, _seaState);
        }

        UpdateTorpedoes();
        UpdateShells();
        UpdateThrownDepthCharges();

        // Each charge is updated exactly once, in list order, and is removed in the same tick it
        // detonates.
        _state.DepthCharges.RemoveAll(charge =>
        {
            charge.Update(_state);
            return charge.Detonated;
        });

        _state.Mines.RemoveAll(mine =>
        {
            mine.Update(_state);
            return mine.Detonated;
        });

        Minesweeping.Update(_state);

        // Sunk vessels are removed in one place, at the end of the tick, so an
        // elimination order is never sensitive to entity update order.
        _state.Vessels.RemoveAll(v =>
        {
            if (!v.IsSunk)
            {
                return false;
            }

            // Sweep progress is keyed by vessel id and is dropped with the vessel.
            _state.SweepProgress.Remove(v.Id);
            return true;
        });

        // The counter advances last. Everything recorded during the tick, such as the last torpedo
        // hit, carries the number of the tick being simulated.
        _state.Tick++;
    }

    // Each mount decides for itself which target to engage this tick.
    private void UpdateArmaments()
    {
        // Claims are shared by all vessels and start empty each tick, so mounts across the fleet
        // spread over different targets before they double up.
        HashSet<int> engagedAirThisTick = [];
        HashSet<int> engagedSurfaceThisTick = [];

        foreach (Vessel vessel in _state.Vessels)
        {
            foreach (Mount mount in vessel.Mounts)
            {
                // Reset every tick, so a mount that is skipped or finds nothing reports 0.
                mount.FiringAtAircraftId = 0;
                mount.FiringAtVesselId = 0;

                if (!vessel.DeckMountsManned || !mount.CanFire)
                {
                    continue;
                }

                switch (mount.Mode)
                {
                    // Case order matters. An Auto mount with an AA spec is handled only as AA,
                    // even when no aircraft is in range; its gun is never tried.
                    case FireMode.Auto when mount.Weapon.Aa is not null:
                        TryAntiAir(vessel, mount, engagedAirThisTick);
                        break;
                    case FireMode.Auto when mount.Weapon.Gun is { } autoGun:
                    {
                        Vessel? target = NearestSurfaceTarget(vessel, EffectiveRange(autoGun), engagedSurfaceThisTick);
                        if (target is not null)
                        {
                            engagedSurfaceThisTick.Add(target.Id);
                            FireGunAt(vessel, mount, target);
                        }

                        break;
                    }
                    // A Targeted mount with no designated target falls to the default case and
                    // stays silent.
                    case FireMode.Targeted when mount.Weapon.Gun is { } targetedGun
                                                && mount.DesignatedTargetId != 0:
                    {
                        // A gun only engages its designated vessel when it is in
                        // range and at or above the surface; there is no
                        // auto-acquire in this mode.
                        Vessel? designated = _state.FindVessel(mount.DesignatedTargetId);
                        // A designated target is not added to the surface claims, so auto mounts
                        // may still pick the same vessel.
                        if (designated is not null
                            && designated.Depth <= SurfaceDepthThreshold
                            && DistanceBetween(vessel, designated) <= EffectiveRange(targetedGun))
                        {
                            FireGunAt(vessel, mount, designated);
                        }

                        break;
                    }
                    default:
                        break; // a Direct mount is the player's to lay.
                }
            }
        }
    }

    private bool TryAntiAir(
        Vessel vessel,
        Mount mount,
        HashSet<int> engagedThisTick)
    {
        // Never null here; the case guard already checked it.
        WeaponSpec.AaSpec aa = mount.Weapon.Aa!;

        // Aircraft not yet engaged by another mount this tick are preferred;
        // only when none is in range does this mount share a target.
        Aircraft? target =
            NearestHostileAircraft(vessel, aa.Range, engagedThisTick, skipClaimed: true)
            ?? NearestHostileAircraft(vessel, aa.Range, engagedThisTick, skipClaimed: false);
        if (target is null)
        {
            return false;
        }

        // The target is claimed even when it was already claimed in the fallback pass.
        engagedThisTick.Add(target.Id);
        mount.FiringAtAircraftId = target.Id;

        // Fractional rates carry over between ticks. At 3 rounds/s the accumulator gains 0.1 per
        // tick, so one round fires every 10 ticks. Each round draws once from the shared RNG, so
        // the order of mounts affects every later draw.
        mount.AaRoundAccumulator += aa.RoundsPerSecond * SecondsPerTick;
        while (mount.AaRoundAccumulator >= 1.0 && mount.TryConsumeRound())
        {
            mount.AaRoundAccumulator -= 1.0;
            if (_state.Rng.NextDouble() < aa.HitChance)
            {
                target.ApplyDamage(aa.Damage);
            }
        }

        return true;
    }

    private Aircraft? NearestHostileAircraft(
        Vessel vessel,
        double range,
        HashSet<int> claimed,
        bool skipClaimed)
    {
        Aircraft? nearest = null;
        double nearestDistance = double.MaxValue;
        foreach (Aircraft aircraft in _state.Aircraft)
        {
            // On equal distance the earlier aircraft in the list wins, because the comparison
            // below is strict. The range limit is inclusive.
            if (aircraft.IsDown || !Iff.Hostile(vessel.Side, aircraft.Side)
                || skipClaimed && claimed.Contains(aircraft.Id))
            {
                continue;
            }

            double dx = aircraft.X - vessel.X;
            double dy = aircraft.Y - vessel.Y;
            double distance = Math.Sqrt(dx * dx + dy * dy);
            if (distance <= range && distance < nearestDistance)
            {
                nearest = aircraft;
                nearestDistance = distance;
            }
        }

        return nearest;
    }

    // A gun engages out to the lesser of its rated range and the ballistic
    // maximum range of its muzzle velocity.
    private static double EffectiveRange(WeaponSpec.GunSpec gun)
        => Math.Min(gun.Range, Ballistics.MaxRange(gun.MuzzleVelocity));

    /// <summary>
    /// The first pass skips claimed vessels. Only when none is in range does the second pass allow
    /// sharing.
    /// </summary>
    private Vessel? NearestSurfaceTarget(Vessel shooter, double range, HashSet<int> claimed)
        => NearestSurfaceTargetPass(shooter, range, claimed, skipClaimed: true)
           ?? NearestSurfaceTargetPass(shooter, range, claimed, skipClaimed: false);

    private Vessel? NearestSurfaceTargetPass(
        Vessel shooter,
        double range,
        HashSet<int> claimed,
        bool skipClaimed)
    {
        Vessel? nearest = null;
        double nearestDistance = double.MaxValue;
        foreach (Vessel vessel in _state.Vessels)
        {
            // The shooter itself, submerged vessels and non-hostile sides are never auto targets.
            if (vessel.Id == shooter.Id || vessel.Depth > SurfaceDepthThreshold
                || !Iff.Hostile(shooter.Side, vessel.Side)
                || skipClaimed && claimed.Contains(vessel.Id))
            {
                continue;
            }

            double distance = DistanceBetween(shooter, vessel);
            if (distance <= range && distance < nearestDistance)
            {
                nearest = vessel;
                nearestDistance = distance;
            }
        }

        return nearest;
    }

    // A gun shell is not instant: it flies a ballistic arc toward the target's
    // current position, with a random bearing spread that grows with range.
    // The loaded ammo variant, when the gun has one, sets the muzzle velocity
    // and the damage; the shell keeps the gun's weapon, so every variant is
    // still treated as one gun.
    private void FireGunAt(Vessel shooter, Mount mount, Vessel target)
    {
        // The target is reported even when the mount has no round left to fire.
        mount.FiringAtVesselId = target.Id;

        if (!mount.TryConsumeRound())
        {
            return;
        }

        WeaponSpec.GunSpec gun = mount.Weapon.Gun!;

        double range = DistanceBetween(shooter, target);
        double heading = SimMath.Atan2(target.Y - shooter.Y, target.X - shooter.X);
        WeaponSpec.AmmoVariantSpec? variant = gun.VariantFor(mount.LoadedAmmo);
        double muzzleVelocity = variant?.MuzzleVelocity ?? gun.MuzzleVelocity;
        // A land-based battery sits on the land it is built into, so its height
        // is the negation of its depth; everything else is at the water line.
        double shooterZ = shooter.Spec.IsLandBased ? -shooter.Depth : 0.0;
        double targetZ = target.Spec.IsLandBased ? -target.Depth : 0.0;
        // The elevation accounts for the height difference. A land battery on high ground fires at
        // a lower angle than one at sea level.
        double elevation = Ballistics.ElevationForHeights(range, muzzleVelocity, targetZ - shooterZ);
        double halfWidth = Ballistics.AutoDispersionHalfWidth(range);
        // NextDouble is in [0, 1), so the spread is uniform in [-halfWidth, halfWidth). A
        // half-width of 0.02 gives a bearing offset between -0.02 and just under 0.02.
        double spread = (_state.Rng.NextDouble() - 0.5) * 2.0 * halfWidth;

        _state.Shells.Add(new Shell(
            _state.NextEntityId++,
            mount.Weapon,
            shooter.Id,
            shooter.X,
            shooter.Y,
            heading + spread,
            elevation,
            muzzleVelocity,
            shooterZ,
            variant?.Damage,
            mount.LoadedAmmo));
    }

    private static double DistanceBetween(Vessel a, Vessel b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    // ----- ordnance -----

    /// <summary>
    /// Advances every in-flight torpedo one tick, then resolves hits and removes
    /// any torpedo that has struck something or run out of range.
    /// </summary>
    private void UpdateTorpedoes()
    {
        _state.Torpedoes.RemoveAll(torpedo =>
        {
            // Position before the tick, so the run can be checked against land
            // over the whole step it actually traveled. The run is at a constant
            // -RunDepth, so one segment query at that height serves.
            double startX = torpedo.X;
            double startY = torpedo.Y;

            // A torpedo that expires is removed before any land or hit check this tick.
            torpedo.Update(_state.Vessels);
            if (torpedo.Expired)
            {
                return true;
            }

            // RunDepth is positive downward, while terrain Z is positive upward, hence the
            // negation.
            double torpedoZ = -torpedo.Weapon.Torpedo!.RunDepth;
            bool hitLand = _state.TerrainQuery.SegmentCast(
                startX, startY, torpedoZ, torpedo.X, torpedo.Y, torpedoZ);
            if (hitLand)
            {
                _state.DetonationsThisTick.Add(
                    new DetonationSnapshot(torpedo.X, torpedo.Y, torpedo.Weapon.Torpedo!.RunDepth));
                return true;
            }

            // A torpedo strikes at most one vessel: the first in list order that it hits.
            foreach (Vessel vessel in _state.Vessels)
            {
                if (!torpedo.Hits(vessel))
                {
                    continue;
                }

                vessel.ApplyHit(torpedo.Weapon.Damage, _state.Rng);
                _state.LastTorpedoHit = (_state.Tick, torpedo.X, torpedo.Y);
                return true;
            }

            return false;
        });
    }

    private void UpdateShells()
    {
        _state.Shells.RemoveAll(shell =>
        {
            shell.Update();

            // A shell that enters terrain either hits a land-based vessel there
            // or bursts on the ground.
            bool overLand = _state.TerrainQuery.Contains(shell.X, shell.Y, Math.Max(shell.Z, 0.0));
            if (overLand)
            {
                // Over land only land-based vessels can be struck, the first in list order;
                // otherwise the shell bursts on the ground.
                foreach (Vessel vessel in _state.Vessels)
                {
                    if (!vessel.Spec.IsLandBased || !shell.Hits(vessel))
                    {
                        continue;
                    }

                    vessel.ApplyHit(shell.Damage, _state.Rng);
                    return true;
                }

                _state.DetonationsThisTick.Add(new DetonationSnapshot(shell.X, shell.Y, 0.0));
                return true;
            }

            if (shell.Z > 0.0)
            {
                // Still in flight above the water line -- only land ends it.
                return false;
            }

            // A shell at or below the water line always ends this tick, either in a hit or in a
            // splash.
            foreach (Vessel vessel in _state.Vessels)
            {
                if (!shell.Hits(vessel))
                {
                    continue;
                }

                vessel.ApplyHit(shell.Damage, _state.Rng);
                return true;
            }

            // Like a depth charge, a shell bursts at sea to be seen.
            _state.DetonationsThisTick.Add(new DetonationSnapshot(shell.X, shell.Y, 0.0));
            return true;
        });
    }

    private void UpdateThrownDepthCharges()
    {
        _state.ThrownDepthCharges.RemoveAll(thrown =>
        {
            thrown.Update(_state);
            return thrown.SplashedDown;
        });
    }

    /// <summary>
    /// The current simulation snapshot -- the orchestrator's only read path,
    /// one array per table.
    /// </summary>
    public SimSnapshot Snapshot()
    {
        long tick = _state.Tick;
        double? windFrom = _state.WindFrom;
        double time = _state.Tick * SecondsPerTick;

        List<VesselSnapshot> vesselList = [];
        vesselList.AddRange(_state.Vessels.Select(v => v.ToSnapshot()));
        // The array is freshly built and not referenced anywhere else, so wrapping it without a
        // copy leaves the snapshot immutable.
        ImmutableArray<VesselSnapshot> vessels = ImmutableCollectionsMarshal.AsImmutableArray(vesselList.ToArray());

        List<TorpedoSnapshot> torpedoList = [];
        torpedoList.AddRange(_state.Torpedoes.Select(t => t.ToSnapshot()));
        ImmutableArray<TorpedoSnapshot> torpedoes = ImmutableCollectionsMarshal.AsImmutableArray(torpedoList.ToArray());

        List<ShellSnapshot> shellList = [];
        shellList.AddRange(_state.Shells.Select(s => s.ToSnapshot()));
        ImmutableArray<ShellSnapshot> shells = ImmutableCollectionsMarshal.AsImmutableArray(shellList.ToArray());

        List<ThrownDepthChargeSnapshot> thrownList = [];
        thrownList.AddRange(_state.ThrownDepthCharges.Select(t => t.ToSnapshot()));
        ImmutableArray<ThrownDepthChargeSnapshot> thrownDepthCharges = ImmutableCollectionsMarshal.AsImmutableArray(thrownList.ToArray());

        List<DetectionTrackSnapshot> trackList = [];
        // Dictionary enumeration order is not a stable contract. Sorting by key makes the order of
        // the track table reproducible.
        var trackKeys = from key in _state.DetectionTracks.Keys
                        orderby key.Observer, key.Target
                        select key;

        trackList.AddRange(
            from key in trackKeys
            select _state.DetectionTracks[key] into track
            select new DetectionTrackSnapshot(
                track.ObserverId,
                track.TargetId,
                track.Suspicion,
                track.StateFor(_detection!.Tracking.SuspectedThreshold)));
        ImmutableArray<DetectionTrackSnapshot> tracks = ImmutableCollectionsMarshal.AsImmutableArray(trackList.ToArray());

        // Holds only this tick's pings, because the list is cleared at the start of Tick.
        ImmutableArray<PingSnapshot> pings = ImmutableCollectionsMarshal.AsImmutableArray(_state.PingsThisTick.ToArray());

        List<DepthChargeSnapshot> depthChargeList = [];
        depthChargeList.AddRange(_state.DepthCharges.Select(c => c.ToSnapshot()));
        ImmutableArray<DepthChargeSnapshot> depthCharges = ImmutableCollectionsMarshal.AsImmutableArray(depthChargeList.ToArray());

        List<MineSnapshot> mineList = [];
        mineList.AddRange(_state.Mines.Select(m => m.ToSnapshot()));
        ImmutableArray<MineSnapshot> mines = ImmutableCollectionsMarshal.AsImmutableArray(mineList.ToArray());

        ImmutableArray<DetonationSnapshot> detonations = ImmutableCollectionsMarshal.AsImmutableArray(_state.DetonationsThisTick.ToArray());

        List<AircraftSnapshot> aircraftList = [];
        // WingId is 0 for an aircraft with no wing entry.
        aircraftList.AddRange(_state.Aircraft.Select(a => a.ToSnapshot() with
        {
            WingId = _state.WingMembership.GetValueOrDefault(a.Id),
        }));
        ImmutableArray<AircraftSnapshot> aircraft = ImmutableCollectionsMarshal.AsImmutableArray(aircraftList.ToArray());
        ImmutableArray<AircraftDownSnapshot> aircraftDowns = ImmutableCollectionsMarshal.AsImmutableArray(_state.AircraftDownsThisTick.ToArray());

        return new SimSnapshot(tick, time, vessels, torpedoes, shells, thrownDepthCharges, tracks, pings, depthCharges, mines, detonations, aircraft, aircraftDowns, windFrom);
    }

    /// <summary>
    /// A copy of the terrain heightmap and the flora scatter for presentation,
    /// or null when there is no terrain field.
    /// </summary>
    public TerrainFieldSnapshot? TerrainSnapshot()
    {
        TerrainField? field = _state.TerrainQuery.Field;
        if (field is null)
        {
            return null;
        }

        // The samples are copied, so presentation never holds the live field.
        List<double> heights = [];
        foreach (double value in field.Samples) {
            heights.Add(value);
        }

        return new TerrainFieldSnapshot(
            TerrainField.CellSize,
            field.OriginX,
            field.OriginY,
            field.CountX,
            field.CountY,
            field.OutsideDepth,
            [.. heights],
            [.. _state.Flora]);
    }

    /// <summary>
    /// A 64-bit fingerprint of the simulation state. Folds in only the data
    /// that defines the simulated present -- time and entity state -- never
    /// the flora scatter, which is presentation-only. Two same-seed runs with
    /// different commands should hash differently, and two with identical
    /// command streams must hash the same on every machine.
    /// </summary>
    public ulong StateHash() => _state.ComputeHash();

    /// <summary>
    /// The live crew pool -- campaign-level state that persistence reads and
    /// writes directly rather than through sim commands.
    /// </summary>
    public SessionCrew Crew => _state.Crew;
}
