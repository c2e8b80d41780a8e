using System;

namespace CyvaNia;

/// <summary>
/// Which relay a fresh install dials.
///
/// Godot saves every project setting that had to be written explicitly to
/// <c>user://</c> (<c>_save_custom_bundle</c>). The relay address the observer ships
/// with was stopped up in that file at an earlier snapshot, which meant
/// <c>project.godot</c> edits never reached the setting in force: the hostname change
/// lost to a stale value on disk. A human had to delete the stale file, and a fresh
/// install shipped broken. The address is not a persisted choice — it is where
/// CyvaNia is served — so it lives here, in code, rather than in the engine
/// settings file.
/// </summary>
public static class RelayEndpoint
{
    // Three states for what the player typed, and only two of them are theirs. Empty is
    // NOT a choice — the relay was ALWAYS the default, and the wizard simply never
    // offered the field for spectate, where an active match chooses the relay anyway —
    // so a spectate-only player's profile accumulated the justification for not having
    // one, and the wizard now REFUSES spectate with no relay named.
    public const string DefaultHost = "relay.cyvania.example";

    // Relay hosts this install has shipped as DEFAULTS, retired since. A save
    // written while one of them was the default carries the old address; Resolve
    // sends it to the current default instead.
    public static readonly string[] RetiredDefaults = { "relay.retired-host.example" };

    /// <summary>The relay to dial: what was typed when somebody asked for a specific
    /// one, the default otherwise.</summary>
    public static string Resolve(string? saved)
    {
        // Null or whitespace-only gives the default. A custom host is only trimmed; its case and
        // trailing dot are kept as typed.
        var s = (saved ?? "").Trim();
        // A retired default RESOLVES to the new default — never a mandate, never a
        // silent clear, never an unknown-host warning. A CUSTOM host is kept, trimmed.
        return (s.Length == 0 || IsRetired(s)) ? DefaultHost : s;
    }

    /// Whether a saved host string was one of this install's shipped defaults, retired
    /// since. Trailing dots fold — DNS makes host. and host the same FQDN — and so does
    /// letter case.
    public static bool IsRetired(string host)
    {
        // Surrounding spaces, trailing dots and letter case are all ignored: "
        // RELAY.RETIRED-HOST.EXAMPLE.  " matches.
        var folded = host.Trim().TrimEnd('.');
        foreach (var retired in RetiredDefaults)
            // Ordinal, case-insensitive: a host is an ASCII name, so no culture may
            // fold a letter differently.
            if (string.Equals(folded, retired, StringComparison.OrdinalIgnoreCase)) return true;
        // With an empty RetiredDefaults every host counts as current.
        return false;
    }
}
