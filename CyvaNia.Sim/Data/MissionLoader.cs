using System.Linq;

namespace CyvaNia.Sim.Data;

/// <summary> Loads and validates a mission spec from YAML text or a file; a mission is data, never code. </summary>
public static class MissionLoader
{
    /// <summary>
    /// The file schema this build reads.
    /// </summary>
    public const int SupportedSchema = 1;

    /// <summary>The human-slot cap: at most 4 player slots.</summary>
    public const int MaxPlayerSlots = 4;

    /// <summary>
    /// Passing null for vessel ids or biomes skips that check. With no biome registry, no biome
    /// defaults are applied.
    /// </summary>
    public static MissionSpec LoadFile(string path) => LoadFile(path, null);

    public static MissionSpec LoadFile(string path, IReadOnlyCollection<string>? vesselIds)
        => LoadFile(path, vesselIds, null);

    /// <summary>
    /// Loads a mission from a file. When a vessel-id set is given, every player slot's choice
    /// pool is checked against it. When a biome dictionary is given, map.terrain_gen.biome is
    /// checked against it - an unknown id is a load error.
    /// </summary>
    public static MissionSpec LoadFile(string path, IReadOnlyCollection<string>? vesselIds,
        IReadOnlyDictionary<string, BiomeSpec>? biomes)
        => Load(File.ReadAllText(path), Path.GetFileNameWithoutExtension(path), vesselIds, biomes);

    /// <summary>
    /// The id becomes spec.Id and prefixes every load error.
    /// </summary>
    public static MissionSpec Load(string yaml, string id) => Load(yaml, id, null);

    /// <summary>MissionLoader.LoadFile's vessel checks, over text already read.</summary>
    public static MissionSpec Load(string yaml, string id, IReadOnlyCollection<string>? vesselIds)
        => Load(yaml, id, vesselIds, null);

    /// <summary>MissionLoader.LoadFile's vessel and biome checks, over text already read.</summary>
    public static MissionSpec Load(string yaml, string id, IReadOnlyCollection<string>? vesselIds,
        IReadOnlyDictionary<string, BiomeSpec>? biomes)
    {
        var spec = DataYaml.Deserialize<MissionSpec>(yaml, id);
        spec.Id = id; // Mission name comes from the file; the yaml never repeats it.
        // A 'spawns:' key with no value can leave the list null. Validate iterates Spawns without
        // a null guard.
        spec.Spawns ??= new();
        // Biome defaults fill the generation params before Validate, so the range checks see the
        // merged values, not the bare property defaults.
        ResolveBiome(spec, yaml, biomes);
        Validate(spec, vesselIds);
        return spec;
    }

    /// <summary>Applies the named biome's terrain defaults to the map's generation params.</summary>
    /// <remarks>Runs BEFORE Validate so a bad biome name fails here, named.</remarks>
    private static void ResolveBiome(MissionSpec spec, string yaml,
        IReadOnlyDictionary<string, BiomeSpec>? biomes)
    {
        var gen = spec.Map.TerrainGen;

        // An empty biome name is not reported here. ValidateTerrainGen reports it later as a
        // required field.
        if (biomes is null || gen is null || string.IsNullOrEmpty(gen.Biome))
        {
            return; // No biome check to perform (hand-authored map, or no registry supplied).
        }

        // Known ids are sorted ordinally so the error text is the same from run to run, whatever
        // the dictionary's order.
        DataYaml.Require(spec.Id, biomes.TryGetValue(gen.Biome, out var biome),
            $"map.terrain_gen.biome '{gen.Biome}' is not a known biome (data/biomes/); "
            + $"known: {string.Join(", ", biomes.Keys.OrderBy(k => k, StringComparer.Ordinal))}");

        // The raw yaml is scanned for authored keys because a deserialized value equal to its
        // property default cannot be told apart from an omitted key.
        BiomeLoader.ApplyTerrainDefaults(biome, gen.Params, BiomeLoader.AuthoredTerrainParamKeys(yaml));
    }

