// Part of the Godot engine stand-in for CyvaNia (not the real engine).
using System.Collections.Concurrent;

namespace Godot;

public class MainLoop : GodotObject { }

/// <summary>The running tree: root window, current scene, deferred calls, timers, tweens, quit.</summary>
public partial class SceneTree : MainLoop
{
    public static class MethodName
    {
        public static readonly StringName ChangeSceneToFile = "change_scene_to_file";
    }

    public static class SignalName
    {
        public static readonly StringName ProcessFrame = "process_frame";
    }

    internal static SceneTree? Current;
    /// <summary>
    /// Timers, tweens and _Process all advance by this fixed step on every Iterate, not by the
    /// measured frame time as in Godot.
    /// </summary>
    internal static double Delta = 1.0 / 60.0;
    internal static readonly ConcurrentQueue<Action> Deferred = new();

    private readonly List<Tween> _tweens = new();
    private readonly List<SceneTreeTimer> _timers = new();
    /// <summary>The scene table: what each missing .tscn would give (filled by the host).</summary>
    internal static IReadOnlyDictionary<string, Func<Node>> Scenes = new Dictionary<string, Func<Node>>();
    private string? _pendingScene;
    private string? _currentPath;

    public event Action? ProcessFrame;

    public Window Root { get; } = new() { Name = "root" };

    public Node? CurrentScene { get; set; }

    internal bool QuitRequested;
    internal int ExitCode;
    internal ulong Frames;

    internal SceneTree()
    {
        Current = this;
        Root.EnterAsRoot(this);
    }

    public Error ChangeSceneToFile(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            GD.PrintErr("ERROR: change_scene_to_file: empty scene path, ignored.");
            return Error.InvalidParameter;
        }
        if (!ResourceLoader.Exists(path))
        {
            GD.PrintErr($"ERROR: change_scene_to_file: cannot open '{path}'.");
            return Error.CantOpen;
        }
        _pendingScene = path;
        return Error.Ok;
    }

    public Error ReloadCurrentScene()
    {
        if (_currentPath == null) return Error.Unconfigured;
        _pendingScene = _currentPath;
        return Error.Ok;
    }

    public void Quit(int exitCode = 0)
    {
        if (QuitRequested) return;
        QuitRequested = true;
        ExitCode = exitCode;
    }

    /// <summary>
    /// processAlways, processInPhysics and ignoreTimeScale are ignored: the timer loses Delta on
    /// every Iterate, whatever those arguments say.
    /// </summary>
    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var t = new SceneTreeTimer { TimeLeft = timeSec };
        _timers.Add(t);
        return t;
    }

    internal Tween AddTween(Tween t)
    {
        _tweens.Add(t);
        return t;
    }

    public Node? GetFirstNodeInGroup(StringName group) => TreeNodes().FirstOrDefault(n => n.IsInGroup(group));

    internal List<Node> TreeNodes()
    {
        var all = new List<Node>();
        Root.Walk(all);
        return all;
    }

    /// <summary>Swaps in a scene built from the table (used at start and at frame end).</summary>
    internal void SwitchScene(string path)
    {
        var old = CurrentScene;
        CurrentScene = null;
        old?.FreeNow();
        // A path with no entry in Scenes gives an empty Node as the new scene, where Godot would
        // load the scene file itself.
        var scene = Build(path) ?? new Node();
        _currentPath = path;
        CurrentScene = scene;
        Root.AddChild(scene);
    }

    internal static Node? Build(string path) => Scenes.TryGetValue(path, out var f) ? f() : null;

    /// <summary>One frame: input, process_frame, _Process, timers, tweens, main-thread posts, then deferred calls, frees and scene change.</summary>
    internal void Iterate(MainThreadContext context)
    {
        Input.Flush(this);
        SignalAwaiter.Complete(this, SignalName.ProcessFrame, System.Array.Empty<Variant>());
        Guard(() => ProcessFrame?.Invoke());
        foreach (var n in TreeNodes())
        {
            if (n._freed || !n.IsInsideTree() || !n.CanProcess()) continue;
            if (n.ProcessEnabled) Guard(() => n._Process(Delta));
            Guard(() => n._StandInFrame(Delta));
        }
        foreach (var t in _timers.ToList())
        {
            t.TimeLeft -= Delta;
            if (t.TimeLeft > 0) continue;
            _timers.Remove(t);
            Guard(t.Fire);
        }
        foreach (var t in _tweens.ToList())
        {
            bool running = false;
            Guard(() => running = t.Step(Delta));
            if (!running) _tweens.Remove(t);
        }
        context.Pump();
        FlushDeferred();
        if (_pendingScene != null)
        {
            string path = _pendingScene;
            _pendingScene = null;
            SwitchScene(path);
            FlushDeferred();
        }
        Frames++;
    }

    internal static void FlushDeferred()
    {
        for (int guard = 0; guard < 100000 && Deferred.TryDequeue(out var a); guard++) Guard(a);
    }
}

