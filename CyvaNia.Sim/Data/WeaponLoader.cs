/*
 * Reads one weapon YAML document into a WeaponSpec and checks it against schema 2. LoadFile takes
 * the id from the file name, and Load deserializes through DataYaml, stamps the id, then runs
 * Validate. Validate first checks the fields every weapon shares. It then uses the type string to
 * require the torpedo, depth_charge or mine block on its own type and reject it on the others. The
 * aa and gun blocks are optional but allowed only on guns, and a gun's ammo loadout is checked
 * variant by variant through ValidateAmmoVariant.
 */
using YamlDotNet.Serialization;

namespace CyvaNia.Sim.Data;

/// <summary>
/// Manual-mapping loader for <c>data/weapons/*.yaml</c>. Parses YAML into
/// <see cref="WeaponSpec"/> and runs structural
/// validation (throws DataException — a load-phase error by design). Does NOT bind names
/// to the loaded content set — that is <c>ContentServices</c>' labelled startup pass (run-phase).
/// </summary>
public static class WeaponLoader
{
    public const int SupportedSchema = 2;

    /// <summary>Load and validate one weapon file. Id is the filename stem.</summary>
    public static WeaponSpec LoadFile(string path)
    {
        var id = Path.GetFileNameWithoutExtension(path);
        return Load(File.ReadAllText(path), id);
    }

    public static WeaponSpec Load(string yaml, string id)
    {
        var spec = DataYaml.Deserialize<WeaponSpec>(yaml, id);
        // The id is set from the filename stem before Validate, which quotes it in every message.
        spec.Id = id;
        Validate(spec);
        return spec;
    }

    static readonly string[] KnownTypes = { "torpedo", "gun", "depth_charge", "mine" };
    /// <summary>
    /// Taken from WeaponSpec.MineSpec constants, so the loader and the later Bottom comparison use
    /// the same strings.
    /// </summary>
    static readonly string[] KnownMineKinds = { WeaponSpec.MineSpec.Bottom, WeaponSpec.MineSpec.Magnetic };

    /// <summary>
    /// A null variant means it was not declared and is skipped; Validate checks separately that at
    /// least one of ap or he exists. The name argument only builds the key path in messages, e.g.
    /// gun.ammo.he.muzzle_velocity.
    /// </summary>
    static void ValidateAmmoVariant(string id, string name, WeaponSpec.AmmoVariantSpec? variant)
    {
        if (variant == null)
            return;
        DataYaml.Require(id, variant.AmmoType.Length > 0,
            $"gun.ammo.{name}.ammo_type is required (pool class id)");
        DataYaml.Require(id, variant.MuzzleVelocity > 0,
            $"gun.ammo.{name}.muzzle_velocity must be > 0 (m/s)");
        DataYaml.Require(id, variant.Damage.Penetration >= 0,
            $"gun.ammo.{name}.damage.penetration must be >= 0");
        DataYaml.Require(id, variant.Damage.Amount > 0,
            $"gun.ammo.{name}.damage.amount must be > 0");
    }
    static readonly string[] KnownModes = { "auto", "targeted", "direct" };

