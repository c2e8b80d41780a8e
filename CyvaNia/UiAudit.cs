using System.Globalization;
using Godot;

namespace CyvaNia;

/// <summary>
/// The screen audit behind <c>CYVANIA_UI_AUDIT</c>, <c>CYVANIA_OBSERVER_AUDIT</c> and the console's
/// <c>ui</c>: every control a screen must offer is present, visible and inside the viewport.
/// A request reads <c>WxH</c>, optionally <c>WxH@scale</c> (e.g. <c>1920x1080@1.5</c>).
/// </summary>
public static class UiAudit
{
    /// <summary>
    /// One control, by path from the audited root. A required one must be present, visible and on
    /// screen; an optional one may be absent or hidden, but when shown it must be on screen.
    /// </summary>
    public sealed record Expect(string Path, bool Optional = false);

    public static readonly Expect[] MainMenu =
    [
        new("Layout/Missions"), new("Layout/MultiplayerButton"), new("Layout/EditorButton"),
        new("Layout/ReplaysButton"), new("Layout/ProfileButton"), new("Layout/OptionsButton"),
        new("Layout/Quit"), new("Tip"),
    ];

    public static readonly Expect[] OptionsPanel =
    [
        new("Options"), new("Options/Rows/Close"), new("Options/Rows/KeyBindingsButton"),
        new("Options/Rows/Scroll"), new("Options/Rows/Scroll/List/UiScaleRow/UiScale"),
    ];

    public static readonly Expect[] ControlsPanel =
    [
        new("Controls"), new("Controls/Rows/Scroll"), new("Controls/Rows/Buttons/Close"),
        new("Controls/Rows/Buttons/Reset"), new("Controls/Rows/ConflictLabel", Optional: true),
    ];

    public static readonly Expect[] ReplaysPanel =
    [
        new("Replays"), new("Replays/Rows/Scroll"), new("Replays/Rows/Buttons/Close"),
        new("Replays/Rows/Buttons/OpenFolder"), new("Replays/Rows/Hint"),
        new("Replays/Rows/Scroll/List/Row0/Watch"),
    ];

    /// <summary>The game screen's C# panels; the HUD is GDScript and is audited only when present.</summary>
    public static readonly Expect[] InGame =
    [
        new("Hud", Optional: true), new("MissionOver/Panel", Optional: true), new("Console/Panel", Optional: true),
    ];

    /// <summary>Playback shows the game screen's panels; the HUD owns the playback bar.</summary>
    public static readonly Expect[] Observing = InGame;

    /// <summary>A dropped session shows its notice in the HUD and the mission-over panel.</summary>
    public static readonly Expect[] NetDisconnected = InGame;

    /// <summary>The <c>WxH</c> of a request; the window's size when there is none or it does not parse.</summary>
    public static Vector2 ReferenceViewport(string? request)
    {
        string[] size = (request ?? "").Split('@')[0].Split('x', 'X');
        if (size.Length == 2
            && int.TryParse(size[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int w)
            && int.TryParse(size[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int h)
            && w > 0 && h > 0)
            return new Vector2(w, h);
        return DisplayServer.WindowGetSize();
    }

    /// <summary>The <c>@scale</c> of a request, or null when it asks for none.</summary>
    public static float? RequestedScale(string? request) =>
        request?.Split('@') is [_, var text]
        && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float scale) && scale > 0
            ? scale
            : null;

    /// <summary>
    /// One <c>ui-audit:</c> line per control, then the verdict <c>&lt;screen&gt; OK</c> or
    /// <c>&lt;screen&gt; FAILED</c>. <paramref name="viewport"/> is in the controls' own (logical) pixels.
    /// </summary>
    public static string Report(string screen, Node root, Expect[] expected, Vector2 viewport)
    {
        // One pixel of slack: window sizes are whole logical pixels, layouts are not.
        var view = new Rect2(Vector2.Zero, viewport).Grow(1f);
        var lines = new List<string>();
        int failed = 0;
        foreach (Expect e in expected)
        {
            Node? node = root.GetNodeOrNull(e.Path);
            string verdict;
            bool bad = false;
            if (node == null)
                (verdict, bad) = e.Optional ? ("absent (optional)", false) : ("MISSING", true);
            else if (node is CanvasItem item && !item.IsVisibleInTree())
                (verdict, bad) = e.Optional ? ("hidden (optional)", false) : ("HIDDEN", true);
            else if (node is Control control && !view.Encloses(control.GetGlobalRect()))
                (verdict, bad) = ($"OFF-SCREEN at {control.GetGlobalRect()}", true);
            else
                verdict = "ok";
            if (bad) failed++;
            lines.Add($"ui-audit: {screen} {e.Path}: {verdict}");
        }
        lines.Add(failed == 0
            ? $"ui-audit: {screen} OK — {expected.Length} control(s) checked at {viewport.X}x{viewport.Y}"
            : $"ui-audit: {screen} FAILED — {failed} of {expected.Length} control(s) at {viewport.X}x{viewport.Y}");
        return string.Join("\n", lines);
    }
}
