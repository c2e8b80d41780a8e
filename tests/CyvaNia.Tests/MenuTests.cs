/*
 * Exercises the main menu and its side screens by scripting input into Game.Run, then reading both
 * the printed node text and the cfg files the game leaves in its user folder. Persistence is
 * proved by Again, which starts a second run whose XDG_DATA_HOME is three levels above the first
 * run's user folder, so the game finds the same files. The audit, turntable and log tests instead
 * start headless runs through environment variables, and Host starts a separate GodotHost process
 * for settings that are read only once per process.
 */
namespace CyvaNia.Tests;

[Collection("Game")]
public class MenuTests
{
    /// <summary>
    /// Node path prefixes that are joined with a row name to reach Options and Profile controls in
    /// pick, set and toggle input lines.
    /// </summary>
    const string Opt = "Options/Rows/Scroll/List/";
    const string Prof = "Profile/Rows/";

    /// <summary>A new start on the same user:// folder.</summary>
    static string Again(string userDir, string input) =>
        Game.Run([], input, ("XDG_DATA_HOME", Path.GetFullPath(Path.Combine(userDir, "../../..")))).Output;

    /// <summary>
    /// Reads a config file that the game wrote into the run's user folder: settings.cfg by default,
    /// or another name such as profile.cfg.
    /// </summary>
    static string Cfg(string userDir, string name = "settings.cfg") => File.ReadAllText(Path.Combine(userDir, name));

    [Fact]
    public void Dev_toggle_is_saved_at_once_and_the_menu_buttons_open_their_scenes()
    {
        // Close is never pressed in this run, so show_dev_missions=true in the file proves the
        // toggle alone wrote it.
        var (_, output, user) = Game.Run([], "press \"Show dev missions\"\npress Layout/EditorButton\nwait 2\n");
        Assert.Contains("show_dev_missions=true", Cfg(user));
        Assert.Contains("editor OK", output);

        // The checkbox shows ticked on the second start, and that state can only come from the
        // saved settings.cfg.
        output = Again(user, "text\npress \"Convoy Attack\"\nwait 2\n");
        Assert.Contains("[CheckBox]: [x] Show dev missions", output);
        Assert.Contains("boot OK — mission 'Convoy Attack'", output);

        // Multiplayer leaves the menu for the lobby's (GDScript) screen.
        Assert.Contains("error: no node 'Layout/Quit'", Again(user, "press Layout/MultiplayerButton\nwait 2\npress Layout/Quit\n"));
    }

    [Fact]
    public void Options_apply_at_once_are_saved_on_Close_and_read_back_on_a_new_start()
    {
        // Every Options control is changed before Close, and the second start checks that each
        // value was written and read back.
        var (_, output, user) = Game.Run([], "press Layout/OptionsButton\n" +
            $"pick {Opt}ResolutionRow/Resolution 1280x720\npick {Opt}UiScaleRow/UiScale 125%\n" +
            $"set {Opt}VolumeRow/Volume 0.5\nset {Opt}SfxRow/Sfx 0.25\nset {Opt}MusicRow/Music 0\n" +
            $"toggle {Opt}StabilizedSight\ntoggle {Opt}EnhancedHud\ntoggle {Opt}HelmAutoCenter\ntoggle {Opt}HelmMouse\n" +
            $"pick {Opt}HelmAssistRow/HelmAssist 1\npress Options/Rows/Close\n");
        // Windowed mode applies the chosen resolution at once.
        Assert.Contains("applying requested 1.25 (1280x720 window", output);
        Assert.Contains("window_width=1280", Cfg(user));

        output = Again(user, "press Layout/OptionsButton\ntext\n");
        // The saved resolution and scale are applied again on the new start.
        Assert.Contains("applying requested 1.25 (1280x720 window", output);
        // EnhancedHud shows unticked after one toggle, so it started ticked; the other three
        // toggles started unticked.
        foreach (string shown in new[] { "UiScale [OptionButton]: 125%", "Resolution [OptionButton]: 1280x720",
            "Volume [HSlider]: 0.5", "Sfx [HSlider]: 0.25", "Music [HSlider]: 0", "StabilizedSight [CheckButton]: [x]",
            "EnhancedHud [CheckButton]: [ ]", "HelmAutoCenter [CheckButton]: [x]", "HelmMouse [CheckButton]: [x]",
            "HelmAssist [OptionButton]: Light" })
            Assert.Contains(shown, output);
    }

