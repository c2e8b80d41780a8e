using System.Collections.Generic;
using CyvaNia.Sim.Ai;
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Terrain;

namespace CyvaNia.Sim.Entities;

/// <summary>A vessel simulation instance, built from a vessel type spec.</summary>
internal sealed class Vessel
{
    public Vessel(
        int id,
        VesselSpec spec,
        double x,
        double y,
        double heading,
        IReadOnlyDictionary<string, WeaponSpec> weapons,
        IReadOnlyDictionary<string, AircraftSpec>? aircraft = null,
        int side = 0)
    {
        Id = id;
        Spec = spec;
        Side = side;
        X = x;
        Y = y;
        // OrderedHeading starts equal to the heading, so no turn happens on the first tick.
        Heading = SimMath.NormalizeAngle(heading);
        OrderedHeading = Heading;
        CurrentHp = spec.HullHp;
        // The dictionary is copied so firing never changes the spec. Every mount receives this
        // same instance.
        AmmoPool = new Dictionary<string, int>(spec.AmmoPool);

        foreach (var hardpoint in spec.Hardpoints)
        {
            if (hardpoint.Mounted is null)
                continue; // empty hardpoint (DD hull variants with fewer mounts, e.g. DD_D)
            if (!weapons.TryGetValue(hardpoint.Mounted, out var weapon))
                throw new DataException(spec.Id, $"hardpoint '{hardpoint.Id}' mounts unknown weapon '{hardpoint.Mounted}' — not in the provided weapon specs");
            // Mounts keep spec hardpoint order, which fixes hash order and which torpedo mount the
            // snapshot reports.
            Mounts.Add(new Mount(hardpoint.Id, weapon, AmmoPool));
        }

        if (spec.AirGroup is { } airSpec)
            AirGroup = new AirGroup(airSpec, aircraft ?? NoAircraft, spec.Id);
    }

    private static readonly Dictionary<string, AircraftSpec> NoAircraft = new();

    // ---- identity / data ----
    public int Id { get; }
    public VesselSpec Spec { get; }
    /// <summary>Force membership for per-side/per-group metrics; side 0 is hostile to every side.</summary>
    public int Side { get; }
    /// <summary>Shared reserve ammo (item code → count), aliased by same-ammo Mounts.</summary>
    public Dictionary<string, int> AmmoPool { get; }
    /// <summary>Carrier deck — aircraft and their fly state (null on non-carriers).</summary>
    public AirGroup? AirGroup { get; }
    public VesselAi? Ai { get; set; }

    // ---- world state ----
    public double X { get; private set; }
    public double Y { get; private set; }
    public double Heading { get; private set; }
    public double Speed { get; private set; }
    /// <summary>Keel depth below the surface in m; ≤0 = on the surface.</summary>
    public double Depth { get; private set; }
    /// <summary>
    /// A MaxSpeed of zero or less yields 0 instead of dividing. The value is negative in reverse.
    /// </summary>
    public double SpeedFraction => Spec.Mobility.MaxSpeed > 0 ? Speed / Spec.Mobility.MaxSpeed : 0;

    // ---- grounding state (reset by FullRepair) ----
    public bool Aground { get; private set; }
    public bool Beached { get; private set; }

    public List<Mount> Mounts { get; } = new();

    // ---- combat damage / subsystems ----
    public double CurrentHp { get; private set; }
    public bool Invulnerable { get; private set; }
    public bool IsSunk => CurrentHp <= 0;
    public double FloodingRate { get; private set; }
    /// <summary>Flight operations are halted while the ship is taking on water.</summary>
    public bool FlightOpsHalted => FloodingRate > 0;
    public bool EngineDamaged { get; private set; }
    public bool RudderDamaged { get; private set; }
    /// <summary>Magazine has detonated: hull hp is at or below the magazine threshold fraction of max hull hp
    /// and at least one mount is disabled. Derived from the current state rather than persisted.</summary>
    public bool MagazineDetonation =>
        CurrentHp <= Spec.HullHp * MagazineHpFraction
        && Mounts.Exists(m => m.Disabled);

    /// <summary>The magazine-detonation hp threshold, as a fraction of max hull hp.</summary>
    private const double MagazineHpFraction = 0.34;

    /// <summary>Look distance for the terrain grade sample of ground vehicles.</summary>
    private const double GradeSampleDistance = 20.0;

