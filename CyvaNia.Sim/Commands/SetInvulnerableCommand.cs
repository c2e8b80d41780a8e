namespace CyvaNia.Sim.Commands;

/// <summary>
/// Toggles godmode on a vessel — scriptable, so a mission can grant and revoke it.
/// </summary>
public sealed class SetInvulnerableCommand(int vesselId, bool on) : SimCommand
{
    public int VesselId { get; } = vesselId;
    public bool On { get; } = on;

    /// <summary>
    /// Silently does nothing when the vessel is not found, so revoking godmode on a sunk vessel is
    /// harmless.
    /// </summary>
    internal override void Apply(SimState state) => state.FindVessel(VesselId)?.SetInvulnerable(On);
}
