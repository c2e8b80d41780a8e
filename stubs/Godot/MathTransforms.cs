// Part of the Godot engine stand-in for CyvaNia (not the real engine): Basis, Transform3D, Aabb, Rect2.
namespace Godot;

/// <summary>A 3×3 matrix kept as its three columns X, Y, Z (the local axes).</summary>
public struct Basis
{
    public Vector3 X, Y, Z;
    public Basis(Vector3 column0, Vector3 column1, Vector3 column2) { X = column0; Y = column1; Z = column2; }

    /// <summary>A rotation of <paramref name="angle"/> radians about a unit axis (right-handed).</summary>
    public Basis(Vector3 axis, float angle)
    {
        float c = MathF.Cos(angle), s = MathF.Sin(angle);
        // Each column is the rotated unit vector: e·cos + (k × e)·sin + k (k·e)(1 − cos).
        Vector3 Col(Vector3 e, float k) => e * c + axis.Cross(e) * s + axis * (k * (1 - c));
        X = Col(Vector3.Right, axis.X);
        Y = Col(Vector3.Up, axis.Y);
        Z = Col(Vector3.Back, axis.Z);
    }

    public static Basis Identity => new(Vector3.Right, Vector3.Up, Vector3.Back);

    /// <summary>Euler angles (pitch X, yaw Y, roll Z) applied in YXZ order: Y · X · Z.</summary>
    public static Basis FromEuler(Vector3 euler) =>
        new Basis(Vector3.Up, euler.Y) * new Basis(Vector3.Right, euler.X) * new Basis(Vector3.Back, euler.Z);

    /// <summary>The YXZ Euler angles of a rotation basis (inverse of <see cref="FromEuler"/>).</summary>
    public readonly Vector3 GetEuler()
    {
        // Row r, column c of Ry·Rx·Rz: m12 = −sin x, m02/m22 give yaw, m10/m11 give roll.
        float pitch = MathF.Asin(Math.Clamp(-Z.Y, -1f, 1f));
        if (MathF.Abs(Z.Y) < 1f - 1e-6f)
            return new Vector3(pitch, MathF.Atan2(Z.X, Z.Z), MathF.Atan2(X.Y, Y.Y));
        // Looking straight up or down: roll folds into yaw.
        return new Vector3(pitch, MathF.Atan2(-X.Z, X.X), 0f);
    }

    /// <summary>Column lengths, negated when the basis mirrors.</summary>
    public readonly Vector3 Scale => new Vector3(X.Length(), Y.Length(), Z.Length()) * (Determinant() < 0 ? -1f : 1f);

    /// <summary>This basis followed by a scale along the parent axes.</summary>
    public readonly Basis Scaled(Vector3 scale) => new(X * scale, Y * scale, Z * scale);

    public readonly float Determinant() => X.Dot(Y.Cross(Z));

    public readonly Basis Transposed() => new(new(X.X, Y.X, Z.X), new(X.Y, Y.Y, Z.Y), new(X.Z, Y.Z, Z.Z));

    public readonly Basis Inverse()
    {
        // The rows of the inverse are the pairwise cross products over the determinant.
        float d = Determinant();
        return new Basis(Y.Cross(Z) / d, Z.Cross(X) / d, X.Cross(Y) / d).Transposed();
    }

    public readonly Basis Orthonormalized()
    {
        Vector3 x = X.Normalized();
        Vector3 y = (Y - x * x.Dot(Y)).Normalized();
        Vector3 z = (Z - x * x.Dot(Z) - y * y.Dot(Z)).Normalized();
        return new Basis(x, y, z);
    }

    public static Basis LookingAt(Vector3 target, Vector3 up)
    {
        Vector3 z = -target.Normalized();
        Vector3 x = up.Cross(z).Normalized();
        return new Basis(x, z.Cross(x), z);
    }

    public static Vector3 operator *(Basis b, Vector3 v) => b.X * v.X + b.Y * v.Y + b.Z * v.Z;
    public static Basis operator *(Basis a, Basis b) => new(a * b.X, a * b.Y, a * b.Z);
}

public struct Transform3D
{
    public Basis Basis;
    public Vector3 Origin;
    public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }
    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

    public readonly Transform3D AffineInverse()
    {
        Basis inv = Basis.Inverse();
        return new Transform3D(inv, inv * -Origin);
    }

    public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a * b.Origin);
    public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;

    /// <summary>The axis-aligned box holding all eight transformed corners.</summary>
    public static Aabb operator *(Transform3D t, Aabb box)
    {
        Vector3 min = Vector3.Inf, max = -Vector3.Inf;
        for (int i = 0; i < 8; i++)
        {
            Vector3 p = t * (box.Position + box.Size * new Vector3(i & 1, (i >> 1) & 1, (i >> 2) & 1));
            min = new(MathF.Min(min.X, p.X), MathF.Min(min.Y, p.Y), MathF.Min(min.Z, p.Z));
            max = new(MathF.Max(max.X, p.X), MathF.Max(max.Y, p.Y), MathF.Max(max.Z, p.Z));
        }
        return new Aabb(min, max - min);
    }
}

public struct Aabb
{
    public Vector3 Position, Size;
    public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }
    public readonly Vector3 End => Position + Size;
    public readonly Vector3 GetCenter() => Position + Size * 0.5f;

    public readonly Aabb Merge(Aabb with)
    {
        Vector3 a = End, b = with.End;
        var min = new Vector3(MathF.Min(Position.X, with.Position.X), MathF.Min(Position.Y, with.Position.Y), MathF.Min(Position.Z, with.Position.Z));
        var max = new Vector3(MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y), MathF.Max(a.Z, b.Z));
        return new Aabb(min, max - min);
    }
}

public struct Rect2
{
    public Vector2 Position, Size;
    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }

    public readonly Vector2 End => Position + Size;

    public readonly bool HasPoint(Vector2 point) =>
        point.X >= Position.X && point.Y >= Position.Y &&
        point.X < End.X && point.Y < End.Y;

    public readonly Rect2 Grow(float amount) => new(Position - new Vector2(amount, amount), Size + new Vector2(2 * amount, 2 * amount));

    public readonly bool Encloses(Rect2 b) =>
        b.Position.X >= Position.X && b.Position.Y >= Position.Y && b.End.X <= End.X && b.End.Y <= End.Y;

    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}
