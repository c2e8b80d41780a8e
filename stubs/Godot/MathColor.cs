// Part of the Godot engine stand-in for CyvaNia (not the real engine): Color and Colors.
using System.Globalization;

namespace Godot;

public struct Color : IEquatable<Color>
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }

    /// <summary>An HTML hex colour; anything else throws.</summary>
    public Color(string code)
    {
        var nan = new Color(float.NaN, 0, 0);
        this = FromString(code, nan);
        if (float.IsNaN(R)) throw new ArgumentOutOfRangeException(nameof(code), code, "Invalid colour code.");
    }

    /// <summary>An HTML hex colour (#RGB, #RGBA, #RRGGBB, #RRGGBBAA; the '#' may be left out), or
    /// <paramref name="default"/> when the text is not one.</summary>
    public static Color FromString(string str, Color @default)
    {
        string h = str.StartsWith('#') ? str[1..] : str;
        if (h.Length is 3 or 4) h = string.Concat(h.Select(c => $"{c}{c}"));
        if (h.Length is not (6 or 8) || !uint.TryParse(h, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v))
            return @default;
        if (h.Length == 6) v = (v << 8) | 0xFF;
        return new Color((v >> 24) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
    }

    public readonly bool Equals(Color o) => R == o.R && G == o.G && B == o.B && A == o.A;
    public override readonly bool Equals(object? obj) => obj is Color o && Equals(o);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => FormattableString.Invariant($"({R}, {G}, {B}, {A})");
}

public static class Colors
{
    public static Color White => new(1, 1, 1);
}