    [Fact]
    public void Key_rebinding_refuses_a_taken_key_cancels_on_Escape_and_Reset_restores_the_defaults()
    {
        // The row shown as A is rebound three times. D is refused because it is taken, Escape
        // cancels without a conflict message, and Z is accepted.
        var (_, output, user) = Game.Run([], "press Layout/OptionsButton\npress Options/Rows/KeyBindingsButton\n" +
            "press A\nkey D\ntext\npress A\nkey Escape\ntext\npress A\nkey Z\n");
        Assert.Contains("ConflictLabel [Label]: D is already bound to \"Rudder starboard\".", output);
        Assert.DoesNotContain("Escape is already bound", output);
        // Only the accepted rebinding reaches settings.cfg, as a helm_port entry.
        Assert.Contains("helm_port=90", Cfg(user));

        output = Again(user, "press Layout/OptionsButton\npress Options/Rows/KeyBindingsButton\n" +
            "press Controls/Rows/Buttons/Reset\n");
        // On the new start the one saved override is applied. Reset then removes helm_port from
        // the file.
        Assert.Contains("applied 1 key override(s)", output);
        Assert.DoesNotContain("helm_port", Cfg(user));
    }

    [Fact]
    public void Profile_is_saved_on_Close_and_read_back()
    {
        // NextVessel moves the vessel choice on by one, and the label then shows escort_carrier.
        var (_, output, user) = Game.Run([], "press Layout/ProfileButton\npress Profile/Rows/VesselRow/NextVessel\n" +
            $"pick {Prof}PatternRow/Pattern Pinstripe\nset {Prof}SlantRow/Slant 30\nset {Prof}ScaleRow/Scale 2.5\n" +
            $"set {Prof}ColorsRow/Primary #ff0000\npick {Prof}InsigniaRow/Insignia Star\ntext\npress {Prof}Close\n");
        Assert.Contains("VesselName [Label]: escort_carrier", output);
        Assert.Contains("pattern_scale=2.5", Cfg(user, "profile.cfg"));

        // The profile is static: clear it so the next start must read the file.
        (Profile.PatternId, Profile.PatternAngle, Profile.PatternScale, Profile.InsigniaId) = (0, 0, 1, 0);
        // PrimaryColor is cleared on its own line because the tuple above only resets the pattern
        // and insignia fields.
        Profile.PrimaryColor = default;
        output = Again(user, "press Layout/ProfileButton\ntext\n");
        foreach (string shown in new[] { "Pattern [OptionButton]: Pinstripe", "Slant [HSlider]: 30", "Scale [HSlider]: 2.5",
            "Primary [ColorPickerButton]: (1, 0, 0, 1)", "Insignia [OptionButton]: Star" })
            Assert.Contains(shown, output);
    }

