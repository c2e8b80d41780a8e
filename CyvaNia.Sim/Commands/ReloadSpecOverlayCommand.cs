/*
 * Applies field overrides to live specs at run time: for each override it resolves the field path
 * once, then writes the value into every weapon spec in use with that id or every vessel spec with
 * that id. Weapon specs are gathered from mounts and from munitions already launched, so
 * torpedoes, shells, charges and mines in play see the new values too.
 */
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim.Commands;

/// <summary>
/// Applies a set of spec overrides to every live vessel spec and weapon spec
/// that carries the overridden spec id.
/// </summary>
public sealed class ReloadSpecOverlayCommand : SimCommand
{
    public ReloadSpecOverlayCommand(string domain, string version, IReadOnlyList<SpecOverride> overrides)
    {
        Domain = domain;
        Version = version;
        Overrides = overrides;
    }

    public string Domain { get; }
    public string Version { get; }
    public IReadOnlyList<SpecOverride> Overrides { get; }

    internal override void Apply(SimState state)
    {
        foreach (var ov in Overrides)
        {
            // The path is resolved against the root type for the override's kind, with Domain and
            // Version joined by a colon, before any spec is touched, and the chain is reused for
            // every match.
            var chain = OverlayField.Resolve(OverlayField.RootType(ov.Kind), ov.Path, $"{Domain}:{Version}");

            if (ov.Kind == OverlayTargetKind.Weapon)
            {
                foreach (var weapon in LiveWeaponSpecs(state))
                {
                    if (weapon.Id == ov.SpecId)
                        OverlayField.Set(weapon, chain, ov.Value);
                }
            }
            else
            {
                foreach (var vessel in state.Vessels)
                {
                    if (vessel.Spec.Id == ov.SpecId)
                        OverlayField.Set(vessel.Spec, chain, ov.Value);
                }
            }
        }
    }

    // Every distinct WeaponSpec instance referenced by live mounts and munitions.
    private static IEnumerable<WeaponSpec> LiveWeaponSpecs(SimState state)
    {
        // Reference equality yields each spec object once even when many mounts share it, while
        // two separate objects with the same Id are both yielded and both overridden.
        var seen = new HashSet<WeaponSpec>(ReferenceEqualityComparer.Instance);
        foreach (var vessel in state.Vessels)
            foreach (var mount in vessel.Mounts)
                if (seen.Add(mount.Weapon)) yield return mount.Weapon;
        foreach (var f in state.Torpedoes) if (seen.Add(f.Weapon)) yield return f.Weapon;
        foreach (var s in state.Shells) if (seen.Add(s.Weapon)) yield return s.Weapon;
        foreach (var d in state.ThrownDepthCharges) if (seen.Add(d.Weapon)) yield return d.Weapon;
        foreach (var d in state.DepthCharges) if (seen.Add(d.Weapon)) yield return d.Weapon;
        foreach (var m in state.Mines) if (seen.Add(m.Weapon)) yield return m.Weapon;
    }
}
