// Part of the Godot engine stand-in for CyvaNia (not the real engine).
using System.Collections.Concurrent;

namespace Godot;

public enum Key : long
{
    None = 0,
    Special = 4194304,
    Escape, Tab, Backtab, Backspace, Enter, KpEnter, Insert, Delete, Pause, Print, Sysreq, Clear, Home, End,
    Left, Up, Right, Down, Pageup, Pagedown, Shift, Ctrl, Meta, Alt, Capslock, Numlock, Scrolllock,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    Space = 32, Exclam, Quotedbl, Numbersign, Dollar, Percent, Ampersand, Apostrophe, Parenleft, Parenright,
    Asterisk, Plus, Comma, Minus, Period, Slash,
    Key0, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
    Colon, Semicolon, Less, Equal, Greater, Question, At,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Bracketleft, Backslash, Bracketright, Asciicircum, Underscore, Quoteleft,
    Braceleft = 123, Bar, Braceright, Asciitilde,
}

public enum MouseButton : long { None, Left, Right, Middle, WheelUp, WheelDown, WheelLeft, WheelRight, Xbutton1, Xbutton2 }

public partial class InputEvent : Resource
{
    public virtual bool IsPressed() => false;
    public virtual bool IsEcho() => false;

    /// <summary>
    /// exactMatch is ignored and modifier keys are never compared, so an event matches whenever its
    /// key or button matches; Godot with exactMatch also requires the same modifiers.
    /// </summary>
    public bool IsAction(StringName action, bool exactMatch = false) => InputMap.EventMatches(action, this);

    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false)
        => IsPressed() && (allowEcho || !IsEcho()) && IsAction(action);

}

public partial class InputEventAction : InputEvent
{
    public StringName Action { get; set; } = "";
    public bool Pressed { get; set; }
    public float Strength { get; set; } = 1f;
    public override bool IsPressed() => Pressed;
}

public partial class InputEventFromWindow : InputEvent { }

public partial class InputEventWithModifiers : InputEventFromWindow { }

public partial class InputEventKey : InputEventWithModifiers
{
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }
    public bool Pressed { get; set; }
    public bool Echo { get; set; }
    public override bool IsPressed() => Pressed;
    public override bool IsEcho() => Echo;
}

public partial class InputEventMouse : InputEventWithModifiers
{
    public Vector2 Position { get; set; }
    public Vector2 GlobalPosition { get; set; }
}

public partial class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
    public override bool IsPressed() => Pressed;
}

public partial class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
}

/// <summary>Action states and the event queue; events are dispatched at the start of the next frame.</summary>
public static class Input
{
    private static readonly ConcurrentQueue<InputEvent> Queue = new();
    private static readonly Dictionary<string, float> Strengths = new();

    public static void ParseInputEvent(InputEvent @event) => Queue.Enqueue(@event);


    public static float GetActionStrength(StringName action, bool exactMatch = false)
    {
        lock (Strengths) return Strengths.TryGetValue(action, out var s) ? s : 0f;
    }

    public static float GetAxis(StringName negativeAction, StringName positiveAction)
        => GetActionStrength(positiveAction) - GetActionStrength(negativeAction);

    public static void ActionPress(StringName action, float strength = 1f) { lock (Strengths) Strengths[action] = strength; }

    public static void ActionRelease(StringName action) { lock (Strengths) Strengths.Remove(action); }

    internal static void Reset()
    {
        Queue.Clear();
        lock (Strengths) Strengths.Clear();
    }

    /// <summary>Dispatches queued events: `_Input` in reverse tree order until handled, then `_UnhandledInput` likewise.</summary>
    internal static void Flush(SceneTree tree)
    {
        while (Queue.TryDequeue(out var ev))
        {
            foreach (var action in InputMap.Actions())
                if (ev.IsAction(action))
                {
                    if (ev.IsPressed()) ActionPress(action, ev is InputEventAction a ? a.Strength : 1f);
                    else ActionRelease(action);
                }
            tree.Root.ResetHandled();
            var nodes = tree.TreeNodes();
            nodes.Reverse();
            // Only _Input and then _UnhandledInput run; Godot also offers events to GUI controls
            // and calls _ShortcutInput and _UnhandledKeyInput before _UnhandledInput.
            foreach (bool unhandled in new[] { false, true })
                foreach (var n in nodes)
                {
                    if (tree.Root.IsInputHandled()) break;
                    if (n._freed || !n.IsInsideTree() || !n.CanProcess()) continue;
                    SceneTree.Guard(() => { if (unhandled) n._UnhandledInput(ev); else n._Input(ev); });
                }
        }
    }
}

/// <summary>Actions and their events, seeded from the [input] section of project.godot.</summary>
public static class InputMap
{
    private static readonly Dictionary<string, List<InputEvent>> Map = new();
    private static readonly List<string> Order = new();

    internal static IEnumerable<string> Actions() { lock (Map) return Order.ToList(); }

    public static bool HasAction(StringName action) { lock (Map) return Map.ContainsKey(action); }

    public static void AddAction(StringName action, float deadzone = 0.5f)
    {
        // The deadzone argument is dropped, so strengths are stored as given with no threshold,
        // unlike Godot, which keeps a deadzone per action.
        lock (Map) if (Map.TryAdd(action, new())) Order.Add(action);
    }

    public static Collections.Array<InputEvent> ActionGetEvents(StringName action)
    {
        lock (Map) return new(Map.TryGetValue(action, out var l) ? l : new());
    }

    public static void ActionAddEvent(StringName action, InputEvent @event)
    {
        lock (Map) if (Map.TryGetValue(action, out var l)) l.Add(@event);
    }

    public static void ActionEraseEvents(StringName action)
    {
        lock (Map) if (Map.TryGetValue(action, out var l)) l.Clear();
    }

    /// <summary>Drops every action and reloads them from project.godot.</summary>
    public static void LoadFromProjectSettings()
    {
        lock (Map) { Map.Clear(); Order.Clear(); }
        foreach (var (action, value) in ProjectSettings.Section("input"))
        {
            AddAction(action);
            if (!value.AsGodotDictionary().TryGetValue("events", out var events)) continue;
            foreach (var e in events.AsGodotArray())
            {
                var d = e.AsGodotDictionary();
                Variant Field(string k) => d.TryGetValue(k, out var v) ? v : default;
                // Only key and mouse-button events are rebuilt, and from them only the keycodes or
                // button index; joypad and other event classes in project.godot are skipped, where
                // Godot loads them all.
                InputEvent? ev = Field("__class").AsString() switch
                {
                    "InputEventKey" => new InputEventKey { Keycode = (Key)Field("keycode").AsInt64(), PhysicalKeycode = (Key)Field("physical_keycode").AsInt64() },
                    "InputEventMouseButton" => new InputEventMouseButton { ButtonIndex = (MouseButton)Field("button_index").AsInt64() },
                    _ => null,
                };
                if (ev != null) ActionAddEvent(action, ev);
            }
        }
    }

    internal static bool EventMatches(string action, InputEvent ev)
    {
        if (ev is InputEventAction a) return a.Action == action;
        foreach (var m in ActionGetEvents(action))
        {
            if (m is InputEventKey mk && ev is InputEventKey ek)
            {
                if (mk.PhysicalKeycode != Key.None ? mk.PhysicalKeycode == ek.PhysicalKeycode : mk.Keycode != Key.None && mk.Keycode == ek.Keycode)
                    return true;
            }
            else if (m is InputEventMouseButton mb && ev is InputEventMouseButton eb && mb.ButtonIndex == eb.ButtonIndex) return true;
        }
        return false;
    }
}
