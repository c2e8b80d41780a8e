/*
 * Reads one vessel YAML document into a VesselSpec and checks it against the schema-2 rules before
 * returning it. LoadFile takes the id from the file name and passes the text to Load. Load
 * deserializes through DataYaml, stamps the id onto the spec, then runs Validate. Validate walks
 * the spec from top to bottom, passing each condition and its message to DataYaml.Require along
 * with the id. It branches on class and medium so that class-specific blocks (dive, air group,
 * ground mobility) are required where they apply and rejected elsewhere. VesselSpec and its nested
 * types hold the defaults for fields the YAML leaves out.
 */
using YamlDotNet.Serialization;

namespace CyvaNia.Sim.Data;

/// <summary>
/// Manual-mapping loader for <c>data/vessels/*.yaml</c> (schema v2; a v1 file fails loud). Parses YAML into
/// <see cref="VesselSpec"/> and runs structural
/// validation (throws DataException — load phase, fix and re-run). Does NOT bind names to
/// the loaded content set — that is <c>ContentServices</c>' labelled startup pass.
/// </summary>
public static class VesselLoader
{
    /// <summary>
    /// Validate compares the file's schema field against this exact value, so a schema-1 file is
    /// reported instead of being read as if it had v2 meaning.
    /// </summary>
    public const int SupportedSchema = 2;

    /// <summary>Load and validate one vessel file. Id is the filename stem.</summary>
    public static VesselSpec LoadFile(string path)
    {
        // Only the directory and extension are stripped, so data/vessels/x.yaml gets the id x.
        var id = Path.GetFileNameWithoutExtension(path);
        return Load(File.ReadAllText(path), id);
    }

    public static VesselSpec Load(string yaml, string id)
    {
        var spec = DataYaml.Deserialize<VesselSpec>(yaml, id);
        // Id has an internal setter and is set after deserialization, so the filename stem is the
        // id and not anything inside the YAML. This must happen before Validate, which uses the id
        // in every message.
        spec.Id = id;
        Validate(spec);
        return spec;
    }

    /// <summary>
    /// Contains does an exact, case-sensitive match against these names. Several of them are also
    /// tested literally further down: submarine, carrier and vehicle directly, and emplacement
    /// through IsEmplacement.
    /// </summary>
    static readonly string[] KnownClasses =
        { "submarine", "freighter", "tanker", "destroyer", "cruiser", "carrier", "minesweeper", "emplacement", "vehicle" };

