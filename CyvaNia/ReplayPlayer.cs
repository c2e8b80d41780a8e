using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using CyvaNia.Net;
using CyvaNia.Sim;
using CyvaNia.Sim.Commands;

namespace CyvaNia;

/// <summary>
/// Loads a recording written by <see cref="ReplayRecorder"/> (the format is documented there and
/// in docs/ReplayFormat.md) and answers, tick by tick, "which commands were applied during the
/// tick I'm about to run?".
///
/// Re-running is trivial and that is the point: the commands go into
/// <see cref="Simulation.Enqueue"/>, so they pass through the command lifecycle exactly
/// as they did on the run that was recorded. Drain before each tick and the replay does what the
/// original did, tick for tick.
///
/// Driven by draining before each <see cref="Simulation.Tick"/> and comparing
/// <see cref="Simulation.StateHash"/> at the footer's tick.
/// </summary>
public sealed class ReplayPlayer
{
    // A cap on what Load will read: a runaway recorder, or a command file mistaken for a replay,
    // must not mean an unbounded read into memory.
    public const long MaxFileBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Receives per-line notes about skipped lines and commands. When unset, the notes are dropped;
    /// Warnings falls back to this sink.
    /// </summary>
    public static Action<string>? Diagnostics { get; set; }

    // A replay that will not play at all — unreadable, or not a recording, or from a format this
    // build cannot read. The player asked to watch a specific recording, so a silent no-op reads
    // as a broken app.
    public static Action<string>? Failures { get; set; }

    // A replay that plays but may not play faithfully — e.g. the build-stamp mismatch. Falls back
    // to Diagnostics when unset.
    public static Action<string>? Warnings { get; set; }

    /// <summary>The build that recorded this replay — from the header's optional <c>build</c> field.
    /// Null when the file predates the field.</summary>
    public string? Build { get; private set; }

    /// <summary>
    /// Why a replay stamped with <paramref name="recorded"/> will not necessarily reproduce on
    /// <paramref name="running"/>, or null when there's nothing to say (the builds match
    /// exactly, or the recording carries no build stamp). A pure check, separated from the
    /// warning sink so the tests can pin the wording.
    /// </summary>
    public static string? DescribeBuildMismatch(string? recorded, string running)
    {
        // Both sides are trimmed and compared ordinally, so "1.4 " matches "1.4" but "V1.4" does
        // not match "v1.4". Example: recorded "1.3" and running "1.4" give "recorded on 1.3,
        // running 1.4 — a replay only reproduces on the build that recorded it; …".
        string? rec = recorded?.Trim();
        string  run = running.Trim();
        // A missing, empty or whitespace-only stamp returns null, so an unstamped file never
        // warns.
        if (string.IsNullOrEmpty(rec) || string.Equals(rec, run, StringComparison.Ordinal)) return null;
        string why = rec == "dev" || run == "dev"
            ? "a dev build is unstamped, so which code recorded this cannot be told"
            : "a replay only reproduces on the build that recorded it";
        return $"recorded on {rec}, running {run} — {why}; it may not reproduce, "
             + $"and the terminal-hash check decides";
    }

    public string? BuildMismatch(string running) => DescribeBuildMismatch(Build, running);

    /// <summary>
    /// <see cref="Load(string)"/>, then surface the build mismatch through the warning sink
    /// (or the diagnostics sink when no warning sink is set).
    /// </summary>
    public static ReplayPlayer? Load(string absolutePath, string runningBuild)
    {
        // A failed load returns null and raises no mismatch warning; the failure itself has
        // already gone to Failures.
        ReplayPlayer? player = Load(absolutePath);
        string? mismatch = player?.BuildMismatch(runningBuild);
        if (mismatch != null)
            (Warnings ?? Diagnostics)?.Invoke("replay: " + mismatch);
        return player;
    }

    /// <summary>Wire seed from the header.</summary>
    public ulong Seed { get; private set; }

    /// <summary>Planned slot count when the session was a network session; null for single-player or pre-field replays.</summary>
    public int? NetSlots { get; private set; }

    /// <summary>How many slots the host intended to be players; null for single-player or pre-field replays.</summary>
    public int? NetHumans { get; private set; }

    /// <summary>Which slot numbers were human players at session start; null for single-player or pre-field replays.</summary>
    public IReadOnlyList<int>? NetHumanSlots { get; private set; }

    /// <summary>
    /// The class a recorded net session spawned into each slot, keyed by slot. Null for a
    /// single-player recording or a pre-field net one.
    /// </summary>
    public IReadOnlyDictionary<int, string>? NetSlotVessels { get; private set; }

