// Part of the Godot engine stand-in for CyvaNia (not the real engine): 2D canvas items and UI controls, without layout.
#nullable disable
namespace Godot;

public enum HorizontalAlignment { Left, Center, Right, Fill }

public abstract class CanvasItem : Node
{
    public bool Visible { get; set; } = true;
    public Color Modulate { get; set; } = Colors.White;
    public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? default;

    /// <summary>Inside the tree, and neither this nor any canvas item or layer above it is hidden.</summary>
    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        for (Node n = this; n != null; n = n.GetParent())
            if (n is CanvasItem { Visible: false } or CanvasLayer { Visible: false }) return false;
        return true;
    }
}

public class CanvasLayer : Node
{
    public bool Visible { get; set; } = true;
}

public class StyleBox : Resource
{
    public float GetMargin(Side margin) => 0f;
}

public class Control : CanvasItem
{
    [Flags] public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3 }
    public enum MouseFilterEnum { Stop, Pass, Ignore }
    public enum LayoutPreset { TopRight = 1, BottomRight = 3 }
    public enum LayoutPresetMode { Minsize }

    private static readonly StyleBox DefaultStyleBox = new();

    public Vector2 CustomMinimumSize { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public MouseFilterEnum MouseFilter { get; set; }
    public string TooltipText { get; set; } = "";
    public float OffsetTop { get; set; }
    public float OffsetBottom { get; set; }

    /// <summary>There is no layout engine: a control's minimum is its custom minimum.</summary>
    public Vector2 GetCombinedMinimumSize() => CustomMinimumSize;
    /// <summary>Without layout every control sits at the origin at its minimum size.</summary>
    public Rect2 GetGlobalRect() => new(Vector2.Zero, GetCombinedMinimumSize());
    public int GetThemeConstant(StringName name, StringName themeType = null) => 0;
    public StyleBox GetThemeStylebox(StringName name, StringName themeType = null) => DefaultStyleBox;
    public void AddThemeFontSizeOverride(StringName name, int fontSize) { }
    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0) { }
    public void GrabFocus() { }
    public void ReleaseFocus() { }
}

public class Container : Control { }
public class BoxContainer : Container { }
public class VBoxContainer : BoxContainer { }
public class HBoxContainer : BoxContainer { }
public class PanelContainer : Container { }
public class ScrollContainer : Container { }

public abstract class TextServer : RefCounted
{
    public enum AutowrapMode { Off, Arbitrary, Word, WordSmart }
}

public class Label : Control
{
    public string Text { get; set; } = "";
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
}

public class RichTextLabel : Control
{
    private readonly System.Text.StringBuilder _text = new();
    /// <summary>All text appended since the last clear (tags are not parsed).</summary>
    public string Text { get => _text.ToString(); set => _text.Clear().Append(value); }
    public void AppendText(string bbcode) => _text.Append(bbcode);
    public void Clear() => _text.Clear();
}

public abstract class BaseButton : Control
{
    public static class SignalName
    {
        public static readonly StringName Pressed = "pressed";
    }

    public delegate void ToggledEventHandler(bool toggledOn);
    public event Action Pressed;
    public event ToggledEventHandler Toggled;

    private bool _pressed;
    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }

    /// <summary>The toggle state; a change raises <see cref="Toggled"/>. Non-toggle buttons ignore it.</summary>
    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            if (!ToggleMode || value == _pressed) return;
            _pressed = value;
            Toggled?.Invoke(value);
        }
    }

    public void SetPressedNoSignal(bool pressed) { if (ToggleMode) _pressed = pressed; }

    /// <summary>A click, for the host: flips a toggle button, then raises <see cref="Pressed"/>; a disabled button ignores it.</summary>
    internal void Click()
    {
        if (Disabled) return;
        if (ToggleMode) ButtonPressed = !_pressed;
        Pressed?.Invoke();
    }
}

public class Button : BaseButton
{
    public string Text { get; set; } = "";
    public bool ClipText { get; set; }
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
}

public class CheckBox : Button
{
    public CheckBox() => ToggleMode = true;
}

public class CheckButton : Button
{
    public CheckButton() => ToggleMode = true;
}

public class OptionButton : Button
{
    public delegate void ItemSelectedEventHandler(long index);
    public event ItemSelectedEventHandler ItemSelected;

    private readonly List<string> _items = new();
    private int _selected = -1;

    public int ItemCount => _items.Count;

    /// <summary>The selected index (−1 for none); setting it does not raise <see cref="ItemSelected"/>.</summary>
    public int Selected { get => _selected; set => Select(value); }

    public void AddItem(string label, int id = -1)
    {
        _items.Add(label);
        if (_items.Count == 1) Select(0);
    }

    public void Clear() { _items.Clear(); _selected = -1; Text = ""; }
    public string GetItemText(int idx) => _items[idx];

    public void Select(int idx)
    {
        _selected = idx >= 0 && idx < _items.Count ? idx : -1;
        Text = _selected < 0 ? "" : _items[_selected];
    }

    /// <summary>A pick from the popup, for the host: selects and raises <see cref="ItemSelected"/>.</summary>
    internal void Pick(int idx)
    {
        Select(idx);
        ItemSelected?.Invoke(_selected);
    }
}

public class ColorPickerButton : Button
{
    public delegate void ColorChangedEventHandler(Color color);
    public event ColorChangedEventHandler ColorChanged;

    public Color Color { get; set; }

    /// <summary>A colour picked in the popup, for the host.</summary>
    internal void Pick(Color color)
    {
        Color = color;
        ColorChanged?.Invoke(color);
    }
}

public class LineEdit : Control
{
    public delegate void TextSubmittedEventHandler(string newText);
    public event TextSubmittedEventHandler TextSubmitted;

    public string Text { get; set; } = "";
    public int CaretColumn { get; set; }
    public void Clear() => Text = "";

    /// <summary>Typed text followed by Enter, for the host.</summary>
    internal void Submit(string text)
    {
        Text = text;
        CaretColumn = text.Length;
        TextSubmitted?.Invoke(text);
    }
}

public class Range : Control
{
    public delegate void ValueChangedEventHandler(double value);
    public event ValueChangedEventHandler ValueChanged;

    private double _value, _min, _max = 100;
    // A new bound re-clamps the value, as Godot's does.
    public double MinValue { get => _min; set { _min = value; Value = _value; } }
    public double MaxValue { get => _max; set { _max = value; Value = _value; } }
    public double Step { get; set; } = 0.01;

    /// <summary>Snapped to <see cref="Step"/> from <see cref="MinValue"/>, clamped to the range; a change raises <see cref="ValueChanged"/>.</summary>
    public double Value
    {
        get => _value;
        set
        {
            double old = _value;
            SetValueNoSignal(value);
            if (_value != old) ValueChanged?.Invoke(_value);
        }
    }

    public void SetValueNoSignal(double value)
    {
        if (Step > 0) value = Math.Round((value - MinValue) / Step, MidpointRounding.AwayFromZero) * Step + MinValue;
        _value = Math.Clamp(value, MinValue, Math.Max(MinValue, MaxValue));
    }
}

public abstract class Slider : Range
{
    protected Slider() => Step = 1;
}

public class HSlider : Slider { }

public class SpinBox : Range
{
    public SpinBox() => Step = 1;
}
