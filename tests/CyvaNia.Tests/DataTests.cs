/*
 * Checks the shipped data/ folder end to end. RepoData finds the folder by walking up from the
 * test binary and loads each kind of file through the game's own loaders, and Boot chains mission,
 * Simulation and MissionSetup.Apply. The tests load every file and boot every mission for one
 * tick, check that a terrain mission fills unauthored params from its biome, feed each loader an
 * edited copy of a real file and expect a DataException naming it, and round-trip missions through
 * MissionWriter. Every helper rereads the files, so a test may mutate what it gets without
 * touching another test.
 */
using CyvaNia.Sim;
using CyvaNia.Sim.Commands;
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Missions;

namespace CyvaNia.Tests;

/// <summary>The repo's data/ folder, read the way the game reads it.</summary>
internal static class RepoData
{
    /// <summary>
    /// Computed once, when the class is first used; if Find throws, the static initializer fails
    /// and every test that touches RepoData gets a TypeInitializationException instead.
    /// </summary>
    public static readonly string Root = Find();

    private static string Find()
    {
        // Starts at the test output folder and climbs one parent at a time, so the nearest
        // ancestor holding a data/ folder wins.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "data")))
                return Path.Combine(dir.FullName, "data");
        throw new DirectoryNotFoundException("no data/ folder above " + AppContext.BaseDirectory);
    }

    public static string PathOf(string relative) => Path.Combine(Root, relative);

    /// <summary>
    /// Only the folder's own .yaml files are returned; GetFiles with no search option does not
    /// descend into subfolders.
    /// </summary>
    public static string[] Files(string dir) => Directory.GetFiles(PathOf(dir), "*.yaml");

    // Loaded fresh on every call: a spec overlay mutates the shared objects.
    public static Dictionary<string, VesselSpec> Vessels() => Files("vessels").Select(VesselLoader.LoadFile).ToDictionary(v => v.Id);
    /// <summary>
    /// As with vessels, two files with the same Id make ToDictionary throw ArgumentException, so
    /// ids must be unique within each folder.
    /// </summary>
    public static Dictionary<string, WeaponSpec> Weapons() => Files("weapons").Select(WeaponLoader.LoadFile).ToDictionary(w => w.Id);
    public static Dictionary<string, AircraftSpec> Aircraft() => Files("aircraft").Select(AircraftLoader.LoadFile).ToDictionary(a => a.Id);
    public static IReadOnlyDictionary<string, BiomeSpec> Biomes() => BiomeLoader.LoadDirectory(PathOf("biomes"));

    public static MissionSpec Mission(string id) =>
        MissionLoader.LoadFile(PathOf($"missions/{id}.yaml"), Vessels().Keys, Biomes());

    public static Simulation NewSim(ulong seed = 1) => new(seed,
        DetectionLoader.LoadFile(PathOf("detection.yaml")), AiLoader.LoadFile(PathOf("ai.yaml")));

    /// <summary>Boots a shipped mission as SimHost does: loaders, Simulation, MissionSetup.Apply.</summary>
    public static (Simulation Sim, MissionSpec Mission, SlotEntityMap Slots) Boot(
        string missionId, ulong seed = 1, int humans = 1, IReadOnlyCollection<int>? humanSlots = null)
    {
        // Each argument to Apply is a freshly loaded dictionary, so a mission that changes its
        // specs leaves the next Boot untouched.
        var mission = Mission(missionId);
        var sim = NewSim(seed);
        var slots = MissionSetup.Apply(sim, mission, Vessels(), Weapons(), Aircraft(), humans, humanSlots);
        return (sim, mission, slots);
    }
}

