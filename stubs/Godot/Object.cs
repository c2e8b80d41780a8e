// Part of the Godot engine stand-in for CyvaNia (not the real engine).
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Godot;

[AttributeUsage(AttributeTargets.Class)]
public sealed class GlobalClassAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class ScriptPathAttribute(string path) : Attribute
{
    public string Path { get; } = path;
}

/// <summary>The base of every engine object: name dispatch by reflection, signals as C# events, meta.</summary>
public class GodotObject : IDisposable
{
    private static ulong _nextId = 1;
    private readonly ulong _id = Interlocked.Increment(ref _nextId);
    private Dictionary<string, Variant>? _meta;
    internal bool _freed;

    public override string ToString() => $"<{GetType().Name}#{_id}>";

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) { }

    // Engine methods are bound by their snake_case names, script (project) methods by their C# names.
    internal static string Pascal(string snake)
    {
        if (!snake.Contains('_') && (snake.Length == 0 || char.IsUpper(snake[0]))) return snake;
        var sb = new System.Text.StringBuilder();
        foreach (var part in snake.Split('_', StringSplitOptions.RemoveEmptyEntries))
            sb.Append(char.ToUpperInvariant(part[0])).Append(part, 1, part.Length - 1);
        return sb.ToString();
    }

    private MethodInfo? FindMethod(string name, int? argc)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        string pascal = Pascal(name);
        foreach (var m in GetType().GetMethods(flags))
        {
            bool engine = m.DeclaringType?.Assembly == typeof(GodotObject).Assembly;
            if (m.IsGenericMethodDefinition || m.Name != (engine ? pascal : name)) continue;
            if (engine && !m.IsPublic) continue;
            var ps = m.GetParameters();
            int required = ps.Count(p => !p.IsOptional && !p.IsDefined(typeof(ParamArrayAttribute)));
            if (argc == null || argc >= required && (argc <= ps.Length || ps.Length > 0 && ps[^1].IsDefined(typeof(ParamArrayAttribute))))
                return m;
        }
        return null;
    }

    /// <summary>True when the object has a method of that name (C# script method, or engine method by snake_case).</summary>
    public bool HasMethod(StringName method) => FindMethod(method, null) != null;

    /// <summary>Calls a method by name; a method the object does not have (GDScript only) is a no-op returning Nil.</summary>
    public Variant Call(StringName method, params Variant[] args)
    {
        var m = FindMethod(method, args.Length);
        // A method the object lacks gives Nil with no message here; Godot reports such a call as
        // an error.
        if (m == null) return default;
        var ps = m.GetParameters();
        var call = new object?[ps.Length];
        for (int i = 0; i < ps.Length; i++)
        {
            if (ps[i].IsDefined(typeof(ParamArrayAttribute)))
            {
                var et = ps[i].ParameterType.GetElementType()!;
                var rest = Array.CreateInstance(et, Math.Max(0, args.Length - i));
                for (int j = i; j < args.Length; j++) rest.SetValue(args[j].ConvertTo(et), j - i);
                call[i] = rest;
            }
            else call[i] = i < args.Length ? args[i].ConvertTo(ps[i].ParameterType) : ps[i].DefaultValue;
        }
        try { return Variant.From(m.Invoke(m.IsStatic ? null : this, call)); }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
    }

    /// <summary>Queues the call for the end of the current frame.</summary>
    public void CallDeferred(StringName method, params Variant[] args)
        => SceneTree.Deferred.Enqueue(() => { if (!_freed) Call(method, args); });

    /// <summary>Raises the C# event whose PascalCase name matches the snake_case signal.</summary>
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        SignalAwaiter.Complete(this, signal, args);
        string name = Pascal(signal);
        for (var t = GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            if (f == null || !typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
            if (f.GetValue(this) is not Delegate d) return Error.Ok;
            var ps = d.Method.GetParameters();
            var call = new object?[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                call[i] = i < args.Length ? args[i].ConvertTo(ps[i].ParameterType) : ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
            foreach (var h in d.GetInvocationList())
                SceneTree.Guard(() =>
                {
                    try { h.DynamicInvoke(call); }
                    catch (TargetInvocationException e) when (e.InnerException != null)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                });
            return Error.Ok;
        }
        return Error.Unavailable;
    }

    public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal);

    /// <summary>
    /// A missing name with no default gives Nil silently here; Godot prints an error in that case.
    /// </summary>
    public Variant GetMeta(StringName name, Variant @default = default)
        => _meta != null && _meta.TryGetValue(name, out var v) ? v : @default;

    public void SetMeta(StringName name, Variant value) => (_meta ??= new())[name] = value;

    /// <summary>Reads a property by its snake_case name (engine) or C# name, with `a:b` sub-fields.</summary>
    public Variant Get(StringName property)
    {
        string p = property;
        if (p.StartsWith("shader_parameter/")) return Call("get_shader_parameter", p["shader_parameter/".Length..]);
        var parts = p.Split(':');
        object? v = GetMember(this, parts[0]);
        for (int i = 1; i < parts.Length && v != null; i++) v = GetMember(v, parts[i]);
        return Variant.From(v);
    }

    /// <summary>Writes a property by name, with `a:b` sub-fields (structs are written back).</summary>
    public void Set(StringName property, Variant value)
    {
        string p = property;
        if (p.StartsWith("shader_parameter/")) { Call("set_shader_parameter", p["shader_parameter/".Length..], value); return; }
        var parts = p.Split(':');
        SetPath(this, parts, 0, value);
    }

    private static object? SetPath(object target, string[] parts, int i, Variant value)
    {
        var (get, type, set) = Member(target, parts[i]);
        if (get == null) return target;
        object? newValue = i == parts.Length - 1 ? value.ConvertTo(type!) : SetPath(get(target)!, parts, i + 1, value);
        set!(target, newValue);
        return target;
    }

    private static object? GetMember(object target, string name) => Member(target, name).get?.Invoke(target);

    private static (Func<object, object?>? get, Type? type, Action<object, object?>? set) Member(object target, string name)
    {
        var t = target.GetType();
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
        var prop = t.GetProperty(Pascal(name), flags) ?? t.GetProperty(name, flags);
        if (prop != null) return (prop.GetValue, prop.PropertyType, prop.CanWrite ? prop.SetValue : null);
        var field = t.GetField(Pascal(name), flags) ?? t.GetField(name, flags);
        if (field != null) return (field.GetValue, field.FieldType, field.SetValue);
        return (null, null, null);
    }

    internal virtual void FreeNow() { _freed = true; Dispose(); }
}

