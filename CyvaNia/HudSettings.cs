using Godot;

namespace CyvaNia;

/// <summary>
/// Script-facing getters for the HUD preferences, plus the one-shot `hud_hint` consumption.
/// </summary>
[GlobalClass]
public partial class HudSettings : RefCounted
{
    public bool HudEnhanced() => Settings.HudEnhanced;

    public string HudStyle() => Settings.HudStyle;

    /// True exactly once: the first call marks the hint as shown, later calls return false.
    public bool ConsumeHudHint()
    {
        // Marked before true is returned, so any later caller in the session gets false.
        if (Settings.HudHintShown) return false;
        Settings.MarkHudHintShown();
        return true;
    }
}
