// Part of the Godot engine stand-in for CyvaNia (not the real engine).
using System.Diagnostics;
using System.Globalization;

namespace Godot;

public enum Error
{
    Ok, Failed, Unavailable, Unconfigured, FileNotFound, FileNoPermission, FileCantOpen, FileCantWrite, CantOpen,
    CantCreate, InvalidParameter, ParseError,
}

/// <summary>Printing (thread-safe) and random numbers.</summary>
public static class GD
{
    private static readonly object Lock = new();
    private static readonly Random _rng = new();
    internal static TextWriter Out = System.Console.Out;
    internal static TextWriter Err = System.Console.Error;

    public static void Print(string what) { lock (Lock) { Out.WriteLine(what); Out.Flush(); } }

    public static void PrintErr(string what) { lock (Lock) { Err.WriteLine(what); Err.Flush(); } }

    public static float Randf() { lock (Lock) return _rng.NextSingle(); }

    public static uint Randi() { lock (Lock) return (uint)_rng.NextInt64(0, 1L << 32); }

    public static double RandRange(double from, double to) { lock (Lock) return from + _rng.NextDouble() * (to - from); }

    public static int RandRange(int from, int to) { lock (Lock) return _rng.Next(Math.Min(from, to), Math.Max(from, to) + 1); }

    public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);

    public static Resource Load(string path) => ResourceLoader.Load(path);
}

/// <summary>Loads resources as cached blank placeholders of the asked type.</summary>
public static class ResourceLoader
{
    public enum CacheMode { Ignore, Reuse, Replace, IgnoreDeep, ReplaceDeep }

    private static readonly Dictionary<(string, Type), Resource> Cache = new();

    internal static void Reset() { lock (Cache) Cache.Clear(); }

    /// <summary>A scene of the table, a file, or a model the missing art holds: res://vessels|aircraft/&lt;id&gt;.tscn per data id.</summary>
    public static bool Exists(string path, string typeHint = "")
        => SceneTree.Scenes.ContainsKey(path) || File.Exists(ProjectSettings.GlobalizePath(path))
           || System.Text.RegularExpressions.Regex.Match(path, @"^res://(vessels|aircraft)/(\w+)\.tscn$") is { Success: true } m
              && File.Exists(ProjectSettings.GlobalizePath($"res://../data/{m.Groups[1]}/{m.Groups[2]}.yaml"));

    public static T Load<T>(string path, string typeHint = "", CacheMode cacheMode = CacheMode.Reuse) where T : class
        => (T)(object)LoadAs(path, typeof(T), cacheMode);

    public static Resource Load(string path, string typeHint = "", CacheMode cacheMode = CacheMode.Reuse)
    {
        string ext = Path.GetExtension(path);
        var type = ext switch
        {
            ".tscn" or ".scn" => typeof(PackedScene),
            ".gdshader" => typeof(Shader),
            ".wav" => typeof(AudioStreamWav),
            _ => typeof(Resource),
        };
        return LoadAs(path, type, cacheMode);
    }

    /// <summary>
    /// Every path gives a new blank instance of the type here, whether or not a file exists;
    /// Godot's ResourceLoader.Load returns null and reports an error when nothing can be loaded
    /// from the path.
    /// </summary>
    private static Resource LoadAs(string path, Type type, CacheMode mode)
    {
        if (type.IsAbstract) type = type == typeof(AudioStream) ? typeof(AudioStreamWav) : typeof(Resource);
        lock (Cache)
        {
            if (mode == CacheMode.Reuse && Cache.TryGetValue((path, type), out var r)) return r;
            r = (Resource)Activator.CreateInstance(type)!;
            r.ResourcePath = path;
            if (mode != CacheMode.Ignore && mode != CacheMode.IgnoreDeep) Cache[(path, type)] = r;
            return r;
        }
    }
}

/// <summary>A scene: the host's scene table builds known paths; anything else instantiates as a blank node.</summary>
public partial class PackedScene : Resource
{
    public enum GenEditState { Disabled, Instance, Main, MainInherited }

    public Node Instantiate(GenEditState editState = GenEditState.Disabled) => Instantiate<Node3D>(editState);

    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class
    {
        var node = SceneTree.Build(ResourcePath) ?? Node.Blank(typeof(T));
        if (node.Name.IsEmpty) node.Name = Path.GetFileNameWithoutExtension(ResourcePath);
        return (T)(object)node;
    }
}

public static class Engine
{
    public static MainLoop? GetMainLoop() => SceneTree.Current;

    /// <summary>
    /// This is 1 divided by the last frame's delta, so it changes every frame and is infinite when
    /// Delta is 0; Godot's Engine.GetFramesPerSecond is an average that updates once per second.
    /// </summary>
    public static double GetFramesPerSecond() => 1.0 / SceneTree.Delta;

}

public static class Time
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    /// <summary>
    /// Counts from when this stub's stopwatch started, not from engine start as in Godot; Elapsed
    /// ticks are 100 ns each, so dividing by 10 gives microseconds.
    /// </summary>
    public static ulong GetTicksUsec() => (ulong)(Clock.Elapsed.Ticks / 10);

}

