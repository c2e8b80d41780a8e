/*
 * Holds the authored data for one weapon: common fields such as ammo, reload and damage, plus one
 * optional sub-spec per weapon family. Commands read it by checking Type and then the matching
 * sub-spec. Gun ammo variants are looked up through VariantFor, so a selected AP or HE load can
 * override muzzle velocity and damage.
 */
using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim.Data;

public sealed class WeaponSpec
{
    public int Schema { get; set; }
    public string Id { get; internal set; } = "";
    /// <summary>
    /// Commands compare this against exact strings such as "torpedo", "depth_charge" and "mine"
    /// before using the matching sub-spec.
    /// </summary>
    public string Type { get; set; } = "";

    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";

    public double Caliber { get; set; }
    public int Size { get; set; }
    public CrewSpec Crew { get; set; } = new();
    public sealed class CrewSpec { public int Operators { get; set; } }

    public int Tubes { get; set; }
    public int Ammo { get; set; }
    public double ReloadSeconds { get; set; }
    public string AmmoType { get; set; } = "";
    public DamageSpec Damage { get; set; } = new();
    public string DefaultMode { get; set; } = "";

    public sealed class DamageSpec
    {
        public double Amount { get; set; }
        public int Penetration { get; set; } = -1;
        public double Flooding { get; set; }
    }

    /// <summary>
    /// Each sub-spec is null unless set; the mine command dereferences Mine after checking Type,
    /// while the gun command checks Gun for null.
    /// </summary>
    public TorpedoSpec? Torpedo { get; set; }
    public DepthChargeSpec? DepthCharge { get; set; }
    public MineSpec? Mine { get; set; }
    public AaSpec? Aa { get; set; }
    public GunSpec? Gun { get; set; }

    public sealed class TorpedoSpec
    {
        public double Speed { get; set; }
        public double Range { get; set; }
        public double RunDepth { get; set; } = 3;
        public double TurnRate { get; set; } = 0.15;
        public SeekerSpec? Seeker { get; set; }
    }

    public sealed class SeekerSpec { public double AcquisitionRange { get; set; } }

    public sealed class AaSpec
    {
        public int Barrels { get; set; } = 1;
        public double Range { get; set; }
        public double RoundsPerSecond { get; set; }
        public double HitChance { get; set; }
        public double Damage { get; set; }
    }

    public sealed class GunSpec
    {
        public double Range { get; set; }
        public double HitChance { get; set; }
        public double MuzzleVelocity { get; set; }
        public AmmoLoadoutSpec? Ammo { get; set; }

        /// <summary>
        /// Returns null for AmmoKind.Default, for a gun with no loadout, or when the loadout lacks
        /// that variant; FireGunCommand then falls back to the gun's own muzzle velocity.
        /// </summary>
        public AmmoVariantSpec? VariantFor(AmmoKind kind) => kind switch
        {
            AmmoKind.Ap => Ammo?.Ap,
            AmmoKind.He => Ammo?.He,
            _ => null,
        };

        /// <summary>
        /// Matches only the exact lowercase strings "ap" and "he"; "AP", an empty string or a
        /// missing loadout all give AmmoKind.Default.
        /// </summary>
        public AmmoKind DefaultAmmo =>
            Ammo?.Default switch
            {
                "ap" => AmmoKind.Ap,
                "he" => AmmoKind.He,
                _ => AmmoKind.Default,
            };
    }

    public sealed class AmmoLoadoutSpec
    {
        public string Default { get; set; } = "";
        public AmmoVariantSpec? Ap { get; set; }
        public AmmoVariantSpec? He { get; set; }
    }

    public sealed class AmmoVariantSpec
    {
        /// <summary>
        /// When this variant is loaded, its velocity replaces the gun's MuzzleVelocity for the
        /// shot.
        /// </summary>
        public double MuzzleVelocity { get; set; }
        public string AmmoType { get; set; } = "";
        public DamageSpec Damage { get; set; } = new();
    }

    public sealed class MineSpec
    {
        /// <summary>
        /// LayMineCommand compares Kind to Bottom to choose bottom laying; any other kind is laid
        /// at Depth.
        /// </summary>
        public const string Bottom = "bottom";
        public const string Magnetic = "magnetic";

        public string Kind { get; set; } = "";
        public double TriggerRadius { get; set; }
        public double BlastRadius { get; set; }
        public double ArmingSeconds { get; set; }
        /// <summary>Max water depth [m] a bottom mine may be laid in.</summary>
        public double MaxLayDepth { get; set; }
        public double AttractionRadius { get; set; }
        public double DriftSpeed { get; set; }
        /// <summary>Depth [m] a non-bottom mine is laid at.</summary>
        public double Depth { get; set; }
    }

    public sealed class DepthChargeSpec
    {
        public double SinkRate { get; set; }
        public double BlastRadius { get; set; }
        public double ThrowVelocity { get; set; }
    }
}
