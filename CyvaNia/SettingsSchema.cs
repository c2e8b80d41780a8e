using System;
using System.Globalization;

namespace CyvaNia;

public static class SettingsSchema
{
    public const float DefaultUiScale = 1.0f;

    public const string WindowModeWindowed = "windowed";
    public const string WindowModeFullscreen = "fullscreen";
    public const string WindowModeBorderless = "borderless";

    // The canonical default resolution.
    public const int DefaultWidth = 1920;
    public const int DefaultHeight = 1080;

    public const string BusMaster = "Master";
    public const string BusSfx = "SFX";
    public const string BusMusic = "Music";

    // The 100% / 125% / 150% options. Ascending, so UiScaleIndex can only ever
    // be 0, 1 or 2.
    public static readonly float[] UiScales = { 1.0f, 1.25f, 1.5f };

    // The cycle order for the window mode setting.
    public static readonly string[] WindowModes =
    {
        WindowModeWindowed,
        WindowModeFullscreen,
        WindowModeBorderless,
    };

    // The fixed resolution cycle, ascending by pixel count.
    public static readonly (int Width, int Height)[] Resolutions =
    {
        (1024, 600),
        (1280, 720),
        (1366, 768),
        (1600, 900),
        (DefaultWidth, DefaultHeight),
        (2560, 1440),
    };

    // Snaps a requested scale to the nearest option; invalid or non-positive
    // input gives DefaultUiScale.
    public static float NormalizeUiScale(double requested)
    {
        if (double.IsNaN(requested) || double.IsInfinity(requested) || requested <= 0)
            return DefaultUiScale;

        var bestIndex = 0;
        var bestDistance = Math.Abs(requested - UiScales[0]);
        for (var i = 1; i < UiScales.Length; i++)
        {
            // Strict <, so ties keep the earlier (lower) option: requesting
            // 1.125 lands on 100%.
            var distance = Math.Abs(requested - UiScales[i]);
            if (distance < bestDistance)
            {
                bestIndex = i;
                bestDistance = distance;
            }
        }

        return UiScales[bestIndex];
    }

    // The highest option not above the requested scale whose
    // height / scale still fits 2 * margin + chrome + row, falling back to
    // 100%.
    public static float EffectiveUiScale(
        float requested,
        float windowHeight,
        float chromeHeight,
        float rowHeight,
        float margin)
    {
        var preferred = NormalizeUiScale(requested);
        // Without a usable window or chrome height there is nothing to fit against, so the
        // preferred scale stands.
        if (float.IsNaN(windowHeight) || windowHeight <= 0
            || float.IsNaN(chromeHeight) || chromeHeight <= 0)
            return preferred;

        // A negative row height counts as zero.
        var minimumHeight = 2.0f * margin + chromeHeight + MathF.Max(rowHeight, 0);
        // A minimum of zero or less fits every option.
        if (minimumHeight <= 0)
            return preferred;

        // The result is 100% even when 100% does not fit either, since it is the smallest option.
        var fallback = UiScales[0]; // 100% is the floor.

        foreach (var candidate in UiScales)
        {
            // Only options at or below the preferred scale count. Example: window 1000, chrome
            // 700, row 40, margin 20 gives a minimum of 780; at 150% 1000 / 1.5 ≈ 667 is too
            // short, but at 125% 1000 / 1.25 = 800 fits, so 125% is returned.
            if (candidate <= preferred
                && windowHeight / candidate >= minimumHeight
                && candidate > fallback)
                fallback = candidate;
        }

        return fallback;
    }

    public static int UiScaleIndex(float scale)
    {
        var normalized = NormalizeUiScale(scale);
        for (var i = 0; i < UiScales.Length; i++)
        {
            // Exact float equality holds here because the normalized value is read from UiScales
            // itself.
            if (UiScales[i] == normalized)
                return i;
        }

        return 0;
    }

    /// <summary>
    /// Rounded rather than truncated, so 1.25 reads "125%" even if the product lands just under a
    /// whole number.
    /// </summary>
    public static string UiScaleLabel(float scale) =>
        $"{((int)Math.Round(scale * 100.0f)).ToString(CultureInfo.InvariantCulture)}%";