    public void ApplyHit(WeaponSpec.DamageSpec damage, SimRng rng)
    {
        if (Invulnerable)
            return;
        // Penetration equal to the armor class gets through.
        if (damage.Penetration < Spec.ArmorClass)
            return; // bounces off the armor
        // Hp is not floored and can go below zero. IsSunk tests for at or below zero.
        CurrentHp -= damage.Amount;
        // Land positions don't flood — flooding accrues for naval vessels only; the HP loss itself stays.
        if (!Spec.IsLandBased)
            FloodingRate += damage.Flooding;

        // A spec without an "engine" entry makes no draw here. The same holds for "rudder" below.
        if (Spec.Subsystems.TryGetValue("engine", out var engine)
            && rng.NextDouble() < engine.HitChance)
            EngineDamaged = true;
        if (Spec.Subsystems.TryGetValue("rudder", out var rudder)
            && rng.NextDouble() < rudder.HitChance)
            RudderDamaged = true;

        foreach (var hardpoint in Spec.Hardpoints)
        {
            var mount = Mounts.Find(m => m.HardpointId == hardpoint.Id);
            // The && short-circuits, so a hardpoint with no mount draws no random number. Rng
            // draws run in a fixed order: engine, rudder, then hardpoints in spec order. Changing
            // that order or the draw count alters every later roll and the replay hash.
            if (mount is not null && rng.NextDouble() < hardpoint.HitChance)
                mount.Disabled = true; // persists until FullRepair
        }
    }

    /// <summary>
    /// EngineDamaged is set only after the "engine" entry was found, so the indexer finds it. A
    /// null factor means no slowdown.
    /// </summary>
    private double SpeedDamageFactor =>
        EngineDamaged && Spec.Subsystems["engine"].DamagedSpeedFactor is { } f ? f : 1.0;

    private double TurnDamageFactor =>
        RudderDamaged && Spec.Subsystems["rudder"].DamagedTurnFactor is { } f ? f : 1.0;

    /// <summary>GROUND ONLY: puts the vehicle exactly on the ground surface.</summary>
    public void AnchorToGround(double groundHeight) => Depth = -groundHeight;

    /// <summary>Test seam: instantly move to (x, y), bypassing kinematics.</summary>
    public void Teleport(double x, double y)
    {
        X = x;
        Y = y;
    }

    /// <summary>Test seam: raw hp loss, bypassing armor checks.</summary>
    public void ApplyRawDamage(double amount)
    {
        if (Invulnerable)
            return;
        // There is no floor here either.
        CurrentHp -= amount;
    }

    /// <summary>Test seam: destroy the vessel outright.</summary>
    public void Kill() => CurrentHp = 0;

    /// <summary>Test seam: full hp, clear flooding, grounding, subsystem and mount damage.</summary>
    public void FullRepair()
    {
        // Invulnerable, HelmAssist, MannedTicks and kinematic state are left as they are.
        CurrentHp = Spec.HullHp;
        FloodingRate = 0;
        EngineDamaged = false;
        RudderDamaged = false;
        Aground = false; // repaired ships aren't aground
        Beached = false;
        foreach (var mount in Mounts)
            mount.Disabled = false;
    }

    /// <summary>Test seam: makes the vessel immune to damage.</summary>
    public void SetInvulnerable(bool on) => Invulnerable = on;

    /// <summary>Scenario param: scales this ship's turn/accel rates; other ships keep 1.0.
    /// A behavior test-input, not balance data.</summary>
    public void SetHelmAssist(double factor) => HelmAssist = factor;
    public double HelmAssist { get; private set; } = 1.0;

    public double OrderedHeading { get; set; }
    /// <summary>Requested propulsion setting [-1,1] (backward..flank); resolved to a speed in Update.</summary>
    public double Telegraph { get; set; }
    public double OrderedDepth { get; set; }

    /// <summary>Consecutive ticks with the vessel surfaced and no dive ordered (resets otherwise),
    /// capped at the crew's deck-manning time.</summary>
    public int MannedTicks { get; private set; }

    public bool DeckMountsManned
    {
        get
        {
            // This must match the cap in Update, or DeckMountsManned can never become true. At 30
            // ticks per second, 2.5 s gives 75 ticks and 2.51 s gives 76.
            int requiredTicks = (int)System.Math.Ceiling(
                Spec.Crew.DeckManSeconds * Scenario.TicksPerSecond);
            return MannedTicks >= requiredTicks;
        }
    }

