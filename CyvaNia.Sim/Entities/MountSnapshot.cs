/*
 * Immutable view of one weapon mount's state: fire mode, targets, tube and reserve ammo, reload
 * progress and which targets it can engage.
 */
using CyvaNia.Sim.Data;

namespace CyvaNia.Sim.Entities;

/// <summary>
/// The variant fields are optional, so a snapshot of a plain mount can omit them and gets zero
/// rounds and AmmoKind.Default.
/// </summary>
public sealed record MountSnapshot(
    string HardpointId, string WeaponId, string WeaponType, FireMode Mode,
    int DesignatedTargetId, int FiringAtId, int LoadedTubes, int TubesTotal, int Reserve,
    double ReloadFraction, bool Disabled, bool CanEngageAir, bool CanEngageSurface,
    // Ammo-variant display; defaults apply to mounts without variants.
    bool HasAmmoVariants = false,
    AmmoKind SelectedAmmo = AmmoKind.Default,
    AmmoKind LoadedAmmo = AmmoKind.Default,
    int ApRounds = 0,
    int HeRounds = 0);
