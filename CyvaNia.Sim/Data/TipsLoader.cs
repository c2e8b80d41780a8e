using System.IO;
using System.Linq;

namespace CyvaNia.Sim.Data;

/// <summary>
/// Loads and validates a contextual-tips file, <c>data/tips.yaml</c>.
/// </summary>
public static class TipsLoader
{
    /// <summary>The tips schema this loader understands.</summary>
    public const int SupportedSchema = 1;

    /// <summary>Cockpit-voice channels a tip may fire on. Allowlist, fail-loud.</summary>
    private static readonly string[] KnownCategories =
        ["helm", "stealth", "weapons", "detection", "survival", "campaign", "world"];

    /// <summary>Unlock tiers.</summary>
    private static readonly string[] KnownUnlocks = ["default", "late"];

    /// <summary>Loads and validates a tips file from disk.</summary>
    public static TipsSpec LoadFile(string path) =>
        Load(File.ReadAllText(path), Path.GetFileNameWithoutExtension(path));

    /// <summary>
    /// Validates a tips document.
    /// </summary>
    /// <exception cref="DataException">Unsupported schema, no tips, a duplicate id, an unknown
    /// category or unlock tier, or a missing text.</exception>
    public static TipsSpec Load(string yaml, string id)
    {
        var spec = DataYaml.Deserialize<TipsSpec>(yaml, id);
        Validate(spec, id);
        return spec;
    }

    private static void Validate(TipsSpec spec, string id)
    {
        // The schema must match exactly; any other number is rejected.
        DataYaml.Require(id, spec.Schema == SupportedSchema,
            $"schema is {spec.Schema}; this build supports schema {SupportedSchema} only");
        // An empty file is always a mistake.
        DataYaml.Require(id, spec.Tips.Count > 0, "at least one tip is required");

        // The default string comparer is ordinal and case-sensitive, so "Helm1" and "helm1" are
        // distinct ids.
        var seen = new HashSet<string>();
        foreach (var tip in spec.Tips)
        {
            // The id is checked before the other rules so that later messages can name the tip.
            DataYaml.Require(id, tip.Id.Length > 0, "tip id is required");
            DataYaml.Require(id, seen.Add(tip.Id), $"duplicate tip id '{tip.Id}'");
            // The lookup is case-sensitive: "Helm" is rejected even though "helm" is allowed.
            DataYaml.Require(id, KnownCategories.Contains(tip.Category),
                $"tip '{tip.Id}' category '{tip.Category}' is not one of: {string.Join(", ", KnownCategories)}");
            DataYaml.Require(id, KnownUnlocks.Contains(tip.Unlock),
                $"tip '{tip.Id}' unlock '{tip.Unlock}' is not one of: {string.Join(", ", KnownUnlocks)}");
            DataYaml.Require(id, tip.Text.Length > 0, $"tip '{tip.Id}' text is required");
        }
    }
}
