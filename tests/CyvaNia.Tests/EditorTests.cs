/*
 * Drives the mission editor through scripted input passed to Game.Run and asserts on the printed
 * UI text and the YAML it saves. Project copies data/ and project.godot into a temp folder so
 * saves land there, Run clears the editor's remembered mission before each launch, and Terrain
 * derives the engine names of the terrain panel's controls from that folder's file counts. Scripts
 * mostly pan east first, place markers at the focus, then click and drag at pixels. Each text
 * command dumps the UI, and splitting the output on --\n gives piece k as the output up to the
 * (k+1)th dump.
 */
using System.Reflection;
using System.Text.Json;
using CyvaNia.Sim.Data;

namespace CyvaNia.Tests;

/// <summary>The mission editor (editor.tscn) on the text display; camera at 2000 m over (0, 0), north up.</summary>
[Collection("Game")]
public class EditorTests
{
    // 31 frames at 0.8 x 2000 m/s pan the focus 826.667 m east.
    private const string PanEast = "action helm_starboard down\nwait 30\naction helm_starboard up\n";
    /// <summary>
    /// A minimal emplacement vessel; the inspector test adds it so a "+ battery" button exists, a
    /// battery on a pad can raise the shore-arc warning, and an escort role can be refused for it.
    /// </summary>
    private const string Battery = "schema: 2\nclass: emplacement\ndisplay_name: Battery\ntonnage: 100\narmor_class: 1\n"
        + "hull_hp: 300\nhull: {length: 10, beam: 10}\ncrew: {complement: 20}\nnoise: {base: 0.5}\n";