    static void Validate(VesselSpec spec)
    {
        var id = spec.Id;
        DataYaml.Require(id, spec.Schema == SupportedSchema,
            $"schema is {spec.Schema}; this build supports schema {SupportedSchema} only");
        DataYaml.Require(id, KnownClasses.Contains(spec.Class), $"class '{spec.Class}' is not one of: {string.Join(", ", KnownClasses)}");
        DataYaml.Require(id, spec.DisplayName.Length > 0, "display_name is required");
        DataYaml.Require(id, spec.Tonnage > 0, "tonnage must be > 0");
        // ArmorClass defaults to -1 in VesselSpec, so leaving armor_class out fails here, while an
        // explicit 0 passes.
        DataYaml.Require(id, spec.ArmorClass >= 0, "armor_class must be >= 0");
        DataYaml.Require(id, spec.HullHp > 0, "hull_hp must be > 0");
        // The property pattern also fails when Hull is null, so a null hull is reported as bad
        // dimensions.
        DataYaml.Require(id, spec.Hull is { Length: > 0, Beam: > 0 }, "hull.length and hull.beam must be > 0");
        DataYaml.Require(id, spec.MastHeight > 0, "mast_height must be > 0 (m above the waterline)");
        DataYaml.Require(id, spec.ProfileHeight > 0, "profile_height must be > 0 (m above the waterline)");
        // A null draft passes and leaves EffectiveDraft to derive one from the beam. Any value
        // that is set must be positive.
        DataYaml.Require(id, spec.Draft is null or > 0, "draft, when set, must be > 0 (m below the waterline)");
        // Emplacements and ground vehicles are land-based, so an explicit draft is rejected for
        // them, even though EffectiveDraft would still compute one from the beam.
        DataYaml.Require(id, !spec.IsLandBased || spec.Draft is null,
            $"class {spec.Class} is land-based and never floats — omit draft");
        DataYaml.Require(id, spec.Medium is "sea" or "ground", $"medium '{spec.Medium}' is not one of: sea, ground");
        // The equality enforces both directions: medium ground without class vehicle fails, and
        // class vehicle left on the default sea medium fails too.
        DataYaml.Require(id, spec.IsGround == (spec.Class == "vehicle"),
            "medium: ground and class: vehicle require each other");
        // MaxGrade defaults to 0.5, so for a vehicle this check only fails when the file sets it
        // to zero or below.
        if (spec.IsGround)
            DataYaml.Require(id, spec.Mobility.MaxGrade > 0,
                "mobility.max_grade must be > 0 (rise/run at which the vehicle stalls)");
        // An emplacement must leave speed, acceleration and turn rate at zero, which matches an
        // omitted mobility block. Every other class needs all three to be positive.
        if (spec.IsEmplacement)
            DataYaml.Require(id, spec.Mobility is { MaxSpeed: 0, Acceleration: 0, TurnRate: 0 },
                "class emplacement is static — omit the mobility block");
        else
        {
            DataYaml.Require(id, spec.Mobility.MaxSpeed > 0, "mobility.max_speed must be > 0");
            DataYaml.Require(id, spec.Mobility.Acceleration > 0, "mobility.acceleration must be > 0");
            DataYaml.Require(id, spec.Mobility.TurnRate > 0, "mobility.turn_rate must be > 0");
        }
        DataYaml.Require(id, spec.Crew.Complement > 0, "crew.complement must be > 0");
        DataYaml.Require(id, spec.Sensors is { Lookout: >= 0, Hydrophone: >= 0, ActiveSonar: >= 0 },
            "sensor ratings must be >= 0");
        DataYaml.Require(id, spec.Noise.Base > 0, "noise.base must be > 0");
        // Example: idle_fraction 0 and 1 both pass, and 1.2 fails. For submerged_factor, 0 fails
        // but 1 (its default) passes.
        DataYaml.Require(id, spec.Noise.IdleFraction is >= 0 and <= 1, "noise.idle_fraction must be in [0, 1]");
        DataYaml.Require(id, spec.Noise.SubmergedFactor is > 0 and <= 1, "noise.submerged_factor must be in (0, 1]");
        // Submarine is the only class allowed dive data or a submerged speed. The else branch
        // rejects both on every other class.
        if (spec.Class == "submarine")
        {
            DataYaml.Require(id, spec.Dive is not null, "class submarine requires the dive block");
            // Matching a nullable against > 0 fails for null, so the key has to be present.
            DataYaml.Require(id, spec.Mobility.MaxSpeedSubmerged is > 0,
                "class submarine requires mobility.max_speed_submerged > 0");
            // Example: surfaced 17 with submerged 8 passes, but submerged 17 fails because the
            // comparison is strict.
            DataYaml.Require(id, spec.Mobility.MaxSpeedSubmerged < spec.Mobility.MaxSpeed,
                "max_speed_submerged must be less than surfaced max_speed");
            var d = spec.Dive!;
            DataYaml.Require(id, d.PeriscopeDepth > 0, "dive.periscope_depth must be > 0");
            // Example: periscope 12 with max 100 passes, but max 12 fails.
            DataYaml.Require(id, d.MaxDepth > d.PeriscopeDepth, "dive.max_depth must exceed periscope_depth");
            DataYaml.Require(id, d.DiveRate > 0, "dive.dive_rate must be > 0");
        }
        else
        {
            DataYaml.Require(id, spec.Dive is null, $"class {spec.Class} must not have a dive block");
            DataYaml.Require(id, spec.Mobility.MaxSpeedSubmerged is null,
                $"class {spec.Class} must not have mobility.max_speed_submerged");
        }
        if (spec.Class == "carrier")
        {
            DataYaml.Require(id, spec.AirGroup is not null, "class carrier requires the air_group block");
            var ag = spec.AirGroup!;
            // An empty stock dictionary would slip through the per-entry loop below, so emptiness
            // is checked separately here.
            DataYaml.Require(id, ag.Stock.Count > 0, "air_group.stock must list at least one aircraft");
            // Stock keys are aircraft type ids that this loader does not resolve; only the counts
            // are checked.
            foreach (var (tid, count) in ag.Stock)
                DataYaml.Require(id, count > 0, $"air_group.stock '{tid}': count must be > 0");
            DataYaml.Require(id, ag.DeckSpots > 0, "air_group.deck_spots must be > 0");
            DataYaml.Require(id, ag.LaunchCadenceSeconds >= 0, "air_group.launch_cadence_seconds must be >= 0");
            DataYaml.Require(id, ag.TakeoffRollSeconds > 0, "air_group.takeoff_roll_seconds must be > 0");
            DataYaml.Require(id, ag.RecoveryRadius > 0, "air_group.recovery_radius must be > 0");
            DataYaml.Require(id, ag.RearmSeconds >= 0, "air_group.rearm_seconds must be >= 0");
            // The marshal ring must lie strictly outside the recovery ring. The defaults, 1500 and
            // 250, satisfy this.
            DataYaml.Require(id, ag.MarshalRadius > ag.RecoveryRadius,
                "air_group.marshal_radius must be > air_group.recovery_radius");
            // The angle is in radians. The default 0.5 and pi itself both pass, while 0 or 4 fail.
            DataYaml.Require(id, ag.LaunchWind.MaxOffAngle is > 0 and <= Math.PI,
                "air_group.launch_wind.max_off_angle must be in (0, pi]");
            DataYaml.Require(id, ag.LaunchWind.MinSpeed >= 0, "air_group.launch_wind.min_speed must be >= 0");
            DataYaml.Require(id, ag.Deck.SpotSpacing >= 0, "air_group.deck.spot_spacing must be >= 0");
        }
        else
        {
            DataYaml.Require(id, spec.AirGroup is null, $"class {spec.Class} must not have an air_group block");
        }
        // Subsystem names come from the dictionary keys, so only hit chance is range-checked. The
        // damaged speed and turn factors are not checked.
        foreach (var (name, f) in spec.Subsystems)
            DataYaml.Require(id, f.HitChance is >= 0 and <= 1,
                $"subsystem '{name}': hit_chance must be in [0, 1]");
        // Sweep is optional. When it is absent CanSweep is false and these checks are skipped.
        if (spec.Sweep is { } sweep)
        {
            DataYaml.Require(id, sweep.Radius > 0, "sweep.radius must be > 0 (m)");
            DataYaml.Require(id, sweep.SecondsPerMine > 0, "sweep.seconds_per_mine must be > 0 (s per mine)");
        }
        // Ammo-carrier manifest: class -> carried rounds (aviation Stock pattern). A non-empty class
        // id and a positive count; magazine/refill semantics, not this loader.
        foreach (var (cls, count) in spec.AmmoPool)
        {
            DataYaml.Require(id, cls.Length > 0, "ammo_pool: ammo-class id must be non-empty");
            DataYaml.Require(id, count > 0, $"ammo_pool '{cls}': count must be > 0 (rounds carried)");
        }
        // The profile is optional. Its magazine fields and each burst's fx are also optional, but
        // when given they may not be empty or non-positive.
        if (spec.ExplosionProfile is { } profile)
        {
            DataYaml.Require(id, profile.Fx.Length > 0, "explosion_profile.fx must be a non-empty scene id");
            DataYaml.Require(id, profile.Scale > 0, "explosion_profile.scale must be > 0");
            DataYaml.Require(id, profile.MagazineFx is null || profile.MagazineFx.Length > 0,
                "explosion_profile.magazine_fx, when set, must be a non-empty scene id");
            DataYaml.Require(id, profile.MagazineScale is null || profile.MagazineScale > 0,
                "explosion_profile.magazine_scale, when set, must be > 0");
            // The index goes into each message so a bad burst can be found in the list. Burst
            // offsets are not checked.
            for (var i = 0; i < profile.SecondaryBursts.Count; i++)
            {
                var burst = profile.SecondaryBursts[i];
                DataYaml.Require(id, burst.Delay >= 0, $"explosion_profile.secondary_bursts[{i}].delay must be >= 0 (s)");
                DataYaml.Require(id, burst.Scale > 0, $"explosion_profile.secondary_bursts[{i}].scale must be > 0");
                DataYaml.Require(id, burst.Fx is null || burst.Fx.Length > 0,
                    $"explosion_profile.secondary_bursts[{i}].fx, when set, must be a non-empty scene id");
            }
        }
        // seen collects hardpoint ids across the loop. HashSet.Add returns false for a repeat,
        // which turns the second use of an id into a duplicate error.
        var seen = new HashSet<string>();
        foreach (var h in spec.Hardpoints)
        {
            DataYaml.Require(id, h.HitChance is >= 0 and <= 1,
                $"hardpoint '{h.Id}': hit_chance must be in [0, 1]");
            DataYaml.Require(id, h.Id.Length > 0, "hardpoint id is required");
            DataYaml.Require(id, seen.Add(h.Id), $"duplicate hardpoint id '{h.Id}'");
            DataYaml.Require(id, h.Size > 0, $"hardpoint '{h.Id}': size must be > 0");
            DataYaml.Require(id, h.Compatible.Count > 0, $"hardpoint '{h.Id}': compatible list is empty");
            // A hardpoint may be left unarmed with a null mounted. When set, the weapon id must
            // appear exactly as written in compatible.
            DataYaml.Require(id, h.Mounted == null || h.Compatible.Contains(h.Mounted),
                $"hardpoint '{h.Id}': mounted weapon '{h.Mounted}' is not in its compatible list");
        }
    }
}

