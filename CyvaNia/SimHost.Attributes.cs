using System.Diagnostics.CodeAnalysis;
using Godot;

namespace CyvaNia;

/// <summary>
/// The simulation seam in the running game. The core is stepped at its fixed tick of simulated time from Godot's
/// frame clock through <see cref="SimTickPump"/>, never once per rendered frame. The renderer only watches.
/// </summary>
[SuppressMessage("Design", "CA1812:Godot instantiates this scene node at runtime",
    Justification = "Runtime scene script; referenced by the scene file.")]
[SuppressMessage("Maintainability", "CA1506:Type has too many class coupling",
    Justification = "The SimHost is the composition root; it assembles every system by design.")]
public partial class SimHost : Node3D
{
}
