namespace CyvaNia.Sim.Data;

/// <summary>
/// Deserialization shape for a mission definition: which player vessel, on which map,
/// which opponents with which AI roles, and the win/lose objectives. A mission selects
/// vessels by id and can never load code.
/// </summary>
public sealed class MissionSpec
{
    /// <summary>
    /// Must equal MissionLoader.SupportedSchema (1). An omitted key stays 0, so the load fails on
    /// the schema check.
    /// </summary>
    public int Schema { get; set; }
    /// <summary>
    /// The loader always overwrites this with the file name (or the id passed to Load), so any
    /// value written in the yaml is discarded.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>
    /// Required; an empty display name stops the load.
    /// </summary>
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// Menu grouping (training, scenario or dev); missions default to "scenario".
    /// </summary>
    public string Category { get; set; } = "scenario";
    /// <summary>
    /// Map.Size defaults to 0 and must be &gt; 0, so every mission has to author at least map.size.
    /// </summary>
    public MapSpec Map { get; set; } = new();
    /// <summary>
    /// The single-slot shape. When 'players:' is given, this block's vessel must stay empty, or the
    /// load fails as declaring both shapes.
    /// </summary>
    public PlayerSpec Player { get; set; } = new();

    /// <summary>
    /// The mission's player slots, slot 1 first (at most four). Omit (null) for the single
    /// 'player:' shape; it is read as {Player}. Declare either the list or the single block,
    /// never both.
    /// </summary>
    public List<PlayerSpec>? Players { get; set; }

    /// <summary>The effective player slots: 'players:' list order (slot 1 first), or the single 'player:' block.</summary>
    public IReadOnlyList<PlayerSpec> PlayerSlots => Players ?? new List<PlayerSpec> { Player };
    /// <summary>
    /// The loader replaces a null list with an empty one. An empty list is accepted only when the
    /// win condition is last_side_standing.
    /// </summary>
    public List<SpawnSpec> Spawns { get; set; } = new();
    /// <summary>
    /// Win and Lose both default to "", which is in neither known list, so both must be authored.
    /// </summary>
    public ObjectivesSpec Objectives { get; set; } = new();

    /// <summary>Fixed-wing opening state; omitted when none.</summary>
    public List<AircraftSpawnSpec>? Aircraft { get; set; }

    /// <summary>Pre-laid mines; omitted when none.</summary>
    public List<MineSpawnSpec>? Mines { get; set; }

    /// <summary>
    /// The mission's controls legend - an ordered list of GROUP names; the HUD shows the
    /// bindings those groups carry. Omitted = the full legend. Groups: helm, dive, scope,
    /// torpedo, gunnery, command, time.
    /// </summary>
    public List<string>? Legend { get; set; }

    /// <summary>
    /// The client's pre-session briefing text. Plain text; may span multiple lines.
    /// </summary>
    public string? Briefing { get; set; }

    /// <summary>
    /// Authored mid-session tips: one-shot lines the HUD shows when their event fires.
    /// </summary>
    public List<TipSpec>? Tips { get; set; }

    /// <summary>
    /// One authored mid-session tip, keyed by a generic event category.
    /// </summary>
    public sealed class TipSpec
    {
        /// <summary>Event category: mission_start, wing_airborne, wing_returning,
        /// rearm_active, carrier_damaged, underway, first_dive, torpedo_away,
        /// detected, gun_fired, aa_engaged, scope_raised, gun_selected.</summary>
        public string When { get; set; } = "";
        /// <summary>
        /// Required; an empty text stops the load.
        /// </summary>
        public string Text { get; set; } = "";
    }

