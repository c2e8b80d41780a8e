using CyvaNia.Sim.Data;
using CyvaNia.Sim.Detection;
using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim.Ai;

/// <summary>
/// Per-vessel behaviour. All state it carries across ticks must go into AddToHash for replays to
/// match.
/// </summary>
internal abstract class VesselAi
{
    /// <summary>
    /// Sets the vessel's orders for this tick.
    /// </summary>
    public abstract void Update(Vessel self, SimState state, AiSpec ai, DetectionSpec detection);

    public abstract string ModeName { get; }

    /// <summary>
    /// Values must be added in a fixed order.
    /// </summary>
    public abstract void AddToHash(ref StateHash hash);
}

/// <summary>
/// An active sonar ping made this tick: the pinging vessel's id and position.
/// </summary>
public sealed record PingSnapshot(int ObserverId, double X, double Y);