    /// <summary>A copy of project.godot and data/ in a temp folder, so the editor saves there, not in the repo.</summary>
    private static string Project(params (string File, string Text)[] extra)
    {
        // Each call gets its own new temp folder, which the calling test deletes at its end.
        string root = Directory.CreateTempSubdirectory("cyvania-editor-").FullName;
        // Data files keep their paths under data/, and project.godot goes into game/, a sibling of
        // data/ as the game folder is in the repo, so --path root/game finds the data next to it.
        var files = Directory.GetFiles(RepoData.Root, "*", SearchOption.AllDirectories)
            .Select(f => (Path.Combine("data", Path.GetRelativePath(RepoData.Root, f)), File.ReadAllText(f)))
            .Append(("game/project.godot", File.ReadAllText(RepoData.PathOf("../CyvaNia/project.godot"))));
        // Extra files are written after the copies, so one whose path already exists replaces the
        // copied file.
        foreach (var (file, text) in files.Concat(extra.Select(e => ("data/" + e.File, e.Text))))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file))!);
            File.WriteAllText(Path.Combine(root, file), text);
        }
        return root;
    }

    /// <summary>Starts the game on editor.tscn (or the menu) with no mission remembered from an earlier run.</summary>
    private static string Run(string? root, string input, bool menu = false, params (string, string?)[] env)
    {
        // _lastLoadedId is static, so it would carry over from one Game.Run to the next in this
        // process; clearing it gives each run the no-remembered-mission start the first test
        // depends on.
        typeof(EditorHost).GetField("_lastLoadedId", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        // With no root, no --path is passed and the game runs on whatever project Game.Run uses by
        // default; with a root it runs on the temp copy.
        string[] args = root is null ? ["--fixed-fps", "60"] : ["--fixed-fps", "60", "--path", Path.Combine(root, "game")];
        // With menu set, no scene argument is added, so the game starts on its default scene
        // instead of editor.tscn.
        return Game.Run(menu ? args : [.. args, "res://editor.tscn"], input, env).Output;
    }

    /// <summary>The terrain panel's controls carry engine names, numbered after the palette's buttons: the
    /// checkbox (-1), the seed and biome (-2) rows, then a row per param (2 = radius, 3 = peak).</summary>
    private static string Terrain(string root, int param = -1)
    {
        // The palette has a button per vessel file and per aircraft file, so n moves with those
        // counts; a test that adds battery.yaml must pass the same root it runs on.
        int n = Directory.GetFiles(Path.Combine(root, "data/vessels")).Length + Directory.GetFiles(Path.Combine(root, "data/aircraft")).Length + 5;
        // Example: param 3 (peak) gives @HBoxContainer@{n + 20}/@SpinBox@{n + 19}, and param 2
        // (radius) gives n + 17 and n + 16.
        return "Ui/TerrainPanel/Scroll/Rows/" + param switch
        {
            -1 => $"@CheckBox@{n + 2}",
            -2 => $"@HBoxContainer@{n + 8}/@LineEdit@{n + 7}",
            _ => $"@HBoxContainer@{n + 11 + 3 * param}/@SpinBox@{n + 10 + 3 * param}",
        };
    }

    [Fact]
    public void Editor_opens_the_named_mission_else_the_last_one_else_a_new_one()
    {
        // CYVANIA_MISSION names the mission to open, so the editor starts on Island Patrol from
        // the repo's own data.
        Assert.Contains("editor OK — mission 'Island Patrol', 6 markers, terrain preview 145x145\n",
            Run(null, "", false, ("CYVANIA_MISSION", "missions/island_patrol.yaml")));
        // From the menu with nothing remembered, the editor opens a new mission; after picking
        // Wolfpack, going back and reopening, it shows the last loaded mission instead.
        string output = Run(null, "press Layout/EditorButton\npick Ui/TopBar/MissionPicker wolfpack_02\npress Ui/TopBar/Back\npress Layout/EditorButton\n", true);
        Assert.Contains("editor OK — mission 'New Mission', 1 markers\n", output);
        Assert.Contains("editor OK — mission 'Wolfpack', 6 markers\n", output);
    }

    [Fact]
    public void Palette_places_at_the_focus_a_click_selects_a_drag_moves_and_snaps_to_a_pad_the_wheel_zooms_and_the_helm_pans()
    {
        string root = Project();
        string output = Run(root, PanEast + "wheel up 0 0\n" + $"toggle {Terrain(root)} on\n"
            + "press \"+ pad\"\naction telegraph_up down\nwait 14\naction telegraph_up up\npress \"+ freighter\"\npress \"+ buoy\"\n"
            + "click 576 40\ntext\ndrag 576 324 586 400\ntext\ndrag 576 324 576 224\nclick 586 400\n"
            + "toggle Ui/Inspector/Rows/Objective on\ndrag 576 408 576 308\nclick 586 400\ntype Ui/TopBar/MissionName Drag Test\npress Ui/TopBar/Save\n");
        string[] texts = output.Split("--\n");
        Assert.DoesNotContain("SelTitle", texts[0]);   // nothing within reach of that click
        // The freighter and buoy were placed at the focus, now 360 m north of the pad; the pad
        // sits 360 / 4.263 ≈ 84.45 px below y 324, so the drop at (586, 400) lands beside it and
        // snaps to pad:0.
        Assert.Contains("SelTitle [Label]: freighter @ pad:0", texts[1]);
        // At 1800 m a pixel is 4.263 m; the focus moved 826.667 m east and then 15 x 24 m north.
        string yaml = File.ReadAllText(Path.Combine(root, "data/missions/drag_test.yaml"));
        // The pad is grabbed at y 408 and released at y 308, 16 px north of the focus, so it ends
        // at 360 + 16 × 4.263 ≈ 428.207: it goes where the cursor stops.
        Assert.Contains("- { x: 826.667, y: 428.207, radius: 60 }", yaml);   // dragged 100 px north; its freighter moved along, so its old spot picks nothing
        // The freighter is stored relative to its pad: dropped 10 px east and about 8.45 px north
        // of it, 10 × 4.263 ≈ 42.629 and 8.45 × 4.263 ≈ 36.017.
        Assert.Contains("    at: pad:0\n    x: 42.629\n    y: 36.017\n", yaml);
        // The buoy is dragged from the focus up to y 224, 100 px north, giving 360 + 100 × 4.263 ≈
        // 786.293.
        Assert.Contains("- { type: buoy, x: 826.667, y: 786.293 }", yaml);
        Directory.Delete(root, true);
    }

    [Fact]
    public void Inspector_edits_a_selection_and_the_terrain_panel_regenerates_and_warns()
    {
        string root = Project(("vessels/battery.yaml", Battery));
        // Radius and peak are set in the terrain panel before terrain is switched on and
        // regenerated, and both values must reach the saved file.
        string output = Run(root, PanEast + $"set {Terrain(root, 2)} 1500\nset {Terrain(root, 3)} 200\n"
            + $"toggle {Terrain(root)} on\npress Regenerate\npress \"+ pad\"\nclick 576 324\n"
            + "set Ui/Inspector/Rows/RadiusBox 80\nset Ui/Inspector/Rows/HeightMBox 5\npress \"+ battery\"\nclick 576 324\n"
            + "pick Ui/Inspector/Rows/AiRole escort\ntext\npress Ui/Inspector/Rows/Delete\ntext\n"
            + "action telegraph_up down\nwait 30\naction telegraph_up up\npress \"+ freighter\"\nclick 576 324\n"
            + "set Ui/Inspector/Rows/Heading 45\ntoggle Ui/Inspector/Rows/Objective on\npick Ui/Inspector/Rows/AiRole convoy\n"
            + "press Ui/Inspector/Rows/AddWaypoint\nclick 576 100\ntype Ui/TopBar/MissionName Edit Test\npress Ui/TopBar/Save\n");
        string[] texts = output.Split("--\n");
        // All three assertions read the first dump, taken with the battery selected: the warning
        // about its pad, the refused escort role and the role left at none.
        Assert.Contains("Warnings [Label]: ⚠ shore-arc: battery on pad 0 is >150 m from open water", texts[0]);
        Assert.Contains("Toast [Label]: 'escort' cannot steer a static emplacement", texts[0]);
        Assert.Contains("AiRole [OptionButton]: none", texts[0]);
        // Once the battery is deleted, the shore-arc warning is gone from the second dump.
        Assert.DoesNotContain("Warnings", texts[1]);
        string yaml = File.ReadAllText(Path.Combine(root, "data/missions/edit_test.yaml"));
        Assert.Contains("      radius: 1500\n      peak: 200\n", yaml);
        Assert.Contains("- { x: 826.667, y: -0, radius: 80, height: 5 }", yaml);
        Assert.DoesNotContain("battery", yaml);
        // The inspector takes heading in degrees and the file stores radians: 45° is π/4 ≈ 0.785.
        Assert.Contains("    heading: 0.785\n    ai: convoy\n    objective_target: true\n    waypoints:\n      - { x: 826.667, y: 1887.662 }", yaml);
        Directory.Delete(root, true);
    }

    [Fact]
    public void Save_refuses_an_unwinnable_mission_or_an_unknown_biome_then_writes_one_the_menu_lists_and_plays_and_that_loads_back_equal()
    {
        string root = Project();
        // The first Save comes before any objective is set and is refused; the unknown biome then
        // blocks both Save and Play; switching terrain off drops the biome, and the mission saves
        // under a file name made from its name.
        string output = Run(root, PanEast + "press \"+ freighter\"\npress \"+ patrol_plane\"\npress \"+ nav point\"\npress \"+ terrain block\"\n"
            + "press Ui/TopBar/Save\ntext\nclick 576 324\ntoggle Ui/Inspector/Rows/Objective on\n"
            + $"type {Terrain(root, -2)} no_such_biome\ntoggle {Terrain(root)} on\npress Ui/TopBar/Save\ntext\npress Ui/TopBar/Play\ntext\n"
            + $"toggle {Terrain(root)} off\ntype Ui/TopBar/MissionName Harbour Raid\npress Ui/TopBar/Save\ntext\npress Ui/TopBar/Back\ntext\npress \"Harbour Raid\"\nwait 3\n");
        string[] texts = output.Split("--\n");
        Assert.Contains("Toast [Label]: NOT SAVED — ", texts[0]);
        Assert.Contains("Toast [Label]: NOT SAVED — new_mission: map.terrain_gen.biome 'no_such_biome' is not a known biome", texts[1]);
        Assert.Contains("Toast [Label]: CANNOT PLAY — new_mission: map.terrain_gen.biome 'no_such_biome'", texts[2]);
        // Neither a refused save nor a refused play may leave a file behind, not even the preview.
        Assert.False(File.Exists(Path.Combine(root, "data/missions/new_mission.yaml")) || File.Exists(Path.Combine(root, "data/missions/_editor_preview.yaml")));
        Assert.Contains("Toast [Label]: saved missions/harbour_raid.yaml", texts[3]);
        Assert.Contains("[Button]: Harbour Raid", texts[4]);
        Assert.Contains("boot OK — mission 'Harbour Raid' with 2 vessels", output);
        string path = Path.Combine(root, "data/missions/harbour_raid.yaml"), saved = File.ReadAllText(path);
        // Reopening the saved file and saving it again must write exactly the same text.
        Run(root, "press Ui/TopBar/Save\n", false, ("CYVANIA_MISSION", "missions/harbour_raid.yaml"));
        Assert.Equal(saved, File.ReadAllText(path));
        Directory.Delete(root, true);
    }

    [Fact]
    public void Save_keeps_the_mines_the_aircraft_side_the_player_seat_and_the_params_the_loader_read()
    {
        const string mission = "schema: 1\ndisplay_name: \"Keep\"\nmap: {size: 20000, sea_state: 1, terrain_gen: {seed: 7, biome: north_atlantic, params: {rocks: 0}, "
            + "pads: [{x: 0, y: 0, radius: 60}]}}\nplayer: {vessel: uboat_type7, at: pad:0, x: 5, y: 5, heading: 0, side: 1}\n"
            + "spawns: [{vessel: freighter, x: 3000, y: 0, heading: 0, side: 2, objective_target: true}]\n"
            + "mines: [{weapon: magnetic_mine, x: -3000, y: 0, side: 2}]\n"
            + "aircraft: [{type: patrol_plane, x: 0, y: 0, heading: 3.142, side: 2, waypoints: [{x: 0, y: 4000}]}]\n"
            + "objectives: {win: sink_all_targets, lose: player_sunk}\n";
        string root = Project(("missions/keep.yaml", mission));
        // Compares the loaded spec serialized to JSON, not the file text, so any value the loader
        // reads and the editor drops or alters shows up as a difference.
        string Read() => JsonSerializer.Serialize(MissionLoader.LoadFile(Path.Combine(root, "data/missions/keep.yaml"), null, RepoData.Biomes()));
        string before = Read();
        Run(root, "press Ui/TopBar/Save\n", false, ("CYVANIA_MISSION", "missions/keep.yaml"));
        Assert.Equal(before, Read());
        Directory.Delete(root, true);
    }

    [Fact]
    public void Play_runs_the_preview_and_return_to_menu_comes_back_to_the_editor()
    {
        string root = Project();
        string output = Run(root, PanEast + "press \"+ freighter\"\nclick 576 324\ntoggle Ui/Inspector/Rows/Objective on\n"
            + "press Ui/TopBar/Play\nwait 3\naction console_toggle\ntype Console/Panel/Margin/VBox/Input sink me\nwait 30\n"
            + "action return_to_menu\nwait 2\n");
        Assert.Contains("boot OK — mission 'New Mission' with 2 vessels", output);
        // The editor prints its OK line twice: at the start and again after the preview returns to
        // it.
        Assert.Equal(2, output.Split("editor OK — mission 'New Mission'").Length - 1);
        // Play writes the edited mission to _editor_preview.yaml first, including the objective
        // switched on in the inspector.
        Assert.Contains("objective_target: true", File.ReadAllText(Path.Combine(root, "data/missions/_editor_preview.yaml")));
        Assert.Equal("res://menu.tscn", SimHost.ReturnScene);
        Directory.Delete(root, true);
    }
}