    public double CurrentNoise
    {
        get
        {
            double s = SpeedFraction;
            // With IdleFraction 0.2 at half speed, this gives 0.2 + 0.8 * 0.25 = 0.4. Squaring
            // makes reverse as loud as forward.
            double mobility = Spec.Noise.IdleFraction + (1 - Spec.Noise.IdleFraction) * s * s;
            double depth = Depth > 0 ? Spec.Noise.SubmergedFactor : 1.0;
            return Spec.Noise.Base * mobility * depth;
        }
    }

    /// <summary>
    /// Value throws when a submerged vessel has no MaxSpeedSubmerged.
    /// </summary>
    public double EffectiveMaxSpeed =>
        (Depth > 0 ? Spec.Mobility.MaxSpeedSubmerged!.Value : Spec.Mobility.MaxSpeed) * SpeedDamageFactor;

    /// <summary>Advances the vessel one tick. The terrain query drives the grounding check for ships and the
    /// grade model for ground vehicles; null skips both.</summary>
    public void Update(TerrainQuery? terrain = null)
    {
        // This is a fixed 30 Hz tick, the same rate the manning tick counts assume.
        double dt = 1.0 / Scenario.TicksPerSecond;
        if (Spec.Dive is { } d)
            Depth = SimMath.MoveToward(Depth, OrderedDepth, d.DiveRate * dt);

        // Manning accumulates while surfaced with no dive ordered; otherwise it resets.
        if (Depth <= 0.01 && OrderedDepth <= 0.01)
        {
            int maxTicks = (int)System.Math.Ceiling(
                Spec.Crew.DeckManSeconds * Scenario.TicksPerSecond);
            MannedTicks = System.Math.Min(MannedTicks + 1, maxTicks);
        }
        else
        {
            MannedTicks = 0;
        }

        // A ground vehicle without terrain falls through to the ship branch. UpdateGrounding
        // returns at once for null terrain, so it moves freely.
        if (Spec.IsGround && terrain is not null)
        {
            // Terrain-grade speed model: grade-limited target speed from the terrain height field,
            // with a look-ahead stop at water or cliffs.
            UpdateGroundKinematics(terrain, dt);
        }
        else if (!Spec.IsEmplacement) // stationary emplacements never move
        {
            // Grounding is resolved before the speed target, so this tick's target already sees
            // the new Aground state.
            UpdateGrounding(terrain);
            Heading = SimMath.RotateToward(Heading, OrderedHeading, Spec.Mobility.TurnRate * HelmAssist * TurnDamageFactor * dt);
            double target = AgroundSpeedTarget(Telegraph * EffectiveMaxSpeed);
            Speed = SimMath.MoveToward(Speed, target, Spec.Mobility.Acceleration * HelmAssist * dt);
            // Position uses the speed already updated this tick.
            X += Speed * dt * SimMath.Cos(Heading);
            Y += Speed * dt * SimMath.Sin(Heading);
        }

        // Flooding drains hull hp at its current rate while damage control contains it.
        if (FloodingRate > 0 && !Invulnerable)
        {
            // Hp drains at the old rate before containment lowers it. At 3 hp/s with containment
            // 1.5/s, one tick costs 0.1 hp and the rate drops to 2.95. While invulnerable the rate
            // stays frozen.
            CurrentHp -= FloodingRate * dt;
            FloodingRate = System.Math.Max(0, FloodingRate - Spec.Flooding.ContainmentRate * dt);
        }

        foreach (var mount in Mounts)
            mount.Update();
    }

