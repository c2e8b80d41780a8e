using System;
using System.Collections.Generic;
using Godot;

namespace CyvaNia;

/// <summary>
/// The *report a problem* capture: the `feedback_capture` action saves
/// `user://feedback/feedback_<ts>.{png,json}` — the viewport image (when rendering; a headless
/// run writes the sidecar only) next to a compact sidecar built from the host's feedback state.
/// </summary>
public partial class FeedbackCapture : Node
{
    private double? _selfTestAt; // null: the self-test is spent (or never armed)
    private double _elapsed;

    public override void _Ready()
    {
        // --feedback-selftest TICKS[@MS]: fires one capture on its own, so a run without a
        // keyboard can still exercise the sidecar.
        var selfTestArg = Settings.GetArg(Settings.FeedbackSelfTest);
        // Only the milliseconds after '@' set the delay, converted to seconds of frame time:
        // "...@2500" fires once 2.5 s have elapsed; with no '@' part it fires on the first frame.
        if (!string.IsNullOrEmpty(selfTestArg)) _selfTestAt = (selfTestArg.Split("@").ElementAtOrDefault(1) ?? "0").ToFloat() / 1000.0;
    }

    public override void _Process(double delta)
    {
        _elapsed += delta;

        if (_selfTestAt is double at && _elapsed > at)
        {
            // Cleared before the event is injected, so the self-test fires once and never re-arms.
            _selfTestAt = null;
            // Injected through the input pipeline, so _UnhandledInput handles it exactly like a
            // real key press.
            Input.ParseInputEvent(new InputEventAction { Action = "feedback_capture", Pressed = true });
        }
    }

    // UnhandledInput, not Input: captures only on a frame nothing else consumed the key.
    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event.IsActionPressed("feedback_capture"))
        {
            Capture();
            GetViewport().SetInputAsHandled(); // exactly one capture per press
        }
    }


    private void Capture()
    {
        var dir = ProjectSettings.GlobalizePath("user://feedback");
        // Created on every capture, recursively, so the first capture on a fresh user profile can
        // still write.
        DirAccess.MakeDirRecursiveAbsolute(dir);
        var stamp = DateTime.Now;
        // The stamp has one-second resolution; two captures in the same second share a base name
        // and the later overwrites both files.
        var basePath = dir.PathJoin($"feedback_{stamp:yyyyMMdd_HHmmss}");

        bool pngSaved = false;
        // A headless display has no rendered viewport texture to read.
        if (DisplayServer.GetName() != "headless")
        {
            var img = GetViewport().GetTexture()?.GetImage();
            // The flag is true only when SavePng returns Ok, so the sidecar names a screenshot
            // only if the file was written.
            if (img != null) pngSaved = img.SavePng(basePath + ".png") == Error.Ok;
        }

        // The host's feedback state (mission, tick, player spec) plus the screenshot name and
        // the empty note the player fills in.
        var hostState = GetParent() is SimHost host ? host.GetFeedbackState()  : new Godot.Collections.Dictionary();
        // Missing host fields get defaults ("" or 0), so these keys are always present in the
        // sidecar.
        var sidecar = new Godot.Collections.Dictionary
        {
            ["version"] = BuildInfo.Version,
            ["mission_id"] = hostState.ContainsKey("mission_id") ? hostState["mission_id"] : "", ["mission_name"] = hostState.ContainsKey("mission_name") ? hostState["mission_name"] : "",
            ["tick"] = hostState.ContainsKey("tick") ? hostState["tick"] : 0, ["captured_at"] = stamp.ToString("yyyy-MM-dd HH:mm:ss"),
            ["screenshot"] = pngSaved ? System.IO.Path.GetFileName(basePath) + ".png" : "",
            ["note"] = "",
        };
        // Player fields are optional: each is copied only when the host supplies it.
        foreach (var key in new[] { "player_spec", "player_x", "player_y", "player_depth", "player_hp" })
            if (hostState.ContainsKey(key)) sidecar[key] = hostState[key];
        System.IO.File.WriteAllText(basePath + ".json", Json.Stringify(sidecar, "  ") + "\n");

        Log.Info($"feedback captured → {basePath}.json"
                 + (pngSaved ? " (+png)" : " (no viewport texture — sidecar only)"));
        // A missing Hud node just skips the on-screen confirmation; the files are already written.
        GetNodeOrNull<Node>("../Hud")?.Call("flash_feedback",
            $"FEEDBACK SAVED — {System.IO.Path.GetFileName(basePath)}  (zip user://feedback & send)");
    }
}
