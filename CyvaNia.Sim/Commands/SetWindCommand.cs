namespace CyvaNia.Sim.Commands;

/// <summary>
/// Scriptable wind shift. <paramref name="windFrom"/> is the direction the wind blows
/// from; normalized before it is stored.
/// </summary>
public sealed class SetWindCommand(double windFrom) : SimCommand
{
    /// <summary>
    /// Normalized here so WindFrom is always stored in canonical form.
    /// </summary>
    internal override void Apply(SimState state) => state.WindFrom = SimMath.NormalizeAngle(windFrom);
}
