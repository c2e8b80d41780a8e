// Part of the Godot engine stand-in for CyvaNia (not the real engine).
namespace Godot;

/// <summary>A node-bound tween: steps run in order, tweeners within a step in parallel; linear interpolation of numbers.</summary>
public partial class Tween : RefCounted
{
    public enum EaseType { In, Out, InOut, OutIn }

    private readonly Node _bound;
    private readonly List<List<Tweener>> _steps = new();
    private bool _parallel, _chain, _killed;
    private int _step;

    internal Tween(Node bound) => _bound = bound;

    private T Append<T>(T t) where T : Tweener
    {
        if (_steps.Count == 0 || !_parallel || _chain) _steps.Add(new());
        _chain = false;
        _steps[^1].Add(t);
        return t;
    }

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
        => Append(new PropertyTweener(@object, property, finalVal, duration));

    public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));

    public IntervalTweener TweenInterval(double time) => Append(new IntervalTweener(time));

    public Tween SetParallel(bool parallel = true) { _parallel = parallel; return this; }

    public Tween Chain() { _chain = true; return this; }

    public void Kill() => _killed = true;

    /// <summary>Advances by delta; false once finished or killed (the tree then drops it).</summary>
    internal bool Step(double delta)
    {
        if (_killed || _bound._freed) return false;
        if (!_bound.IsInsideTree() || !_bound.CanProcess()) return true;
        while (_step < _steps.Count)
        {
            bool done = true;
            foreach (var t in _steps[_step].ToList()) done &= t.Run(delta);
            if (!done) return true;
            _step++;
            delta = 0;
        }
        return false;
    }
}

public abstract partial class Tweener : RefCounted
{
    protected double Elapsed;
    private bool _done;

    internal bool Run(double delta) => _done || (_done = Advance(delta));

    /// <summary>Advances; true when finished.</summary>
    internal abstract bool Advance(double delta);
}

public partial class PropertyTweener : Tweener
{
    private readonly GodotObject _object;
    private readonly string _property;
    private readonly Variant _final;
    private readonly double _duration;
    private Variant? _start;

    internal PropertyTweener(GodotObject obj, string property, Variant final, double duration)
    {
        _object = obj;
        _property = property;
        _final = final;
        _duration = duration;
    }

    /// <summary>
    /// The ease is ignored and every property moves linearly, where Godot shapes the motion with
    /// it.
    /// </summary>
    public PropertyTweener SetEase(Tween.EaseType ease) => this;

    internal override bool Advance(double delta)
    {
        if (_object._freed) return true;
        _start ??= _object.Get(_property);
        Elapsed += delta;
        double k = _duration <= 0 ? 1 : Math.Min(1, Elapsed / _duration);
        var s = _start.Value;
        bool numeric = _final.VariantType is Variant.Type.Float or Variant.Type.Int
            && s.VariantType is Variant.Type.Float or Variant.Type.Int;
        // Only int and float values are interpolated; any other value, such as a Vector3 or Color,
        // jumps to its final value on the first step, where Godot blends those too.
        _object.Set(_property, k >= 1 || !numeric ? _final : s.AsDouble() + (_final.AsDouble() - s.AsDouble()) * k);
        return k >= 1;
    }
}

public partial class CallbackTweener : Tweener
{
    private readonly Callable _callback;

    internal CallbackTweener(Callable callback) => _callback = callback;

    internal override bool Advance(double delta)
    {
        _callback.Call();
        return true;
    }
}

public partial class IntervalTweener : Tweener
{
    private readonly double _time;

    internal IntervalTweener(double time) => _time = time;

    internal override bool Advance(double delta) => (Elapsed += delta) >= _time;
}
