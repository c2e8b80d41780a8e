using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using FileAccess = Godot.FileAccess;

namespace CyvaNia;

/// <summary>
/// The game's single console-output path. Every line is prefixed with
/// <c>CyvaNia</c> and, except for Info, its level tag.
/// <see cref="Error"/> goes to stderr, every other level to stdout.
///
/// Session-log file: every line that passes the level gate is also
/// appended to a log file, stamped with the UTC wall-clock time and,
/// when <see cref="TickSource"/> yields a non-negative value, the sim tick.
/// Controls (environment variables, read once at first write):
///   • <c>CYVANIA_LOG_LEVEL</c> — Debug | Info | Warn | Error; the sink
///     level (default Info).
///   • <c>CYVANIA_LOG_FILE</c> — a path overrides the default
///     <c>user://logs/session_&lt;timestamp&gt;.log</c>; <c>off</c> or
///     <c>none</c> disables the file sink entirely.
/// Rotation prunes old default session files so only the newest remain.
/// </summary>
public static class Log
{
	/// <summary>
	/// The sink threshold; values below it are dropped from stdout AND
	/// the session-log file. Initial value from
	/// <c>CYVANIA_LOG_LEVEL</c>, read on the first write, else
	/// <see cref="LogLevel.Info"/>.
	/// </summary>
	public static LogLevel MinLevel { get; set; } = LogLevel.Info;

	/// <summary>
	/// Returns the current sim tick for per-line timestamping in the
	/// session-log file, or a negative value when no sim is running
	/// (the line then carries no tick).
	/// </summary>
	public static Func<long> TickSource { get; set; }

	/// <summary>
	/// The live session-log path, or null with the sink off/failed.
	/// </summary>
	public static string FilePath { get; private set; }

	private const string LogDir = "user://logs";
	/// <summary>
	/// Rotation runs before the new session file is created, so it deletes count − KeepNewest + 1
	/// files. With 25 session files the 6 oldest go, and the new file brings the total back to 20.
	/// </summary>
	private const int KeepNewest = 20;

	/// <summary>
	/// Serialises the one-time setup and file writes across threads.
	/// </summary>
	private static readonly object Gate = new object();
	private static FileAccess _file;
	private static bool _initialised;
	/// <summary>
	/// Once set, the file sink stays off for the rest of the process.
	/// </summary>
	private static bool _sinkFailed;

	public static void Debug(string message) => Write(LogLevel.Debug, message);
	public static void Info(string message) => Write(LogLevel.Info, message);
	public static void Warn(string message) => Write(LogLevel.Warn, message);
	public static void Error(string message) => Write(LogLevel.Error, message);

	/// <summary>Name → level, case-insensitive; false on an unknown name.</summary>
	public static bool TryParseLevel(string text, out LogLevel level)
		=> Enum.TryParse(text ?? "", ignoreCase: true, out level);

	/// <summary>One-line sink status — forces sink initialisation so the
	/// reported path is live.</summary>
	public static string Describe()
	{
		lock (Gate)
			Initialise();
		return $"level {MinLevel}, file {FilePath ?? "(off)"}";
	}

	private static void Write(LogLevel level, string message)
	{
		// Setup must run before the level check so that CYVANIA_LOG_LEVEL already applies to the
		// very first message.
		lock (Gate)
			Initialise();
		if (level < MinLevel)
			return;
		string text = level switch
		{
			LogLevel.Debug => "CyvaNia [DEBUG]: " + message,
			LogLevel.Warn => "CyvaNia [WARN]: " + message,
			LogLevel.Error => "CyvaNia [ERROR]: " + message,
			_ => "CyvaNia: " + message,
		};
		if (level == LogLevel.Error)
			GD.PrintErr(text);
		else
			GD.Print(text);
		// The file gets the bare message, because its own line format carries the level and time.
		ToFile(level, message);
	}

