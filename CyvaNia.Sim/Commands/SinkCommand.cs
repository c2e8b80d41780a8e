/*
 * Scripted sink: kills the vessel with the given ID.
 */
namespace CyvaNia.Sim.Commands;

/// <summary>Scripted sinking of a vessel.</summary>
public sealed class SinkCommand(int vesselId) : SimCommand
{
    public int VesselId { get; } = vesselId;

    /// <summary>
    /// Unknown IDs do nothing.
    /// </summary>
    internal override void Apply(SimState state) => state.FindVessel(VesselId)?.Kill();
}