    [Fact]
    public void Ui_audit_checks_every_menu_screen_restores_settings_and_exits_1_on_a_failed_check()
    {
        // A fresh XDG_DATA_HOME with a non-default master volume lets the test prove that the
        // audit leaves settings.cfg exactly as it found it.
        string home = Directory.CreateTempSubdirectory("cyvania-audit-").FullName;
        string cfg = Path.Combine(home, "godot", "app_userdata", "CyvaNia", "settings.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg)!);
        File.WriteAllText(cfg, "[audio]\n\nmaster_volume=0.3\n");
        string[] headless = ["--headless", "--fixed-fps", "60", "--quit-after", "60"];
        var (code, output, _) = Game.Run(headless, "", ("XDG_DATA_HOME", home), ("CYVANIA_UI_AUDIT", "1024x600@1.25"));
        Assert.Equal(0, code);
        Assert.Contains("logical viewport 819.2x480 (expected 819.2x480) OK", output);
        foreach (string screen in new[] { "main-menu", "options", "key-bindings", "replays" })
            Assert.Contains($"ui-audit: {screen} OK", output);
        Assert.Equal("[audio]\n\nmaster_volume=0.3\n", File.ReadAllText(cfg));

        // The stand-in lays nothing out, so no request fails on its own: make one check fail.
        var kept = UiAudit.OptionsPanel[0];
        UiAudit.OptionsPanel[0] = new("Options/NoSuchControl");
        // OptionsPanel is static, so try/finally puts the original entry back even if the run
        // throws.
        try { (code, output, _) = Game.Run(headless, "", ("CYVANIA_UI_AUDIT", "1920x1080")); }
        finally { UiAudit.OptionsPanel[0] = kept; }
        Assert.Equal(1, code);
        Assert.Contains("ui-audit: main-menu OK", output);
        Assert.DoesNotContain("ui-audit: options OK", output); // the FAILED report goes to stderr
    }

    [Fact]
    public void Turntable_writes_one_shot_per_angle_and_done_or_the_error()
    {
        string dir = Directory.CreateTempSubdirectory("cyvania-shot-").FullName;
        // Two angles are requested, so two PNGs and a done.txt reading "2 shots" are expected.
        var (code, _, _) = Game.Run(["--headless", "--fixed-fps", "60"], "",
            ("CYVANIA_SHOT_MODEL", "freighter"), ("CYVANIA_SHOT_DIR", dir), ("CYVANIA_SHOT_ANGLES", "top,hero"));
        Assert.Equal(0, code);
        // Ordering the names makes hero come before top, whatever order the file system lists them
        // in.
        Assert.Equal(["shot_hero.png", "shot_top.png"], Directory.GetFiles(dir, "*.png").Select(f => Path.GetFileName(f)).Order().ToArray());
        Assert.Equal("2 shots", File.ReadAllText(Path.Combine(dir, "done.txt")));

        // A second run into the same folder with an unknown model overwrites done.txt with the
        // error text.
        Game.Run(["--headless", "--fixed-fps", "60"], "", ("CYVANIA_SHOT_MODEL", "nonesuch"), ("CYVANIA_SHOT_DIR", dir));
        Assert.Equal("error: scene not found", File.ReadAllText(Path.Combine(dir, "done.txt")));
    }

    /// <summary>Log settings are read once per process, so these runs start the host in its own process.</summary>
    static string Host(string home, params string[] env)
    {
        // Each extra "NAME=value" entry is split at its first '=', so a value that itself contains
        // '=' stays whole.
        using var game = new Child("GodotHost.dll", Game.Root, ["--headless", "--fixed-fps", "60", "--quit-after", "40"],
            [("XDG_DATA_HOME", home), ("CYVANIA_MISSION", "missions/slice_convoy_01.yaml"),
             .. env.Select(e => (e[..e.IndexOf('=')], e[(e.IndexOf('=') + 1)..]))]);
        game.Exit();
        return game.Output;
    }

    [Fact]
    public void Session_logs_rotate_to_the_newest_20_and_follow_the_level_file_and_console_log()
    {
        string home = Directory.CreateTempSubdirectory("cyvania-logs-").FullName;
        string logs = Path.Combine(home, "godot", "app_userdata", "CyvaNia", "logs");
        Directory.CreateDirectory(logs);
        // Twenty older session files, numbered 10 to 29, plus the one this run creates make 21.
        // Rotation must drop the oldest, number 10, which leaves number 11 first.
        for (int i = 10; i < 30; i++) File.WriteAllText(Path.Combine(logs, $"session_20000101-0000{i}.log"), "");
        string script = Game.Script("@1 echo hidden\n@5 log info\n@9 echo shown\n");
        // Level warn hides the info-level boot line and the echo at tick 1. The script's "log
        // info" at tick 5 lowers the level, so the echo at tick 9 is logged.
        string output = Host(home, "CYVANIA_LOG_LEVEL=warn", $"CYVANIA_CONSOLE_SCRIPT={script}");
        Assert.DoesNotContain("boot OK", output);
        Assert.DoesNotContain("hidden", output);
        Assert.Contains("log info → log level Info", output);
        string[] kept = Directory.GetFiles(logs).Order().ToArray();
        Assert.Equal(20, kept.Length);
        Assert.EndsWith("session_20000101-000011.log", kept[0]);
        string session = File.ReadAllText(kept[^1]);
        Assert.Contains("level Warn", session);
        Assert.Contains("INFO console script @9: echo shown", session);

        string own = Path.Combine(home, "own.log");
        // With CYVANIA_LOG_FILE set, the session goes to that file and the logs folder still holds
        // exactly 20 files.
        Host(home, $"CYVANIA_LOG_FILE={own}");
        Assert.Contains("INFO boot OK", File.ReadAllText(own));
        Assert.Equal(20, Directory.GetFiles(logs).Length);
    }
}