/// <summary>
/// Mutable holder filled by deserialization. The computed members derive their values from Class,
/// Medium, Draft, Hull and Sweep.
/// </summary>
public sealed class VesselSpec
{
    public int Schema { get; set; }
    public string Id { get; internal set; } = "";
    public string Class { get; set; } = "";
    public bool IsEmplacement => Class == "emplacement";

    /// <summary>The ground medium ("sea"/"ground").</summary>
    public string Medium { get; set; } = "sea";
    /// <summary>True for the ground domain — class vehicle. Loader enforces they agree.</summary>
    public bool IsGround => Medium == "ground";
    /// <summary>
    /// Covers both emplacements and ground vehicles, and controls the draft rule in Validate.
    /// </summary>
    public bool IsLandBased => IsEmplacement || IsGround;
    public string DisplayName { get; set; } = "";
    public int ArmorClass { get; set; } = -1;
    public double Tonnage { get; set; }
    public double HullHp { get; set; }
    public HullSpec Hull { get; set; } = new();
    public double MastHeight { get; set; } = 12.0;
    public double ProfileHeight { get; set; } = 8.0;

    /// <summary>Draft in metres below the waterline. Null ⇒ derived
    /// from beam by <see cref="DefaultDraftBeamFraction"/>.</summary>
    public double? Draft { get; set; }
    public const double DefaultDraftBeamFraction = 0.35;
    /// <summary>
    /// Example: beam 10 with no draft gives 10 × 0.35 = 3.5 m.
    /// </summary>
    public double EffectiveDraft => Draft ?? Hull.Beam * DefaultDraftBeamFraction;

