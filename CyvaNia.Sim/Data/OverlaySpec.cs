using System.Collections.Generic;

namespace CyvaNia.Sim.Data;

/// <summary>
/// Schema-v1 YAML shape of a balance/modding overlay: numeric overrides on the
/// engine's own authored specs, resolved at load.
/// </summary>
/// <remarks>
/// A nested two-level YAML block (spec id → field path → value); every path is
/// validated against the real spec type by reflection at load (<see cref="OverlayField"/>).
/// </remarks>
public sealed class OverlaySpec
{
    /// <summary>From the top-level <c>schema:</c> key.</summary>
    public int Schema { get; set; }

    /// <summary>
    /// <c>weapons: { <i>weapon_id</i>: { <i>field_path</i>: value, ... }, ... }</c> —
    /// per-<see cref="WeaponSpec.Id"/> overrides.
    /// </summary>
    public Dictionary<string, Dictionary<string, double>> Weapons { get; set; } = new();

    /// <summary>
    /// <c>vessels: { <i>vessel_id</i>: { <i>field_path</i>: value, ... }, ... }</c> —
    /// per-<see cref="VesselSpec.Id"/> overrides.
    /// </summary>
    public Dictionary<string, Dictionary<string, double>> Vessels { get; set; } = new();
}
