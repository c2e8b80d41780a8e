using System;
using System.IO;
using Godot;
using Environment = System.Environment;

namespace CyvaNia;

public partial class DebugCapture : Node
{
    private string? _dir;
    /// <summary>
    /// Entries must stay ascending, because _captures walks them in order and each one waits for
    /// the one before it. The last entry also sets when the run quits.
    /// </summary>
    private static readonly double[] CaptureTimes = [4.0, 16.0, 20.0, 42.0, 50.0];
    private double _elapsed;
    private int _captures;
    // A headless run uses Godot's dummy renderer: there is no rendering device, so viewport frame grabs
    // come back null and SavePng then dies with an unreadable NRE chain. Detect that once; the
    // fps/state sidecars still record while frame grabs are skipped. A windowed or xvfb run grabs
    // PNGs for composed pitch screenshots.
    private bool _canGrabFrames;
    // Normal windowed play is human; only synthetic verification runs drive their own cast. A replay
    // also drives its own cast, so the demo input stays off there. CYVANIA_DEMO_INPUT forces the
    // inputs back on over a mission.
    private bool _driveDemo = true;
    private int _demoStage;
    private Vector3? _captureCam;
    public override void _Ready()
    {
        _dir = Environment.GetEnvironmentVariable("CYVANIA_CAPTURE_DIR");
        // Without a capture dir, _Process never runs, so demo input and the camera pin stay off as
        // well.
        SetProcess(_dir != null);
        // The captures are written into the dir, so it must exist.
        if (_dir != null) Directory.CreateDirectory(_dir);
        _canGrabFrames = DisplayServer.GetName() != "headless";
        if (_dir != null && !_canGrabFrames)
            Log.Info("DebugCapture: headless run has no rendering device (dummy renderer) — PNG frame "
                + "grabs are disabled; writing fps/state sidecars only. For composed screenshots run with a "
                + "real display driver (windowed, or xvfb-run on Linux).");
        // Optional pinned-camera capture for compositions.
        var cam = Environment.GetEnvironmentVariable("CYVANIA_CAPTURE_CAM");
        if (cam != null)
        {
            // The value must be exactly three numbers, such as "12,30,-8". Anything else leaves
            // the camera free and logs nothing. float.TryParse reads the current culture's number
            // format.
            var p = cam.Split(',');
            if (p.Length == 3 && float.TryParse(p[0], out var cx) && float.TryParse(p[1], out var cy) && float.TryParse(p[2], out var cz))
                _captureCam = new Vector3(cx, cy, cz);
        }
        // Demo input runs only when this is not a replay and either no mission is set or
        // CYVANIA_DEMO_INPUT is present.
        _driveDemo = Environment.GetEnvironmentVariable("CYVANIA_REPLAY") == null
            && (Environment.GetEnvironmentVariable("CYVANIA_MISSION") == null
                || Environment.GetEnvironmentVariable("CYVANIA_DEMO_INPUT") != null);
    }

    // Inputs go through the real action path (Input.ParseInputEvent runs _Input handlers), exercising
    // the same controls a human uses.
    private static void SendAction(StringName action, bool pressed)
        => Input.ParseInputEvent(new InputEventAction { Action = action, Pressed = pressed });

    // A human-input stand-in for verification only (hence the gate): four telegraph steps up at 0.5s,
    // periscope depth at 1s, torpedo salvos at 17s and 18s, iron sight at 38s, and a
    // salvo through the sight at 44s.
    private void DriveDemoInput()
    {
        // Each stage bumps _demoStage before sending, and the else-if chain lets at most one stage
        // fire per frame. Each stage therefore runs exactly once, one frame after its time has
        // passed.
        if (_demoStage == 0 && _elapsed > 0.5)
        {
            _demoStage++;
            for (var i = 0; i < 4; i++)
            {
                // Each press is paired with a release so the action does not stay held.
                SendAction("telegraph_up", true);
                SendAction("telegraph_up", false);
            }
        }
        else if (_demoStage == 1 && _elapsed > 1.0)
        {
            _demoStage++;
            SendAction("depth_periscope", true);
            SendAction("depth_periscope", false);
        }
        else if (_demoStage == 2 && _elapsed > 17.0)
        {
            _demoStage++;
            SendAction("fire_torpedo", true);
            SendAction("fire_torpedo", false);
        }
        else if (_demoStage == 3 && _elapsed > 18.0)
        {
            _demoStage++;
            SendAction("fire_torpedo", true);
            SendAction("fire_torpedo", false);
        }
        else if (_demoStage == 4 && _elapsed > 38.0)
        {
            // Raise the iron sight; fire through it ~6s later.
            _demoStage++;
            SendAction("sight_toggle", true);
            SendAction("sight_toggle", false);
        }
        else if (_demoStage == 5 && _elapsed > 44.0)
        {
            _demoStage++;
            SendAction("fire_torpedo", true);
            SendAction("fire_torpedo", false);
        }
    }

    // Grabs the viewport frame to a PNG; called from _Process at each capture time
    // (4s, 16s, 20s, 42s, 50s).
    private void GrabFrame(string path)
    {
        if (!_canGrabFrames) return;
        var img = GetViewport().GetTexture()?.GetImage();
        if (img == null)
        {
            // No render target even though DisplayServer reports a real display driver (broken xvfb /
            // driver state) — stop trying rather than NRE-ing again on the next capture time.
            _canGrabFrames = false;
            Log.Error("DebugCapture: viewport frame grab produced no image on display driver "
                + $"'{DisplayServer.GetName()}' — PNG captures disabled for this run.");
            return;
        }
        img.SavePng(path);
    }

    public override void _Process(double delta)
    {
        _elapsed += delta;
        if (_driveDemo) DriveDemoInput();
        // The pin is reapplied every frame, so rig movement cannot drift the shot. With no rig in
        // the group it is skipped silently.
        if (_captureCam is Vector3 cam && GetTree().GetFirstNodeInGroup("camera_rig") is Node rig)
            rig.Call("frame_capture", cam.X, cam.Y, cam.Z);
        // At most one capture fires per frame. After a long frame that passes two times, the
        // second capture lands one frame late.
        if (_captures < CaptureTimes.Length && _elapsed > CaptureTimes[_captures])
        {
            GrabFrame($"{_dir}/capture_{_captures}.png");
            // The fps sidecar is written even when the PNG grab is skipped or has been disabled.
            File.WriteAllText($"{_dir}/fps_{_captures}.txt", Engine.GetFramesPerSecond().ToString());
            // Flagship state sidecar: position, yaw and the parent's debug counts.
            if (GetTree().GetFirstNodeInGroup("flagship") is Node3D flagship)
            {
                var counts = (Godot.Collections.Dictionary)GetParent().Call("GetDebugCounts");
                File.WriteAllText($"{_dir}/flagship_{_captures}.txt",
                    $"pos={flagship.Position} yaw={flagship.Rotation.Y:F3} vessels={counts["vessels"]} "
                    + $"torpedoes={counts["torpedoes"]} aircraft={counts["aircraft"]} "
                    + $"plane={counts["aircraft_pos"]} player_hp={counts["player_hp"]} aa_firing={counts["aa_firing"]}");
            }
            // The count goes up only after the files are written, so names use the 0-based index
            // (capture_0 to capture_4).
            _captures++;
            if (_captures == 1 && _driveDemo)
                // Pull back once the demo mission is under way.
                GetTree().GetFirstNodeInGroup("camera_rig")?.Call("set_zoom", 0.55f);
            // The run quits right after the fifth capture, just past 50s.
            if (_captures == CaptureTimes.Length)
                GetTree().Quit();
        }
    }
}
