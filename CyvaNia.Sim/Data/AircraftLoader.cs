using System.IO;

namespace CyvaNia.Sim.Data;

/// <summary>Loads and validates aircraft types (<c>data/aircraft/*.yaml</c>): classifies a
/// block by which of its actions it carries (dive bomb / torpedo drop / gun strafe / tail
/// gun), checks the resource coupling, and synthesizes a torpedo block's own projectile
/// weapon spec (schema v3).</summary>
public static class AircraftLoader
{
    /// <summary>The only aircraft schema this build understands.</summary>
    public const int SupportedSchema = 3;

    /// <summary>Every role a single aircraft block may carry.</summary>
    private static readonly string[] KnownRoles =
        ["patrol", "fighter", "torpedo_bomber", "dive_bomber", "scout"];

    public static AircraftSpec LoadFile(string path)
    {
        return Load(File.ReadAllText(path), Path.GetFileNameWithoutExtension(path));
    }

    public static AircraftSpec Load(string yaml, string id)
    {
        AircraftSpec spec = DataYaml.Deserialize<AircraftSpec>(yaml, id);
        // The Id must be set before Validate, which uses it as the error label. It must also be
        // set before Synthesize, which builds the torpedo weapon id from it.
        spec.Id = id;
        Validate(spec);
        // Synthesize runs only after Validate, so a torpedo block has passed its positive speed
        // and range checks before it is copied into a weapon spec.
        Synthesize(spec);
        return spec;
    }

    /// <summary>Checks a deserialized block: schema, vitals, fuel, role membership, and
    /// the role/field pairing (carried weapon vs. the role's action).</summary>
    private static void Validate(AircraftSpec spec)
    {
        string id = spec.Id;
        DataYaml.Require(id, spec.Schema == SupportedSchema,
            $"schema is {spec.Schema}; this build supports schema {SupportedSchema} only");
        DataYaml.Require(id, spec.DisplayName.Length > 0, "display_name is required");
        // Contains uses ordinal string equality, so "Fighter" or " fighter" fails. Because only
        // listed roles pass, the switch below covers every role and needs no default.
        DataYaml.Require(id, KnownRoles.Contains(spec.Role),
            $"role '{spec.Role}' is not one of: {string.Join(", ", KnownRoles)}");

        DataYaml.Require(id, spec.Speed > 0, "speed must be > 0 (m/s)");
        DataYaml.Require(id, spec.TurnRate > 0, "turn_rate must be > 0 (rad/s)");
        DataYaml.Require(id, spec.Hp > 0, "hp must be > 0");
        DataYaml.Require(id, spec.SightRange > 0, "sight_range must be > 0 (m)");
        // CruiseAltitude/ClimbRate default 120/10 (see AircraftSpec); validated like every
        // other vital so a config typo can't zero or invert them.
        DataYaml.Require(id, spec.CruiseAltitude > 0, "cruise_altitude must be > 0 (m)");
        DataYaml.Require(id, spec.ClimbRate > 0, "climb_rate must be > 0 (m/s)");

        // Fuel is declared non-null only through null!. A file without a fuel block deserializes
        // it as null, so the check must be explicit.
        DataYaml.Require(id, spec.Fuel != null, "a fuel block is required (schema v3)");
        DataYaml.Require(id, spec.Fuel!.SecondsAloft > 0, "fuel.seconds_aloft must be > 0 (s)");
        // A margin of 1 reserves exactly the trip-home fuel with nothing extra. Values below 1 are
        // refused.
        DataYaml.Require(id, spec.Fuel.RtbMargin >= 1, "fuel.rtb_margin must be >= 1");

        // Each armed role requires its own block and forbids the other two. The tail gun is
        // checked after the switch for every role except scout.
        switch (spec.Role)
        {
            case "patrol":
            case "dive_bomber":
                DataYaml.Require(id, spec.Bomb != null, $"role '{spec.Role}' requires a bomb block");
                DataYaml.Require(id, spec.Torpedo == null && spec.Guns == null, $"role '{spec.Role}' may only carry a bomb block");
                ValidateBomb(id, spec.Bomb!);
                break;
            case "torpedo_bomber":
                DataYaml.Require(id, spec.Torpedo != null, "role 'torpedo_bomber' requires a torpedo block");
                DataYaml.Require(id, spec.Bomb == null && spec.Guns == null, "role 'torpedo_bomber' may only carry a torpedo block");
                ValidateTorpedo(id, spec.Torpedo!);
                break;
            case "fighter":
                DataYaml.Require(id, spec.Guns != null, "role 'fighter' requires a guns block");
                DataYaml.Require(id, spec.Bomb == null && spec.Torpedo == null, "role 'fighter' may only carry a guns block");
                ValidateGuns(id, spec.Guns!);
                break;
            case "scout":
                // Scout is the only role that also forbids tail_gun.
                DataYaml.Require(id, spec.Bomb == null && spec.Torpedo == null && spec.Guns == null && spec.TailGun == null,
                    "role 'scout' carries no weapons (minimal arms)");
                break;
        }

        // tail_gun is independent of the role weapon above — TailGun + Guns on a fighter is allowed.
        if (spec.TailGun != null)
            ValidateTailGun(id, spec.TailGun);
    }

