using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using YamlDotNet.Serialization;

namespace CyvaNia.Sim.Data;

/// <summary>
/// Parses and validates a biome definition file (<c>data/biomes/*.yaml</c>,
/// schema 1). Pure logic: YAML text in
/// a validated <see cref="BiomeSpec"/> out — the caller reads the file and
/// hands the text here, so this library stays testable from plain .NET.
/// <para>
/// Flora and rock meshes are stored verbatim — the loader validates
/// only that each mesh is a <c>res://</c> path.
/// </para>
/// <para>
/// The loader does <b>not</b> know the set of registered biome ids, so
/// resolving biome ids referenced elsewhere is left to the callers that see
/// both tables.
/// </para>
/// <para>
/// Biome terrain defaults layer UNDER an authored map <c>terrain_gen</c>
/// params block, per key; <see cref="ApplyTerrainDefaults"/> is the pure
/// mechanism.
/// </para>
/// <para>
/// Authored-versus-absent is decidable only from the raw YAML, so
/// <see cref="ApplyTerrainDefaults"/> takes the map's authored key SET, not
/// its spec. <see cref="AuthoredTerrainParamKeys"/> is the YAML read of that
/// set.
/// </para>
/// </summary>
public static class BiomeLoader
{
    /// Schema revision this build understands.
    public const int SupportedSchema = 1;
    private const string MeshPrefix = "res://";
    /// <summary>
    /// Biome lore must name a place entry. The check below also rejects the bare prefix with
    /// nothing after it.
    /// </summary>
    private const string LorePrefix = "lore_place_";

    /// Reads and validates one biome file; the id is the file name sans
    /// ".yaml".
    public static BiomeSpec LoadFile(string path) =>
        Load(File.ReadAllText(path), Path.GetFileNameWithoutExtension(path));

    public static BiomeSpec Load(string yaml, string fileId)
    {
        // Deserialize throws DataException on bad YAML or an empty file, so Validate always
        // receives a non-null spec.
        var spec = DataYaml.Deserialize<BiomeSpec>(yaml, fileId);
        Validate(spec, fileId);
        return spec;
    }

    /// Every <c>*.yaml</c> under <paramref name="dir"/>, validated, keyed by
    /// id, in ordinal file-name order — any failure aborts the call (no
    /// partially populated collection).
    public static IReadOnlyDictionary<string, BiomeSpec> LoadDirectory(string dir)
    {
        // Any throw in the loop ends the call before this dictionary is returned, so a caller
        // never sees a partly filled result.
        var specs = new Dictionary<string, BiomeSpec>(StringComparer.Ordinal);
        // Files go in ordinal name order, so when several files are bad, the same one is reported
        // first on every machine.
        foreach (var file in Directory.GetFiles(dir, "*.yaml")
                     .OrderBy(f => f, StringComparer.Ordinal))
        {
            var spec = LoadFile(file);
            // TryAdd turns a repeated id into a DataException rather than the ArgumentException
            // that Add would raise.
            DataYaml.Require(spec.Id, specs.TryAdd(spec.Id, spec), "duplicate biome id");
        }
        return specs;
    }

    /// The terrain params in a fixed order, keyed by their YAML name —
    /// getter, and setter onto a params spec.
    private static readonly
        (string Key,
        Func<BiomeTerrainDefaultsSpec, double?> Get,
        Action<MissionSpec.TerrainGenParamsSpec, double> Set)[] TerrainParams =
    {
        ("center_x",
            d => d.CenterX, (p, v) => p.CenterX = v),
        ("center_y",
            d => d.CenterY, (p, v) => p.CenterY = v),
        ("radius",
            d => d.Radius, (p, v) => p.Radius = v),
        ("peak",
            d => d.Peak, (p, v) => p.Peak = v),
        ("detail",
            d => d.Detail, (p, v) => p.Detail = v),
        ("noise_scale",
            d => d.NoiseScale, (p, v) => p.NoiseScale = v),
        ("octaves",
            d => d.Octaves, (p, v) => p.Octaves = v),
        ("shelf_depth",
            d => d.ShelfDepth, (p, v) => p.ShelfDepth = v),
        ("shelf_width",
            d => d.ShelfWidth, (p, v) => p.ShelfWidth = v),
        ("sea_depth",
            d => d.SeaDepth, (p, v) => p.SeaDepth = v),
        ("rocks",
            d => d.Rocks, (p, v) => p.Rocks = v),
        ("flora",
            d => d.Flora, (p, v) => p.Flora = v),
    };