public static class Performance
{
    public enum Monitor { TimeFps, TimeProcess }

    internal static double LastProcess;

    public static double GetMonitor(Monitor monitor) => monitor switch
    {
        Monitor.TimeFps => Engine.GetFramesPerSecond(),
        _ => LastProcess,
    };
}

public static class OS
{
    internal static string[] UserArgs = System.Array.Empty<string>();

    public static string[] GetCmdlineUserArgs() => UserArgs;

    public static string GetExecutablePath() => System.Environment.ProcessPath ?? AppContext.BaseDirectory;

    /// <summary>No desktop here: prints what the engine would open.</summary>
    public static Error ShellOpen(string uri)
    {
        GD.Print($"open: {uri}");
        return Error.Ok;
    }

    /// <summary>
    /// Prints the path and reports Ok instead of opening a file manager as Godot does; openFolder
    /// is ignored.
    /// </summary>
    public static Error ShellShowInFileManager(string fileOrDirPath, bool openFolder = true)
    {
        GD.Print($"show in file manager: {fileOrDirPath}");
        return Error.Ok;
    }

    /// <summary>Godot's key name: letters and digits as themselves, else the name in Godot's spelling.</summary>
    public static string GetKeycodeString(Key code) => code switch
    {
        >= Key.A and <= Key.Z => ((char)code).ToString(),
        >= Key.Key0 and <= Key.Key9 => ((char)code).ToString(),
        Key.Pageup => "PageUp",
        Key.Pagedown => "PageDown",
        Key.Capslock => "CapsLock",
        Key.Numlock => "NumLock",
        Key.Scrolllock => "ScrollLock",
        Key.Sysreq => "SysReq",
        Key.KpEnter => "Kp Enter",
        Key.Quoteleft => "QuoteLeft",
        Key.Bracketleft => "BracketLeft",
        Key.Bracketright => "BracketRight",
        Key.Braceleft => "BraceLeft",
        Key.Braceright => "BraceRight",
        Key.Parenleft => "ParenLeft",
        Key.Parenright => "ParenRight",
        Key.Quotedbl => "QuoteDbl",
        Key.Numbersign => "NumberSign",
        Key.Asciicircum => "AsciiCircum",
        Key.Asciitilde => "AsciiTilde",
        _ => Enum.IsDefined(code) ? code.ToString() : ((long)code).ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>The inverse of <see cref="GetKeycodeString"/> (case-insensitive); Key.None when unknown.</summary>
    public static Key FindKeycodeFromString(string @string)
    {
        foreach (var k in Enum.GetValues<Key>())
            if (string.Equals(GetKeycodeString(k), @string, StringComparison.OrdinalIgnoreCase)) return k;
        return Enum.TryParse<Key>(@string, true, out var key) ? key : Key.None;
    }
}

public static class DisplayServer
{
    public enum WindowMode { Windowed, Minimized, Maximized, Fullscreen, ExclusiveFullscreen }
    public enum WindowFlags { ResizeDisabled, Borderless, AlwaysOnTop, Transparent, NoFocus, Popup, ExtendToTitle, MousePassthrough }

    internal static bool Headless;
    private static WindowMode _mode;

    internal static void Reset(bool headless) { Headless = headless; _mode = WindowMode.Windowed; }

    /// <summary>"headless" with --headless, else "text" (the host's text display).</summary>
    public static string GetName() => Headless ? "headless" : "text";

    public static WindowMode WindowGetMode(int windowId = 0) => _mode;

    public static void WindowSetMode(WindowMode mode, int windowId = 0) => _mode = mode;

    /// <summary>
    /// Empty body, so flags are dropped here, while Godot's DisplayServer applies them to the
    /// window.
    /// </summary>
    public static void WindowSetFlag(WindowFlags flag, bool enabled, int windowId = 0) { }

    public static void WindowSetSize(Vector2I size, int windowId = 0)
    {
        if (SceneTree.Current != null) SceneTree.Current.Root.Size = size;
    }

    public static Vector2I WindowGetSize(int windowId = 0) => SceneTree.Current?.Root.Size ?? new Vector2I(1152, 648);
}

public static class StringExtensions
{
    public static string PathJoin(this string instance, string file)
    {
        if (instance.Length == 0) return file;
        return instance.EndsWith('/') || file.StartsWith('/') ? instance + file : instance + "/" + file;
    }

    public static string GetBaseDir(this string instance)
    {
        int start = instance.IndexOf("://", StringComparison.Ordinal);
        start = start >= 0 ? start + 3 : instance.StartsWith('/') ? 1 : 0;
        int sep = instance.LastIndexOf('/');
        return sep < start ? instance[..start] : instance[..sep];
    }

    /// <summary>The leading number of the string (0 when there is none), as Godot parses it.</summary>
    public static float ToFloat(this string instance)
    {
        var m = System.Text.RegularExpressions.Regex.Match(instance.Trim(), @"^[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?");
        return m.Success ? float.Parse(m.Value, CultureInfo.InvariantCulture) : 0f;
    }

}
