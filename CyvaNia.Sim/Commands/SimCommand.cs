namespace CyvaNia.Sim.Commands;

/// <summary>
/// An intent applied between ticks. Nothing outside the sim pokes
/// vessels directly — the player, a mission script, the autopilot and (later)
/// the network all arrive as commands, which is what keeps them recordable,
/// replayable and identical across clients.
/// </summary>
public abstract class SimCommand
{
    /// <summary>
    /// Internal, so only the sim itself applies commands, always between ticks.
    /// </summary>
    internal abstract void Apply(SimState state);
}