public partial class SceneTreeTimer : RefCounted
{
    public double TimeLeft { get; set; }

    public event Action? Timeout;

    internal void Fire() => Timeout?.Invoke();
}

/// <summary>A viewport: input handling state, camera lookup, visible rect and a blank read-back texture.</summary>
public partial class Viewport : Node
{
    private bool _handled;

    public event Action? SizeChanged;

    internal void RaiseSizeChanged() => SizeChanged?.Invoke();

    internal virtual Vector2I PixelSize => new(0, 0);

    public void SetInputAsHandled() => _handled = true;
    public bool IsInputHandled() => _handled;
    internal void ResetHandled() => _handled = false;

    public virtual Rect2 GetVisibleRect() => new(0, 0, PixelSize.X, PixelSize.Y);

    /// <summary>The current camera of this viewport (one marked current, else the first one), or null.</summary>
    public Camera3D? GetCamera3D()
    {
        Camera3D? first = null;
        foreach (var cam in Cameras(this))
        {
            if (cam.Current) return cam;
            first ??= cam;
        }
        return first;
    }

    private static IEnumerable<Camera3D> Cameras(Node n)
    {
        foreach (var c in n.GetChildren())
        {
            if (c is Viewport) continue;
            if (c is Camera3D cam) yield return cam;
            foreach (var d in Cameras(c)) yield return d;
        }
    }

    public ViewportTexture GetTexture() => new(this);
}

public partial class Window : Viewport
{
    private Vector2I _size = new(1152, 648);
    private float _scale = 1f;

    public Vector2I Size
    {
        get => _size;
        set { if (_size == value) return; _size = value; RaiseSizeChanged(); }
    }

    public float ContentScaleFactor
    {
        get => _scale;
        set { if (_scale == value) return; _scale = value; RaiseSizeChanged(); }
    }

    internal override Vector2I PixelSize => _size;

    public override Rect2 GetVisibleRect() => new(0, 0, _size.X / _scale, _size.Y / _scale);
}

public partial class SubViewport : Viewport
{
    private Vector2I _size = new(512, 512);

    public Vector2I Size
    {
        get => _size;
        set { if (_size == value) return; _size = value; RaiseSizeChanged(); }
    }

    internal override Vector2I PixelSize => _size;
}

/// <summary>A viewport's render target: reads back as a blank image of the viewport's size.</summary>
public partial class ViewportTexture : Texture2D
{
    private readonly Viewport? _viewport;

    public ViewportTexture() { }

    internal ViewportTexture(Viewport viewport) => _viewport = viewport;

    public override Image GetImage()
    {
        var size = _viewport?.PixelSize ?? new Vector2I(1, 1);
        return Image.CreateEmpty(Math.Max(1, size.X), Math.Max(1, size.Y), false, Image.Format.Rgb8);
    }
}

/// <summary>Runs continuations posted by awaited tasks on the main thread, once per frame.</summary>
internal sealed class MainThreadContext : SynchronizationContext
{
    private readonly ConcurrentQueue<(SendOrPostCallback, object?)> _posts = new();

    public override void Post(SendOrPostCallback d, object? state) => _posts.Enqueue((d, state));

    public override void Send(SendOrPostCallback d, object? state) => d(state);

    internal void Pump()
    {
        int n = _posts.Count;
        for (int i = 0; i < n && _posts.TryDequeue(out var p); i++) SceneTree.Guard(() => p.Item1(p.Item2));
    }
}