    public sealed class MapSpec
    {
        /// <summary>
        /// Must be &gt; 0.
        /// </summary>
        public double Size { get; set; }
        /// <summary>
        /// Prevailing wind direction in compass degrees (the wind blows FROM this bearing).
        /// </summary>
        public double? WindFrom { get; set; }
        /// <summary>
        /// Map dressing: buoys and rocks. Omitted = none.
        /// </summary>
        public List<PropSpec>? Props { get; set; }
        /// <summary>
        /// Named nav points. Omitted = none.
        /// </summary>
        public List<NavPointSpec>? NavPoints { get; set; }
        /// <summary>
        /// Hand-authored shore features. Omitted = none.
        /// </summary>
        public List<TerrainSpec>? Terrain { get; set; }
        /// <summary>
        /// Island generation from a seed and a biome. Omitted = none; 'terrain:' then stands alone.
        /// </summary>
        public TerrainGenSpec? TerrainGen { get; set; }
        /// <summary>
        /// The sea state the mission rides. Default 1 (calm); must be > 0.
        /// </summary>
        public double SeaState { get; set; } = 1;
    }

    /// <summary>Island generation params (see MapSpec.TerrainGen).</summary>
    public sealed class TerrainGenSpec
    {
        /// <summary>
        /// Seed for this map's generated islands - pin this to pin a map's identity.
        /// </summary>
        public ulong Seed { get; set; }

        /// <summary>The biome this map is built from (data/biomes/&lt;id&gt;.yaml). Required.</summary>
        public string Biome { get; set; } = "";
        /// <summary>
        /// When a biome registry is passed to the loader, params the yaml leaves out take the
        /// biome's defaults. Otherwise the property defaults below apply.
        /// </summary>
        public TerrainGenParamsSpec Params { get; set; } = new();

        /// <summary>
        /// Elevated landing pads. Omitted = none.
        /// </summary>
        public List<PadSpec>? Pads { get; set; }
    }

    /// <summary>
    /// An elevated landing pad on a generated map, reached by a seat's "at: pad:N"
    /// (the nth pad in this list).
    /// </summary>
    public sealed class PadSpec
    {
        /// <summary>
        /// Radius must be &gt; 0 and Height &gt;= 0; Height is 2 when omitted.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
        public double Radius { get; set; }
        public double Height { get; set; } = 2;
    }

    /// <summary>Island-generation parameters (see MapSpec.TerrainGen).</summary>
    public sealed class TerrainGenParamsSpec
    {
        /// <summary>X of the island chain's centre; 0 when omitted.</summary>
        public double CenterX { get; set; }
        /// <summary>Y of the island chain's centre; 0 when omitted.</summary>
        public double CenterY { get; set; }

        /// <summary>
        /// Checked ranges: radius, peak, noise_scale and shelf_width &gt; 0; detail and shelf_depth
        /// &gt;= 0; sea_depth &gt; shelf_depth (80 &gt; 3 with these defaults).
        /// </summary>
        public double Radius { get; set; } = 1500;
        public double Peak { get; set; } = 90;
        public double Detail { get; set; } = 12;
        public double NoiseScale { get; set; } = 350;
        /// <summary>
        /// Held as a double, so a value like 4.5 still deserializes. Validation then rejects
        /// anything that is not a whole number from 1 to 8.
        /// </summary>
        public double Octaves { get; set; } = 4;
        public double ShelfDepth { get; set; } = 3;
        public double ShelfWidth { get; set; } = 400;
        public double SeaDepth { get; set; } = 80;
        /// <summary>
        /// Rocks and Flora must be non-negative whole numbers; 2.5 is rejected rather than
        /// truncated.
        /// </summary>
        public double Rocks { get; set; }
        public double Flora { get; set; }

        /// <summary>Caldera depth; 0 = no caldera.</summary>
        public double CalderaDepth { get; set; }
    }

    /// <summary>One buoy / rock dressing prop (see MapSpec.Props).</summary>
    public sealed class PropSpec
    {
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>buoy | rock.</summary>
        public string Type { get; set; } = "";
        /// <summary>
        /// Must be &gt; 0.
        /// </summary>
        public double Scale { get; set; } = 1;
    }