public class RefCounted : GodotObject { }

public class Resource : RefCounted
{
    public string ResourcePath { get; set; } = "";
}

/// <summary>Awaits a signal; <c>process_frame</c> of the tree completes on the next frame, continuations run on the main thread.</summary>
public sealed class SignalAwaiter : INotifyCompletion
{
    private static readonly List<SignalAwaiter> Pending = new();
    private readonly GodotObject _source;
    private readonly string _signal;
    private Action? _continuation;
    private Variant[] _result = System.Array.Empty<Variant>();

    public SignalAwaiter(GodotObject source, StringName signal)
    {
        _source = source;
        _signal = signal;
        lock (Pending) Pending.Add(this);
    }

    public bool IsCompleted { get; private set; }

    public SignalAwaiter GetAwaiter() => this;

    public Variant[] GetResult() => _result;

    public void OnCompleted(Action continuation)
    {
        if (IsCompleted) continuation();
        else _continuation = continuation;
    }

    internal static void Complete(GodotObject source, string signal, Variant[] args)
    {
        List<SignalAwaiter> done;
        lock (Pending)
        {
            done = Pending.Where(a => a._source == source && a._signal == signal).ToList();
            foreach (var a in done) Pending.Remove(a);
        }
        foreach (var a in done)
        {
            a._result = args;
            a.IsCompleted = true;
            a._continuation?.Invoke();
        }
    }

    internal static void Reset() { lock (Pending) Pending.Clear(); }
}

public readonly struct Callable
{
    private readonly Action? _action;

    private Callable(Action action) => _action = action;

    public static Callable From(Action action) => new(action);

    /// <summary>
    /// The arguments are ignored and Nil is always returned, unlike Godot's Callable.Call, which
    /// passes the arguments to its target and returns its result.
    /// </summary>
    public Variant Call(params Variant[] args)
    {
        _action?.Invoke();
        return default;
    }
}

public sealed class StringName : IEquatable<StringName>
{
    private readonly string _value;

    public StringName() : this("") { }
    public StringName(string name) => _value = name ?? "";

    public static implicit operator StringName(string s) => new(s);
    public static implicit operator string(StringName? s) => s?._value!;

    public bool IsEmpty => _value.Length == 0;
    public override string ToString() => _value;
    public bool Equals(StringName? other) => other is not null && other._value == _value;
    public override bool Equals(object? obj) => obj is StringName s && Equals(s) || obj is string str && str == _value;
    public override int GetHashCode() => _value.GetHashCode();
    public static bool operator ==(StringName? a, StringName? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(StringName? a, StringName? b) => !(a == b);
}

public sealed class NodePath : IEquatable<NodePath>
{
    private readonly string _path;

    public NodePath() : this("") { }
    public NodePath(string path) => _path = path ?? "";

    public static implicit operator NodePath(string s) => new(s);
    public static implicit operator string(NodePath? p) => p?._path!;

    public bool IsEmpty => _path.Length == 0;
    public override string ToString() => _path;
    public bool Equals(NodePath? other) => other is not null && other._path == _path;
    public override bool Equals(object? obj) => obj is NodePath p && Equals(p);
    public override int GetHashCode() => _path.GetHashCode();
}