	private static void ToFile(LogLevel level, string message)
	{
		lock (Gate)
		{
			Initialise();
			FileAccess f = _file;
			if (f == null)
				return;
			try
			{
				string clock = DateTime.UtcNow.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
				// With no TickSource, or a negative tick, the line has no tick tag.
				long tick = TickSource?.Invoke() ?? -1;
				string tickTag = tick >= 0
					? " [t=" + tick.ToString(CultureInfo.InvariantCulture) + "]"
					: "";
				// Example: [14:02:07.125] [t=3600] WARN low fuel.
				f.StoreLine($"[{clock}]{tickTag} {level.ToString().ToUpperInvariant()} {message}");
				f.Flush();
			}
			catch (Exception e)
			{
				_sinkFailed = true;
				_file = null;
				FilePath = null;
				f.Close();
				// Printed directly rather than through Warn so the warning does not route back
				// into the file sink.
				GD.Print("CyvaNia [WARN]: log file sink dropped: " + e.Message);
			}
		}
	}

	private static void Initialise()
	{
		if (_initialised)
			return;
		// The flag is set first so setup runs at most once, even when it returns early or throws.
		_initialised = true;
		string levelText = System.Environment.GetEnvironmentVariable("CYVANIA_LOG_LEVEL");
		if (!string.IsNullOrWhiteSpace(levelText))
		{
			if (TryParseLevel(levelText, out LogLevel parsed))
				MinLevel = parsed;
			else
				GD.Print("CyvaNia [WARN]: CYVANIA_LOG_LEVEL='" + levelText
					+ "' names no level (Debug|Info|Warn|Error) — staying at Info");
		}
		if (_sinkFailed)
			return;
		string fileText = System.Environment.GetEnvironmentVariable("CYVANIA_LOG_FILE");
		if (string.Equals(fileText, "off", StringComparison.OrdinalIgnoreCase)
			|| string.Equals(fileText, "none", StringComparison.OrdinalIgnoreCase))
			return;
		try
		{
			// An explicit CYVANIA_LOG_FILE path is exempt from rotation:
			// rotation prunes only user://logs.
			bool defaultPath = string.IsNullOrWhiteSpace(fileText);
			string path;
			if (defaultPath)
			{
				DirAccess.MakeDirRecursiveAbsolute(LogDir);
				string started = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
				path = LogDir + "/session_" + started + ".log";
				// Pruning before the open keeps the new session's file out of the count and out of
				// reach of deletion.
				Rotate();
			}
			else
				path = fileText;
			// Write mode truncates an existing file, so a fixed explicit path holds only the
			// latest session.
			_file = FileAccess.Open(path, FileAccess.ModeFlags.Write);
			if (_file == null)
			{
				GD.Print($"CyvaNia [WARN]: could not open log file '{path}' "
					+ $"({FileAccess.GetOpenError()}) — stdout only");
				return;
			}
			FilePath = _file.GetPathAbsolute();
			_file.StoreLine($"# cyvania session log · {DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ} · "
				+ $"build {BuildInfo.Version} · level {MinLevel}");
			_file.Flush();
		}
		catch (Exception e)
		{
			_sinkFailed = true;
			_file?.Close();
			_file = null;
			FilePath = null;
			GD.Print("CyvaNia [WARN]: log file sink unavailable: " + e.Message);
		}
	}

	private static void Rotate()
	{
		string[] names = DirAccess.GetFilesAt(LogDir);
		if (names == null || names.Length < KeepNewest)
			return;
		var sessions = new List<string>();
		foreach (string name in names)
			if (name.StartsWith("session_", StringComparison.Ordinal)
				&& name.EndsWith(".log", StringComparison.Ordinal))
				sessions.Add(name);
		sessions.Sort(StringComparer.Ordinal); // stamped names sort chronologically
		for (int i = 0; i < sessions.Count - KeepNewest + 1; i++)
			DirAccess.RemoveAbsolute(LogDir + "/" + sessions[i]);
	}
}

/// <summary>Log severity, lowest first: a level below <see cref="Log.MinLevel"/> is dropped.</summary>
public enum LogLevel
{
	Debug,
	Info,
	Warn,
	Error,
}