    /// <summary>
    /// Null, unknown and differently cased strings all become windowed.
    /// </summary>
    public static string NormalizeWindowMode(string requested) => requested switch
    {
        WindowModeFullscreen => WindowModeFullscreen,
        WindowModeBorderless => WindowModeBorderless,
        _ => WindowModeWindowed,
    };

    // For a save without a stored mode, falls back to the legacy fullscreen
    // flag.
    public static string MigrateWindowMode(string storedMode, bool legacyFullscreen) =>
        storedMode != null
            ? NormalizeWindowMode(storedMode)
            : legacyFullscreen ? WindowModeFullscreen : WindowModeWindowed;

    // A stored mode that disagrees with the legacy fullscreen flag loses to
    // the flag.
    public static string ReconcileWindowMode(string storedMode, bool? legacyFullscreen)
    {
        // With no stored mode and no flag, the result is windowed.
        if (storedMode == null)
            return MigrateWindowMode(null, legacyFullscreen ?? false);
        var mode = NormalizeWindowMode(storedMode);
        if (!legacyFullscreen.HasValue)
            return mode;
        // A borderless mode with the flag false is kept. Borderless with the flag true becomes
        // fullscreen, and fullscreen with the flag false becomes windowed.
        return (mode == WindowModeFullscreen) == legacyFullscreen.Value
            ? mode
            : (legacyFullscreen.Value ? WindowModeFullscreen : WindowModeWindowed);
    }

    public static int WindowModeIndex(string mode)
    {
        var normalized = NormalizeWindowMode(mode);

        // Falls back to the first index.
        var index = Array.IndexOf(WindowModes, normalized);
        return index < 0 ? 0 : index;
    }

    public static string WindowModeLabel(string mode) => NormalizeWindowMode(mode) switch
    {
        WindowModeFullscreen => "Fullscreen",
        WindowModeBorderless => "Borderless",
        _ => "Windowed",
    };

    /// <summary>
    /// Invariant digits with a lowercase x, a form TryParseResolution reads back.
    /// </summary>
    public static string FormatResolution(int width, int height) =>
        $"{width.ToString(CultureInfo.InvariantCulture)}x{height.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// NumberStyles.Integer allows surrounding whitespace, so " 1920 x 1080 " parses. A third part,
    /// as in "1920x1080x2", is rejected.
    /// </summary>
    public static bool TryParseResolution(string text, out int width, out int height)
    {
        // On failure both outputs stay 0.
        width = 0;
        height = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Both x and X, so a hand-typed value may be uppercase.
        var parts = text.Split(new[] { 'x', 'X' });

        // Invariant culture, so parsing does not depend on the locale.
        if (parts.Length != 2
            || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var w)
            || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var h)
            || w <= 0
            || h <= 0)
            return false;

        width = w;
        height = h;
        return true;
    }

    // The cycle option closest to the given resolution, by pixel count rather
    // than by component difference, so a stored 1920x1200 opens on
    // 1920x1080. Ties keep the earlier option, as NormalizeUiScale does.
    public static int ResolutionIndex(int width, int height)
    {
        var bestIndex = 0;
        // Starting at long.MaxValue makes the first option win unless a later one is strictly
        // closer.
        var bestDistance = long.MaxValue;
        for (var i = 0; i < Resolutions.Length; i++)
        {
            // long, so width * height cannot overflow.
            var distance = Math.Abs(
                (long)Resolutions[i].Width * Resolutions[i].Height
                - (long)width * height);
            if (distance < bestDistance)
            {
                bestIndex = i;
                bestDistance = distance;
            }
        }

        return bestIndex;
    }

    public static float NormalizeVolume(double linear)
    {
        // Math.Clamp propagates NaN.
        if (double.IsNaN(linear))
            return 1.0f;
        return (float)Math.Clamp(linear, 0.0, 1.0);
    }

    // Missing sfx or music volumes default to full volume.
    public static (float Master, float Sfx, float Music) MigrateAudio(
        double storedMaster,
        double? storedSfx,
        double? storedMusic) =>
        (NormalizeVolume(storedMaster), NormalizeVolume(storedSfx ?? 1.0), NormalizeVolume(storedMusic ?? 1.0));
}
