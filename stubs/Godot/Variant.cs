// Part of the Godot engine stand-in for CyvaNia (not the real engine).
using System.Globalization;
using Godot.Collections;

namespace Godot;

/// <summary>A dynamically typed engine value: Nil, bool, int (long), float (double), string, math structs, objects, collections.</summary>
public readonly struct Variant : IEquatable<Variant>
{
    public enum Type
    {
        Nil, Bool, Int, Float, String, Vector2, Vector2I, Rect2, Vector3, Vector4, Aabb, Basis, Transform3D, Color,
        StringName, NodePath, Object, Callable, Dictionary, Array, PackedByteArray, PackedInt32Array, PackedStringArray,
        PackedVector3Array, PackedColorArray, PackedVector4Array,
    }

    private readonly object? _obj;

    public Type VariantType { get; }

    private Variant(Type type, object? obj) { VariantType = obj == null ? Type.Nil : type; _obj = obj; }

    public object? Obj => _obj;

    /// <summary>Wraps any CLR value the engine knows (the reverse of <see cref="ConvertTo"/>).</summary>
    public static Variant From(object? o) => o switch
    {
        null => default,
        Variant v => v,
        bool b => b,
        int or long or short or byte or sbyte or uint or ushort or ulong => new(Type.Int, Convert.ToInt64(o, CultureInfo.InvariantCulture)),
        Enum e => new(Type.Int, Convert.ToInt64(e, CultureInfo.InvariantCulture)),
        float or double or decimal => new(Type.Float, Convert.ToDouble(o, CultureInfo.InvariantCulture)),
        string s => s,
        StringName s => s,
        NodePath p => p,
        GodotObject g => g,
        Dictionary d => d,
        Collections.Array a => a,
        Callable c => new(Type.Callable, c),
        byte[] b => b,
        string[] s => new(Type.PackedStringArray, s),
        int[] a => a,
        Vector3[] a => a,
        Color[] a => a,
        Vector4[] a => a,
        Color c => c,
        Vector2 v => v,
        Vector2I v => v,
        Vector3 v => v,
        Vector4 v => v,
        Rect2 r => new(Type.Rect2, r),
        Aabb a => new(Type.Aabb, a),
        Basis b => new(Type.Basis, b),
        Transform3D t => new(Type.Transform3D, t),
        System.Collections.IDictionary d => FromDictionary(d),
        System.Collections.IEnumerable e => FromEnumerable(e),
        _ => new(Type.Object, o),
    };

    private static Variant FromDictionary(System.Collections.IDictionary d)
    {
        var r = new Dictionary();
        foreach (System.Collections.DictionaryEntry e in d) r[From(e.Key)] = From(e.Value);
        return r;
    }

    private static Variant FromEnumerable(System.Collections.IEnumerable e)
    {
        var r = new Collections.Array();
        foreach (var o in e) r.Add(From(o));
        return r;
    }

    /// <summary>Converts to a CLR type, with Godot's leniency between numbers, bools and strings.</summary>
    public object? ConvertTo(System.Type t)
    {
        if (t == typeof(Variant)) return this;
        if (t.IsByRef) t = t.GetElementType()!;
        var u = Nullable.GetUnderlyingType(t);
        if (u != null) return VariantType == Type.Nil ? null : ConvertTo(u);
        if (t == typeof(object)) return _obj;
        if (t.IsEnum) return Enum.ToObject(t, AsInt64());
        if (t == typeof(bool)) return AsBool();
        if (t == typeof(int)) return AsInt32();
        if (t == typeof(long)) return AsInt64();
        if (t == typeof(uint) || t == typeof(ulong) || t == typeof(short) || t == typeof(ushort) || t == typeof(byte) || t == typeof(sbyte))
            return Convert.ChangeType(AsInt64(), t, CultureInfo.InvariantCulture);
        if (t == typeof(float)) return AsSingle();
        if (t == typeof(double)) return AsDouble();
        if (t == typeof(string)) return AsString();
        if (t == typeof(StringName)) return AsStringName();
        if (t == typeof(NodePath)) return new NodePath(AsString());
        if (_obj != null && t.IsInstanceOfType(_obj)) return _obj;
        if (_obj == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
        if (t.IsValueType) return Activator.CreateInstance(t);
        throw new InvalidCastException($"Variant of type {VariantType} cannot convert to {t.Name}");
    }

    /// <summary>
    /// Any other non-null value gives true, so a zero Vector2 or an empty Array or Dictionary is
    /// true here, while Godot reads these as false.
    /// </summary>
    public bool AsBool() => _obj switch
    {
        bool b => b,
        long l => l != 0,
        double d => d != 0,
        string s => s.Length > 0,
        null => false,
        _ => true,
    };

    public long AsInt64() => _obj switch
    {
        long l => l,
        double d => (long)d,
        bool b => b ? 1 : 0,
        string s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l
            : (long)(double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0),
        _ => 0,
    };

    public int AsInt32() => (int)AsInt64();

    public double AsDouble() => _obj switch
    {
        double d => d,
        long l => l,
        bool b => b ? 1 : 0,
        string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0,
        _ => 0,
    };

    public float AsSingle() => (float)AsDouble();

    public string AsString() => ToString();

    public StringName AsStringName() => _obj as StringName ?? new StringName(AsString());

    public Vector2 AsVector2() => _obj is Vector2 v ? v : _obj is Vector2I i ? new Vector2(i.X, i.Y) : default;
    public Vector3 AsVector3() => _obj is Vector3 v ? v : default;
    public Color AsColor() => _obj is Color c ? c : _obj is string s ? Color.FromString(s, default) : default;
    public Dictionary AsGodotDictionary() => _obj as Dictionary ?? new Dictionary();
    public Collections.Array AsGodotArray() => _obj as Collections.Array ?? new Collections.Array();

    public static implicit operator Variant(bool v) => new(Type.Bool, v);
    public static implicit operator Variant(int v) => new(Type.Int, (long)v);
    public static implicit operator Variant(long v) => new(Type.Int, v);
    public static implicit operator Variant(uint v) => new(Type.Int, (long)v);
    public static implicit operator Variant(ulong v) => new(Type.Int, (long)v);
    public static implicit operator Variant(float v) => new(Type.Float, (double)v);
    public static implicit operator Variant(double v) => new(Type.Float, v);
    public static implicit operator Variant(string? v) => new(Type.String, v);
    public static implicit operator Variant(StringName? v) => new(Type.StringName, v);
    public static implicit operator Variant(NodePath? v) => new(Type.NodePath, v);
    public static implicit operator Variant(GodotObject? v) => new(Type.Object, v);
    public static implicit operator Variant(Dictionary? v) => new(Type.Dictionary, v);
    public static implicit operator Variant(Collections.Array? v) => new(Type.Array, v);
    public static implicit operator Variant(byte[]? v) => new(Type.PackedByteArray, v);
    public static implicit operator Variant(int[]? v) => new(Type.PackedInt32Array, v);
    public static implicit operator Variant(Vector3[]? v) => new(Type.PackedVector3Array, v);
    public static implicit operator Variant(Color[]? v) => new(Type.PackedColorArray, v);
    public static implicit operator Variant(Vector4[]? v) => new(Type.PackedVector4Array, v);
    public static implicit operator Variant(Color v) => new(Type.Color, v);
    public static implicit operator Variant(Vector2 v) => new(Type.Vector2, v);
    public static implicit operator Variant(Vector2I v) => new(Type.Vector2I, v);
    public static implicit operator Variant(Vector3 v) => new(Type.Vector3, v);
    public static implicit operator Variant(Vector4 v) => new(Type.Vector4, v);

    public static explicit operator bool(Variant v) => v.AsBool();
    public static explicit operator int(Variant v) => v.AsInt32();
    public static explicit operator long(Variant v) => v.AsInt64();
    public static explicit operator float(Variant v) => v.AsSingle();
    public static explicit operator double(Variant v) => v.AsDouble();
    public static explicit operator string(Variant v) => v.AsString();
    public static explicit operator StringName(Variant v) => v.AsStringName();
    public static explicit operator Color(Variant v) => v.AsColor();
    public static explicit operator Vector2(Variant v) => v.AsVector2();
    public static explicit operator Vector3(Variant v) => v.AsVector3();
    public static explicit operator Dictionary(Variant v) => v.AsGodotDictionary();
    public static explicit operator Collections.Array(Variant v) => v.AsGodotArray();

    // String and StringName are the same dictionary key, as in Godot.
    private object? Key => _obj is StringName s ? s.ToString() : _obj;
    public bool Equals(Variant other) => (VariantType == other.VariantType || Key is string) && Equals(Key, other.Key);
    public override bool Equals(object? obj) => obj is Variant v && Equals(v);
    public override int GetHashCode() => Key?.GetHashCode() ?? 0;
    public static bool operator ==(Variant a, Variant b) => a.Equals(b);
    public static bool operator !=(Variant a, Variant b) => !a.Equals(b);

    /// <summary>Godot's text form of the value (floats keep a decimal point, bools are lower case).</summary>
    public override string ToString() => Str(_obj);

    internal static string Num(double d)
    {
        if (double.IsPositiveInfinity(d)) return "inf";
        if (double.IsNegativeInfinity(d)) return "-inf";
        if (double.IsNaN(d)) return "nan";
        string s = d.ToString("R", CultureInfo.InvariantCulture);
        return s.Contains('.') || s.Contains('E') ? s : s + ".0";
    }

    private static string Str(object? o) => o switch
    {
        null => "<null>",
        bool b => b ? "true" : "false",
        long l => l.ToString(CultureInfo.InvariantCulture),
        double d => Num(d),
        string s => s,
        Color c => string.Format(CultureInfo.InvariantCulture, "({0:0.####}, {1:0.####}, {2:0.####}, {3:0.####})", c.R, c.G, c.B, c.A),
        Dictionary d => d.ToString(),
        Collections.Array a => a.ToString(),
        byte[] b => "[" + string.Join(", ", b) + "]",
        System.Collections.IEnumerable e => "[" + string.Join(", ", e.Cast<object>().Select(x => From(x).ToString())) + "]",
        _ => o.ToString() ?? "",
    };
}
