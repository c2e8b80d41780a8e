using Godot;

namespace CyvaNia;

/// <summary>
/// Load-instantiate-play for the one-shot effect scenes under `res://fx/`: a random yaw (unless
/// one is given) and a slightly randomised scale. The effect frees itself when its
/// AnimationPlayer finishes.
/// </summary>
public static class FxLib
{
    public static Node3D Spawn(Node parent, string scene, Vector3 position,
                               float scale = 1f, float? yaw = null)
    {
        var fx = GD.Load<PackedScene>("res://fx/" + scene + ".tscn").Instantiate<Node3D>();
        fx.Position = position;
        // Random yaw lies in [0, Tau) radians; an explicit yaw, including 0, is used as given.
        fx.Rotation = new Vector3(0, yaw ?? (float)GD.RandRange(0, Mathf.Tau), 0);
        // Jitter multiplies the requested scale: scale 2 ends between 1.8 and 2.3.
        fx.Scale = Vector3.One * (scale * (float)GD.RandRange(0.9, 1.15));
        parent.AddChild(fx);
        // Every effect scene needs a child named "AnimationPlayer" to free itself.
        fx.GetNode<AnimationPlayer>("AnimationPlayer").AnimationFinished +=
            _ => fx.QueueFree();
        return fx;
    }
}