    /// <summary>GROUND kinematics: the vehicle tracks a grade-limited target speed (1 - grade/MaxGrade,
    /// clamped to [0,1], of the telegraphed speed). If the next position's height is at or below the
    /// water line, the vehicle stops instead of moving there (no tunnelling through a cliff).</summary>
    private void UpdateGroundKinematics(TerrainQuery terrain, double dt)
    {
        // Ground kinematics ignore HelmAssist for both turning and acceleration.
        double turn = Spec.Mobility.TurnRate * TurnDamageFactor * dt;
        Heading = SimMath.RotateToward(Heading, OrderedHeading, turn);

        double c = SimMath.Cos(Heading), s = SimMath.Sin(Heading);
        // Grade along the current heading: finite difference of HeightAt over a small look distance.
        double h0 = terrain.HeightAt(X, Y);
        double h1 = terrain.HeightAt(X + GradeSampleDistance * c, Y + GradeSampleDistance * s);
        // 2 m of rise over the 20 m sample gives grade 0.1. With MaxGrade 0.2 the gradeFactor is
        // 0.5. Downhill never slows the vehicle.
        double grade = (h1 - h0) / GradeSampleDistance;          // +grade = uphill ahead
        double gradeFactor = System.Math.Clamp(1.0 - System.Math.Max(0, grade) / Spec.Mobility.MaxGrade, 0, 1);

        double target = Telegraph * EffectiveMaxSpeed * gradeFactor;
        Speed = SimMath.MoveToward(Speed, target, Spec.Mobility.Acceleration * dt);

        double dx = X + Speed * dt * c, dy = Y + Speed * dt * s;
        // The step is taken only onto height strictly above 0. Otherwise speed drops to 0, but the
        // heading has already turned.
        if (terrain.HeightAt(dx, dy) > 0)
        {
            X = dx; Y = dy;
        }
        else
        {
            // Cliff/water ahead: stop (terrain-clamps the position step, no tunnelling through a cliff).
            Speed = 0;
        }
        // Land height becomes negative Depth. The vehicle therefore counts as surfaced for
        // manning, noise and EffectiveMaxSpeed.
        Depth = -terrain.HeightAt(X, Y); // ground elevation along the sample (sea level = 0, ground = Depth).
    }

    /// <summary>Grounding check: the hull touches bottom when the terrain meets the keel (depth plus
    /// effective draft). One contact-damage hit per grounding episode; heavy contact damage beaches the ship.</summary>
    private void UpdateGrounding(TerrainQuery? terrain)
    {
        // A beached ship skips the check entirely, so Aground keeps its last value.
        if (terrain is null || Beached)
            return;
        double draftHere = Depth + Spec.EffectiveDraft;
        double groundHere = terrain.HeightAt(X, Y);
        if (!Grounding.IsTouchingBottom(groundHere, draftHere))
        {
            Aground = false;
            return;
        }
        // Aground stays true while contact lasts. Damage is taken only on the transition into
        // contact.
        if (Aground)
            return; // only one contact per grounding episode
        Aground = true;
        // An invulnerable ship is still marked aground, but it takes no damage and cannot beach.
        if (Invulnerable)
            return;
        double damageHp = Grounding.ContactDamage(Speed, Spec.Mobility.MaxSpeed, Spec.HullHp);
        CurrentHp -= damageHp;
        if (Grounding.IsBeached(damageHp, Spec.HullHp))
            Beached = true;
    }

    /// <summary>Speed clamp while aground: no forward drive, reverse capped at 25% of the effective
    /// max speed. Beached = terminal state: no propulsion response at all.</summary>
    private double AgroundSpeedTarget(double target)
    {
        if (Beached)
            return 0;
        if (!Aground)
            return target;
        if (target >= 0)
            return 0;
        // With an effective max of 10, the cap is -2.5. A telegraph of -0.5 asks for -5 and is
        // clamped to -2.5.
        double reverseCap = -0.25 * EffectiveMaxSpeed; // the 25%-telegraph reverse-drive allowance
        return target < reverseCap ? reverseCap : target;
    }

