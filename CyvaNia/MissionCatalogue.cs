using System.Collections.Generic;
using CyvaNia.Sim;
using CyvaNia.Sim.Data;

namespace CyvaNia;

/// <summary>
/// Loads packaged mission content. The biome set is parsed from disk
/// once per process and shared by every mission load; each mission itself is
/// read from its file on every call.
/// </summary>
public static class MissionCatalogue
{
    /// <summary>
    /// Null until Biomes is first read; from then on every mission load in the process reuses the
    /// same parsed biome dictionary.
    /// </summary>
    private static IReadOnlyDictionary<string, BiomeSpec>? _biomes;

    public static IReadOnlyDictionary<string, BiomeSpec> Biomes =>
        _biomes ??= BiomeLoader.LoadDirectory(GamePaths.DataPath("biomes"));

    /// <summary>
    /// A single mission, read from an absolute path against the shared biome set.
    /// </summary>
    public static MissionSpec Load(string absolutePath) =>
        MissionLoader.LoadFile(absolutePath, null, Biomes);

    /// <summary>
    /// Only the path is resolved here; the mission file is still read fresh on every call.
    /// </summary>
    public static MissionSpec LoadRelative(string relative) =>
        Load(GamePaths.DataPath(relative));
}
