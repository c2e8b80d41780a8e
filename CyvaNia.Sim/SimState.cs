using CyvaNia.Sim.Data;
using CyvaNia.Sim.Detection;
using CyvaNia.Sim.Entities;
using CyvaNia.Sim.Missions;
using CyvaNia.Sim.Terrain;

namespace CyvaNia.Sim;

/// <summary>
/// Mutable world state. All tick-mutable lists and the RNG live here so that
/// the world can be hashed in one place.
/// </summary>
internal sealed partial class SimState
{
    public long Tick { get; set; }
    public SimRng Rng { get; }

    /// <summary>
    /// Query view over <see cref="Terrain"/>, built once with the state.
    /// </summary>
    public TerrainQuery TerrainQuery { get; }

    /// <summary>
    /// The mission's generator recipe, carried on state. The hash folds the
    /// recipe when present.
    /// </summary>
    public Data.MissionSpec.TerrainGenSpec? TerrainGen { get; set; }

    /// <summary>
    /// The wind's direction, or null for a calm day.
    /// Folded into the canonical hash only when present.
    /// </summary>
    public double? WindFrom { get; set; }

    /// <summary>
    /// The most recent torpedo hit: tick and position. Folded into the
    /// canonical hash when present.
    /// </summary>
    public (long Tick, double X, double Y)? LastTorpedoHit { get; set; }

    /// <summary>
    /// Per-tick scratch that ComputeHash never reads, like AircraftDownsThisTick, Flora and Crew.
    /// </summary>
    public List<DetonationSnapshot> DetonationsThisTick { get; } = new();

    /// <summary>
    /// These lists are hashed in list order, so inserting the same entities in a different order
    /// changes the hash.
    /// </summary>
    public List<Vessel> Vessels { get; } = new();
    public List<Torpedo> Torpedoes { get; } = new();
    public List<Shell> Shells { get; } = new();
    public List<ThrownDepthCharge> ThrownDepthCharges { get; } = new();
    public List<DepthCharge> DepthCharges { get; } = new();
    public List<Mine> Mines { get; } = new();

    /// <summary>
    /// Sweep progress per sweeping vessel, hashed in key order.
    /// </summary>
    public Dictionary<int, int> SweepProgress { get; } = new();
    public List<Aircraft> Aircraft { get; } = new();
    public List<AircraftDownSnapshot> AircraftDownsThisTick { get; } = new();
    /// <summary>
    /// Aircraft id → wing id, hashed in aircraft id order.
    /// </summary>
    public Dictionary<int, int> WingMembership { get; } = new();
    /// <summary>
    /// Per-track detection for every (observer, target) pair, hashed in
    /// (observer, target) order.
    /// </summary>
    public Dictionary<(int Observer, int Target), DetectionTrack> DetectionTracks { get; } = new();
    /// <summary>
    /// Per-tick ping scratch; not part of the hash.
    /// </summary>
    public List<Ai.PingSnapshot> PingsThisTick { get; } = new();

    /// <summary>
    /// Next entity id to allocate.
    /// </summary>
    public int NextEntityId { get; set; } = 1;

    /// <summary>
    /// The session's crew count — session input, not a hash field.
    /// </summary>
    public SessionCrew Crew { get; set; } = SessionCrew.Solo;

    /// <summary>
    /// Terrain blockers, folded into the hash.
    /// </summary>
    public List<TerrainBlock> Terrain { get; } = new();

    public List<FloraInstance> Flora { get; } = new();

    /// <summary>
    /// Field initializers run before this body, so the Terrain list already exists when
    /// TerrainQuery is built over it. Terrain is get-only, so the list itself is never replaced.
    /// </summary>
    public SimState(ulong seed)
    {
        // The seed is the only constructor input, so two states built with the same seed start
        // from the same Rng.
        Rng = new SimRng(seed);
        TerrainQuery = new TerrainQuery(Terrain);
    }

    /// <summary>Returns the vessel with the given id, or null if there is none.</summary>
    public Vessel? FindVessel(int id)
    {
        // This is a linear scan. If ids repeat, the first vessel in list order wins. With no
        // match, or an empty list, it returns null.
        foreach (var v in Vessels)
        {
            if (v.Id == id)
                return v;
        }
        return null;
    }
}
