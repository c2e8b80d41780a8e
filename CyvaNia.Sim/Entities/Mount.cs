using CyvaNia.Sim.Data;

namespace CyvaNia.Sim.Entities;

// Ammo model for one equipped weapon: a finite tube battery fed from either a private reserve or a
// shared placement bin, with reloads gated by WeaponSpec.ReloadSeconds scaled by crew efficiency.
// Depletion is permanent.
internal sealed class Mount
{
    private readonly Dictionary<string, int>? _pool;

    public Mount(string hardpointId, WeaponSpec weapon, Dictionary<string, int>? sharedPool = null)
    {
        HardpointId = hardpointId;
        Weapon = weapon;
        HasAmmoVariants = weapon.Gun?.Ammo is not null;
        if (HasAmmoVariants)
        {
            SelectedAmmo = weapon.Gun!.DefaultAmmo;
            LoadedAmmo = SelectedAmmo;
            // Variant guns pool only when every declared variant's bin exists on the placement.
            Pooled = sharedPool is not null && AllVariantPoolsPresent(weapon.Gun!, sharedPool);
        }
        else
        {
            // An empty AmmoType never pools, even when a bin dictionary is supplied.
            Pooled = weapon.AmmoType.Length > 0 && sharedPool is not null && sharedPool.ContainsKey(weapon.AmmoType);
        }
        _pool = Pooled ? sharedPool : null;
        // A weapon with fewer rounds than tubes starts partly loaded: Tubes 4, Ammo 3 gives 3
        // loaded and no reserve.
        LoadedTubes = Math.Min(weapon.Tubes, weapon.Ammo);
        // Pooled mounts hold no private reserve because the shared bin supplies reloads. Unpooled:
        // Tubes 4, Ammo 10 gives reserve 6.
        ReserveAmmo = Pooled ? 0 : Math.Max(0, weapon.Ammo - weapon.Tubes);
        Mode = DefaultModeFor(weapon);
        MannedOperators = weapon.Crew.Operators; // fully manned by default
    }

    public bool Pooled { get; } // draws from a placement bin instead of private reserve

    // Variant guns pick which ammo to fire.
    public bool HasAmmoVariants { get; }
    public AmmoKind SelectedAmmo { get; set; } = AmmoKind.Default;
    public AmmoKind LoadedAmmo { get; set; } = AmmoKind.Default;
    private string SelectedPoolClass => Weapon.Gun?.VariantFor(SelectedAmmo)?.AmmoType ?? "";

    // Pool-aware reserve: reads the shared bin for pooled mounts, the private reserve otherwise.
    public int AvailableReserve => _pool is null ? ReserveAmmo : _pool[HasAmmoVariants ? SelectedPoolClass : Weapon.AmmoType];

    public int RoundsOf(AmmoKind kind)
    {
        var v = HasAmmoVariants ? Weapon.Gun?.VariantFor(kind) : null;
        if (v is null) return 0;
        // The private reserve is not split by class, so an unpooled variant mount reports the same
        // count for every kind.
        return _pool is null ? ReserveAmmo : _pool[v.AmmoType];
    }

    private static bool AllVariantPoolsPresent(WeaponSpec.GunSpec gun, Dictionary<string, int> pool)
    {
        var ap = gun.Ammo!.Ap;
        var he = gun.Ammo.He;
        return (ap is null || pool.ContainsKey(ap.AmmoType)) && (he is null || pool.ContainsKey(he.AmmoType));
    }
    public int MannedOperators { get; set; } // integral-only crew model
    public double CrewEfficiency => Weapon.Crew.Operators <= 0 ? 1.0 : (double)MannedOperators / Weapon.Crew.Operators;
    /// <summary>
    /// Seconds become ticks at 30 per tick-second, stretched by missing crew. For example, 4 s with
    /// 3 of 4 operators gives 4*30/0.75 = 160 ticks.
    /// </summary>
    public int EffectiveReloadTicks => (int)Math.Ceiling(Weapon.ReloadSeconds * Scenario.TicksPerSecond / CrewEfficiency);
    public string HardpointId { get; }
    public WeaponSpec Weapon { get; }
    public int LoadedTubes { get; set; }
    public int ReserveAmmo { get; set; }
    public int ReloadTicksLeft { get; set; }
    public bool Disabled { get; set; }
    public double AaRoundAccumulator { get; set; }
    // Per-mount weapon mode: auto, targeted or direct.
    public FireMode Mode { get; set; }
    public int DesignatedTargetId { get; set; }
    public int FiringAtAircraftId { get; set; }
    public int FiringAtVesselId { get; set; }

    private static FireMode DefaultModeFor(WeaponSpec weapon)
    {
        // An explicit default mode wins; otherwise torpedoes and depth charges are direct, AA-capable
        // weapons auto, and everything else targeted.
        switch (weapon.DefaultMode)
        {
            case "auto": return FireMode.Auto;
            case "targeted": return FireMode.Targeted;
            case "direct": return FireMode.Direct;
        }
        // Reached when DefaultMode is absent or matches none of the exact, case-sensitive strings
        // above.
        if (weapon.Type is "torpedo" or "depth_charge") return FireMode.Direct;
        if (weapon.Aa is not null) return FireMode.Auto;
        return FireMode.Targeted; // guns default targeted unless they also declare AA
    }

    /// <summary>
    /// Depends only on loaded tubes, so a mount with an empty reserve still fires what it has
    /// loaded.
    /// </summary>
    public bool CanFire => !Disabled && LoadedTubes > 0;

    public bool TryConsumeRound()
    {
        if (!CanFire) return false;
        LoadedTubes--;
        return true;
    }

    public void Update()
    {
        // Clearing the timer here means a reload interrupted by disabling, filling or an empty
        // reserve restarts a full cycle later.
        if (Disabled || LoadedTubes >= Weapon.Tubes || AvailableReserve <= 0)
        {
            ReloadTicksLeft = 0;
            return;
        }

        // Crew efficiency is sampled only at cycle start; changing MannedOperators mid-cycle
        // leaves the current countdown alone.
        if (ReloadTicksLeft == 0) ReloadTicksLeft = EffectiveReloadTicks; // fresh max snapshot only when starting
        ReloadTicksLeft--;
        if (ReloadTicksLeft == 0)
        {
            LoadedTubes++;
            // Pooled mounts debit the shared bin for the ammo being loaded, never the private reserve.
            if (_pool is not null)
            {
                // The class debited is the one selected when the cycle completes, not when it
                // began.
                var poolClass = HasAmmoVariants ? SelectedPoolClass : Weapon.AmmoType;
                _pool[poolClass]--;
            }
            else ReserveAmmo--;
            // The loaded class follows the selection once a round has been reloaded.
            if (HasAmmoVariants) LoadedAmmo = SelectedAmmo;
        }
    }

    public void AddToHash(ref StateHash hash)
    {
        // Field order is part of the hash; reordering these lines changes every state hash.
        hash.Add((ulong)LoadedTubes);
        hash.Add((ulong)ReserveAmmo);
        hash.Add((ulong)ReloadTicksLeft);
        hash.Add(Disabled ? 1UL : 0UL);
        hash.Add(AaRoundAccumulator);
        hash.Add((ulong)Mode);
        hash.Add((ulong)DesignatedTargetId);
        // Fold ammo selection only for variant mounts so hashes of other mounts stay unchanged.
        if (HasAmmoVariants)
        {
            hash.Add((ulong)SelectedAmmo);
            hash.Add((ulong)LoadedAmmo);
        }
    }
}