    private static void ValidateBomb(string id, AircraftSpec.BombSpec bomb)
    {
        DataYaml.Require(id, bomb.Range > 0, "bomb.range must be > 0 (m)");
        DataYaml.Require(id, bomb.Damage.Penetration >= 0, "bomb.damage.penetration must be >= 0");
        DataYaml.Require(id, bomb.Damage.Amount > 0, "bomb.damage.amount must be > 0");
        DataYaml.Require(id, bomb.BlastRadius > 0, "bomb.blast_radius must be > 0 (m)");
        DataYaml.Require(id, bomb.Cooldown > 0, "bomb.cooldown must be > 0 (s)");
    }

    private static void ValidateTorpedo(string id, AircraftSpec.TorpedoDropSpec torpedo)
    {
        DataYaml.Require(id, torpedo.Speed > 0, "torpedo.speed must be > 0 (m/s)");
        DataYaml.Require(id, torpedo.Range > 0, "torpedo.range must be > 0 (m)");
        DataYaml.Require(id, torpedo.DropRange > 0, "torpedo.drop_range must be > 0 (m)");
        // Drop range is capped at the torpedo's run, so a torpedo released at the drop limit still
        // has range to cover that distance.
        DataYaml.Require(id, torpedo.DropRange <= torpedo.Range, "torpedo.drop_range must be <= torpedo.range");
        DataYaml.Require(id, torpedo.Damage.Penetration >= 0, "torpedo.damage.penetration must be >= 0");
        DataYaml.Require(id, torpedo.Damage.Amount > 0, "torpedo.damage.amount must be > 0");
        DataYaml.Require(id, torpedo.Cooldown > 0, "torpedo.cooldown must be > 0 (s)");
    }

    private static void ValidateGuns(string id, AircraftSpec.GunsSpec guns)
    {
        DataYaml.Require(id, guns.Range > 0, "guns.range must be > 0 (m)");
        DataYaml.Require(id, guns.RoundsPerSecond > 0, "guns.rounds_per_second must be > 0");
        // The relational pattern also rejects NaN, because NaN matches neither bound.
        DataYaml.Require(id, guns.AirHitChance is >= 0 and <= 1, "guns.air_hit_chance must be in [0, 1]");
        DataYaml.Require(id, guns.AirDamage > 0, "guns.air_damage must be > 0");
        DataYaml.Require(id, guns.SurfaceHitChance is >= 0 and <= 1, "guns.surface_hit_chance must be in [0, 1]");
        DataYaml.Require(id, guns.SurfaceDamage.Penetration >= 0, "guns.surface_damage.penetration must be >= 0");
        DataYaml.Require(id, guns.SurfaceDamage.Amount > 0, "guns.surface_damage.amount must be > 0");
    }

    /// <summary>Flat rear-arc defensive machine gun. arc_half_angle is deliberately permissive
    /// up to pi (a tail gun can cover the whole rear hemisphere plus the beam, and a near-360
    /// tail turret degrades toward whole-circle coverage) — everything else gets a sane floor.</summary>
    private static void ValidateTailGun(string id, AircraftSpec.TailGunSpec tail)
    {
        DataYaml.Require(id, tail.Range > 0, "tail_gun.range must be > 0 (m)");
        DataYaml.Require(id, tail.RoundsPerSecond > 0, "tail_gun.rounds_per_second must be > 0");
        DataYaml.Require(id, tail.HitChance is >= 0 and <= 1, "tail_gun.hit_chance must be in [0, 1]");
        DataYaml.Require(id, tail.Damage > 0, "tail_gun.damage must be > 0");
        // The upper bound here is inclusive, unlike launch_arc in AiLoader. A half-angle of π
        // covers the full circle behind and beside the airframe.
        DataYaml.Require(id, tail.ArcHalfAngle > 0 && tail.ArcHalfAngle <= Math.PI, "tail_gun.arc_half_angle must be in (0, pi]");
    }

    /// <summary>For a carried <c>torpedo</c> block: synthesize the torpedo projectile the
    /// drop attack spawns — a <c>type: torpedo, torpedo:{speed,range}, damage</c> spec —
    /// with its <see cref="WeaponSpec.Id"/> set to the aircraft's id plus <c>_torpedo</c>
    /// (nothing equips it; it is fabricated here, not read from data/weapons.yaml).</summary>
    private static void Synthesize(AircraftSpec spec)
    {
        AircraftSpec.TorpedoDropSpec? torpedo = spec.Torpedo;
        // Aircraft without a torpedo block return here and keep TorpedoWeapon null.
        if (torpedo == null)
            return;
        // Example: an aircraft loaded from tb_mk1.yaml gets a weapon with id "tb_mk1_torpedo".
        spec.TorpedoWeapon = new WeaponSpec
        {
            Id = spec.Id + "_torpedo",
            Type = "torpedo",
            DisplayName = spec.DisplayName + " torpedo",
            Torpedo = new WeaponSpec.TorpedoSpec { Speed = torpedo.Speed, Range = torpedo.Range },
            Damage = torpedo.Damage,
        };
    }
}