    /// <summary>The helm assist factor the run was played with; 1 (off) when the header has none.</summary>
    public double HelmAssist { get; private set; } = SetHelmAssistCommand.Off;

    /// <summary>The footer's tick — the run's end; null on an interrupted recording.</summary>
    public long? EndTick { get; private set; }

    /// <summary>The footer's state hash; null on an interrupted recording.</summary>
    public ulong? StateHash { get; private set; }

    /// <summary>Commands carrying over from the recording (unknown ones are skipped — see <see cref="SkippedCount"/>).</summary>
    public int CommandCount => _commands.Count;

    /// <summary>Commands in the file the build could not reconstruct.</summary>
    public int SkippedCount { get; private set; }

    /// <summary>The planned mission's path, as stamped — relative to data/.</summary>
    public string MissionPath { get; private set; } = "";

    /// <summary>The recording's mission name. Absent from older files; the path is still the identity.</summary>
    public string MissionId { get; private set; } = "";

    /// <summary>The tick a replay is run TO — the footer's when there is one, else the last command —
    /// so the player can say how much is left rather than showing a bare counter.</summary>
    public long TargetTick => EndTick ?? (_commands.Count > 0 ? _commands[^1].Tick : 0);

    /// <summary>
    /// Commands are kept in file order, and DrainInto relies on ticks not decreasing along it.
    /// </summary>
    private readonly List<(long Tick, SimCommand Command)> _commands = new();
    /// <summary>
    /// The index of the next command to enqueue. Only DrainInto moves it, and only forward.
    /// </summary>
    private int _cursor;

    /// <summary>
    /// Private, so every instance comes out of Load.
    /// </summary>
    private ReplayPlayer() { }

