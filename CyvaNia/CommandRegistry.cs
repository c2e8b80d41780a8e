using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaNia;

/// <summary>
/// The dev console's one map from a line of text to an effect.
///
/// This is the third place WaterDebug and Network have arrived at "name → callback" in
/// quick succession, and the shared shape is the point of having a helper at all. This one even
/// keeps the other two's invariant: <b>lowercased keys</b>, because a hook or command silently
/// missing over a case difference is a debug session gone.
///
/// Commands are kept sorted by name (ordinal), so <c>help</c> and autocomplete list them in a
/// stable order.
///
/// Kept free of Godot so <c>test_dev_console</c> drives it directly — the console's registry is
/// where the tricky autocomplete logic lives (prefix match, tie-break), and
/// that logic doing a map also needed to construct a <c>Node</c> would not get tested.
/// </summary>
public sealed class CommandRegistry
{
	/// <summary>args → status line</summary>
	public delegate string CommandHandler(string[] args);

	private sealed record Command(string Name, string Help, CommandHandler Handler);

	private readonly SortedDictionary<string, Command> _commands =
		new(StringComparer.Ordinal);
	private readonly List<string> _history = [];

	public CommandRegistry()
	{
		// help is the one command whose output needs the registry itself, so it can't be a lambda
		// built by the subsystem that would register it.
		Register("help", "list commands and their help", Help);
	}

	public IReadOnlyList<string> Names => _commands.Keys.ToArray();

	public IReadOnlyList<string> History => _history;

	/// <remarks>
	/// Re-registering a name replaces it rather than raising — a subsystem that registers in its
	/// constructor can be created more than once (tests, or the root rebuilding), and a dev
	/// console must never be the thing that crashes the game.
	/// </remarks>
	public void Register(string name, string help, CommandHandler handler)
	{
		if (string.IsNullOrWhiteSpace(name))
		{
			throw new ArgumentException("command name must be non-empty", nameof(name));
		}
		// " Help" and "help" land on the same key and replace each other.
		string key = name.Trim().ToLowerInvariant();
		// A null help becomes empty text; a null handler is refused here rather than failing later
		// in Execute.
		_commands[key] = new Command(key, help ?? "", handler ?? throw new ArgumentNullException(nameof(handler)));
	}

	public bool Has(string name)
	{
		return _commands.ContainsKey(name.Trim().ToLowerInvariant());
	}

	/// <returns>the status line to print — non-empty for any non-blank line, so a typo is visible rather than silent</returns>
	public string Execute(string line)
	{
		if (string.IsNullOrWhiteSpace(line))
		{
			return "";
		}
		// Recorded raw and before lookup, so unknown and failing lines are kept too.
		_history.Add(line);
		// A null separator splits on any whitespace, and empty entries are dropped, so "seed   42"
		// gives args ["42"]. parts[0] exists because the line is non-blank.
		var parts = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
		string name = parts[0].ToLowerInvariant();
		string[] args = parts.Skip(1).ToArray();

		if (!_commands.TryGetValue(name, out Command c))
		{
			// Echoes the typed casing, not the lowercased key.
			return $"unknown command: {parts[0]} (try 'help')";
		}
		try
		{
			return c.Handler(args);
		}
		catch (Exception e)
		{
			// A handler that throws must not kill the console or the player's game — it's a debug
			// tool, and a half-built command's stack trace belongs in the status line, not the log
			// next to a real error.
			return $"error running '{name}': {e.Message}";
		}
	}

	/// <returns>
	/// Commands whose name starts with <paramref name="prefix"/>, in ordinal name order. An empty
	/// prefix matches every command.
	/// </returns>
	public IReadOnlyList<string> Matching(string prefix)
	{
		string p = (prefix ?? "").Trim().ToLowerInvariant();
		return _commands.Keys.Where(k => k.StartsWith(p, StringComparison.Ordinal)).ToArray();
	}

	/// <summary>The result of completing a line.</summary>
	/// <param name="Completion">what the line should become</param>
	/// <param name="Candidates">every command that could have matched, for display when ambiguous</param>
	public readonly record struct AutocompleteResult(string Completion, IReadOnlyList<string> Candidates);

	/// <remarks>
	/// <para>
	/// <b>Only the first word is completed.</b> Command arguments are value-shaped — <c>seed 42</c>,
	/// <c>spawn ai 7 2</c> — so there's nothing to match against, and guessing there would fill in
	/// plausible garbage that then runs.
	/// </para>
	/// <para>
	/// <b>One match extends the whole name and appends a space</b>, so a unique prefix becomes
	/// ready for arguments — that's the feature. <b>Several extend to their longest common
	/// prefix</b>, and never past it: pressing Tab once must not invent a choice the player didn't
	/// make, since an unintended command here mutates the world they're watching. The full
	/// candidate list is returned so the console can offer it.
	/// </para>
	/// </remarks>
	public AutocompleteResult Autocomplete(string line)
	{
		string text = line ?? "";
		// Any space ends completion, including the trailing one appended after a unique match, so
		// a second Tab leaves "help " unchanged.
		if (text.Contains(' '))
		{
			// Past the first word there's nothing sensible to match against — see the remarks.
			return new AutocompleteResult(text, Array.Empty<string>());
		}

		var matches = Matching(text);
		if (matches.Count == 0)
		{
			return new AutocompleteResult(text, matches);
		}
		if (matches.Count == 1)
		{
			// "he" becomes "help ", lowercased whatever casing was typed.
			return new AutocompleteResult(matches[0] + " ", matches);
		}
		// "seed" and "sea" give "se"; never shorter than the typed prefix, since every match
		// starts with it.
		return new AutocompleteResult(LongestCommonPrefix(matches), matches);
	}

	private static string LongestCommonPrefix(IReadOnlyList<string> values)
	{
		string prefix = values[0];
		foreach (string v in values.Skip(1))
		{
			int i = 0;
			while (i < prefix.Length && i < v.Length && prefix[i] == v[i])
			{
				i++;
			}
			// Shrinks to the shared length; an empty prefix cannot grow again, hence the break.
			prefix = prefix[..i];
			if (prefix.Length == 0)
			{
				break;
			}
		}
		return prefix;
	}

	private string Help(string[] args)
	{
		// Never empty: help is registered in the constructor and Register only replaces.
		int width = _commands.Keys.Max(k => k.Length);
		var lines = _commands.Values.Select(c => $"  {c.Name.PadRight(width)}  {c.Help}");
		return "commands:\n" + string.Join("\n", lines);
	}
}
