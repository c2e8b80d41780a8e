namespace CyvaNia.Sim.Data;

/// <summary>Addressable spec kinds for overlay overrides.</summary>
public enum OverlayTargetKind
{
    /// <summary><c>spec_id</c> is a <see cref="WeaponSpec.Id"/>.</summary>
    Weapon,

    /// <summary><c>spec_id</c> is a <see cref="VesselSpec.Id"/>.</summary>
    Vessel,
}

/// <summary>
/// One resolved, validated override — what <see cref="OverlayLoader"/> produces from an
/// authored overlay file: a target kind, a spec id within it, a snake_case field path
/// (see <see cref="OverlayField"/>), and the numeric value to set.
/// </summary>
/// <remarks>
/// Tuning-only by construction: a path resolving to a non-numeric leaf (an enum, a
/// bool, a spec id string) is rejected at load, not applied.
/// </remarks>
/// <param name="Kind">Which spec collection <paramref name="SpecId"/> keys into.</param>
/// <param name="SpecId">
/// A <see cref="WeaponSpec.Id"/> or <see cref="VesselSpec.Id"/>, per <paramref name="Kind"/>.
/// </param>
/// <param name="Path">Dotted snake_case path, e.g. "torpedo.speed".</param>
/// <param name="Value">Numeric value, converted to the target leaf's declared type.</param>
public sealed record SpecOverride(
    OverlayTargetKind Kind,
    string SpecId,
    string Path,
    double Value);