    /// <summary>Checks the island-generation block: the biome name, the generation params and the pads.</summary>
    internal static void ValidateTerrainGen(string id, MissionSpec.TerrainGenSpec gen)
    {
        DataYaml.Require(id, gen.Biome.Length > 0, "terrain_gen.biome is required");

        var p = gen.Params;
        DataYaml.Require(id, p.Radius > 0, "terrain_gen params radius must be > 0");
        DataYaml.Require(id, p.Peak > 0, "terrain_gen params peak must be > 0");
        DataYaml.Require(id, p.Detail >= 0, "terrain_gen params detail must be >= 0");
        DataYaml.Require(id, p.NoiseScale > 0, "terrain_gen params noise_scale must be > 0");
        // Example: octaves 4 passes; 0, 9 and 4.5 all fail.
        DataYaml.Require(id, p.Octaves >= 1 && p.Octaves <= 8 && p.Octaves == Math.Floor(p.Octaves),
            $"terrain_gen params octaves must be an integer 1-8 (got {p.Octaves})");
        DataYaml.Require(id, p.ShelfDepth >= 0, "terrain_gen params shelf_depth must be >= 0");
        DataYaml.Require(id, p.ShelfWidth > 0, "terrain_gen params shelf_width must be > 0");
        DataYaml.Require(id, p.SeaDepth > p.ShelfDepth,
            "terrain_gen params sea_depth must be > shelf_depth");
        DataYaml.Require(id, p.Rocks >= 0 && p.Rocks == Math.Floor(p.Rocks),
            $"terrain_gen params rocks must be a non-negative integer (got {p.Rocks})");
        DataYaml.Require(id, p.Flora >= 0 && p.Flora == Math.Floor(p.Flora),
            $"terrain_gen params flora must be a non-negative integer (got {p.Flora})");
        DataYaml.Require(id, p.CalderaDepth >= 0,
            $"terrain_gen params caldera_depth must be >= 0 (got {p.CalderaDepth})");
        // Example: with detail 12, caldera_depth must exceed 6. A value of exactly 6 fails, and 0
        // turns the caldera off.
        DataYaml.Require(id,
            p.CalderaDepth == 0 || p.CalderaDepth > p.Detail * 0.5,
            "terrain_gen params caldera_depth must exceed half of detail, or the relief noise "
            + "would leave dry patches on the caldera floor");

        // Null pads means none, so there is nothing to check.
        foreach (var pad in gen.Pads ?? new())
        {
            DataYaml.Require(id, pad.Radius > 0, "terrain_gen pad radius must be > 0");
            DataYaml.Require(id, pad.Height >= 0, "terrain_gen pad height must be >= 0");
        }
    }

    /// <remarks>A seat's At is "pad:N" (the nth map pad); omitted = coordinates.
    /// Seat indexes are range-checked only.</remarks>
    private static void ValidatePadAnchor(MissionSpec spec, string? at, string who)
    {
        if (at is null)
        {
            return;
        }
        var id = spec.Id;
        // "pad:2" parses to 2. "pad:", "pad:x" and "pad:-1" all fail here.
        DataYaml.Require(id, at.StartsWith("pad:", StringComparison.Ordinal) && int.TryParse(at.AsSpan(4), out var padIdx) && padIdx >= 0,
            $"{who}: at '{at}' is not of the form pad:<index>");
        var pads = spec.Map.TerrainGen?.Pads;
        // A seat anchor requires a generated map with at least one pad.
        DataYaml.Require(id, pads is { Count: > 0 }, $"{who}: at '{at}' requires map.terrain_gen.pads");
        // The parse cannot fail here, since the check above already stopped the load. Example:
        // with 3 pads, pad:0 to pad:2 pass and pad:3 fails.
        DataYaml.Require(id, int.Parse(at.AsSpan(4)) < pads.Count,
            $"{who}: at '{at}' is out of range (mission has {pads.Count} pads)");
    }

