/*
 * Replaces one vessel's AI with a commanded Defend behaviour; an unknown vessel id is ignored.
 */
using CyvaNia.Sim.Ai;

namespace CyvaNia.Sim.Commands;

/// <summary>
/// Instruct one vessel to Defend.
/// </summary>
public sealed class SetDefendOrderCommand : SimCommand
{
    public SetDefendOrderCommand(int vesselId) => VesselId = vesselId;

    public int VesselId { get; }

    internal override void Apply(SimState state)
    {
        var vessel = state.FindVessel(VesselId);
        if (vessel == null) return;
        vessel.Ai = CommandedAi.Defend();
    }
}
