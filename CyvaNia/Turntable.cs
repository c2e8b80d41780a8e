/*
 * Renders a loaded model inside a SubViewport from a queue of camera or animation poses and saves
 * one PNG per pose, then writes a status file and quits. _Ready reads the environment settings,
 * loads and instances the model, and measures its world-space mesh bounds into _center and _size.
 * It then queues jobs, each an output file name paired with an action that poses the scene.
 * _Process works through the jobs one per few frames, capturing the viewport after each pose, and
 * calls Finish after the last one. The bounds are measured before any job runs, so PlaceCamera can
 * rely on them.
 */
namespace CyvaNia;

using Godot;
using System;
using System.Collections.Generic;

/// <summary>
/// Offscreen multi-angle turntable for visual QA. Loads one model (by scene
/// name, e.g. "freighter_small" or "aircraft/p38_lightning"), frames its
/// combined AABB from canonical angles, applies a livery, and PNG-dumps to
/// CYVANIA_SHOT_DIR then quits.
///
/// Knobs: CYVANIA_SHOT_MODEL=<name or res:// path>  CYVANIA_SHOT_DIR=<dir>
///        CYVANIA_SHOT_ANGLES=broadside,bow_q,stern_q,head_on,top,hero
///        CYVANIA_SHOT_RES=256x192  CYVANIA_SHOT_PRIMARY / _SECONDARY
///        CYVANIA_SHOT_PATTERN=0..5 (livery pattern)  CYVANIA_SHOT_ANIM=<clip>
/// </summary>
public partial class Turntable : Node
{
    SubViewport _view;
    Camera3D _cam;
    /// <summary>
    /// Each entry is an output file name and the action that poses the scene; _Process consumes
    /// them in order.
    /// </summary>
    readonly List<(string, Action)> _jobs = new();
    /// <summary>
    /// _job indexes the current entry; _settle counts frames spent on it and returns to 0 after
    /// each save.
    /// </summary>
    int _job, _settle;
    string _dir = "/tmp/sw_shot";
    /// <summary>
    /// These defaults match MergedAabb's result for a model with no meshes: origin center, 10-unit
    /// cube.
    /// </summary>
    Vector3 _center, _size = Vector3.One * 10f;

    public override void _Ready()
    {
        GetWindow().Size = new Vector2I(480, 320);
        _dir = System.Environment.GetEnvironmentVariable("CYVANIA_SHOT_DIR") ??
               "/tmp/sw_shot";
        System.IO.Directory.CreateDirectory(_dir);
        _view = GetNode<SubViewport>("View");
        _cam = GetNode<Camera3D>("View/Camera");

        var res = System.Environment.GetEnvironmentVariable("CYVANIA_SHOT_RES");
        if (res != null)
        {
            // "256x192" or "256X192" both parse; any other shape, or a zero or negative side,
            // leaves the viewport size unchanged.
            var p = res.ToLower().Split('x');
            if (p != null && p.Length == 2 && int.TryParse(p[0], out var rw) &&
                int.TryParse(p[1], out var rh) && rw > 0 && rh > 0)
                _view.Size = new Vector2I(rw, rh);
        }

        var model = System.Environment.GetEnvironmentVariable("CYVANIA_SHOT_MODEL") ??
                    "freighter_small";
        var scene = ResolveScene(model);
        // A missing scene still ends through Finish, so done.txt carries an error status.
        if (!ResourceLoader.Exists(scene))
        {
            GD.PrintErr($"Turntable: scene not found for '{model}' ({scene})");
            Finish("error: scene not found");
            return;
        }

        var ship = GD.Load<PackedScene>(scene).Instantiate<Node3D>();
        _view.AddChild(ship);
        ApplyLivery(ship);

        // The model is already in the tree, so each mesh's GlobalTransform is available for
        // measuring.
        var (c, sz) = MergedAabb(ship);
        _center = c;
        _size = sz;
        // The far plane scales with the bounds diagonal; a 30x10x10 box has length about 33.2,
        // giving Far of about 345.
        _cam.Far = (sz.Length() + 10f) * 8f;

        BuildStillJobs();
        BuildAnimJobs(ship);
        // No job (angles of separators only, no clip) would leave _Process idle, so finish here.
        if (_jobs.Count == 0) Finish("0 shots");
    }

    /// <summary>Accept either a full res:// path or a bare name, resolving across
    /// the vessels, aircraft and props folders.</summary>
    static string ResolveScene(string model)
    {
        if (model.StartsWith("res://")) return model;
        foreach (var dir in new[] { "vessels", "aircraft", "props" })
        {
            var p = $"res://{dir}/{model}.tscn";
            if (ResourceLoader.Exists(p)) return p;
        }
        // If no folder has it, the vessels path is returned anyway, and the caller's Exists check
        // reports it.
        return "res://vessels/" + model + ".tscn";
    }

    static void ApplyLivery(Node3D node)
    {
        // A model without set_palette gets no livery, pattern or submergence call at all.
        if (!node.HasMethod("set_palette")) return;
        var primary = ParseColor("CYVANIA_SHOT_PRIMARY", new Color(0.52f, 0.54f, 0.56f));
        var secondary = ParseColor("CYVANIA_SHOT_SECONDARY", new Color(0.34f, 0.36f, 0.39f));
        node.Call("set_palette", primary, secondary);
        // An unset or non-numeric pattern leaves pattern at 0.
        int.TryParse(System.Environment.GetEnvironmentVariable("CYVANIA_SHOT_PATTERN"), out var pattern);
        node.Call("set_pattern", pattern, 0.0f, 1.0f);
        if (node.HasMethod("set_submergence"))
            node.Call("set_submergence", 0.0f);
    }