    private static void Validate(MissionSpec spec,
        IReadOnlyCollection<string>? vesselIds)
    {
        var id = spec.Id;

        // The schema is checked first, so a file of another schema fails on its version rather
        // than on whichever field differs.
        DataYaml.Require(id, spec.Schema == SupportedSchema,
            $"schema is {spec.Schema}; this build supports schema {SupportedSchema} only");
        DataYaml.Require(id, spec.DisplayName.Length > 0, "display_name is required");
        DataYaml.Require(id, KnownCategories.Contains(spec.Category),
            $"category '{spec.Category}' is not one of: {string.Join(", ", KnownCategories)}");
        DataYaml.Require(id, spec.Map.Size > 0, "map.size must be > 0");
        DataYaml.Require(id, spec.Map.SeaState > 0, "map.sea_state must be > 0");
        // Must run before the spawn loop and ValidateLastSideStanding, which rely on PlayerSlots
        // having one to four valid slots.
        ValidatePlayerSlots(spec, vesselIds);
        DataYaml.Require(id, KnownWinConditions.Contains(spec.Objectives.Win),
            $"objectives.win '{spec.Objectives.Win}' is not one of: {string.Join(", ", KnownWinConditions)}");
        // Only last_side_standing can be won with no spawns, since the player slots themselves
        // supply the opposing sides.
        DataYaml.Require(id, spec.Spawns.Count > 0 || spec.Objectives.Win == "last_side_standing",
            "at least one spawn is required");
        DataYaml.Require(id, KnownLoseConditions.Contains(spec.Objectives.Lose),
            $"objectives.lose '{spec.Objectives.Lose}' is not one of: {string.Join(", ", KnownLoseConditions)}");
        foreach (var p in spec.Map.Props ?? new())
        {
            DataYaml.Require(id, KnownPropTypes.Contains(p.Type),
                $"map prop type '{p.Type}' is not one of: {string.Join(", ", KnownPropTypes)}");
            DataYaml.Require(id, p.Scale > 0, $"map prop scale must be > 0 (got {p.Scale})");
        }

        foreach (var n in spec.Map.NavPoints ?? new())
        {
            DataYaml.Require(id, n.Name.Length > 0, "map nav_point name is required");
        }

        foreach (var t in spec.Map.Terrain ?? new())
        {
            DataYaml.Require(id, t.Radius > 0, "map terrain radius must be > 0");
            DataYaml.Require(id, t.Height > 0, "map terrain height must be > 0");
        }

        var gen = spec.Map.TerrainGen;
        if (gen is not null)
        {
            ValidateTerrainGen(id, gen);
        }

        // Legend: an omitted legend means the whole legend; named groups must be known.
        foreach (var group in spec.Legend ?? new())
        {
            DataYaml.Require(id, KnownLegendGroups.Contains(group),
                $"legend group '{group}' is not one of: {string.Join(", ", KnownLegendGroups)}");
        }

        // An authored legend must list at least one group.
        if (spec.Legend is not null)
        {
            // Null means the full legend, but an explicit empty list is an error.
            DataYaml.Require(id, spec.Legend.Count > 0,
                "legend must list at least one group (omit the key for the full legend)");
        }

        // Tips: the trigger vocabulary is author-facing data only.
        foreach (var tip in spec.Tips ?? new())
        {
            DataYaml.Require(id, KnownTipTriggers.Contains(tip.When),
                $"tip trigger '{tip.When}' is not one of: {string.Join(", ", KnownTipTriggers)}");
            DataYaml.Require(id, tip.Text.Length > 0, "tip text is required");
        }

        foreach (var a in spec.Aircraft ?? new())
        {
            DataYaml.Require(id, a.Type.Length > 0, "aircraft type id is required");
            DataYaml.Require(id, a.Waypoints.Count > 0, "aircraft require at least one waypoint");
        }

        // Mines: only the weapon id is load-time data.
        foreach (var m in spec.Mines ?? new())
        {
            DataYaml.Require(id, m.Weapon.Length > 0, "mine weapon id is required");
        }

        // The second check implies the first. Keeping both gives a no-target mission its own
        // clearer message.
        if (spec.Objectives.Win == "sink_all_targets")
        {
            // A solo session must be able to win, so some target must spawn without min_players.
            DataYaml.Require(id,
                spec.Spawns.Any(s => s.ObjectiveTarget),
                "win condition sink_all_targets requires at least one spawn with objective_target: true");
            DataYaml.Require(id,
                spec.Spawns.Any(s => s.ObjectiveTarget && s.MinPlayers <= 1),
                "win condition sink_all_targets requires at least one objective_target spawn without min_players "
                + "(otherwise a solo session has no targets and can never win)");
        }
        else if (spec.Objectives.Win == "reach_nav_point")
        {
            // A null list yields a null count, which compares false, so an omitted nav_points
            // block fails too.
            DataYaml.Require(id, spec.Map.NavPoints?.Count > 0,
                "win condition reach_nav_point requires at least one map nav_point");
        }
        else if (spec.Objectives.Win == "survive_time")
        {
            DataYaml.Require(id, spec.Objectives.WinSeconds > 0,
                "win condition survive_time requires objectives.win_seconds > 0");
        }
        else if (spec.Objectives.Win == "last_side_standing")
        {
            ValidateLastSideStanding(spec);
        }

        foreach (var s in spec.Spawns)
        {
            DataYaml.Require(id, s.Vessel.Length > 0, "spawn vessel id is required");
            ValidatePadAnchor(spec, s.At, $"spawn '{s.Vessel}'");
            DataYaml.Require(id, s.MinPlayers >= 1,
                $"spawn '{s.Vessel}': min_players must be >= 1 (got {s.MinPlayers}); omit it to always spawn");
            // The single 'player:' shape counts as one slot, so there any min_players above 1
            // fails.
            DataYaml.Require(id, s.MinPlayers <= spec.PlayerSlots.Count,
                $"spawn '{s.Vessel}': min_players {s.MinPlayers} exceeds the mission's "
                + $"{spec.PlayerSlots.Count} player slot(s), so it could never spawn");
            DataYaml.Require(id, KnownAiRoles.Contains(s.Ai),
                $"spawn ai '{s.Ai}' is not one of: {string.Join(", ", KnownAiRoles)}");
            // Role names match ordinally and case-sensitively, so "Convoy" is rejected by the
            // check above.
            if (s.Ai == "convoy")
            {
                DataYaml.Require(id, s.Waypoints is { Count: > 0 }, $"spawn '{s.Vessel}': ai convoy requires waypoints");
            }
            else
            {
                // Even an empty 'waypoints: []' fails on a non-convoy spawn; the key must be
                // omitted.
                DataYaml.Require(id, s.Waypoints is null, $"spawn '{s.Vessel}': waypoints are only valid for ai convoy");
            }
        }
    }