public class DataTests
{
    [Fact]
    public void Every_shipped_file_loads_and_every_mission_sets_up_and_ticks()
    {
        var vessels = RepoData.Vessels();
        Assert.Contains("uboat_type7", vessels.Keys);
        Assert.Contains("patrol_plane", RepoData.Aircraft().Keys);
        DetectionLoader.LoadFile(RepoData.PathOf("detection.yaml"));
        AiLoader.LoadFile(RepoData.PathOf("ai.yaml"));
        var helm = HelmLoader.LoadFile(RepoData.PathOf("helm.yaml"));
        // The helm file's default assist level must resolve to a factor of exactly 1.0.
        Assert.Equal(1.0, HelmLoader.FactorFor(helm, helm.Assist.Default));
        Assert.Contains(TipsLoader.LoadFile(RepoData.PathOf("tips.yaml")).Tips, t => t.Unlock == "default");
        // OfType<string> drops versions whose Ref is null, so only versions that name an overlay
        // file are checked, and each such overlay must have at least one entry.
        var refs = VariantRegistry.LoadFile(RepoData.PathOf("variants.yaml")).Domains
            .SelectMany(d => d.Versions).Select(v => v.Ref).OfType<string>().ToList();
        Assert.NotEmpty(refs);
        Assert.All(refs, r => Assert.NotEmpty(OverlayLoader.LoadFile(RepoData.PathOf(r))));
        var lore = RepoData.Files("lore").Select(LoreLoader.LoadFile).Select(l => l.Id).ToList();
        // Ties biomes to lore: every biome's Lore value must be the Id of some file in lore/.
        Assert.All(RepoData.Biomes().Values, b => Assert.Contains(b.Lore, lore));

        foreach (var file in RepoData.Files("missions"))
        {
            // The file name without .yaml is used as the mission id, so each mission file must be
            // named after the id the loader expects.
            var (sim, _, _) = RepoData.Boot(Path.GetFileNameWithoutExtension(file));
            sim.Tick();
            Assert.NotEmpty(sim.Snapshot().Vessels);
        }
    }

    [Fact]
    public void Terrain_mission_takes_unauthored_params_from_its_biome_and_generates_land()
    {
        var (sim, mission, _) = RepoData.Boot("island_patrol");
        var biome = RepoData.Biomes()[mission.Map.TerrainGen!.Biome];
        // Radius is written in the mission file; Peak is not, so it must equal the biome's terrain
        // default.
        Assert.Equal(1200, mission.Map.TerrainGen.Params.Radius);                 // authored
        Assert.Equal(biome.TerrainDefaults.Peak, mission.Map.TerrainGen.Params.Peak); // from the biome
        sim.Tick();
        var field = sim.TerrainSnapshot();
        Assert.NotNull(field);
        Assert.True(field.HeightAt(0, 0) > 0);
        Assert.True(field.HeightAt(-7000, -2000) < 0);                             // the player starts at sea

        // A biome with no flora authors an empty flora_set; leaving the key out is refused.
        var text = File.ReadAllText(RepoData.PathOf("biomes/north_atlantic.yaml"));
        // Cuts out everything from flora_set: up to rock_set: and puts an empty list there; this
        // relies on flora_set coming before rock_set in the file, otherwise the range is reversed
        // and slicing throws ArgumentOutOfRangeException.
        var bare = text[..text.IndexOf("flora_set:")] + "flora_set: []\n" + text[text.IndexOf("rock_set:")..];
        Assert.Empty(BiomeLoader.Load(bare, "north_atlantic").FloraSet!);
        Assert.Throws<DataException>(() => BiomeLoader.Load(bare.Replace("flora_set: []\n", ""), "north_atlantic"));
    }

    /// <summary>
    /// Each row is a data file, an exact piece of its text and what to put in its place; an empty
    /// replacement deletes the piece, which is how the missing-key cases are made.
    /// </summary>
    public static TheoryData<string, string, string> BadFiles => new()
    {
        // unknown key
        { "vessels/uboat_type7.yaml", "tonnage: 770", "tonnage: 770\nspeed_kts: 17" },
        { "missions/slice_convoy_01.yaml", "category: training", "category: training\nplayer_count: 1" },
        // missing required
        { "weapons/torpedo.yaml", "display_name: Steam Torpedo", "" },
        { "aircraft/patrol_plane.yaml", "fuel: {seconds_aloft: 1800, rtb_margin: 1.3}", "" },
        { "ai.yaml", "  drop_range: 80", "" },
        // out of range
        { "vessels/uboat_type7.yaml", "max_speed_submerged: 3.9", "max_speed_submerged: 9.5" },
        { "weapons/magnetic_mine.yaml", "drift_speed: 1.0", "drift_speed: 0" },
        { "detection.yaml", "periscope_exposure: 0.15", "periscope_exposure: 1.0" },
        { "helm.yaml", "factor: 2.5", "factor: 5" },
        { "missions/slice_convoy_01.yaml", "size: 20000", "size: 0" },
    };