    public static ReplayPlayer? Load(string absolutePath)
    {
        string? unreadable = ReplayHeader.NotARegularFileReason(absolutePath);
        if (unreadable != null)
        {
            // A replay the player asked to watch: say why it won't play rather than silently
            // handing back no replayer.
            Failures?.Invoke($"replay load failed — {absolutePath}: {unreadable}");
            return null;
        }

        string[] lines;
        try
        {
            // The size check is inside the try: the file can vanish or change between here and
            // ReadAllLines, and both are the ordinary I/O failure the catch below exists for.
            if (new FileInfo(absolutePath).Length > MaxFileBytes)
            {
                // MaxFileBytes is 64 × 1024 × 1024 = 67,108,864 bytes, printed as "64 MB".
                Failures?.Invoke($"replay load failed — {absolutePath} is larger than "
                         + $"{MaxFileBytes / 1024 / 1024} MB; not a recording");
                return null;
            }
            lines = File.ReadAllLines(absolutePath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Failures?.Invoke($"replay load failed — cannot read {absolutePath}: {e.Message}");
            return null;
        }

        var p = new ReplayPlayer();
        bool sawHeader = false;
        for (int i = 0; i < lines.Length; i++)
        {
            // Blank and whitespace-only lines are passed over, so trailing newlines cost nothing.
            string line = lines[i].Trim();
            if (line.Length == 0) continue;

            JsonElement root;
            try
            {
                using var doc = JsonDocument.Parse(line);
                root = doc.RootElement.Clone();  // the document is disposed when this block ends
            }
            catch (JsonException e)
            {
                // Skipped with a diagnostic: a torn last line is common (the recorder flushes
                // per line but a hard stop can still cut one), and dropping it is the difference
                // between a partial replay and no replay.
                Diagnostics?.Invoke($"replay: skipping malformed line {i + 1}: {e.Message}");
                continue;
            }
            if (root.ValueKind != JsonValueKind.Object)
            {
                Diagnostics?.Invoke($"replay: skipping line {i + 1}: not a JSON object");
                continue;
            }

            string? bad;
            // Only the first usable header counts. After it, a further "replay" line falls through
            // to the footer or command branch, and without "cmd" it is ignored.
            if (!sawHeader && root.TryGetProperty("replay", out var ver))
            {
                bad = p.ReadHeader(root, ver);
                sawHeader = bad == null;
            }
            else if (root.TryGetProperty("end", out _))
            {
                // A footer may appear more than once; the last one read sets EndTick and
                // StateHash.
                bad = p.ReadFooter(root);
            }
            else
            {
                // Commands are read whether or not the header has come yet. The check after the
                // loop only requires a header somewhere in the file.
                bad = p.ReadCommand(root, line);
            }
            if (bad != null)
            {
                // A recording this build cannot read, or a line it cannot trust, must not become
                // a quietly shorter replay.
                Failures?.Invoke($"replay load failed — {absolutePath} line {i + 1}: {bad}");
                return null;
            }
        }

        if (!sawHeader)
        {
            Failures?.Invoke($"replay load failed — no header line in {absolutePath}");
            return null;
        }
        return p;
    }

    // Reads the header line; returns why it is refused, or null when it is usable.
    private string? ReadHeader(JsonElement root, JsonElement version)
    {
        // Any integer up to FormatVersion is accepted. 1.5 or the string "1" is refused.
        if (version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out int v))
            return "header 'replay' is not an integer format version";
        // A newer format's vocabulary could mean something subtly different, so it is refused.
        if (v > ReplayRecorder.FormatVersion)
            return $"replay refused — file format v{v} is newer than this build's "
                 + $"v{ReplayRecorder.FormatVersion} (see docs/ReplayFormat.md)";
        if (!root.TryGetProperty("mission_path", out var mp) || mp.ValueKind != JsonValueKind.String)
            return "header has no string 'mission_path'";
        MissionPath = mp.GetString() ?? "";
        // The path becomes a load, so it must be data/-relative and stay inside data/.
        if (UnsafeMissionPathReason(MissionPath) is { } reason)
            return "header " + reason;
        // TryGetUInt64 refuses negatives and fractions, so a seed of -1 or 2.5 fails the load.
        if (!root.TryGetProperty("seed", out var sd) || sd.ValueKind != JsonValueKind.Number
            || !sd.TryGetUInt64(out ulong s))
            return "header has no numeric 'seed' (an unsigned integer)";
        Seed = s;
        // Older files have no name; the path is still the identity.
        MissionId = root.TryGetProperty("mission_id", out var mi) && mi.ValueKind == JsonValueKind.String
            ? mi.GetString()! : "";

        // Optional — present only on a network session's recording.
        if (root.TryGetProperty("net_slots", out var ns) && ns.ValueKind == JsonValueKind.Number
            && ns.TryGetInt32(out int nsv))
            NetSlots = nsv;
        if (root.TryGetProperty("net_humans", out var nh))
        {
            // Parse failure is fatal — a present-but-unreadable field is not absence.
            if (nh.ValueKind != JsonValueKind.Number || !nh.TryGetInt32(out int nhv))
                return "header 'net_humans' is not an integer";
            // Absent for old recordings, which predate this field.
            NetHumans = nhv;
        }
        if (root.TryGetProperty("helm_assist", out var ha) && ha.ValueKind == JsonValueKind.Number)
            HelmAssist = ha.GetDouble();
        // These two never fail the load; bad entries are dropped one by one.
        NetHumanSlots = ReadHumanSlots(root);
        NetSlotVessels = ReadSlotVessels(root);
        // The build that recorded this file. Absent on every pre-field replay: they still play
        // rather than refuse.
        Build = root.TryGetProperty("build", out var bd) && bd.ValueKind == JsonValueKind.String
            ? bd.GetString() : null;
        return null;
    }

    private string? ReadFooter(JsonElement root)
    {
        // Both required: their absence is the crash signal, and their content is the verdict.
        if (!root.TryGetProperty("end_tick", out var et) || et.ValueKind != JsonValueKind.Number
            || !et.TryGetInt64(out long tick))
            return "footer has no integer 'end_tick'";
        // The hash must be a JSON string. A bare number is refused even if its digits are hex.
        if (!root.TryGetProperty("state_hash", out var sh) || sh.ValueKind != JsonValueKind.String
            || !TryParseStateHash(sh.GetString(), out ulong hash))
            return "footer 'state_hash' is not a hex hash";
        EndTick = tick;
        StateHash = hash;
        return null;
    }

    private string? ReadCommand(JsonElement root, string line)
    {
        // Returns null, not a reason, so a line without a string "cmd" (and not taken as header or
        // footer) is passed over without notice.
        if (!root.TryGetProperty("cmd", out var c) || c.ValueKind != JsonValueKind.String)
            return null;                               // not a command line at all
        string name = c.GetString()!;

        if (!root.TryGetProperty("tick", out var tk) || tk.ValueKind != JsonValueKind.Number
            || !tk.TryGetInt64(out long tick))
            return $"command '{name}' has no integer 'tick'";

        try
        {
            // The whole raw line goes to the serializer, tick included.
            _commands.Add((tick, CommandSerializer.Deserialize(line)));
        }
        catch (UnknownCommandException e)
        {
            // Skipped with a diagnostic, counted for the operator.
            SkippedCount++;
            Diagnostics?.Invoke($"replay: skipping unreplayable command (tick {tick}): {e.Message}");
        }
        catch (Exception e) when (e is KeyNotFoundException or InvalidOperationException
                                       or FormatException or IndexOutOfRangeException)
        {
            // A recognised name with values out of shape.
            return $"command '{name}' at tick {tick} is malformed: {e.Message}";
        }
        return null;
    }

