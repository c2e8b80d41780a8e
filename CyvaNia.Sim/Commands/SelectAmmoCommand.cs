/*
 * Sets the ammo kind a gun mount fires next, if the mount and its gun support that kind.
 */
namespace CyvaNia.Sim.Commands;

/// <summary>Pick the ammo a gun mount with ammo variants fires next.</summary>
public sealed class SelectAmmoCommand : SimCommand
{
    public SelectAmmoCommand(int vesselId, string hardpointId, Entities.AmmoKind ammo)
    {
        VesselId = vesselId;
        HardpointId = hardpointId;
        Ammo = ammo;
    }

    public int VesselId { get; }
    public string HardpointId { get; }
    public Entities.AmmoKind Ammo { get; }

    internal override void Apply(SimState state)
    {
        var vessel = state.FindVessel(VesselId);
        var mount = vessel?.Mounts.Find(m => m.HardpointId == HardpointId);
        // A gun-less mount, or AmmoKind.Default, gives a null variant, and the choice is ignored.
        if (mount == null || !mount.HasAmmoVariants || mount.Weapon.Gun?.VariantFor(Ammo) == null) return;

        mount.SelectedAmmo = Ammo;
    }
}
