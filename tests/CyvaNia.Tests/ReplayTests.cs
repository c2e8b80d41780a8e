/*
 * Runs the game end to end through the Game harness to test replay recording, headless
 * verification, watching and the replay browser. The harness feeds it scripted UI input, a console
 * script and environment variables, and returns the exit code, the output and the user directory.
 * One recording, made lazily the first time it is needed, is the fixture for every test. Damaged
 * cases are edited copies of it in temp folders. Verify plays a file headless and reads a one-line
 * result file; exit 0 means match, and 1 means mismatch, unverifiable or failed to load.
 */
using System.Text.RegularExpressions;

namespace CyvaNia.Tests;

/// <summary>
/// Sharing this collection keeps these tests from running in parallel with each other. That matters
/// because Run swaps the process-wide Console.Error.
/// </summary>
[Collection("Game")]
public class ReplayTests
{
    // Played once through the menu: helm assist set to Strong in Options, orders through SimHost's
    // public methods and console commands from a script; the end of input quits, which writes the footer.
    private static readonly Lazy<string> Recording = new(() =>
    {
        // The damage command from this script has to end up in the recording, as the check on
        // "\"cmd\":\"damage\"" below confirms.
        string script = Game.Script("@30 damage 2 5\n@45 heading me 30\n");
        // The menu steps turn helm assist to Strong before the mission starts, so the recording
        // carries a setting that differs from a fresh viewer's.
        var (code, _, user) = Game.Run(["--fixed-fps", "60"],
            "press Layout/OptionsButton\npick Options/Rows/Scroll/List/HelmAssistRow/HelmAssist Strong\npress Options/Rows/Close\n" +
            "press \"Convoy Attack\"\nwait 20\ncall . OrderTelegraph 1\nwait 30\ncall . OrderFireTorpedo\nwait 60\n",
            ("CYVANIA_CONSOLE_SCRIPT", script));
        Assert.Equal(0, code);
        // Single fails if the run wrote no replay file, or more than one.
        return Directory.GetFiles(Path.Combine(user, "replays"), "replay_*.jsonl").Single();
    });

    // The game's errors go to standard error, which the harness leaves alone.
    private static (int Code, string Output) Run(string[] args, string input, params (string, string?)[] env)
    {
        // Error output is captured into a StringWriter and appended to the game output, so
        // assertions can search one string. The finally block restores the old writer even if
        // Game.Run throws.
        var (err, old) = (new StringWriter(), System.Console.Error);
        System.Console.SetError(err);
        try { var (code, output, _) = Game.Run(args, input, env); return (code, output + err); }
        finally { System.Console.SetError(old); }
    }