    /// <summary>Folds the full Vessel instance state (mounts, ammo, flags, air group) into the determinism hash.</summary>
    public void AddToHash(ref StateHash hash)
    {
        // Field order is part of the hash. Reordering or inserting a field changes every hash.
        hash.Add((ulong)Id);
        hash.Add((ulong)Side);
        hash.Add(X);
        hash.Add(Y);
        hash.Add(Heading);
        hash.Add(Speed);
        hash.Add(Depth);
        hash.Add(OrderedHeading);
        hash.Add(Telegraph);
        hash.Add(OrderedDepth);
        hash.Add(CurrentHp);
        hash.Add(FloodingRate);
        hash.Add((ulong)MannedTicks);
        Ai?.AddToHash(ref hash);
        hash.Add((ulong)(EngineDamaged ? 1 : 0));
        hash.Add((ulong)(RudderDamaged ? 1 : 0));
        foreach (var mount in Mounts)
            mount.AddToHash(ref hash);
        // Ship ammo pool: keys folded sorted for stability.
        if (AmmoPool.Count > 0)
        {
            var ammoKeys = new List<string>(AmmoPool.Keys);
            // Ordinal order keeps the fold independent of culture and dictionary enumeration
            // order.
            ammoKeys.Sort(System.StringComparer.Ordinal);
            foreach (var k in ammoKeys)
            {
                hash.Add(StateHash.Fnv1a(k));
                hash.Add((ulong)AmmoPool[k]);
            }
        }
        AirGroup?.AddToHash(ref hash);
        // Invulnerable/HelmAssist/grounding flags: folded only when off-default, so hashes of
        // scenarios that never set them are unchanged.
        if (Invulnerable) hash.Add(6977779382216384726UL);
        // The comparison is exact, so any factor other than 1.0 is folded.
        if (HelmAssist != 1.0) hash.Add(HelmAssist);
        // Beaching sets Aground first, so one marker per state is enough, with Beached taking
        // precedence.
        if (Aground || Beached) hash.Add((ulong)(Beached ? 0xBEAC4ED : 0xA6700AD)); // distinct per flag
    }

    /// <summary>Builds an immutable per-tick view of observable state (top mount aircraft target, manning, torpedo state, per-mount state).</summary>
    public VesselSnapshot ToSnapshot()
    {
        int topAircraft = 0;
        foreach (var m in Mounts)
        {
            // An aircraft id of 0 means no aircraft target. The first mount with one wins.
            if (m.FiringAtAircraftId != 0)
            {
                topAircraft = m.FiringAtAircraftId;
                break;
            }
        }

        int torpLoaded = 0, torpTubes = 0, torpReserve = 0;
        // Torpedo reload progress is measured against the first torpedo mount's effective reload ticks.
        double torpSelProgress = 0;
        foreach (var m in Mounts)
        {
            if (m.Weapon.Torpedo is not null)
            {
                torpLoaded = m.LoadedTubes;
                torpTubes = m.Weapon.Tubes;
                torpReserve = m.AvailableReserve;
                // With 90 reload ticks and 30 left, progress is about 0.667. It is 0 when not
                // reloading.
                torpSelProgress = m.ReloadTicksLeft > 0 ? 1.0 - (double)m.ReloadTicksLeft / m.EffectiveReloadTicks : 0;
                break;
            }
        }

        // MoveToImmutable throws unless exactly Mounts.Count items were added, so the loop must
        // add one snapshot per mount.
        var builder = System.Collections.Immutable.ImmutableArray.CreateBuilder<MountSnapshot>(Mounts.Count);
        foreach (var m in Mounts)
        {
            double mountProgress = m.ReloadTicksLeft > 0 ? 1.0 - (double)m.ReloadTicksLeft / m.EffectiveReloadTicks : 0;
            builder.Add(new MountSnapshot(
                m.HardpointId,
                m.Weapon.Id,
                m.Weapon.Type,
                m.Mode,
                m.DesignatedTargetId,
                m.FiringAtAircraftId != 0 ? m.FiringAtAircraftId : m.FiringAtVesselId,
                m.LoadedTubes,
                m.Weapon.Tubes,
                m.AvailableReserve,
                mountProgress,
                m.Disabled,
                m.Weapon.Aa is not null,
                m.Weapon.Gun is not null,
                m.HasAmmoVariants,
                m.SelectedAmmo,
                m.LoadedAmmo,
                m.RoundsOf(AmmoKind.Ap),
                m.RoundsOf(AmmoKind.He)));
        }

        return new VesselSnapshot(
            Id,
            Spec.Id,
            X, Y,
            Heading,
            Speed,
            Depth,
            CurrentHp,
            FloodingRate,
            CurrentNoise,
            Ai?.ModeName,
            DeckMountsManned,
            topAircraft,
            torpLoaded,
            torpTubes,
            torpReserve,
            torpSelProgress,
            builder.MoveToImmutable(),
            AirGroup?.ToSnapshot(),
            Side,
            Spec.HullHp,
            EngineDamaged,
            RudderDamaged,
            MagazineDetonation,
            Aground,
            Beached);
    }
}
