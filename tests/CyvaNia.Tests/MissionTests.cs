/*
 * Plays missions through Game.Run and checks both what the game prints and the JSONL recordings it
 * leaves in the user folder's replays directory. Orders are sent either as "call ." input lines,
 * which invoke host methods by name with arguments, or as console commands. Console commands are
 * typed into the console's Input field or scheduled in a CYVANIA_CONSOLE_SCRIPT file whose "@N"
 * lines run at tick N. Display runs step frames on demand with wait, while Headless runs stop
 * after the --quit-after count each test appends.
 */
using CyvaNia;

namespace CyvaNia.Tests;

[Collection("Game")]
public class MissionTests
{
    private const string Convoy = "missions/slice_convoy_01.yaml";
    /// <summary>
    /// Prefix for typing into the console's input field; the command text is appended after the
    /// trailing space.
    /// </summary>
    private const string Input = "type Console/Panel/Margin/VBox/Input ";
    private static readonly string[] Display = ["--fixed-fps", "60"];
    /// <summary>
    /// Ends with --quit-after, so each use appends the frame count, as in [.. Headless, "1300"].
    /// </summary>
    private static readonly string[] Headless = ["--headless", "--fixed-fps", "60", "--quit-after"];

    /// <summary>
    /// Joins every recording in the run's replays folder, so a command string is found whichever
    /// file holds it.
    /// </summary>
    private static string Replays(string user) =>
        string.Join("\n", Directory.GetFiles(Path.Combine(user, "replays")).Select(File.ReadAllText));