    static void Validate(WeaponSpec spec)
    {
        var id = spec.Id;
        DataYaml.Require(id, spec.Schema == SupportedSchema,
            $"schema is {spec.Schema}; this build supports schema {SupportedSchema} only");
        DataYaml.Require(id, KnownTypes.Contains(spec.Type),
            $"type '{spec.Type}' is not one of: {string.Join(", ", KnownTypes)}");
        DataYaml.Require(id, spec.DisplayName.Length > 0, "display_name is required");
        DataYaml.Require(id, spec.Caliber > 0, "caliber must be > 0 (metres)");
        DataYaml.Require(id, spec.Size > 0, "size must be > 0");
        DataYaml.Require(id, spec.Crew.Operators > 0, "crew.operators must be > 0");
        DataYaml.Require(id, spec.Tubes > 0, "tubes must be > 0");
        // Every tube must start loaded: 4 tubes with 4 rounds passes, while 3 rounds fails.
        DataYaml.Require(id, spec.Ammo >= spec.Tubes, "ammo must be >= tubes (loaded rounds count)");
        DataYaml.Require(id, spec.ReloadSeconds > 0, "reload_seconds must be > 0");
        DataYaml.Require(id, spec.Damage.Penetration >= 0, "damage.penetration must be >= 0");
        DataYaml.Require(id, spec.Damage.Amount > 0, "damage.amount must be > 0");
        if (spec.Type == "torpedo")
        {
            DataYaml.Require(id, spec.Torpedo != null, "type torpedo requires the torpedo block");
            DataYaml.Require(id, spec.Torpedo is { Speed: > 0 }, "torpedo.speed must be > 0");
            DataYaml.Require(id, spec.Torpedo is { Range: > 0 }, "torpedo.range must be > 0");
            DataYaml.Require(id, spec.Torpedo is { RunDepth: > 0 }, "torpedo.run_depth must be > 0 (m below surface)");
            DataYaml.Require(id, spec.Torpedo is { TurnRate: > 0 }, "torpedo.turn_rate must be > 0 (rad/s, routed steering)");
            if (spec.Torpedo!.Seeker is { } seeker)
            {
                DataYaml.Require(id, seeker.AcquisitionRange > 0, "torpedo.seeker.acquisition_range must be > 0 (m)");
            }
        }
        else
        {
            DataYaml.Require(id, spec.Torpedo == null, $"type {spec.Type} must not have a torpedo block");
        }
        if (spec.Aa is { } aa)
        {
            DataYaml.Require(id, spec.Type == "gun", "the aa block is only valid on type gun");
            DataYaml.Require(id, aa.Range > 0, "aa.range must be > 0 (m)");
            DataYaml.Require(id, aa.RoundsPerSecond > 0, "aa.rounds_per_second must be > 0");
            // Zero is excluded but 1 is allowed, so 0.05 passes and 0 fails.
            DataYaml.Require(id, aa.HitChance > 0 && aa.HitChance <= 1, "aa.hit_chance must be in (0, 1]");
            DataYaml.Require(id, aa.Damage > 0, "aa.damage must be > 0");
            DataYaml.Require(id, aa.Barrels >= 1, "aa.barrels must be >= 1");
        }
        if (spec.Gun is { } g)
        {
            DataYaml.Require(id, spec.Type == "gun", "the gun block is only valid on type gun");
            DataYaml.Require(id, g.Range > 0, "gun.range must be > 0 (m)");
            DataYaml.Require(id, g.HitChance > 0 && g.HitChance <= 1, "gun.hit_chance must be in (0, 1]");
            DataYaml.Require(id, g.MuzzleVelocity > 0, "gun.muzzle_velocity must be > 0 (m/s)");
            if (g.Ammo is { } loadout)
            {
                // The next three checks together require that default names ap or he and that the
                // named variant is declared.
                DataYaml.Require(id, loadout.Ap != null || loadout.He != null,
                    "gun.ammo must declare at least one of ap / he");
                DataYaml.Require(id, loadout.Default is "ap" or "he",
                    $"gun.ammo.default '{loadout.Default}' is not one of: ap, he");
                // Example: default ap with only he declared fails here.
                DataYaml.Require(id, loadout.Default != "ap" || loadout.Ap != null,
                    $"gun.ammo.default '{loadout.Default}' names a variant that is not declared");
                DataYaml.Require(id, loadout.Default != "he" || loadout.He != null,
                    $"gun.ammo.default '{loadout.Default}' names a variant that is not declared");
                ValidateAmmoVariant(id, "ap", loadout.Ap);
                ValidateAmmoVariant(id, "he", loadout.He);
            }
        }
        // An empty default_mode skips the check, which makes the field optional. Any non-empty
        // value must match one of the known modes exactly.
        if (spec.DefaultMode.Length > 0)
        {
            DataYaml.Require(id, KnownModes.Contains(spec.DefaultMode),
                $"default_mode '{spec.DefaultMode}' is not one of: {string.Join(", ", KnownModes)}");
        }
        if (spec.Type == "depth_charge")
        {
            DataYaml.Require(id, spec.DepthCharge != null, "type depth_charge requires the depth_charge block");
            DataYaml.Require(id, spec.DepthCharge is { SinkRate: > 0 }, "depth_charge.sink_rate must be > 0");
            DataYaml.Require(id, spec.DepthCharge is { BlastRadius: > 0 }, "depth_charge.blast_radius must be > 0");
            // Zero is accepted and, per the message, means the charge is only dropped.
            DataYaml.Require(id, spec.DepthCharge is { ThrowVelocity: >= 0 },
                "depth_charge.throw_velocity must be >= 0 (0 = drop-only)");
        }
        else
        {
            DataYaml.Require(id, spec.DepthCharge == null, $"type {spec.Type} must not have a depth_charge block");
        }
        if (spec.Type == "mine")
        {
            DataYaml.Require(id, spec.Mine != null, "type mine requires the mine block");
            var m = spec.Mine!;
            DataYaml.Require(id, KnownMineKinds.Contains(m.Kind),
                $"mine.kind '{m.Kind}' is not one of: {string.Join(", ", KnownMineKinds)}");
            DataYaml.Require(id, m.TriggerRadius > 0, "mine.trigger_radius must be > 0 (m)");
            DataYaml.Require(id, m.BlastRadius > 0, "mine.blast_radius must be > 0 (m)");
            DataYaml.Require(id, m.ArmingSeconds >= 0, "mine.arming_seconds must be >= 0 (s)");
            // Kind has already been matched against the two known kinds, so the else branch covers
            // magnetic mines only.
            if (m.Kind == WeaponSpec.MineSpec.Bottom)
            {
                DataYaml.Require(id, m.MaxLayDepth > 0, "mine.max_lay_depth must be > 0 (m) for a bottom mine (shallow-water lay limit)");
            }
            else
            {
                // Only magnetic mines must set attraction radius, drift speed and depth; for
                // bottom mines these fields are not checked.
                DataYaml.Require(id, m.AttractionRadius > 0, "mine.attraction_radius must be > 0 (m) for a magnetic mine");
                DataYaml.Require(id, m.DriftSpeed > 0, "mine.drift_speed must be > 0 (m/s) for a magnetic mine");
                DataYaml.Require(id, m.Depth > 0, "mine.depth must be > 0 (m below surface) for a magnetic roving mine");
            }
        }
        else
        {
            DataYaml.Require(id, spec.Mine == null, $"type {spec.Type} must not have a mine block");
        }
    }
}