    static Color ParseColor(string env, Color fallback)
    {
        var v = System.Environment.GetEnvironmentVariable(env);
        if (string.IsNullOrWhiteSpace(v)) return fallback;
        // The prefix lets bare hex such as "8A8C8F" parse; unparsable text yields the fallback.
        if (!v.StartsWith("#")) v = "#" + v;
        return Color.FromString(v, fallback);
    }

    static (Vector3 center, Vector3 size) MergedAabb(Node root)
    {
        var found = false;
        var box = new Aabb();
        // The first mesh seeds the box, because merging into an empty Aabb would pull in the
        // origin.
        foreach (var n in root.FindChildren("*", "MeshInstance3D"))
        {
            if (n is not MeshInstance3D mi) continue;
            var b = mi.GlobalTransform * mi.GetAabb();
            box = found ? box.Merge(b) : b;
            found = true;
        }
        return found ? (box.GetCenter(), box.Size) : (Vector3.Zero, Vector3.One * 10f);
    }

    void BuildStillJobs()
    {
        var angles = System.Environment.GetEnvironmentVariable("CYVANIA_SHOT_ANGLES");
        // A list like "top, hero,,bow_q" yields top, hero, bow_q; hero runs only when asked for.
        var list = string.IsNullOrWhiteSpace(angles)
            ? new[] { "broadside", "bow_q", "stern_q", "head_on", "top" }
            : angles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var angle in list)
        {
            // Each iteration's angle is captured separately, so every job keeps its own angle.
            _jobs.Add(("shot_" + angle + ".png", () => PlaceCamera(angle)));
        }
    }

    /// <summary>Camera placement relative to the model's bow axis (+X in scene space).
    /// bow_q is the three-quarter-bow view.</summary>
    void PlaceCamera(string angle)
    {
        // Directions are normalized below, so only their ratios matter; an unknown name uses the
        // broadside direction with the largest extent, and top uses +X as up.
        Vector3 dir;
        float dist;
        Vector3 up;
        (dir, dist, up) = angle switch
        {
            "broadside" => (new Vector3(0.05f, 0.18f, 1.0f), Mathf.Max(_size.X, _size.Y), Vector3.Up),
            "bow_q" => (new Vector3(0.95f, 0.28f, 0.70f), Max3(_size), Vector3.Up),
            "stern_q" => (new Vector3(-0.95f, 0.28f, 0.70f), Max3(_size), Vector3.Up),
            "head_on" => (new Vector3(1.0f, 0.14f, 0.04f), Mathf.Max(_size.Z, _size.Y), Vector3.Up),
            "top" => (new Vector3(0.02f, 1.0f, 0.03f), Mathf.Max(_size.X, _size.Z), new Vector3(1, 0, 0)),
            "hero" => (new Vector3(0.85f, 0.12f, 0.75f), Max3(_size), Vector3.Up),
            _ => (new Vector3(0.05f, 0.18f, 1.0f), Max3(_size), Vector3.Up),
        };
        // Distance is 0.7 of the chosen extent, floored at 2; broadside of a 30x10x10 box gives 21
        // units.
        var d = Mathf.Max(dist * 0.7f, 2.0f);
        _cam.LookAtFromPosition(_center + dir.Normalized() * d, _center, up);
    }

    static float Max3(Vector3 v) => Mathf.Max(Mathf.Max(v.X, v.Y), v.Z);

    /// <summary>8 poses spread over one clip cycle, bow_q, one PNG each.</summary>
    void BuildAnimJobs(Node root)
    {
        var wanted = System.Environment.GetEnvironmentVariable("CYVANIA_SHOT_ANIM");
        if (string.IsNullOrWhiteSpace(wanted)) return;
        var found = root.FindChildren("*", "AnimationPlayer");
        // Only the first AnimationPlayer found is used.
        if (found.Count == 0 || found[0] is not AnimationPlayer ap) return;
        var list = ap.GetAnimationList();
        // An unknown clip name falls back to the first listed clip; with no clips nothing is
        // queued.
        var clip = ap.HasAnimation(wanted) ? wanted : (list.Length > 0 ? list[0] : "");
        if (string.IsNullOrEmpty(clip)) return;
        var length = ap.GetAnimation(clip).Length;
        for (var i = 0; i < 8; i++)
        {
            // Dividing by 7 spans the clip inclusively; a 1.4-second clip gives t = 0, 0.2, … 1.4.
            var t = length * i / 7.0;
            _jobs.Add(($"anim_{i:D2}.png", () =>
            {
                PlaceCamera("bow_q");
                ap.Play(clip);
                // Seeking with update applies the pose at once, and Pause holds it through the
                // capture frames.
                ap.Seek(t, true);
                ap.Pause();
            }));
        }
    }

    public override void _Process(double delta)
    {
        if (_job >= _jobs.Count) return;
        // The action runs only on a job's first frame, and the capture happens on its third.
        if (_settle == 0) _jobs[_job].Item2();
        _settle++;
        if (_settle < 3) return;  // 3 frames: one to place/seek, two to settle

        var img = _view.GetTexture().GetImage();
        img.SavePng(_dir + "/" + _jobs[_job].Item1);
        _settle = 0;
        _job++;
        if (_job >= _jobs.Count) Finish($"{_jobs.Count} shots");
    }

    void Finish(string status)
    {
        // done.txt is written after every PNG, with text such as "5 shots".
        System.IO.File.WriteAllText(_dir + "/done.txt", status);
        GetTree().Quit();
    }
}