    private static readonly string[] KnownAiRoles =
        { "none", "escort", "convoy", "brawler", "ambush", "torpedo_run" };
    /// <summary>
    /// What an unfilled multiplayer slot does: "ai" (the default), "idle" or "none".
    /// </summary>
    private static readonly string[] KnownUnfilled = { "ai", "idle", "none" };
    /// <summary>The menu-grouping tags a mission may carry.</summary>
    private static readonly string[] KnownCategories = { "training", "scenario", "dev" };
    private static readonly string[] KnownPropTypes = { "buoy", "rock" };
    private static readonly string[] KnownTipTriggers =
        { "mission_start", "wing_airborne", "wing_returning", "rearm_active", "carrier_damaged", "underway", "first_dive", "torpedo_away", "detected", "gun_fired", "aa_engaged", "scope_raised", "gun_selected" };
    private static readonly string[] KnownLegendGroups =
        { "helm", "dive", "scope", "torpedo", "gunnery", "command", "time" };

    private static readonly string[] KnownWinConditions =
        { "sink_all_targets", "reach_nav_point", "survive_time", "last_side_standing" };

    private static readonly string[] KnownLoseConditions = { "player_sunk" };

    /// <summary>The player-slot part of the mission contract: either a single 'player:' block
    /// or a 'players:' list of at most MaxPlayerSlots slots, each with a vessel, a known
    /// unfilled mode, a valid seat and a valid choice pool.</summary>
    private static void ValidatePlayerSlots(MissionSpec spec, IReadOnlyCollection<string>? vesselIds)
    {
        var id = spec.Id;
        var slots = spec.Players;

        if (slots is null)
        {
            DataYaml.Require(id, spec.Player.Vessel.Length > 0, "player.vessel is required");
            ValidatePadAnchor(spec, spec.Player.At, $"player '{spec.Player.Vessel}'");
            ValidateChoices(spec, spec.Player, "player", vesselIds);
            return;
        }

        // Both shapes are told apart by player.vessel alone: a 'player:' block is treated as
        // declared only when it names a vessel.
        DataYaml.Require(id, spec.Player.Vessel.Length == 0,
            "declare either a single 'player:' block or a 'players:' list, not both");
        DataYaml.Require(id, slots.Count >= 1,
            "players: must list at least one slot (slot 1 is the primary player)");
        DataYaml.Require(id, slots.Count <= MaxPlayerSlots,
            $"players: lists {slots.Count} slots; the maximum is {MaxPlayerSlots}");
        for (var i = 0; i < slots.Count; i++)
        {
            DataYaml.Require(id, slots[i].Vessel.Length > 0, $"players[{i}].vessel is required");
            DataYaml.Require(id, KnownUnfilled.Contains(slots[i].Unfilled),
                $"players[{i}].unfilled '{slots[i].Unfilled}' is not one of: {string.Join(", ", KnownUnfilled)}");
            ValidatePadAnchor(spec, slots[i].At, $"players[{i}] '{slots[i].Vessel}'");
            ValidateChoices(spec, slots[i], $"players[{i}]", vesselIds);
        }
    }

