using System.Text.Json;
using CyvaNia.Sim;

namespace CyvaNia;

/// <summary>
/// What the replay browser shows of one recording without loading it: the header line and the
/// footer (see <see cref="ReplayRecorder"/> for the format). Playability is judged with
/// <see cref="ReplayPlayer"/>'s own checks.
/// </summary>
public sealed class ReplayHeader
{
    public string Path { get; init; } = "";

    /// <summary>The header's <c>replay</c> field.</summary>
    public int FormatVersion { get; init; }

    public string MissionId { get; init; } = "";

    public string MissionPath { get; init; } = "";

    public string? Build { get; init; }

    /// <summary>The header's civil start time, <c>yyyy-MM-dd HH:mm:ss</c>.</summary>
    public string? Started { get; init; }

    /// <summary>The footer's tick; null when the recording ended before its footer.</summary>
    public long? EndTick { get; init; }

    /// <summary>Why the file could not be read as a recording; null when it could.</summary>
    public string? Error { get; init; }

    /// <summary>A footer is present, so playback can check the final state hash.</summary>
    public bool Verifiable => EndTick != null;

    /// <summary>Play time, e.g. <c>1:05</c>, or "interrupted" without a footer.</summary>
    public string LengthText => EndTick is long tick
        ? $"{tick / Scenario.TicksPerSecond / 60}:{tick / Scenario.TicksPerSecond % 60:00}"
        : "interrupted";

    /// <summary>Why Watch cannot play this recording, or null when it can.</summary>
    public string? CannotPlayReason(Func<string, bool> missionShipped)
    {
        if (Error != null) return Error;
        if (FormatVersion > ReplayRecorder.FormatVersion)
            return $"recorded in format v{FormatVersion}, newer than this build's v{ReplayRecorder.FormatVersion}";
        if (ReplayPlayer.UnsafeMissionPathReason(MissionPath) is { } unsafeReason)
            return "the recording " + unsafeReason;
        return missionShipped(MissionPath) ? null : $"its mission {MissionPath} is not installed";
    }

    /// <summary>What to say about a recording from another build; null when there is nothing to say.</summary>
    public string? BuildNote(string runningBuild) => ReplayPlayer.DescribeBuildMismatch(Build, runningBuild);

    /// <summary>Every <c>replay_*.jsonl</c> in <paramref name="dir"/>, newest first; none when the
    /// folder does not exist yet.</summary>
    public static IReadOnlyList<ReplayHeader> ScanDirectory(string dir)
    {
        if (!Directory.Exists(dir)) return [];
        // The stamp after "replay_" sorts as time, so descending name order is newest first.
        return Directory.GetFiles(dir, "replay_*.jsonl")
            .OrderByDescending(System.IO.Path.GetFileName, StringComparer.Ordinal)
            .Select(Read)
            .ToList();
    }

    /// <summary>Reads the first and last lines of one recording; a failure is kept in <see cref="Error"/>.</summary>
    public static ReplayHeader Read(string path)
    {
        string? first = null, last = null;
        string? error = NotARegularFileReason(path);
        try
        {
            if (error == null && new FileInfo(path).Length > ReplayPlayer.MaxFileBytes)
                error = $"larger than {ReplayPlayer.MaxFileBytes / 1024 / 1024} MB; not a recording";
            if (error == null)
                foreach (string line in File.ReadLines(path))
                    if (line.Trim().Length > 0)
                    {
                        first ??= line;
                        last = line;
                    }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            error = e.Message;
        }

        JsonElement? header = Json(first);
        if (error == null && (header is not { } h || !h.TryGetProperty("replay", out var v)
                              || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out _)))
            error = "no replay header on its first line";
        if (error != null) return new ReplayHeader { Path = path, Error = error };

        // The footer counts only when whole, as ReplayPlayer reads it: an integer end tick and a hex hash.
        long? endTick = null;
        if (!ReferenceEquals(first, last) && Json(last) is { } f && f.TryGetProperty("end", out _)
            && f.TryGetProperty("end_tick", out var et) && et.ValueKind == JsonValueKind.Number
            && et.TryGetInt64(out long tick)
            && ReplayPlayer.TryParseStateHash(Text(f, "state_hash"), out _))
            endTick = tick;

        JsonElement root = header!.Value;
        return new ReplayHeader
        {
            Path = path,
            FormatVersion = root.GetProperty("replay").GetInt32(),
            MissionId = Text(root, "mission_id") ?? "",
            MissionPath = Text(root, "mission_path") ?? "",
            Build = Text(root, "build"),
            Started = Text(root, "started"),
            EndTick = endTick,
        };
    }

    /// <summary>Why <paramref name="path"/> is not a file a recording can be read from; null when it is.</summary>
    public static string? NotARegularFileReason(string path)
    {
        if (Directory.Exists(path)) return "it is a folder, not a recording";
        if (!File.Exists(path)) return "no such file";
        try
        {
            // A pipe or a device reports no length, like an empty file; none holds a recording,
            // and reading a pipe could wait forever.
            return new FileInfo(path).Length == 0 ? "it is empty, or not a regular file" : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return e.Message;
        }
    }

    private static JsonElement? Json(string? line)
    {
        if (line == null) return null;
        try
        {
            using var doc = JsonDocument.Parse(line);
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
