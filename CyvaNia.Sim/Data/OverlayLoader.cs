using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyvaNia.Sim.Data;

/// <summary>
/// Loads and validates a YAML balance/modding overlay: numeric overrides on the
/// engine's own authored specs by id, resolved against static field paths
/// (<see cref="OverlayField"/>).
/// </summary>
public static class OverlayLoader
{
    /// <summary>The overlay schema this build understands.</summary>
    public const int SupportedSchema = 1;

    /// <summary>Loads an overlay from a file path.</summary>
    public static IReadOnlyList<SpecOverride> LoadFile(string path) =>
        Load(File.ReadAllText(path), Path.GetFileNameWithoutExtension(path));

    /// <summary>
    /// Validates an overlay document, returning its overrides — grouped by target kind,
    /// each kind's entries ordered by spec id then field path.
    /// </summary>
    /// <exception cref="DataException">
    /// Unsupported schema, an empty overlay, or any field path that doesn't resolve
    /// against its target kind.
    /// </exception>
    public static IReadOnlyList<SpecOverride> Load(string yaml, string id)
    {
        var doc = DataYaml.Deserialize<OverlaySpec>(yaml, id);
        // The test is exact equality, so older schemas are rejected as well as newer ones.
        DataYaml.Require(id, doc.Schema == SupportedSchema,
            $"schema is {doc.Schema}; this build supports schema {SupportedSchema} only");

        var overrides = new List<SpecOverride>();
        // Weapon overrides always precede vessel overrides in the returned list.
        Flatten(id, doc.Weapons, OverlayTargetKind.Weapon, overrides);
        Flatten(id, doc.Vessels, OverlayTargetKind.Vessel, overrides);
        // This is checked after both kinds are flattened, so spec ids whose field maps are all
        // empty still fail.
        DataYaml.Require(id, overrides.Count > 0,
            "overlay declares no overrides (an empty overlay is almost certainly a mistake)");
        return overrides;
    }

    /// <summary>
    /// Flattens one kind's nested <c>id → {path → value}</c> YAML into an explicit,
    /// deterministically ordered <see cref="SpecOverride"/> list, validating every path
    /// resolves as it goes.
    /// </summary>
    private static void Flatten(
        string id,
        Dictionary<string, Dictionary<string, double>> targets,
        OverlayTargetKind kind,
        List<SpecOverride> into)
    {
        var root = OverlayField.RootType(kind);
        // Ordinal ordering makes the list independent of YAML key order and the machine culture.
        foreach (var (specId, fields) in targets.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            foreach (var (path, value) in
                fields.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                // The resolved chain is discarded; the call only makes a bad path throw. Because
                // Load throws as a whole, a bad path rejects the entire overlay.
                OverlayField.Resolve(root, path, id);
                into.Add(new SpecOverride(kind, specId, path, value));
            }
        }
    }
}