    /// <summary>
    /// A slot's choice pool: non-empty, no empty or repeated ids, includes the slot's own
    /// vessel, and (when the set is supplied) every id exists.
    /// </summary>
    private static void ValidateChoices(MissionSpec spec, MissionSpec.PlayerSpec slot, string who,
        IReadOnlyCollection<string>? vesselIds)
    {
        var choices = slot.Choices;
        if (choices is null)
        {
            return;
        }
        var id = spec.Id;
        DataYaml.Require(id, choices.Count > 0,
            $"{who}.choices must list at least one vessel id (omit the key to offer no choice)");
        DataYaml.Require(id, choices.All(c => c is { Length: > 0 }),
            $"{who}.choices contains an empty vessel id");
        // Duplicates are found ordinally, so "sub" and "Sub" count as two different ids.
        DataYaml.Require(id, choices.Distinct(StringComparer.Ordinal).Count() == choices.Count,
            $"{who}.choices lists a vessel id more than once");
        DataYaml.Require(id, choices.Contains(slot.Vessel),
            $"{who}.choices must include the slot's own vessel '{slot.Vessel}' (it is the default pick)");
        if (vesselIds is not null)
        {
            // All unknown ids are gathered so a single error lists every one of them.
            var unknown = choices.Where(c => !vesselIds.Contains(c)).ToList();
            DataYaml.Require(id, unknown.Count == 0,
                $"{who}.choices references unknown vessel(s): {string.Join(", ", unknown)}");
        }
    }

    /// <summary>
    /// Side distinctness is a mission contract - every player slot needs a positive side and
    /// at least two slots must differ in side, or no side is ever "the" one standing.
    /// </summary>
    private static void ValidateLastSideStanding(MissionSpec spec)
    {
        var id = spec.Id;
        var slots = spec.PlayerSlots;
        for (var i = 0; i < slots.Count; i++)
        {
            // Side 0 means hostile to all, which leaves no team that could be the last one
            // standing.
            DataYaml.Require(id, slots[i].Side > 0,
                $"win condition last_side_standing: players[{i}] '{slots[i].Vessel}' has side 0 "
                + "(hostile to all, a free-for-all); every slot needs a positive side");
        }
        // slots[0] always exists: ValidatePlayerSlots has already required at least one slot.
        // Given the check above, fewer than two distinct sides means exactly one positive side.
        DataYaml.Require(id, slots.Select(s => s.Side).Distinct().Count() >= 2,
            "win condition last_side_standing requires player slots on at least two different sides "
            + $"(all {slots.Count} slot(s) are side {slots[0].Side}, so no side could ever be the last standing)");
    }
}