    /// <summary>
    /// The state-hash grammar (docs/ReplayFormat.md): 1–16 hex digits, parsed case-insensitively.
    /// <see cref="ReplayRecorder"/> writes it as fixed 16 lowercase digits.
    /// </summary>
    public static bool TryParseStateHash(string? text, out ulong hash)
    {
        hash = 0;
        // At most 16 hex digits is at most 64 bits, so the parse cannot overflow; "" and 17 or
        // more digits are refused. Example: "ff" and "00000000000000FF" both give 255, while a
        // "0x" prefix is refused.
        if (text == null || text.Length is 0 or > 16) return false;
        return ulong.TryParse(text, NumberStyles.AllowHexSpecifier,
            CultureInfo.InvariantCulture, out hash);
    }

    /// <summary>
    /// Why a header's <c>mission_path</c> cannot be a path the replay can load — or null when it
    /// can. A mission file is a path relative to data/, so an absolute path, a drive, or a `..`
    /// segment names a file outside the data root.
    /// </summary>
    public static string? UnsafeMissionPathReason(string missionPath)
    {
        // Examples: "missions/a.json" passes; "/missions/a.json", "C:x" and "missions/../../x" are
        // refused.
        if (missionPath.Length == 0) return "has an empty 'mission_path'";
        if (missionPath[0] is '/' or '\\') return $"'mission_path' '{missionPath}' is not relative to data/";
        if (missionPath.IndexOfAny(new[] { ':', '\0' }) >= 0 || Path.IsPathRooted(missionPath))
            return $"'mission_path' '{missionPath}' is not relative to data/";
        // Only whole ".." segments count; "..a" and "a.." are ordinary names.
        foreach (string segment in missionPath.Split('/', '\\'))
            if (segment == "..") return $"'mission_path' '{missionPath}' climbs out of data/";
        return null;
    }

    /// <summary>
    /// Enqueue every recorded command tagged with a tick at or before the current one, so the
    /// tick about to run sees the same commands the original did.
    /// </summary>
    public void DrainInto(Simulation sim, long currentTick)
    {
        // Drains every command with Tick ≤ currentTick in one call. Example: with ticks 3, 3, 7
        // and currentTick 5, both tick-3 commands are enqueued and the cursor stops on 7. Commands
        // of a tick the caller skipped arrive with the next drain.
        while (_cursor < _commands.Count && _commands[_cursor].Tick <= currentTick)
        {
            sim.Enqueue(_commands[_cursor].Command);
            _cursor++;
        }
    }

    // Slot → class map from the header; null when absent or empty.
    private static IReadOnlyDictionary<int, string>? ReadSlotVessels(JsonElement root)
    {
        if (!root.TryGetProperty("net_slot_vessels", out var sv) || sv.ValueKind != JsonValueKind.Object)
            return null;
        // Sorted, so slots enumerate in ascending order whatever order the file used. When two
        // keys parse to the same slot, the later value wins.
        var map = new SortedDictionary<int, string>();
        foreach (var prop in sv.EnumerateObject())
        {
            // Non-integer keys, non-string values and empty class names are dropped. An empty map
            // returns null, the same as an absent one.
            if (!int.TryParse(prop.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out int slot)) continue;
            if (prop.Value.ValueKind != JsonValueKind.String) continue;
            string? cls = prop.Value.GetString();
            if (cls == null || cls.Length == 0) continue;
            map[slot] = cls;
        }
        return map.Count > 0 ? map : null;
    }

    private static IReadOnlyList<int>? ReadHumanSlots(JsonElement root)
    {
        if (!root.TryGetProperty("net_human_slots", out var nhs) || nhs.ValueKind != JsonValueKind.Array)
            return null;
        // Non-integer entries are dropped; order and duplicates are kept as written.
        var list = new List<int>();
        foreach (var item in nhs.EnumerateArray())
            if (item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out int slot))
                list.Add(slot);
        return list.Count > 0 ? list : null;
    }
}
