using CyvaNia.Sim.Data;
using CyvaNia.Sim.Missions;

namespace CyvaNia.Sim.Commands;

/// <summary>
/// Set the player's helm-assist speed factor. <paramref name="factor"/> is a
/// <i>multiplier</i> on drive-force acceleration: <see cref="Off"/> (1.0) restores stock
/// behaviour, and anything above it makes the helm speed easier.
/// 
/// Construction refuses a multiplayer crew (<paramref name="crew"/> holding more than one human),
/// because a lockstep session in which one client was assisted and another was not would desync.
/// </summary>
public sealed class SetHelmAssistCommand : SimCommand
{
    /// <summary>The unassisted multiplier — the default (off). Multiplying drive-force
    /// acceleration by exactly 1.0 is a no-op.</summary>
    public const double Off = 1.0;

    /// <summary>
    /// The crew is checked before the factor, so a multiplayer session is refused whatever factor
    /// is passed.
    /// </summary>
    public SetHelmAssistCommand(int vesselId, double factor, MissionSpec mission, SessionCrew crew)
    {
        ArgumentNullException.ThrowIfNull(mission);
        ArgumentNullException.ThrowIfNull(crew);
        if (crew.IsMultiplayer)
            throw new DataException(mission.Id,
                $"the helm assist is single-player only — {crew.HumanPlayers} humans are crewing this " +
                "session, and a lockstep session in which one client assisted and another did not " +
                "would desync (HELM.3a refusal, HELM.3b predicate)");
        // NaN, infinities, zero and negatives are rejected; a factor below Off is accepted, so 0.5
        // halves drive-force acceleration.
        if (!double.IsFinite(factor) || factor <= 0.0)
            throw new DataException(mission.Id,
                $"helm assist factor must be a finite positive multiplier, got {factor} " +
                $"({Off} = off)");

        VesselId = vesselId;
        Factor = factor;
    }

    public int VesselId { get; }
    public double Factor { get; }

    /// <summary>
    /// A vessel ID that no longer resolves is ignored rather than thrown.
    /// </summary>
    internal override void Apply(SimState state) => state.FindVessel(VesselId)?.SetHelmAssist(Factor);
}