    /// Plain YAML reader for probing keys — no naming convention, so keys
    /// arrive exactly as authored.
    private static readonly IDeserializer KeyProbe = new DeserializerBuilder().Build();

    /// The layering rule of the class summary, on plain values:
    /// every present <paramref name="biome"/> default whose key is absent
    /// from the map's <paramref name="authoredKeys"/> (from
    /// <see cref="AuthoredTerrainParamKeys"/>) overwrites the like-named
    /// scalar on <paramref name="into"/>; everything else is left untouched.
    /// Authored always wins, per key.
    public static void ApplyTerrainDefaults(
        BiomeSpec biome,
        MissionSpec.TerrainGenParamsSpec into,
        IReadOnlySet<string> authoredKeys)
    {
        // Example: the map authors only radius, and the biome sets radius 900 and peak 120. Radius
        // keeps the map's value and peak becomes 120. Every key the biome leaves null keeps
        // whatever into already holds.
        foreach (var (key, get, set) in TerrainParams)
        {
            // Keys match ordinally against the YAML names in TerrainParams, so a key spelt
            // differently in the map (e.g. "centerX") does not count as authored.
            if (!authoredKeys.Contains(key) &&
                get(biome.TerrainDefaults) is { } value)
            {
                set(into, value);
            }
        }
    }

    /// The map's authored <c>terrain_gen</c> → <c>params</c> key set, read
    /// from the RAW mission YAML (see the class summary).
    internal static IReadOnlySet<string> AuthoredTerrainParamKeys(string missionYaml)
    {
        var authored = new HashSet<string>(StringComparer.Ordinal);
        // A missing level, or a level that is a scalar or a list rather than a mapping, makes
        // Child yield null, and the result is an empty set. An empty document deserializes to null
        // and ends the same way.
        var doc = Child(KeyProbe.Deserialize<object>(missionYaml), "map");
        doc = Child(doc, "terrain_gen");
        doc = Child(doc, "params");
        if (doc is IDictionary<object, object> keys)
        {
            foreach (var k in keys.Keys)
            {
                // Non-string keys are skipped and never count as authored.
                if (k is string name) authored.Add(name);
            }
        }
        return authored;
    }

    private static object? Child(object? node, string key) =>
        node is IDictionary<object, object> map && map.TryGetValue(key, out var child)
            ? child
            : null;

    private static void Validate(BiomeSpec spec, string fileId)
    {
        // Schema is checked first, so a file of another revision reports that rather than a field
        // error from a shape this build misreads.
        DataYaml.Require(fileId, spec.Schema == SupportedSchema,
            $"schema is {spec.Schema}; this build supports schema {SupportedSchema} only");
        DataYaml.Require(fileId, spec.Id == fileId,
            $"id '{spec.Id}' must be '{fileId}' (the file name is the id)");
        DataYaml.Require(fileId, spec.DisplayName.Trim().Length > 0,
            "display_name is required");
        // Only the shape of the lore id is checked here, not that the entry
        // exists.
        DataYaml.Require(fileId,
            spec.Lore.StartsWith(LorePrefix, StringComparison.Ordinal) &&
            spec.Lore.Length > LorePrefix.Length,
            $"lore '{spec.Lore}' must be a place entry id " +
            $"('{LorePrefix}…' in data/lore/)");

        // An absent colour arrives as the spec default "" and fails here, so every palette and
        // water colour must be authored.
        Colour(fileId, "palette.seabed", spec.Palette.Seabed);
        Colour(fileId, "palette.shelf", spec.Palette.Shelf);
        Colour(fileId, "palette.shore", spec.Palette.Shore);
        Colour(fileId, "palette.lowland", spec.Palette.Lowland);
        Colour(fileId, "palette.slope", spec.Palette.Slope);
        Colour(fileId, "palette.peak", spec.Palette.Peak);
        Colour(fileId, "palette.foam", spec.Palette.Foam);
        Colour(fileId, "water.tint", spec.Water.Tint);
        Colour(fileId, "water.deep_tint", spec.Water.DeepTint);
        Colour(fileId, "water.fog", spec.Water.Fog);

        ValidateTerrainDefaults(spec.TerrainDefaults, fileId);

        ValidateFloraSet(spec.FloraSet, fileId);
        ValidateRockSet(spec.RockSet, fileId);
    }

