/*
 * Runs an in-game command console. Keys open and close the panel, recall history and complete
 * command names through a command registry, and each submitted line's result is added to an output
 * label. Commands are registered once in _Ready: general ones always, and sim ones only when the
 * parent node is a SimHost. Their handlers turn string arguments into numbers or vessel ids here
 * and throw ArgumentException on bad input. Typed and replayed lines both go through
 * ExecuteReportingHolds, which reads the host's held-order count before and after each line. A
 * script named by an environment variable is parsed once and then run each frame against the
 * host's sim tick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Godot;
using CyvaNia.Net;

namespace CyvaNia;

/// <summary>
/// The in-game developer console — a godot CanvasLayer overlaid on the client scene,
/// toggled with backtick (the `console_toggle` InputMap action).
///
/// Chrome only: it parses lines, Tab-completes, and prints results. Sim commands go through
/// the SimHost console methods; numeric arguments are parsed and checked here on the C# side,
/// so a typo reports an error instead of reaching the sim.
/// </summary>
public partial class Console : CanvasLayer
{
    /// <summary>
    /// Holds the commands, the submitted-line history and prefix completion, and is shared by typed
    /// input and script replay.
    /// </summary>
    private readonly CommandRegistry _registry = new();
    private RichTextLabel _output = null!;
    private LineEdit _input = null!;
    /// <summary>
    /// Stays null when the parent is not a SimHost; then the sim commands are never registered and
    /// RunScript returns at once.
    /// </summary>
    private SimHost? _host;
    /// <summary>
    /// Is -1 while not browsing history, otherwise an index into _registry.History; Open and
    /// OnSubmit reset it to -1.
    /// </summary>
    private int _historyCursor = -1;

    /// <summary>Client console replay: (sim tick, command line) pairs sorted by tick,
    /// loaded from $CYVANIA_CONSOLE_SCRIPT at _Ready (see LoadScript). Each line runs once,
    /// on the first frame where the client's current sim tick has caught up to its target.</summary>
    private readonly List<(long Tick, string Line)> _script = new();
    /// <summary>
    /// Index of the next entry in the tick-sorted _script that has not run yet; it only moves
    /// forward, so an entry is never replayed.
    /// </summary>
    private int _scriptNext;

    public override void _Ready()
    {
        // Ticks while the scene is paused.
        ProcessMode = ProcessModeEnum.Always;
        Visible = false;
        _output = GetNode<RichTextLabel>("Panel/Margin/VBox/Output");
        _input = GetNode<LineEdit>("Panel/Margin/VBox/Input");
        _input.TextSubmitted += OnSubmit;
        _host = GetParent() as SimHost;  // null outside the client scene
        RegisterBuiltins();
        // The sim command lambdas capture the host, so they exist only when one was found above.
        if (_host is not null) RegisterSimCommands();
        // Only parses the file; lines run later from _Process, after every command above is
        // registered.
        LoadScript();
        Print("CyvaNia dev console — 'help' for commands, Tab completes, Up/Down history, ` to close.");
        if (_host is null) Print("(no sim host in this scene — sim commands unavailable)");
    }

    /// <summary>True while the console panel is open.</summary>
    public bool Active => Visible;

    private void RegisterBuiltins()
    {
        // Joins the parsed args back with single spaces.
        _registry.Register("echo", "echo <text> — print the text back", args => string.Join(' ', args));
        _registry.Register("clear", "clear the output pane", _ => { _output.Clear(); return ""; });
        _registry.Register("log",
                "log [debug|info|warn|error] — show or set log verbosity (debug = full [net] protocol trace)",
                args =>
                {
                    // With no argument it reports the current level and changes nothing.
                    if (args.Length == 0) return Log.Describe();
                    if (!Log.TryParseLevel(args[0], out var level))
                        return $"'{args[0]}' names no level — use debug, info, warn or error";
                    Log.MinLevel = level;
                    return $"log level {level} — {Log.Describe()}";
                });
        _registry.Register("ui", "ui [WxH] — audit this screen's controls: present, visible, and on screen at WxH (default: window size)",
            args =>
            {
                // Passes the first argument, or null when there is none, which the help text says
                // means the window size.
                var size = UiAudit.ReferenceViewport(args.Length >= 1 ? args[0] : null);
                var scene = GetTree().CurrentScene;
                if (scene == null) return "no current scene to audit";
                // A child node named "Hud" is what marks an in-game screen; any other scene is
                // audited as the main menu.
                bool inGame = scene.GetNodeOrNull("Hud") != null;
                if (inGame)
                {
                    bool observing = (scene as SimHost)?.IsObserving == true;
                    bool disconnected = (scene as SimHost)?.NetDisconnected == true;
                    // Observing takes priority over disconnected, which takes priority over plain
                    // in-game, so a scene that is both observing and disconnected is audited as
                    // Observing.
                    return UiAudit.Report(scene.Name!,
                        scene,
                        observing ? UiAudit.Observing : (disconnected ? UiAudit.NetDisconnected : UiAudit.InGame),
                        size);
                }
                return UiAudit.Report(scene.Name!, scene, UiAudit.MainMenu, size);
            });
    }

    private void RegisterSimCommands()
    {
        // Not null here, because _Ready calls this only after checking _host.
        var host = _host!;
        _registry.Register("ents", "list live entities (ids, specs, positions)",
            _ => host.ConsoleListEntities());
        _registry.Register("specs", "list spawnable vessel/aircraft spec ids",
            _ => $"vessels: {string.Join(", ", host.ConsoleVesselSpecIds())}\n" +
                 $"aircraft: {string.Join(", ", host.ConsoleAircraftSpecIds())}");
        _registry.Register("spawn", "spawn <specId> [x y] [hdgDeg] [side] [ai] — vessel; x/y default ~800 m off the player",
            args =>
            {
                if (args.Length < 1) return "usage: spawn <specId> [x y] [hdgDeg] [side] [ai:none|escort|convoy|brawler|ambush|crew|torpedo_run]";
                var player = host.ConsolePlayerXy();
                // x and y are read only as a pair. With fewer than three args both default: for a
                // player at (100, 50), "spawn frigate" gives x = 900, y = 50.
                double x = args.Length >= 3 ? ParseDouble(args[1], "x") : player.X + 800.0, y = args.Length >= 3 ? ParseDouble(args[2], "y") : player.Y;
                double hdg = args.Length >= 4 ? ParseDouble(args[3], "hdgDeg") : 0;
                int side = args.Length >= 5 ? ParseInt(args[4], "side") : 0;
                // "none" in any letter case maps to no behavior. Any other sixth token is passed
                // through unchecked for the host to interpret.
                string? behavior = args.Length >= 6 && !args[5].Equals("none", StringComparison.OrdinalIgnoreCase) ? args[5] : null;
                return host.ConsoleSpawnVessel(args[0], x, y, hdg, side, behavior);
            });
        _registry.Register("spawnair", "spawnair <specId> [x y] [hdgDeg] [side] — aircraft; x/y default ~800 m off the player",
            args =>
            {
                if (args.Length < 1) return "usage: spawnair <specId> [x y] [hdgDeg] [side]";
                var player = host.ConsolePlayerXy();
                double x = args.Length >= 3 ? ParseDouble(args[1], "x") : player.X + 800.0, y = args.Length >= 3 ? ParseDouble(args[2], "y") : player.Y;
                double hdg = args.Length >= 4 ? ParseDouble(args[3], "hdgDeg") : 0;
                int side = args.Length >= 5 ? ParseInt(args[4], "side") : 0;
                return host.ConsoleSpawnAircraft(args[0], x, y, hdg, side);
            });
        _registry.Register("teleport", "teleport <id|me> <x> <y> — warp a vessel in the sim plane",
            args => args.Length < 3 ? "usage: teleport <id> <x> <y>"
                : host.ConsoleTeleport(ParseVesselId(args[0], "id"), ParseDouble(args[1], "x"), ParseDouble(args[2], "y")));
        _registry.Register("telegraph", "telegraph <id|me> <fraction 0..1> — order a speed fraction (`me` = this client's own hull)",
            args => args.Length < 2 ? "usage: telegraph <id> <fraction 0..1>"
                : host.ConsoleTelegraph(ParseVesselId(args[0], "id"), ParseDouble(args[1], "fraction")));
        _registry.Register("heading", "heading <id|me> <deg> — order a sim heading (0 = +X east, CCW+)",
            args => args.Length < 2 ? "usage: heading <id> <deg>"
                : host.ConsoleHeading(ParseVesselId(args[0], "id"), ParseDouble(args[1], "deg")));
        _registry.Register("damage", "damage <id> <amount> — raw HP off a hull (bypasses armor)",
            args => args.Length < 2 ? "usage: damage <id> <amount>"
                : host.ConsoleDamage(ParseVesselId(args[0], "id"), ParseDouble(args[1], "amount")));
        _registry.Register("sink", "sink <id> — destroy a vessel outright",
            args => args.Length < 1 ? "usage: sink <id>" : host.ConsoleSink(ParseVesselId(args[0], "id")));
        _registry.Register("god", "god <id> [on|off] — toggle invulnerability (default on)",
            args =>
            {
                if (args.Length < 1) return "usage: god <id> [on|off]";
                // A missing state means on; an unrecognised word throws from ParseOnOff.
                bool on = args.Length < 2 || ParseOnOff(args[1]);
                return host.ConsoleGod(ParseVesselId(args[0], "id"), on);
            });
        _registry.Register("repair", "repair <id> — full-heal a vessel (hull/flooding/subsystems/mounts)",
            args => args.Length < 1 ? "usage: repair <id>" : host.ConsoleRepair(ParseVesselId(args[0], "id")));
        _registry.Register("timescale", "timescale <1..8> — sim time compression (shell pacing only)",
            args => args.Length < 1 ? "usage: timescale <1..8>" : host.ConsoleSetTimeScale(ParseInt(args[0], "scale")));
        _registry.Register("variant", "variant list | variant set <domain> <version> — compare model/balance/feature versions (M-VAR)",
            args => args.Length == 0 || args[0].Equals("list", StringComparison.OrdinalIgnoreCase)
                ? host.ConsoleVariantList()
                : args[0].Equals("set", StringComparison.OrdinalIgnoreCase)
                    ? (args.Length < 3 ? "usage: variant set <domain> <version>  (e.g. variant set balance/torpedoes v2)"
                        : host.ConsoleVariantSet(args[1], args[2]))
                    : "usage: variant list | variant set <domain> <version>");
        _registry.Register("hash", "print the live StateHash + key state (no sim change)",
            _ => host.ConsoleDumpState());
        _registry.Register("dump", "alias of 'hash' — StateHash + key state",
            _ => host.ConsoleDumpState());
        _registry.Register("hud", "hud <help|panel|contact|map|damage> [on|off|toggle] — show/hide a HUD element",
            args =>
            {
                if (args.Length < 1) return "usage: hud <help|panel|contact|map|damage> [on|off|toggle]";
                // Looks up the HUD as a sibling under the same parent.
                var hud = GetNodeOrNull<Node>("../Hud");
                if (hud is null) return "no HUD in this scene";
                // Both the element name and the mode are lower-cased; mode defaults to "toggle",
                // and the HUD method decides whether they are valid.
                string mode = args.Length >= 2 ? args[1].ToLowerInvariant() : "toggle";
                // The cast assumes the HUD method returns a string.
                return (string)hud.Call("console_toggle_element", args[0].ToLowerInvariant(), mode);
            });
        _registry.Register("net", "net — multiplayer session state (read-only)",
            _ => host.ConsoleNetStatus());
        _registry.Register("perf", "perf [on|off|toggle] — fps, frame ms, sim tick, entity counts, and net state in a session",
            args =>
            {
                var hud = GetNodeOrNull<Node>("../Hud");
                if (hud is null) return "no HUD in this scene";
                string mode = args.Length >= 1 ? args[0].ToLowerInvariant() : "toggle";
                return (string)hud.Call("console_toggle_perf", mode);
            });
        _registry.Register("tip", "tip <text...> — flash a tutorial-style tip on the HUD",
            args =>
            {
                if (args.Length < 1) return "usage: tip <text...>";
                var hud = GetNodeOrNull<Node>("../Hud");
                if (hud is null) return "no HUD in this scene";
                string text = string.Join(' ', args);
                // The HUD call's return value is ignored; the console echoes the tip text itself.
                hud.Call("console_show_tip", text);
                return "tip: " + text;
            });
    }

    /// <summary>Resolves a <c>&lt;id|me&gt;</c> argument — "me"/"self" means this client's own vessel
    /// (SimHost.ConsolePlayerId), convenient when a command wants the hull the player is in.</summary>
    private int ParseVesselId(string token, string name)
    {
        // "me" and "self" match in any letter case and resolve to the host's player id. Any other
        // token must be an integer id.
        if (token.Equals("me", StringComparison.OrdinalIgnoreCase) || token.Equals("self", StringComparison.OrdinalIgnoreCase))
            return (_host ?? throw new ArgumentException("no sim host — 'me' has no meaning here")).ConsolePlayerId;
        return ParseInt(token, name);
    }

    /// <summary>
    /// Invariant culture makes parsing independent of the machine locale. Integer style allows a
    /// leading sign and surrounding whitespace, so "-3" is accepted.
    /// </summary>
    private static int ParseInt(string token, string name) =>
        int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
            ? v : throw new ArgumentException($"'{token}' is not a valid integer for <{name}>");

    /// <summary>
    /// Float style accepts a decimal point and an exponent such as "1e3" but no thousands
    /// separators, so "1,5" fails in every locale.
    /// </summary>
    private static double ParseDouble(string token, string name) =>
        double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
            ? v : throw new ArgumentException($"'{token}' is not a valid number for <{name}>");

    /// <summary>
    /// Matching is case-insensitive through ToLowerInvariant, so "ON" and "Yes" are both true.
    /// </summary>
    private static bool ParseOnOff(string token) => token.ToLowerInvariant() switch
    {
        "on" or "true" or "yes" or "1" => true,
        "off" or "false" or "no" or "0" => false,
        _ => throw new ArgumentException($"'{token}' — expected on/off"),
    };

    public override void _Input(InputEvent @event)
    {
        // The toggle is checked before the visibility test so it can open a hidden console.
        // Marking it handled keeps the backtick from reaching the focused LineEdit as text.
        if (@event.IsActionPressed("console_toggle"))
        {
            Toggle();
            GetViewport().SetInputAsHandled();
            return;
        }
        // Every other key is ignored unless the panel is open; only key presses get past this
        // point.
        if (!Visible || @event is not InputEventKey k || !k.Pressed) return;
        switch (k.Keycode)
        {
            case Key.Escape:
                Close();
                GetViewport().SetInputAsHandled();
                break;
            case Key.Tab:
                Autocomplete();
                GetViewport().SetInputAsHandled();
                break;
            case Key.Up:
                RecallHistory(-1);
                GetViewport().SetInputAsHandled();
                break;
            case Key.Down:
                RecallHistory(1);
                GetViewport().SetInputAsHandled();
                break;
        }
    }

    private void Toggle()
    {
        if (Visible) Close();
        else Open();
    }

    private void Open()
    {
        Visible = true;
        _historyCursor = -1;
        _input.Clear();
        _input.GrabFocus();
    }

    private void Close()
    {
        Visible = false;
        // Releasing focus returns keyboard input to the game while the panel is hidden.
        _input.ReleaseFocus();
    }

    private void OnSubmit(string text)
    {
        Print("> " + text);
        string result = ExecuteReportingHolds(text);
        // An empty result prints nothing; "clear" returns "" for this reason.
        if (!string.IsNullOrEmpty(result)) Print(result);
        _input.Clear();
        _historyCursor = -1;
    }

    /// <summary>
    /// Runs one console line, then lets NetLoadSignal.ConsoleResult amend the result using the
    /// host's held-order count before and after the line.
    /// </summary>
    private string ExecuteReportingHolds(string line)
    {
        // Without a host both counts are 0.
        int before = _host?.NetHeldOrders ?? 0;
        string result = _registry.Execute(line);
        return NetLoadSignal.ConsoleResult(result, before, _host?.NetHeldOrders ?? 0);
    }

    private void Autocomplete()
    {
        var result = _registry.Autocomplete(_input.Text);
        // Lists the candidates only when there is more than one; the completion text is written
        // back to the input in every case.
        if (result.Candidates.Count > 1)
            Print("  " + string.Join("   ", result.Candidates));
        _input.Text = result.Completion;
        _input.CaretColumn = result.Completion.Length;
    }

    /// <summary>
    /// With three history entries, Up from unset selects index 2, then 1, then 0. Further Ups stay
    /// at 0 because of the clamp, and Down past index 2 reaches 3, which clears the input and ends
    /// browsing.
    /// </summary>
    private void RecallHistory(int direction)
    {
        var history = _registry.History;
        if (history.Count == 0) return;
        if (_historyCursor < 0)
        {
            // Down does nothing while not browsing.
            if (direction > 0) return;
            _historyCursor = history.Count - 1;
        }
        else _historyCursor += direction;  // direction > 0 returned early when the cursor is unset

        if (_historyCursor >= history.Count) { _historyCursor = -1; _input.Clear(); return; }
        _historyCursor = Math.Max(0, _historyCursor);
        _input.Text = history[_historyCursor];
        _input.CaretColumn = _input.Text.Length;
    }

    private void Print(string line) => _output.AppendText(line + "\n");

    /// <summary>
    /// Client console replay. When $CYVANIA_CONSOLE_SCRIPT is set and names a readable
    /// file, parses it into (tick, line) pairs (full-line '#' comments and blank lines skipped):
    /// "@&lt;tick&gt; &lt;line&gt;" names an explicit sim tick, a tickless line gets tick 0 — which
    /// runs on the very first frame. An unreadable file logs an error and no lines run; a
    /// malformed line logs an error and is skipped.
    /// </summary>
    private void LoadScript()
    {
        string? path = System.Environment.GetEnvironmentVariable("CYVANIA_CONSOLE_SCRIPT");
        if (string.IsNullOrEmpty(path)) return;
        string[] raw;
        // Only IO and access errors are caught here; any other exception from ReadAllLines
        // propagates out of _Ready.
        try { raw = File.ReadAllLines(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Error($"console script unreadable: {path} — {e.Message}");
            return;
        }
        int lineNo = 0;
        foreach (var rawLine in raw)
        {
            lineNo++;
            string text = rawLine.Trim();
            // Trimming comes first, so an indented "#" line is also skipped; a "#" later in a line
            // stays part of the command.
            if (text.Length == 0 || text.StartsWith('#')) continue;
            long tick = 0;
            if (text.StartsWith('@'))
            {
                // The first space ends the stamp: "@120 spawn x" gives tick 120 and command "spawn
                // x". A non-number or a negative stamp is logged and the line skipped.
                int sp = text.IndexOf(' ');
                string stampToken = sp < 0 ? text[1..] : text[1..sp];
                if (!long.TryParse(stampToken, NumberStyles.Integer, CultureInfo.InvariantCulture, out tick) || tick < 0)
                {
                    Log.Error($"console script {path}:{lineNo}: '@{stampToken}' is not a tick");
                    continue;
                }
                text = sp < 0 ? "" : text[(sp + 1)..].Trim();
                if (text.Length == 0)
                {
                    Log.Error($"console script {path}:{lineNo}: tick with no command");
                    continue;
                }
            }
            _script.Add((tick, text));
        }
        // Sorting lets RunScript stop at the first entry whose tick is still in the future.
        _script.Sort((a, b) => a.Tick.CompareTo(b.Tick));
        Log.Info($"NTEST.2: console script loaded — {_script.Count} line(s) from {path}");
    }

    /// <summary>
    /// Pumps scripted lines once the client's current sim tick (_host.ConsoleTick) reaches their
    /// target — each _Process pump runs zero-or-more lines, echoing and logging each result.
    /// </summary>
    private void RunScript()
    {
        if (_scriptNext >= _script.Count || _host is null) return;
        long now = _host.ConsoleTick;
        // Catches up in one frame. With entries at 0, 0 and 50 and the first frame at tick 30,
        // both tick-0 lines run together, and the third waits until ConsoleTick reaches 50.
        while (_scriptNext < _script.Count && _script[_scriptNext].Tick <= now)
        {
            var (_, line) = _script[_scriptNext];
            // The index moves before the line runs, so the entry counts as consumed once it is
            // taken.
            _scriptNext++;
            string result = ExecuteReportingHolds(line);
            // Labels the echo with the current tick rather than the target. If ticks jump from 40
            // to 60, a line targeted at 50 shows "@60".
            Print($"@{now} > {line}");
            if (result.Length > 0) Print(result);
            // Newlines are flattened so each result stays on a single log line.
            Log.Info($"console script @{now}: {line} → {result.Replace('\n', ' ')}");
        }
    }

    public override void _Process(double delta)
    {
        // Runs every frame whether or not the panel is open, and keeps running while the scene is
        // paused because ProcessMode is Always.
        RunScript();
    }
}
