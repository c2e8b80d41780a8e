// Part of the Godot engine stand-in for CyvaNia (not the real engine): 3D nodes, their transforms and the camera.
#nullable disable
namespace Godot;

/// <summary>A node with a local transform; the global one chains through Node3D parents unless <see cref="TopLevel"/>.</summary>
public class Node3D : Node
{
    private Transform3D _local = Transform3D.Identity;
    // Rotation and scale are kept as set; after a Basis/Transform write they are read back from the basis.
    private Vector3 _rotation, _scale = Vector3.One;
    private bool _decomposeDue;

    public bool TopLevel { get; set; }
    public bool Visible { get; set; } = true;

    public Transform3D Transform
    {
        get => _local;
        set { _local = value; _decomposeDue = true; }
    }

    public Vector3 Position
    {
        get => _local.Origin;
        set => _local.Origin = value;
    }

    public Basis Basis
    {
        get => _local.Basis;
        set => Transform = new Transform3D(value, _local.Origin);
    }

    public Vector3 Rotation
    {
        get { Decompose(); return _rotation; }
        set { Decompose(); _rotation = value; Compose(); }
    }

    public Vector3 RotationDegrees
    {
        get => Rotation * (180f / Mathf.Pi);
        set => Rotation = value * (Mathf.Pi / 180f);
    }

    public Vector3 Scale
    {
        get { Decompose(); return _scale; }
        set { Decompose(); _scale = value; Compose(); }
    }

    private void Decompose()
    {
        if (!_decomposeDue) return;
        _decomposeDue = false;
        _scale = _local.Basis.Scale;
        Basis b = _local.Basis;
        _rotation = new Basis(b.X / _scale.X, b.Y / _scale.Y, b.Z / _scale.Z).Orthonormalized().GetEuler();
    }

    private void Compose()
    {
        Basis r = Basis.FromEuler(_rotation);
        _local.Basis = new Basis(r.X * _scale.X, r.Y * _scale.Y, r.Z * _scale.Z);
    }

    private Node3D ParentSpace => TopLevel ? null : GetParent() as Node3D;

    public Transform3D GlobalTransform
    {
        get => ParentSpace is Node3D p ? p.GlobalTransform * _local : _local;
        set => Transform = ParentSpace is Node3D p ? p.GlobalTransform.AffineInverse() * value : value;
    }

    public Vector3 GlobalPosition => GlobalTransform.Origin;

    public Vector3 ToLocal(Vector3 globalPoint) => GlobalTransform.AffineInverse() * globalPoint;

    /// <summary>Rotates the local transform about an axis given in parent space.</summary>
    public void Rotate(Vector3 axis, float angle) => Basis = new Basis(axis, angle) * Basis;

    public void RotateY(float angle) => Rotate(Vector3.Up, angle);

    /// <summary>Moves to <paramref name="position"/> (global) and turns −Z toward <paramref name="target"/>, keeping the scale.</summary>
    public void LookAtFromPosition(Vector3 position, Vector3 target, Vector3? up = null)
    {
        Vector3 scale = Scale;
        GlobalTransform = new Transform3D(Basis.LookingAt(target - position, up ?? Vector3.Up), position);
        Scale = scale;
    }
}

public class VisualInstance3D : Node3D
{
    /// <summary>The local bounding box of what is drawn: the mesh's box, else empty.</summary>
    public Aabb GetAabb() => (this as MeshInstance3D)?.Mesh?.GetAabb() ?? default;
}

public class GeometryInstance3D : VisualInstance3D
{
    public enum ShadowCastingSetting { Off, On, DoubleSided, ShadowsOnly }
    public Material MaterialOverride { get; set; }
    public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
}

public class MeshInstance3D : GeometryInstance3D
{
    public Mesh Mesh { get; set; }

    /// <summary>The material a surface is drawn with: the override, else the mesh's own.</summary>
    public Material GetActiveMaterial(int surface) => MaterialOverride ?? Mesh?.SurfaceGetMaterial(surface);
}

public class MultiMeshInstance3D : GeometryInstance3D
{
    public MultiMesh Multimesh { get; set; }
}

public abstract class Light3D : VisualInstance3D { }
public class DirectionalLight3D : Light3D { }

public class WorldEnvironment : Node
{
    public Environment Environment { get; set; }
}

/// <summary>A perspective camera (vertical field of view, kept for the viewport height).</summary>
public class Camera3D : Node3D
{
    public bool Current { get; set; }
    public float Fov { get; set; } = 75f;
    public float Near { get; set; } = 0.05f;
    public float Far { get; set; } = 4000f;

    private Vector2 ViewSize()
    {
        Vector2 s = IsInsideTree() ? GetViewport().GetVisibleRect().Size : default;
        return s.X > 0 && s.Y > 0 ? s : new Vector2(1152, 648);
    }

    private float TanHalfFov => MathF.Tan(Mathf.DegToRad(Fov) / 2f);

    public Vector3 ProjectRayOrigin(Vector2 screenPoint) => GlobalTransform.Origin;

    public Vector3 ProjectRayNormal(Vector2 screenPoint)
    {
        Vector2 s = ViewSize();
        float t = TanHalfFov;
        var local = new Vector3((2f * screenPoint.X / s.X - 1f) * t * s.X / s.Y, (1f - 2f * screenPoint.Y / s.Y) * t, -1f);
        return (GlobalTransform.Basis * local).Normalized();
    }

    public Vector2 UnprojectPosition(Vector3 worldPoint)
    {
        Vector2 s = ViewSize();
        Vector3 p = GlobalTransform.AffineInverse() * worldPoint;
        float t = TanHalfFov, depth = -p.Z;
        float ndcX = p.X / (depth * t * s.X / s.Y), ndcY = p.Y / (depth * t);
        return new Vector2((ndcX + 1f) * 0.5f * s.X, (1f - ndcY) * 0.5f * s.Y);
    }

    public bool IsPositionBehind(Vector3 worldPoint)
    {
        Transform3D g = GlobalTransform;
        return (-g.Basis.Z.Normalized()).Dot(worldPoint - g.Origin) < Near;
    }
}
