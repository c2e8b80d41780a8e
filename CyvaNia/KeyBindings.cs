using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Godot;

namespace CyvaNia;

/// <summary>
/// Named-action remapping over the Godot input map — overrides persisted in
/// `user://settings.cfg`, the catalogue of rebindable actions, and `{action}` token resolution
/// for display text. Call sites keep reading state via <c>Input.IsActionPressed("...")</c>.
/// </summary>
public static class KeyBindings
{
    private const string ConfigPath = "user://settings.cfg";
    private const string Section = "keybinds";

    /// <summary>Every catalogue action present in the input map — the whole rebind surface.</summary>
    public static IEnumerable<string> ActiveActions =>
        Groups.SelectMany(g => g.Actions).Select(a => a.Action).Where(a => InputMap.HasAction(a));

    // The action catalogue, grouped:
    public static readonly KeyBindingTable.ActionGroup[] Groups = KeyBindingTable.Groups;

    /// Apply persisted overrides onto the input map.
    public static void Load()
    {
        // Defaults must be recorded before overrides land, or an override would become the reset
        // target.
        CaptureDefaults();
        var cfg = new ConfigFile();
        // A missing or unreadable file leaves the as-authored bindings untouched.
        if (cfg.Load(ConfigPath) != Error.Ok) return; // no overrides saved yet
        int applied = 0;
        foreach (var action in ActiveActions)
        {
            // 0 means "no override" and equals Key.None, so it can never be applied as a binding.
            int code = (int)(long)cfg.GetValue(Section, action, 0);
            if (code != 0) { Bind(action, (Key)code); applied++; }
        }
        if (applied > 0) Log.Info($"KeyBindings: applied {applied} key override(s) from settings.cfg");
    }

    /// Record each action's as-authored key before any override lands — the reset target.
    private static readonly Dictionary<string, Key> _defaults = new();
    private static bool _defaultsCaptured;

    private static void CaptureDefaults()
    {
        // Only the first call records; a later call would capture already overridden keys as
        // defaults.
        if (_defaultsCaptured) return;
        foreach (var action in ActiveActions)
            _defaults[action] = ReadKey(action);
        _defaultsCaptured = true;
    }

    /// The key of the action's FIRST key event (None if unbound or not a keyboard event):
    /// `physical_keycode` first, falling back to the logical `keycode` when that is unset.
    public static Key ReadKey(string action)
    {
        if (!InputMap.HasAction(action)) return Key.None;
        foreach (InputEvent e in InputMap.ActionGetEvents(action))
            if (e is InputEventKey k)
                return k.PhysicalKeycode != Key.None ? k.PhysicalKeycode : k.Keycode;
        return Key.None;
    }

    /// The as-authored key for an action — None for an unknown action.
    public static Key DefaultKey(string action) =>
        _defaults.TryGetValue(action, out var k) ? k : Key.None;

    /// Which *other* action (if any) is currently bound to this key — the settings panel shows
    /// the conflict instead of rejecting the rebind outright.
    public static string FindConflict(Key key, string excluding)
    {
        // Returns the first match in catalogue order, comparing only each action's first key
        // event.
        foreach (var action in ActiveActions)
            if (action != excluding && ReadKey(action) == key) return action;
        // null when no other active action uses the key.
        return null;
    }

    /// Point an action's keyboard binding at exactly this physical key.
    public static void Bind(string action, Key key)
    {
        // An unknown action or Key.None is ignored, so the binding is never cleared to nothing.
        if (!InputMap.HasAction(action) || key == Key.None) return;
        // Erases every event of the action, not only keys, so non-keyboard bindings are dropped
        // too.
        InputMap.ActionEraseEvents(action);
        InputMap.ActionAddEvent(action, new InputEventKey { PhysicalKeycode = key });
    }

    /// Bind + persist in one call.
    public static void Rebind(string action, Key key)
    {
        Bind(action, key);
        Save();
    }

    /// Restore every action to its as-authored key and persist the reset.
    public static void ResetToDefaults()
    {
        CaptureDefaults();
        // Only actions present when defaults were captured are reset.
        foreach (var (action, key) in _defaults) Bind(action, key);
        Save();
    }

    /// Persist every currently-rebound action (anything that differs from the as-authored default).
    /// Clearing back to the default erases its saved override — the format stays minimal.
    public static void Save()
    {
        var cfg = new ConfigFile();
        // The load result is ignored: a missing file starts an empty config.
        cfg.Load(ConfigPath); // keep unrelated sections (prefs) intact
        foreach (var action in ActiveActions)
        {
            var k = ReadKey(action);
            // An action back on its default erases its saved key, so the file holds only real
            // overrides.
            if (k != Key.None && k != DefaultKey(action)) cfg.SetValue(Section, action, (int)k);
            else if (cfg.HasSectionKey(Section, action)) cfg.EraseSectionKey(Section, action);
        }
        cfg.Save(ConfigPath);
    }

    /// Human key label for the settings panel ('—' when an action has nothing bound).
    public static string KeyLabel(Key key) =>
        key == Key.None ? "—" : OS.GetKeycodeString(key);

    /// Short HUD label for an action's active key, upper-cased (the action id when unbound).
    public static string DisplayKey(string action)
    {
        var k = ReadKey(action);
        // An unbound action shows its as-authored key instead.
        if (k == Key.None) k = DefaultKey(action);
        // With neither key nor default, the action id itself is shown.
        return k == Key.None ? action : OS.GetKeycodeString(k).ToUpperInvariant();
    }

    /// Replace `{action_id}` tokens in a text with the currently-active key, so the text stays
    /// correct after a remap.
    private static readonly Regex TokenRx =
        new(@"\{([a-z][a-z0-9_]*)\}", RegexOptions.Compiled);

    public static string Resolve(string text)
    {
        // Null, empty or brace-free text is returned unchanged without running the regex.
        if (string.IsNullOrEmpty(text) || !text.Contains('{')) return text;
        // Tokens must start with a lowercase letter; an unknown id renders as the bare id, so
        // "{foo}" becomes "foo".
        return TokenRx.Replace(text, m => DisplayKey(m.Groups[1].Value));
    }
}
