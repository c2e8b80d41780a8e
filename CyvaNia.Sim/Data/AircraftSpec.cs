namespace CyvaNia.Sim.Data;

/// <summary>One aircraft block from <c>data/aircraft/*.yaml</c> (schema v3).
/// Unlike ship blocks, an aircraft block carries no weapon id or enabled flag —
/// what it can do is determined by which action block(s) are present (see
/// <see cref="AircraftLoader"/>): a <c>torpedo_bomber</c> carries a torpedo drop,
/// a <c>dive_bomber</c> and a <c>patrol</c> bomber a bomb, a <c>fighter</c> a gun
/// strafe. A block's torpedo block is loaded into <see cref="TorpedoWeapon"/>
/// (a synthesized WeaponSpec, since nothing equips it from data/weapons.yaml).</summary>
public sealed class AircraftSpec
{
    /// <summary>Must match <see cref="AircraftLoader.SupportedSchema"/> exactly.</summary>
    public int Schema { get; set; }
    /// <summary>Display name shown to the player for this aircraft type.</summary>
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// Not validated, so it may stay empty.
    /// </summary>
    public string Description { get; set; } = "";
    /// <summary>One of "patrol", "fighter", "torpedo_bomber", "dive_bomber", "scout" —
    /// validated by <see cref="AircraftLoader"/>.</summary>
    public string Role { get; set; } = "";
    /// <summary>
    /// Metres per second, and required to be &gt; 0 at load.
    /// </summary>
    public double Speed { get; set; }
    /// <summary>Radians/second.</summary>
    public double TurnRate { get; set; }
    /// <summary>
    /// Required to be &gt; 0 at load.
    /// </summary>
    public double Hp { get; set; }
    /// <summary>Metres.</summary>
    public double SightRange { get; set; }
    /// <summary>
    /// The null! only silences the nullable warning. A missing fuel block leaves this null until
    /// AircraftLoader rejects the file.
    /// </summary>
    public FuelSpec Fuel { get; set; } = null!;
    /// <summary>Flight height the aircraft climbs to on takeoff and cruises at when
    /// not diving — the per-type flight profile.</summary>
    public double CruiseAltitude { get; set; } = 120.0;
    /// <summary>Vertical speed in m/s for the takeoff climb to <see cref="CruiseAltitude"/>.</summary>
    public double ClimbRate { get; set; } = 10.0;

    /// <summary>Bomb-drop action block (a <c>dive_bomber</c>'s or a <c>patrol</c>
    /// bomber's only weapon); <c>null</c> for roles that carry no bombs.</summary>
    public BombSpec? Bomb { get; set; }
    /// <summary>Torpedo-drop action block (a <c>torpedo_bomber</c>'s only); <c>null</c>
    /// for roles that carry no torpedo — distinct from <see cref="TorpedoWeapon"/>,
    /// which is the runtime weapon spec synthesized from this block by AircraftLoader.</summary>
    public TorpedoDropSpec? Torpedo { get; set; }
    /// <summary>Gun-strafe action block (a <c>fighter</c>'s only); <c>null</c>
    /// for roles that carry no guns.</summary>
    public GunsSpec? Guns { get; set; }
    /// <summary>Defensive tail-gun block to engage air contacts coming within a rear arc;
    /// <c>null</c> for aircraft with no tail armament. Independent of <see cref="Guns"/> —
    /// a torpedo bomber carries a torpedo and no guns of its own but may still own a tail gun.</summary>
    public TailGunSpec? TailGun { get; set; }
    /// <summary>Set by AircraftLoader.Load after validation: a runtime WeaponSpec of
    /// type "torpedo" built from <see cref="Torpedo"/>'s speed/range/damage — null
    /// when this block has no torpedo. Its <see cref="WeaponSpec.Id"/> is the
    /// aircraft's id plus "_torpedo"; nothing equips it.</summary>
    public WeaponSpec? TorpedoWeapon { get; internal set; }
    /// <summary>Filled by AircraftLoader.Load (the file's own name) — never read from YAML.</summary>
    public string Id { get; internal set; } = "";