    private static string Copy(string name, Func<string, string> edit)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("cyvania-rp-").FullName, name);
        File.WriteAllText(path, edit(File.ReadAllText(Recording.Value)));
        return path;
    }

    private static (int Code, string Result, string Output) Verify(string file, params (string, string?)[] env)
    {
        // A fresh Guid-named result path for each call stops a later Verify from reading an
        // earlier run's result. If the file was never written, the result is "", which is the case
        // when loading fails.
        string result = Path.Combine(Path.GetTempPath(), $"cyvania-rr-{Guid.NewGuid():N}.txt");
        // The input is empty: the headless replay run plays through and exits by itself.
        var (code, output) = Run(["--headless", "--fixed-fps", "60"], "",
            [("CYVANIA_REPLAY", file), ("CYVANIA_REPLAY_RESULT", result), .. env]);
        return (code, File.Exists(result) ? File.ReadAllText(result) : "", output);
    }

    [Fact]
    public void Verify_matches_a_played_recording_under_the_viewers_own_helm_assist_and_fails_damaged_ones()
    {
        string text = File.ReadAllText(Recording.Value);
        Assert.Contains("\"cmd\":\"set_telegraph\"", text);
        Assert.Contains("\"cmd\":\"damage\"", text);

        // The viewer's helm assist is Off (fresh user://); the recording's Strong is what replays.
        var (code, result, output) = Verify(Recording.Value);
        Assert.Equal(0, code);
        // The backreference \1 forces the replayed hash to equal the recorded 16-hex-digit hash.
        Assert.Matches("^match tick=\\d+ recorded=([0-9a-f]{16}) replayed=\\1\n$", result);
        Assert.Contains("helm assist 'as recorded' (x2.5)", output);
        Assert.Contains(": MATCH — recorded=", output);

        (code, result, _) = Verify(Copy("m.jsonl", t => Regex.Replace(t, "\"state_hash\":\"[0-9a-f]+\"", "\"state_hash\":\"1\"")));
        Assert.Equal((1, "mismatch"), (code, result.Split(' ')[0]));
        (code, result, _) = Verify(Copy("u.jsonl", t => Regex.Replace(t, "\\{\"end\".*\n", "")));
        Assert.Equal(1, code);
        Assert.Matches("^unverifiable tick=\\d+ recorded=none ", result);
        (code, result, output) = Verify(Copy("d.jsonl", t => t.Replace("\"fraction\":1", "\"fraction\":\"full\"")));
        Assert.Equal((1, ""), (code, result));
        Assert.Contains("could not load — headless verify run fails (exit 1)", output);
    }

    [Fact]
    public void Watch_paces_pauses_and_speeds_up_refuses_live_orders_and_the_harness_judges_the_run()
    {
        // Timescale 3 must be refused and 2 accepted; the two lines run at ticks 1 and 2 of the
        // replay.
        string script = Game.Script("@1 timescale 3\n@2 timescale 2\n");
        var (code, output) = Run(["--fixed-fps", "60"],
            "wait 30\naction replay_pause\ncall . get_PlaybackTick\nwait 30\ncall . get_PlaybackTick\naction replay_pause\n" +
            "action time_scale_cycle\ncall . OrderTelegraph 0\ncall . get_RefusedObserverInput\ncall . get_ObserverSpeed\n",
            ("CYVANIA_REPLAY", Recording.Value), ("CYVANIA_CONSOLE_SCRIPT", script));
        Assert.Equal(0, code);
        Assert.Contains("OBS.3 observing: paced at 1×", output);
        Assert.Contains("timescale 3 → playback speed must be one of 1/2/4/8×", output);
        Assert.Contains("timescale 2 → playback speed → 2×", output);
        // Collects every "=> value" printed by the call lines, in order: two PlaybackTick reads,
        // then RefusedObserverInput, then ObserverSpeed.
        var values = Regex.Matches(output, "=> (\\S+)").Select(m => m.Groups[1].Value).ToList();
        // 30 frames at 2× are 30 ticks; paused, 30 more frames hold the tick; the cycle goes 2× → 4×.
        Assert.Equal(["29", "29", "1", "4"], values);
        Assert.Contains("OBS.3: live input refused while observing (SetTelegraphCommand)", output);

        // A valid speed together with a pause and an observer audit passes. A pause without
        // CYVANIA_REPLAY_SPEED fails with an explanation, and the speed 3 is refused.
        Assert.Equal(0, Verify(Recording.Value, ("CYVANIA_REPLAY_SPEED", "4"), ("CYVANIA_REPLAY_PAUSE", "20:5"), ("CYVANIA_OBSERVER_AUDIT", "1280x720")).Code);
        var (bad, _, log) = Verify(Recording.Value, ("CYVANIA_REPLAY_PAUSE", "20:5"));
        Assert.Equal(1, bad);
        Assert.Contains("need a valid CYVANIA_REPLAY_SPEED", log);
        Assert.Equal(1, Verify(Recording.Value, ("CYVANIA_REPLAY_SPEED", "3")).Code);
    }

    // Newest first: row 0 junk (cannot play), row 1 hand-damaged (lists fine, fails to load), row 2 as played.
    private static (string Name, string? Value) ReplayFolder()
    {
        string home = Directory.CreateTempSubdirectory("cyvania-user-").FullName;
        string dir = Directory.CreateDirectory(Path.Combine(home, "godot", "app_userdata", "CyvaNia", "replays")).FullName;
        File.Copy(Recording.Value, Path.Combine(dir, "replay_20250101_000000_slice_convoy_01.jsonl"));
        File.Copy(Copy("d.jsonl", t => t.Replace("\"fraction\":1", "\"fraction\":\"full\"")), Path.Combine(dir, "replay_20250101_000001_slice_convoy_01.jsonl"));
        File.WriteAllText(Path.Combine(dir, "replay_20250101_000002_junk.jsonl"), "not a replay\n");
        return ("XDG_DATA_HOME", home);
    }

    [Fact]
    public void Browse_lists_newest_first_and_plays_a_row_headless_exiting_1_on_a_missing_disabled_or_failed_row()
    {
        var folder = ReplayFolder();
        // Runs the browser headless on one row index and returns the exit code, handing the output
        // back through the out parameter.
        int Browse(string row, out string output)
        {
            (int code, output) = Run(["--headless", "--fixed-fps", "60"], "", folder, ("CYVANIA_REPLAY_BROWSER", row));
            return code;
        }
        // Playing row 2 still prints the whole listing, including the disabled junk row and its
        // reason, before the MATCH line.
        Assert.Equal(0, Browse("2", out string output));
        Assert.Contains("OBS.2 browse: Row0: replay_20250101_000002_junk.jsonl  ·  date unknown  ·  interrupted  [Watch disabled]", output);
        Assert.Contains("OBS.2 browse:   Cannot play: no replay header on its first line", output);
        Assert.Matches("OBS.2 browse: Row2: Convoy Attack  ·  \\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d  ·  0:0\\d\n", output);
        Assert.Contains(": MATCH — recorded=", output);

        // An unplayable row, an index past the end and a file that lists but fails to load all
        // give exit 1, each with its own message.
        Assert.Equal(1, Browse("0", out output));
        Assert.Contains("row 0 is marked unplayable", output);
        Assert.Equal(1, Browse("3", out output));
        Assert.Contains("row 3 is not listed", output);
        Assert.Equal(1, Browse("1", out output));
        Assert.Contains("could not be played; exit 1", output);
    }

    [Fact]
    public void Watch_on_a_file_that_fails_to_load_comes_back_to_the_menu_saying_so()
    {
        // This run is interactive, not headless: it clicks Watch on the damaged row, waits 3
        // frames and prints the UI text. Exit 0 shows that a load failure in this flow returns to
        // the menu instead of ending the game.
        var (code, output) = Run([],
            "press Layout/ReplaysButton\npress Replays/Rows/Scroll/List/Row1/Watch\nwait 3\ntext\n", ReplayFolder());
        Assert.Equal(0, code);
        Assert.Contains("returning to the menu", output);
        Assert.Contains("Replays/Rows/Hint [Label]: Could not play replay_20250101_000001_slice_convoy_01.jsonl — the log says why.", output);
    }
}