    /// <summary>
    /// One hand-authored shore feature: a circle of the given radius with a peak height.
    /// </summary>
    public sealed class TerrainSpec
    {
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>
        /// Must be &gt; 0.
        /// </summary>
        public double Radius { get; set; }
        /// <summary>Peak height in metres; must be > 0.</summary>
        public double Height { get; set; }
    }

    /// <summary>
    /// A named point on the map.
    /// </summary>
    public sealed class NavPointSpec
    {
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>Display name.</summary>
        public string Name { get; set; } = "";
    }

    public sealed class PlayerSpec
    {
        /// <summary>
        /// Required in either shape, and listed in Choices when Choices is given.
        /// </summary>
        public string Vessel { get; set; } = "";
        /// <summary>
        /// Vessel ids the player may pick from; omitted = no choice. The list must include
        /// Vessel itself, which is the default pick.
        /// </summary>
        public List<string>? Choices { get; set; }
        /// <summary>
        /// Named seat: "pad:N" = the nth map pad. Omitted = the coordinates below.
        /// </summary>
        public string? At { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>Initial heading, compass degrees; 0 = north.</summary>
        public double Heading { get; set; }
        /// <summary>
        /// Under last_side_standing every slot needs Side &gt; 0, and at least two slots must
        /// differ.
        /// </summary>
        public int Side { get; set; }
        /// <summary>What an unfilled multiplayer slot does: ai | idle | none.</summary>
        public string Unfilled { get; set; } = "ai";
    }

    public sealed class SpawnSpec
    {
        /// <summary>
        /// Required, non-empty.
        /// </summary>
        public string Vessel { get; set; } = "";
        /// <summary>
        /// Named seat: "pad:N" = the nth map pad. Omitted = X/Y/Heading below.
        /// </summary>
        public string? At { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Heading { get; set; }
        /// <summary>
        /// Under sink_all_targets, at least one spawn with this set must have MinPlayers &lt;= 1,
        /// so a solo session has something to sink.
        /// </summary>
        public bool ObjectiveTarget { get; set; }
        /// <summary>
        /// AI role: escort | convoy | brawler | ambush | torpedo_run | none.
        /// </summary>
        public string Ai { get; set; } = "none";
        /// <summary>
        /// Side tag: 0 = hostile to all.
        /// </summary>
        public int Side { get; set; }
        /// <summary>
        /// Ordered waypoints for an ai convoy; omitted for every other ai.
        /// </summary>
        public List<WaypointSpec>? Waypoints { get; set; }
        /// <summary>
        /// The least number of human players for which this spawn exists. 1, the default,
        /// = always spawn.
        /// </summary>
        public int MinPlayers { get; set; } = 1;
    }

    public sealed class WaypointSpec
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public sealed class AircraftSpawnSpec
    {
        /// <summary>
        /// Required, non-empty.
        /// </summary>
        public string Type { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
        public double Heading { get; set; }
        /// <summary>
        /// Defaults to 1, unlike the other Side fields, which default to 0.
        /// </summary>
        public int Side { get; set; } = 1;
        /// <summary>
        /// Patrol waypoints; at least one is required.
        /// </summary>
        public List<WaypointSpec> Waypoints { get; set; } = new();
    }

    /// <summary>
    /// A pre-laid mine.
    /// </summary>
    public sealed class MineSpawnSpec
    {
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>The mine weapon id, e.g. "ground_mine".</summary>
        public string Weapon { get; set; } = "";
        public int Side { get; set; }
    }

    public sealed class ObjectivesSpec
    {
        /// <summary>
        /// One of sink_all_targets, reach_nav_point, survive_time or last_side_standing. Each one
        /// carries its own extra checks.
        /// </summary>
        public string Win { get; set; } = "";
        /// <summary>
        /// survive_time threshold in seconds; must be > 0 for survive_time.
        /// </summary>
        public double WinSeconds { get; set; }
        /// <summary>
        /// Only "player_sunk" is accepted.
        /// </summary>
        public string Lose { get; set; } = "";
    }
}