    private static void ValidateTerrainDefaults(
        BiomeTerrainDefaultsSpec d, string fileId)
    {
        // Each check is skipped for an unset key. A NaN value fails every comparison, so it is
        // rejected.
        Bound(fileId, "radius", d.Radius, v => v > 0, "must be > 0");
        Bound(fileId, "peak", d.Peak, v => v > 0, "must be > 0");
        Bound(fileId, "detail", d.Detail, v => v >= 0, "must be >= 0");
        Bound(fileId, "noise_scale", d.NoiseScale, v => v > 0, "must be > 0");
        // Octaves is read as a double, so the floor test is what rejects a value like 3.5.
        Bound(fileId, "octaves", d.Octaves, v => v >= 1 && v <= 8 && v == Math.Floor(v),
            "must be an integer 1-8");
        Bound(fileId, "shelf_depth", d.ShelfDepth, v => v >= 0, "must be >= 0");
        Bound(fileId, "shelf_width", d.ShelfWidth, v => v > 0, "must be > 0");
        Bound(fileId, "sea_depth", d.SeaDepth, v => v > 0, "must be > 0");
        Bound(fileId, "rocks", d.Rocks, v => v >= 0 && v == Math.Floor(v),
            "must be a non-negative integer");
        Bound(fileId, "flora", d.Flora, v => v >= 0 && v == Math.Floor(v),
            "must be a non-negative integer");
        // The ordering is checked only when the biome sets both depths. A biome that sets one
        // leaves the pairing to whatever the map supplies.
        if (d.SeaDepth is { } sea && d.ShelfDepth is { } shelf)
        {
            DataYaml.Require(fileId, sea > shelf,
                "terrain_defaults sea_depth must be > shelf_depth");
        }
    }

    private static void ValidateFloraSet(
        List<BiomeFloraSpec>? set, string fileId)
    {
        // An omitted flora_set arrives as null and fails here; an explicit empty list passes.
        DataYaml.Require(fileId, set != null,
            "flora_set is required " +
            "(a biome with no flora authors an empty list explicitly)");
        var kinds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var flora in set!)
        {
            var where = $"flora_set '{flora.Kind}'";
            DataYaml.Require(fileId, flora.Kind.Trim().Length > 0,
                "flora_set kind is required");
            // HashSet.Add returns false on a repeat, so the second entry carrying a kind is the
            // one reported.
            DataYaml.Require(fileId, kinds.Add(flora.Kind),
                $"duplicate flora_set kind '{flora.Kind}'");
            DataYaml.Require(fileId, flora.Mesh.StartsWith(MeshPrefix, StringComparison.Ordinal),
                $"{where}: mesh '{flora.Mesh}' must be a '{MeshPrefix}' scene path");
            DataYaml.Require(fileId, flora.Weight > 0, where + ": weight must be > 0");
            DataYaml.Require(fileId, flora.VisibilityRange > 0,
                where + ": visibility_range must be > 0");
            // Equal heights fail, so a flora entry that omits both heights (both read as 0) is
            // rejected.
            DataYaml.Require(fileId, flora.MaxHeight > flora.MinHeight,
                where + ": max_height must be > min_height");
            DataYaml.Require(fileId, flora.MaxSlope > 0, where + ": max_slope must be > 0");
        }
    }

    private static void ValidateRockSet(List<BiomeRockSpec> set, string fileId)
    {
        DataYaml.Require(fileId, set.Count > 0, "rock_set must list at least one kind");
        var kinds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var rock in set)
        {
            DataYaml.Require(fileId, rock.Kind.Trim().Length > 0,
                "rock_set kind is required");
            DataYaml.Require(fileId, kinds.Add(rock.Kind),
                $"duplicate rock_set kind '{rock.Kind}'");
            DataYaml.Require(fileId, rock.Mesh.StartsWith(MeshPrefix, StringComparison.Ordinal),
                $"rock_set '{rock.Kind}': mesh '{rock.Mesh}' " +
                $"must be a '{MeshPrefix}' scene path");
            DataYaml.Require(fileId, rock.Weight > 0,
                $"rock_set '{rock.Kind}': weight must be > 0");
        }
    }

    private static void Bound(string fileId, string key, double? value,
        Func<double, bool> ok, string expectation)
    {
        if (value is { } v)
        {
            // The message names the key and the value read, e.g. "terrain_defaults octaves must be
            // an integer 1-8 (got 12)".
            DataYaml.Require(fileId, ok(v), $"terrain_defaults {key} {expectation} (got {v})");
        }
    }

    private static void Colour(string fileId, string key, string value)
    {
        // Example: "#1a2B3c" passes, since Uri.IsHexDigit takes both cases. "#abc" fails on length
        // and "1a2b3c7" fails on the missing '#'.
        DataYaml.Require(fileId,
            value.Length == 7 && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit),
            $"{key} '{value}' is not a #rrggbb colour");
    }
}