    /// <summary>A mission file outside the data folder, named relative to it as CYVANIA_MISSION is.</summary>
    private static string Mission(string yaml)
    {
        string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "drill.yaml");
        File.WriteAllText(file, yaml);
        // The path is relative to RepoData.Root, so it may climb out with ".." segments and still
        // name the temporary file.
        return Path.GetRelativePath(RepoData.Root, file);
    }

    [Fact]
    public void Orders_called_on_the_host_reach_the_sim_its_snapshots_and_the_recording()
    {
        // The "wait 90" between the first orders and GetPlayerVesselState gives the telegraph and
        // periscope orders time to change depth and speed.
        var (_, sub, subUser) = Game.Run(Display, string.Join("\n", "wait 2",
            "call . OrderTelegraph 1.0", "call . OrderHeading 2.0", "call . OrderPeriscopeDepth", "wait 90",
            "call . GetPlayerVesselState", "call . OrderDiveTo 40", "call . OrderSurface", "call . OrderDepthState 1 1 0",
            "call . OrderFireTorpedo", "call . OrderFireTorpedoAt 2.2", "call . OrderFireTorpedoRoute 2.2 [(100,500),(300,900)]",
            "call . CycleFireMode deck_gun", "call . ToggleGunAmmo deck_gun", "call . OrderFireGun deck_gun 2.2",
            "call . OrderFireGunAt deck_gun 2.2 0.1", "wait 3", "call . GetDebugCounts", "call . GetStealthStatus",
            "call . GetAimingSolution", "call . CycleTimeScale", "call . GetTimeScale", "call . SetCommandSlowMo true"),
            ("CYVANIA_MISSION", Convoy));
        // A depth beginning with a digit from 1 to 9 and a speed of at least 0.1 show the boat has
        // moved off zero.
        Assert.Matches("\"depth\": [1-9][.0-9]*, \"speed\": 0\\.[1-9]", sub);
        Assert.Contains("\"torpedoes\": 3", sub);
        Assert.Contains("{ \"state\": \"UNKNOWN\", \"suspicion\": ", sub);
        Assert.Contains("{ \"target_bearing\": ", sub);
        // The time-scale calls at the end must answer true and then 2 on consecutive lines.
        Assert.Contains("=> true\n=> 2\n", sub);
        // Each string must appear in a recording, which shows the host turned the call into a
        // replay command with its arguments, such as the route's two waypoints.
        foreach (var cmd in new[] { "set_telegraph\",\"vessel\":1,\"fraction\":1", "set_heading", "\"order\":\"periscope\"",
            "\"order\":\"todepth\",\"depth\":40", "\"order\":\"surface\"", "\"heading\":2.2,\"waypoints\":[[100,500],[300,900]]",
            "\"mode\":\"direct\"", "\"ammo\":\"ap\"", "\"bearing\":2.2,\"elevation\":0.1}" })
            Assert.Contains(cmd, Replays(subUser));

        // The player's destroyer sits between a friendly carrier and a hostile objective U-boat.
        // The Buoy lies straight along +y from it, so the guidance bearing should come out near
        // 1.57.
        string drill = Mission("""
            schema: 1
            display_name: Drill
            map: {size: 20000, nav_points: [{name: Buoy, x: 0, y: 3000}]}
            player: {vessel: escort_destroyer, x: 0, y: 0, heading: 1.5708, side: 1}
            spawns:
              - {vessel: escort_carrier, x: 0, y: 800, heading: 1.5708, side: 1}
              - {vessel: uboat_type7, x: 0, y: -900, heading: 0, side: 2, objective_target: true}
            objectives: {win: sink_all_targets, lose: player_sunk}
            """);
        // Vessel ids follow spawn order (player 1, carrier 2, U-boat 3), so OrderAttack aims
        // main_gun at the U-boat, and the wing the carrier launches is addressed as 4 in later
        // calls.
        var (_, surface, user) = Game.Run(Display, string.Join("\n", "wait 2", "call . OrderLaunchWingFrom 2 fighter 1 1 0 2000",
            "call . OrderMove 1 [(500,500),(900,900)] 0.8 false", "call . OrderDefend 1", "call . OrderAttack 1 [main_gun] 3",
            "call . OrderDropDepthCharge dc_rack", "call . OrderThrowDepthCharge dc_thrower 4.7 0.5 30", "wait 200", "call . GetPlayerMounts", "call . GetCarrierAirGroup 2",
            "call . OrderSetWingRoute 4 [(0,1000),(500,1500)]", "call . OrderRecallWing 4", "call . GetNavGuidance",
            "call . GetMapData", "call . GetPlayerDamage"), ("CYVANIA_MISSION", drill));
        // The depth-charge mount must report one of its two loaded, in Direct mode with no target.
        Assert.Contains("\"weapon_id\": \"depth_charge\", \"weapon_type\": \"depth_charge\", \"mode\": \"Direct\", \"designated_target\": 0, \"firing_at\": 0, \"loaded\": 1, \"total\": 2", surface);
        Assert.Contains("\"airborne\": [{ \"wing\": 4, \"aircraft\": \"fighter\"", surface);
        Assert.Contains("{ \"name\": \"Buoy\", \"bearing\": 1.57", surface);
        Assert.Contains("\"hostile\": true, \"designated\": true", surface);
        Assert.Contains("\"spec_id\": \"escort_destroyer\"", surface);
        foreach (var cmd in new[] { "set_move_order\",\"vessel\":1,\"waypoints\":[[500,500],[900,900]]", "set_defend_order",
            "\"mode\":\"targeted\"", "designate_target\",\"vessel\":1,\"hardpoint\":\"main_gun\",\"target\":3", "drop_depth_charge",
            "throw_depth_charge", "launch_wing\",\"carrier\":2", "set_wing_route\",\"wing\":4", "recall_wing\",\"wing\":4" })
            Assert.Contains(cmd, Replays(user));
    }

    [Fact]
    public void Hostile_ai_escorts_convoys_brawlers_and_torpedo_runs_act_on_their_own()
    {
        // Two hostiles join at tick 1: a brawler destroyer at (0, -5000) and a torpedo-run U-boat
        // at (1000, 0). The hash at tick 300 must count at least one torpedo.
        var (_, output, _) = Game.Run([.. Headless, "1300"], "", ("CYVANIA_MISSION", Convoy), ("CYVANIA_CONSOLE_SCRIPT", Game.Script(
            "@1 spawn escort_destroyer 0 -5000 0 2 brawler\n@1 spawn uboat_type7 1000 0 180 2 torpedo_run\n@300 hash\n@600 ents\n")));

        Assert.Contains("@300: hash → tick 300", output);
        Assert.Matches("@300: hash .* torpedoes [1-9]", output);
        // Single fails the test if the ents line is printed zero times or more than once.
        string ents = output.Split('\n').Single(l => l.Contains("@600: ents"));
        Assert.DoesNotContain("pos (-3000, 4000)", ents);   // convoy under way
        Assert.DoesNotContain("pos (-2500, 3300)", ents);   // escort moving
        Assert.DoesNotContain("pos (0, -5000)", ents);      // brawler closing
        Assert.DoesNotContain("hp 400  ← player", ents);    // and shot at
    }

    [Fact]
    public void Mission_over_shows_result_and_hint_ui_accept_replays_it_and_return_to_menu_leaves()
    {
        // ReturnScene is static, so setting it here decides where return_to_menu leads in this
        // run.
        SimHost.ReturnScene = "res://menu.tscn";
        // Sinking vessels 2 and 3 brings CONVOY DESTROYED, and ui_accept replays the mission.
        // Sinking vessel 1 then brings BOAT LOST before return_to_menu leaves.
        var (code, output, user) = Game.Run(Display, string.Join("\n", "press \"Convoy Attack\"", "wait 2",
            "action console_toggle", Input + "sink 2", Input + "sink 3", "action console_toggle", "wait 3", "text",
            "action ui_accept", "wait 3", "action console_toggle", Input + "sink 1", "action console_toggle", "wait 3", "text",
            "action return_to_menu", "wait 2", "text"));

        Assert.Equal(0, code);
        Assert.Contains("MissionOver/Panel/Layout/Result [Label]: CONVOY DESTROYED", output);
        // Splitting on the boot line and subtracting one counts its occurrences. There must be
        // two: the first start and the replay.
        Assert.Equal(2, output.Split("boot OK — mission 'Convoy Attack'").Length - 1);
        Assert.Contains("Result [Label]: BOAT LOST", output);
        // Only the text after BOAT LOST is searched, so the tip must appear on the second result
        // screen.
        Assert.Contains("Tip [Label]: TIP — ", output.Split("BOAT LOST")[1]);
        Assert.Contains("{\"end\":true,\"end_tick\":", Replays(user));
    }

    [Fact]
    public void Console_commands_work_typed_and_from_a_script_and_an_unknown_one_says_so()
    {
        // The commands are typed in this order, so the first "echo gone" is wiped by clear, as the
        // DoesNotContain check expects.
        string[] typed = ["echo gone", "clear", "help", "echo hello there", "log warn", "log info", "ui", "ents", "specs",
            "spawn freighter 0 900", "spawnair fighter 0 500 0 1", "teleport me 100 200", "telegraph me 0.5", "heading me 45",
            "damage me 50", "god me", "repair me", "sink 4", "timescale 4", "variant list", "variant set balance/torpedoes hot",
            "hash", "dump", "hud map on", "perf", "tip hi", "net", "frobnicate"];
        // The script holds a comment line, an echo scheduled at tick 5 and an unscheduled unknown
        // word.
        var (_, output, _) = Game.Run(Display,
            "wait 2\naction console_toggle\n" + string.Join("\n", typed.Select(t => Input + t)) + "\ntext\n",
            ("CYVANIA_MISSION", Convoy), ("CYVANIA_CONSOLE_SCRIPT", Game.Script("# checks\n@5 echo scripted\nwibble\n")));

        // The output label is printed with escaped newlines, so they are turned back into real
        // ones before the multi-line expectations are matched.
        string shown = output.Split("Output [RichTextLabel]: ")[1].Replace("\\n", "\n");
        Assert.DoesNotContain("gone", shown);
        foreach (var line in new[] { "  variant    variant list", "> echo hello there\nhello there", "log level Warn",
            "ui-audit: Main", "#4   escort_destroyer", "vessels: escort_carrier", "spawning 'freighter' at (0, 900)",
            "spawning aircraft 'fighter'", "teleporting #1 → (100, 200)", "telegraph #1 → 50 %", "heading #1 → 45°",
            "damaging #1 (uboat_type7) by 50 HP", "god mode ON for #1", "repairing #1", "sinking #4", "time scale → 4×",
            "balance/torpedoes        [balance] ★standard", "> variant set balance/torpedoes hot\n", "> hash\ntick ",
            "> dump\ntick ", "> hud map on\nno HUD in this scene", "> perf\nno HUD", "> tip hi\nno HUD", "single player — no session",
            "unknown command: frobnicate (try 'help')" })
            Assert.Contains(line, shown);
        Assert.Contains("console script @5: echo scripted → scripted", output);
        // The unscheduled "wibble" line gets the same unknown-command reply as a typed one.
        Assert.Contains(": wibble → unknown command: wibble (try 'help')", output);
    }

    [Fact]
    public void Recording_holds_header_commands_and_footer_when_the_game_quits()
    {
        // One telegraph order at tick 10 gives a recording of exactly three lines: the header,
        // that command, and the footer written at quit.
        var (_, _, user) = Game.Run([.. Headless, "120"], "", ("CYVANIA_MISSION", Convoy),
            ("CYVANIA_CONSOLE_SCRIPT", Game.Script("@10 telegraph me 0.5\n")));

        var lines = File.ReadAllLines(Directory.GetFiles(Path.Combine(user, "replays"), "replay_*_slice_convoy_01.jsonl").Single());
        Assert.StartsWith("{\"replay\":1,\"build\":\"dev\",\"mission_id\":\"slice_convoy_01\",\"mission_path\":\"missions/", lines[0]);
        Assert.Equal("{\"tick\":10,\"cmd\":\"set_telegraph\",\"vessel\":1,\"fraction\":0.5}", lines[1]);
        // The footer carries the final tick and a 16-digit hexadecimal state hash.
        Assert.Matches("^\\{\"end\":true,\"end_tick\":[0-9]+,\"state_hash\":\"[0-9a-f]{16}\"\\}$", lines[2]);
    }

    [Fact]
    public void Debug_capture_writes_its_files_into_a_new_dir_at_the_capture_times_and_quits()
    {
        string dir = Path.Combine(Directory.CreateTempSubdirectory().FullName, "cap");
        // 4000 frames is only a cap; the run must exit 0 with all ten capture files written.
        var (code, _, _) = Game.Run([.. Headless, "4000"], "", ("CYVANIA_CAPTURE_DIR", dir));

        Assert.Equal(0, code);
        Assert.Equal(10, Directory.GetFiles(dir).Length);
        // The state line in flagship_4.txt must show the default mission's four vessels and
        // nothing in flight.
        Assert.Matches("^pos=.* vessels=4 torpedoes=0 aircraft=0 plane=none player_hp=", File.ReadAllText(Path.Combine(dir, "flagship_4.txt")));
    }

    [Fact]
    public void Feedback_capture_saves_the_sidecar_from_the_selftest_and_the_screenshot_from_the_key()
    {
        // Arguments after "--" reach the game rather than the engine; --feedback-selftest triggers
        // the capture whose sidecar JSON is read below.
        var (_, output, user) = Game.Run([.. Headless, "120", "--", "--feedback-selftest", "30@500"], "", ("CYVANIA_MISSION", Convoy));

        string json = File.ReadAllText(Directory.GetFiles(Path.Combine(user, "feedback"), "feedback_*.json").Single());
        Assert.Contains("\"mission_id\": \"slice_convoy_01\"", json);
        Assert.Contains("\"player_spec\": \"uboat_type7\"", json);
        Assert.Contains("feedback captured → ", output);

        // The player's key on the display saves the screenshot beside the sidecar.
        (_, _, user) = Game.Run(Display, "wait 5\naction feedback_capture\n", ("CYVANIA_MISSION", Convoy));
        // The display run adds the screenshot, so the feedback folder holds exactly one JSON file
        // and one PNG.
        Assert.Equal([".json", ".png"], Directory.GetFiles(Path.Combine(user, "feedback")).Select(f => Path.GetExtension(f)!).Order().ToArray());
    }
}
