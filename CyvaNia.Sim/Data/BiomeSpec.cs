using System.Collections.Generic;

namespace CyvaNia.Sim.Data;

/// <summary>
/// A parsed biome definition file (<c>data/biomes/*.yaml</c>,
/// schema 1). Mirrors the on-disk shape with
/// snake_case property names mapped by the deserializer.
/// </summary>
public sealed class BiomeSpec
{
    /// <summary>Schema revision of this file; must equal
    /// <see cref="BiomeLoader.SupportedSchema"/>.</summary>
    public int Schema { get; set; }

    /// <summary>
    /// Must equal the file name sans ".yaml"; the loader rejects anything else.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>
    /// A whitespace-only name is rejected.
    /// </summary>
    public string DisplayName { get; set; } = "";

    /// A place entry id, <c>lore_place_…</c>.
    public string Lore { get; set; } = "";

    /// <summary>
    /// The blocks default to instances holding "" colours, so an omitted block fails colour
    /// validation instead of causing a null dereference.
    /// </summary>
    public BiomePaletteSpec Palette { get; set; } = new();
    public BiomeWaterSpec Water { get; set; } = new();
    /// <summary>
    /// All null by default: a biome with no terrain_defaults layers nothing onto the map.
    /// </summary>
    public BiomeTerrainDefaultsSpec TerrainDefaults { get; set; } = new();
    /// <summary>
    /// An omitted flora_set arrives null and is rejected; an explicit empty list is a biome with no
    /// flora. An omitted rock_set arrives empty and is rejected; it needs at least one entry.
    /// </summary>
    public List<BiomeFloraSpec>? FloraSet { get; set; }
    public List<BiomeRockSpec> RockSet { get; set; } = new();
}

/// <summary>Seabed / land colour set; every value a <c>#rrggbb</c> string.</summary>
public sealed class BiomePaletteSpec
{
    public string Seabed { get; set; } = "";
    public string Shelf { get; set; } = "";
    public string Shore { get; set; } = "";
    public string Lowland { get; set; } = "";
    public string Slope { get; set; } = "";
    public string Peak { get; set; } = "";
    public string Foam { get; set; } = "";
}

/// <summary>Sea tint and fog colours; every value a <c>#rrggbb</c> string.</summary>
public sealed class BiomeWaterSpec
{
    public string Tint { get; set; } = "";
    public string DeepTint { get; set; } = "";
    public string Fog { get; set; } = "";
}

/// <summary>
/// The biome's preferred value for each
/// <see cref="MissionSpec.TerrainGenParamsSpec"/> key that the map does not
/// author — nullable because a biome author states only what the place
/// needs.
/// </summary>
public sealed class BiomeTerrainDefaultsSpec
{
    public double? CenterX { get; set; }
    public double? CenterY { get; set; }
    public double? Radius { get; set; }
    public double? Peak { get; set; }
    public double? Detail { get; set; }
    public double? NoiseScale { get; set; }
    /// <summary>
    /// Stored as a double, like the other defaults; the loader requires an integer from 1 to 8.
    /// </summary>
    public double? Octaves { get; set; }
    public double? ShelfDepth { get; set; }
    public double? ShelfWidth { get; set; }
    public double? SeaDepth { get; set; }
    /// <summary>
    /// Counts; the loader requires non-negative integers here and for Flora.
    /// </summary>
    public double? Rocks { get; set; }
    public double? Flora { get; set; }
}

/// <summary>One entry of a biome's flora vocabulary — a mesh scene
/// and its placement values.</summary>
public sealed class BiomeFloraSpec
{
    /// <summary>A res:// scene path — validated as res:// only.</summary>
    public string Mesh { get; set; } = "";

    /// <summary>
    /// Absent numbers read as 0, which fails the weight, visibility_range and max_slope checks.
    /// </summary>
    public double Weight { get; set; }
    public double VisibilityRange { get; set; }
    public double MinHeight { get; set; }
    public double MaxHeight { get; set; }
    public double MaxSlope { get; set; }

    /// Kind name (e.g. <c>kelp</c>) — unique within the set.
    public string Kind { get; set; } = "";
}

/// <summary>One entry of a biome's rock vocabulary — a mesh scene
/// and its placement weight.</summary>
public sealed class BiomeRockSpec
{
    /// <summary>A res:// scene path — validated as res:// only.</summary>
    public string Mesh { get; set; } = "";

    /// <summary>
    /// An absent weight reads as 0 and is rejected.
    /// </summary>
    public double Weight { get; set; }

    /// Kind name, e.g. <c>basalt</c> — unique within the set.
    public string Kind { get; set; } = "";
}
