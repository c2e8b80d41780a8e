using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CyvaNia.Net;
using CyvaNia.Sim;
using CyvaNia.Sim.Commands;

namespace CyvaNia;

/// <summary>
/// Writes the machine-readable replay format: one JSONL file per run, a header line, every
/// player command as it is enqueued (each line carries the tick it ran on), then a footer — the
/// final tick and its state hash, written only on a clean close (the footer's absence is the
/// crash signal).
///
/// Sim-internal commands are never recorded — they re-emerge from the same seed.
/// </summary>
public sealed class ReplayRecorder : IDisposable
{
    // The format version stamped into the header; the reader refuses a newer one.
    public const int FormatVersion = 1;

    /// <summary>
    /// When unset, every note goes nowhere, including the one saying the recorder is disabled.
    /// </summary>
    public static Action<string>? Diagnostics { get; set; }

    /// <summary>Replay files kept in the directory.</summary>
    public const int KeptReplays = 20;

    private StreamWriter? _writer;
    private bool _closed;

    public string FilePath { get; }

    /// <param name="directory">Where the replay is written; older replays there are pruned.</param>
    public ReplayRecorder(string directory, string build, string missionId, string missionPath, ulong seed,
                          int? netSlots = null, int? netHumans = null,
                          IReadOnlyList<int>? netHumanSlots = null,
                          // The joining player's chosen class per slot.
                          IReadOnlyDictionary<int, string>? netSlotVessels = null,
                          double helmAssist = SetHelmAssistCommand.Off)
    {
        // Pruned before the new file exists, so this run's own file is never deleted.
        Directory.CreateDirectory(directory);
        Prune(directory);

        // Civil time, for people reading a directory listing — the TICKS inside are the science.
        FilePath = Path.Combine(directory,
            $"replay_{DateTime.Now:yyyyMMdd_HHmmss}_{missionId}.jsonl");

        // AutoFlush writes each line as it is recorded, so a crash loses at most the line in
        // progress. A failed open leaves _writer null, and every later call does nothing.
        try { _writer = new StreamWriter(FilePath, append: false) { AutoFlush = true }; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Diagnostics?.Invoke($"replay recorder disabled — cannot open {FilePath}: {e.Message}");
            _writer = null;
            return;
        }

        var header = new Dictionary<string, object?>
        {
            ["replay"]       = FormatVersion,
            ["build"]        = build,
            ["mission_id"]   = missionId,
            ["mission_path"] = missionPath,
            ["seed"]         = seed,
            ["started"]      = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        };
        // Absent fields, not false, on a single-player replay.
        if (netSlots.HasValue) header["net_slots"] = netSlots.Value;
        if (netHumans.HasValue) header["net_humans"] = netHumans.Value;
        // The slot numbers that were human players at net-session start;
        // omitted on single-player replays.
        if (netHumanSlots is { Count: > 0 }) header["net_human_slots"] = netHumanSlots;
        // The joining players' chosen classes per slot; omitted on single-player replays.
        if (netSlotVessels is { Count: > 0 }) header["net_slot_vessels"] = netSlotVessels;
        // The helm assist factor the run was played with; omitted when off.
        if (helmAssist != SetHelmAssistCommand.Off) header["helm_assist"] = helmAssist;
        // The header goes first. If it fails to write, WriteLine disposes and the recording stays
        // off.
        WriteLine(header);
        Diagnostics?.Invoke($"replay recording → {FilePath}");
    }

    /// <summary>Record one command with the tick it is about to run on, after it has been enqueued.</summary>
    public void Record(long tick, SimCommand command, int? slot = null)
    {
        if (_writer == null || _closed) return;

        var fields = CommandSerializer.Serialize(command);
        if (fields == null)
        {
            // A command without a vocabulary name: the line is flagged, never silently dropped.
            Diagnostics?.Invoke($"replay: unserializable command {command.GetType().Name} — file flagged");
            fields = new Dictionary<string, object?> { ["cmd"] = "unrecorded", ["clr_type"] = command.GetType().Name };
        }

        // The tick is set first and the serialized fields after, so a field also named "tick"
        // would replace it.
        var line = new Dictionary<string, object?> { ["tick"] = tick };
        foreach (var (k, v) in fields) line[k] = v;
        // Only on a net session: which human enqueued this (host=0, client=its slot)
        if (slot.HasValue) line["slot"] = slot.Value;
        WriteLine(line);
    }

    /// <summary>Finish the file: end tick + state hash, then release it. A run that never calls this is a crash.</summary>
    public void Close(long endTick, ulong stateHash)
    {
        // After Dispose or a failed open this writes nothing, so a second Close does nothing.
        if (_writer == null || _closed) return;
        WriteLine(new Dictionary<string, object?>
        {
            ["end"]        = true,
            ["end_tick"]   = endTick,
            ["state_hash"] = stateHash.ToString("x16", CultureInfo.InvariantCulture),
        });
        Dispose();
    }

    public void Dispose()
    {
        // _closed is set before the writer goes, so Record and Close return early from here on.
        _closed = true;
        _writer?.Dispose();
        _writer = null;
    }

    private void WriteLine(Dictionary<string, object?> fields)
    {
        try { _writer?.WriteLine(System.Text.Json.JsonSerializer.Serialize(fields)); }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            Diagnostics?.Invoke($"replay write failed — recording stopped: {e.Message}");
            // Any write failure ends the recording for good. The footer will then be missing,
            // which the reader treats as an interrupted run.
            Dispose();
        }
    }

    /// <summary>Keep the newest KeptReplays; the rest go. Ordered by stamped name, so the
    /// civil timestamp at its head does the sorting.</summary>
    private static void Prune(string dir)
    {
        try
        {
            // Example: with 25 files on disk, sorted newest first by name, Skip(19) deletes the
            // oldest 6, and this run's file makes 20. Name order is time order because the
            // yyyyMMdd_HHmmss stamp follows "replay_" and sorts as text.
            foreach (string stale in Directory.GetFiles(dir, "replay_*.jsonl")
                         .OrderByDescending(Path.GetFileName).Skip(KeptReplays - 1))  // -1: this run is about to add one
                File.Delete(stale);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Diagnostics?.Invoke($"replay prune skipped: {e.Message}");
        }
    }
}