    public MobilitySpec Mobility { get; set; } = new();
    public CrewSpec Crew { get; set; } = new();
    public DiveSpec? Dive { get; set; }
    public AirGroupSpec? AirGroup { get; set; }
    public Dictionary<string, SubsystemSpec> Subsystems { get; set; } = new();
    public FloodingSpec Flooding { get; set; } = new();
    public SensorsSpec Sensors { get; set; } = new();
    public NoiseSpec Noise { get; set; } = new();
    public SweepSpec? Sweep { get; set; }
    public bool CanSweep => Sweep != null;
    public List<HardpointSpec> Hardpoints { get; set; } = new();
    /// <summary>
    /// Keyed by ammo class id; each value is the number of rounds carried, which Validate requires
    /// to be positive.
    /// </summary>
    public Dictionary<string, int> AmmoPool { get; set; } = new();
    public ExplosionProfileSpec? ExplosionProfile { get; set; }

    public sealed class HullSpec { public double Length { get; set; } public double Beam { get; set; } }
    public sealed class SweepSpec { public double Radius { get; set; } public double SecondsPerMine { get; set; } }
    public sealed class ExplosionProfileSpec
    {
        /// <summary>
        /// These defaults apply once an explosion_profile block exists but leaves fx or scale out.
        /// </summary>
        public string Fx { get; set; } = "explosion_surface";
        public double Scale { get; set; } = 3.0;
        public string? MagazineFx { get; set; }
        public double? MagazineScale { get; set; }
        public List<SecondaryBurstSpec> SecondaryBursts { get; set; } = new();
    }
    public sealed class SecondaryBurstSpec
    {
        public double Delay { get; set; }
        public string? Fx { get; set; }
        public double Scale { get; set; } = 1.0;
        public OffsetSpec Offset { get; set; } = new();
    }
    public sealed class OffsetSpec { public double X { get; set; } public double Y { get; set; } public double Z { get; set; } }
    public sealed class MobilitySpec
    {
        public double MaxSpeed { get; set; }
        public double? MaxSpeedSubmerged { get; set; }
        public double Acceleration { get; set; }
        public double TurnRate { get; set; }
        /// <summary>Vehicle only: rise/run grade at which it stalls.</summary>
        public double MaxGrade { get; set; } = 0.5;
    }
    public sealed class DiveSpec { public double PeriscopeDepth { get; set; } public double MaxDepth { get; set; } public double DiveRate { get; set; } }
    public sealed class CrewSpec { public int Complement { get; set; } public double DeckManSeconds { get; set; } = 8.0; }
    public sealed class SubsystemSpec { public double? DamagedSpeedFactor { get; set; } public double? DamagedTurnFactor { get; set; } public double HitChance { get; set; } }
    public sealed class FloodingSpec { public double ContainmentRate { get; set; } }
    public sealed class SensorsSpec { public double Lookout { get; set; } public double Hydrophone { get; set; } public double ActiveSonar { get; set; } }
    public sealed class NoiseSpec { public double Base { get; set; } public double IdleFraction { get; set; } public double SubmergedFactor { get; set; } = 1.0; }
    public sealed class HardpointSpec { public string Id { get; set; } = ""; public int Size { get; set; } public List<string> Compatible { get; set; } = new(); public string? Mounted { get; set; } public double HitChance { get; set; } }

    public sealed class AirGroupSpec
    {
        public Dictionary<string, int> Stock { get; set; } = new();
        public int DeckSpots { get; set; }
        public double LaunchCadenceSeconds { get; set; }
        public double TakeoffRollSeconds { get; set; }
        public double RecoveryRadius { get; set; } = 250.0;
        public double RearmSeconds { get; set; } = 45.0;
        public double MarshalRadius { get; set; } = 1500.0;
        public LaunchWindSpec LaunchWind { get; set; } = new();
        public DeckSpec Deck { get; set; } = new();
        /// <summary>
        /// The launch wind defaults are 0.5 rad off-angle and a minimum speed of 4.0. Both satisfy
        /// Validate's ranges.
        /// </summary>
        public sealed class LaunchWindSpec { public double MaxOffAngle { get; set; } = 0.5; public double MinSpeed { get; set; } = 4.0; }
        public sealed class DeckSpec { public double ForwardOffset { get; set; } public double SpotSpacing { get; set; } public double HeadingOffset { get; set; } }
    }
}