    [Theory]
    [MemberData(nameof(BadFiles))]
    public void Loaders_refuse_bad_data_with_DataException(string file, string find, string replace)
    {
        var text = File.ReadAllText(RepoData.PathOf(file));
        // Fails first if the shipped file no longer contains the piece, since Replace would then
        // leave the file valid and the test would check nothing.
        Assert.Contains(find, text);
        var bad = text.Replace(find, replace);
        var id = Path.GetFileNameWithoutExtension(file);
        // Chooses the loader by the first path segment; helm.yaml has no case of its own and falls
        // to the default branch.
        Func<object> load = file.Split('/')[0] switch
        {
            "vessels" => () => VesselLoader.Load(bad, id),
            "weapons" => () => WeaponLoader.Load(bad, id),
            "aircraft" => () => AircraftLoader.Load(bad, id),
            "missions" => () => MissionLoader.Load(bad, id),
            "ai.yaml" => () => AiLoader.Load(bad, id),
            "detection.yaml" => () => DetectionLoader.Load(bad, id),
            _ => () => HelmLoader.Load(bad, id),
        };
        var error = Assert.Throws<DataException>(load);
        // The error must name its source: for a top-level file such as ai.yaml the id is ai.
        Assert.Equal(id, error.SourceId);
    }

    [Fact]
    public void Mission_setup_refuses_a_vessel_missing_from_the_data()
    {
        var mission = RepoData.Mission("slice_convoy_01");
        // Safe to mutate: Mission reloads the file on every call, so no other test sees this
        // vessel name.
        mission.Spawns[0].Vessel = "no_such_ship";
        Assert.Throws<DataException>(() => MissionSetup.Apply(
            RepoData.NewSim(), mission, RepoData.Vessels(), RepoData.Weapons(), RepoData.Aircraft()));
    }

    [Theory]
    [InlineData("slice_convoy_01")]
    [InlineData("wolfpack_02")]
    public void MissionWriter_output_loads_back(string id)
    {
        var mission = RepoData.Mission(id);
        // Quotes and backslashes in the name and the tip make the round trip exercise the writer's
        // escaping.
        mission.DisplayName += @" ""quoted"" C:\temp";
        mission.Tips = [new() { When = "mission_start", Text = @"say ""hi"" \" }];
        var back = MissionLoader.Load(MissionWriter.WriteValidated(mission), id);
        Assert.Equal(mission.DisplayName, back.DisplayName);
        Assert.Equal(mission.Tips[0].Text, back.Tips![0].Text);
        Assert.Equal(mission.Category, back.Category);
        Assert.Equal(mission.PlayerSlots.Select(p => (p.Vessel, p.Side)), back.PlayerSlots.Select(p => (p.Vessel, p.Side)));
        Assert.Equal(mission.Spawns.Select(s => (s.Vessel, s.X, s.Y, s.Ai, s.Side, s.ObjectiveTarget, s.MinPlayers)),
            back.Spawns.Select(s => (s.Vessel, s.X, s.Y, s.Ai, s.Side, s.ObjectiveTarget, s.MinPlayers)));
        Assert.Equal(mission.Objectives.Win, back.Objectives.Win);

        // An empty display name must be refused at write time, not only at load time.
        mission.DisplayName = "";
        Assert.Throws<DataException>(() => MissionWriter.WriteValidated(mission));
    }
}