    /// <summary>Fuel endurance in seconds of flight before the aircraft must RTB.</summary>
    public sealed class FuelSpec
    {
        /// <summary>
        /// Example: with 1800 s aloft and rtb_margin 1.5, a 400 s trip home reserves 600 s of the
        /// 1800 s.
        /// </summary>
        public double SecondsAloft { get; set; }
        /// <summary>Multiplier (≥ 1) on the fuel-seconds reserved for the trip home.</summary>
        public double RtbMargin { get; set; }
    }

    /// <summary>Runtime bomb-drop spec — damage reuses the WeaponSpec.DamageSpec the
    /// torpedo types use.</summary>
    public sealed class BombSpec
    {
        /// <summary>
        /// The new() default means an omitted damage block still yields an object. The loader's
        /// amount and penetration checks then judge that object.
        /// </summary>
        public WeaponSpec.DamageSpec Damage { get; set; } = new();
        /// <summary>Metres the aircraft must be within of the target to release.</summary>
        public double Range { get; set; }
        /// <summary>Metres — radius of the blast at the bomb's landing point.</summary>
        public double BlastRadius { get; set; }
        /// <summary>Seconds after release before the bomb may be dropped again.</summary>
        public double Cooldown { get; set; }
    }

    /// <summary>The torpedo-drop action block — synthesized into
    /// <see cref="AircraftSpec.TorpedoWeapon"/> (a WeaponSpec of type
    /// "torpedo") by AircraftLoader.</summary>
    public sealed class TorpedoDropSpec
    {
        /// <summary>Metres/second the synthesized torpedo projectile travels — becomes
        /// <see cref="AircraftSpec.TorpedoWeapon"/>'s WeaponSpec.Torpedo.Speed.</summary>
        public double Speed { get; set; }
        /// <summary>Metres the synthesized torpedo can travel before expiring —
        /// becomes WeaponSpec.Torpedo.Range.</summary>
        public double Range { get; set; }
        /// <summary>Metres the target must be within to release the torpedo — at most
        /// <see cref="Range"/>.</summary>
        public double DropRange { get; set; }
        /// <summary>Damage dealt by the torpedo on hit — becomes the synthesized
        /// WeaponSpec's Damage field.</summary>
        public WeaponSpec.DamageSpec Damage { get; set; } = new();
        /// <summary>Seconds after release before the torpedo may be dropped again.</summary>
        public double Cooldown { get; set; }
    }

    /// <summary>The gun-strafe action block: one spec's damage/hit-chance differ by
    /// whether the target is an air or surface target (SurfaceDamage is the same
    /// DamageSpec a projectile WeaponSpec uses, so a fighter can hull-damage ships).</summary>
    public sealed class GunsSpec
    {
        /// <summary>Full engagement range (metres).</summary>
        public double Range { get; set; }
        /// <summary>
        /// Required to be &gt; 0 at load.
        /// </summary>
        public double RoundsPerSecond { get; set; }
        /// <summary>Chance in [0, 1] a burst connects against an air target.</summary>
        public double AirHitChance { get; set; }
        /// <summary>Raw damage dealt per connected burst against an air target.</summary>
        public double AirDamage { get; set; }
        /// <summary>Chance in [0, 1] a burst connects against a surface target.</summary>
        public double SurfaceHitChance { get; set; }
        /// <summary>Damage dealt per connected burst against a surface target.</summary>
        public WeaponSpec.DamageSpec SurfaceDamage { get; set; } = new();
    }

    /// <summary>Flat rear-arc defensive machine gun. Unlike <see cref="GunsSpec"/> there
    /// is no surface damage — it only engages air contacts within its arc
    /// <see cref="ArcHalfAngle"/> behind the airframe.</summary>
    public sealed class TailGunSpec
    {
        /// <summary>
        /// Metres, and required to be &gt; 0 at load.
        /// </summary>
        public double Range { get; set; }
        /// <summary>
        /// Required to be &gt; 0 at load.
        /// </summary>
        public double RoundsPerSecond { get; set; }
        /// <summary>Chance in [0, 1] a burst connects against an in-arc air contact.</summary>
        public double HitChance { get; set; }
        /// <summary>
        /// Raw damage per connected burst, like GunsSpec.AirDamage. Required to be &gt; 0 at load.
        /// </summary>
        public double Damage { get; set; }
        /// <summary>Radians — half-cone angle behind the airframe's heading the gun covers.</summary>
        public double ArcHalfAngle { get; set; }
    }
}
