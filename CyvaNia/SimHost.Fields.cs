/*
 * Declares the state of the partial SimHost class and the small helper types it uses. Most fields
 * map an integer entity id, or an id paired with a string, to the Godot nodes, meshes, sounds or
 * rigs drawn for it. Others hold sea state, time scale, seed, network seat, replay and pause
 * bookkeeping. The nested classes carry mutable rendering state for gun rigs, tracer rounds
 * grouped into streams, and deck recoveries. DeckMarkers builds fixed node-path strings under
 * "DeckSpots".
 */
using Godot;
using System.Collections.Generic;
using CyvaNia.Sim.Data;

namespace CyvaNia;

/// <summary>
/// Godot-side host for the simulation. Owns the tick pump and maintains a
/// node per vessel and per aircraft.
/// </summary>
public partial class SimHost : Node3D
{
    /// <summary>
    /// Created with the host and never replaced, since the field is readonly.
    /// </summary>
    private readonly SimTickPump _pump = new();
    private readonly Dictionary<int, Node3D> _vesselNodes = new();
    private readonly Dictionary<int, MeshInstance3D> _silhouettes = new();
    private readonly Dictionary<int, Node3D> _torpedoNodes = new();
    private readonly Dictionary<int, Node3D> _shellNodes = new();
    private readonly Dictionary<int, MeshInstance3D> _detectionRings = new();
    private double _seaState = 1.0;
    private int _timeScale = 1;
    private readonly List<Node3D> _buoyNodes = new();
    private readonly Dictionary<int, MeshInstance3D> _wakes = new();
    /// <summary>
    /// Each torpedo id keeps its streak mesh together with a 2D tail point, so both are looked up
    /// and replaced as one tuple.
    /// </summary>
    private readonly Dictionary<int, (MeshInstance3D Streak, Vector2 Tail)> _torpedoTrails = new();
    private readonly Dictionary<int, MeshInstance3D> _contactMarkers = new();
    private readonly Dictionary<int, MeshInstance3D> _headingChevrons = new();
    /// <summary>Nav points shown to the player: name, sea position and node.</summary>
    private readonly List<(string Name, double X, double Y, Node3D Node)> _navPoints = new();
    private Dictionary<string, AircraftSpec> _aircraftSpecs = new();
    private readonly Dictionary<int, Node3D> _aircraftNodes = new();
    private readonly Dictionary<int, MeshInstance3D> _aircraftMarkers = new();
    /// <summary>
    /// Keyed by entity id plus a string, so one entity can own several AA rigs told apart by that
    /// string.
    /// </summary>
    private readonly Dictionary<(int, string), AaRig> _aaRigs = new();
    private readonly Dictionary<int, TracerStream> _tailTracers = new();
    private readonly Dictionary<(int, string), TurretRig> _turretRigs = new();
    private readonly Dictionary<string, (double, double, double)> _playerGunAim = new();
    private readonly Dictionary<(int, string), int> _gunLastFiring = new();
    private readonly Dictionary<int, AudioStreamPlayer3D> _engineSounds = new();
    /// <summary>
    /// Starts from the SimSeed constant and, unlike the readonly fields, can be reassigned later.
    /// </summary>
    private ulong _seed = SimSeed;
    private int _humanPlayers = 1;
    // Network play: _slotMap pairs each player seat with its vessel;
    // _netSlot is this machine's seat.
    private CyvaNia.Sim.Missions.SlotEntityMap _slotMap = CyvaNia.Sim.Missions.SlotEntityMap.Empty;
    /// <summary>
    /// Starts at -1 rather than a seat number.
    /// </summary>
    private int _netSlot = -1;
    private double _netSpeed = 1;
    private int _netTickWindow = 1;
    private readonly NetLoadSignal _netLoadSignal = new();
    private readonly NetDisconnectNotice _netDisconnect = new();
    private readonly HeadingOrderRate _headingOrders = new();
    /// <summary>
    /// Starts at -1, below any tick number at or above zero.
    /// </summary>
    private long _lastSentHashTick = -1;

    private IReadOnlyList<int> _objectiveTargetIds = System.Array.Empty<int>();

    // Depth charges, keyed by entity id.
    private readonly Dictionary<int, MeshInstance3D> _chargeNodes = new();
    // Mines, keyed by entity id.
    private readonly Dictionary<int, MeshInstance3D> _mineNodes = new();

    // Thrown depth charges in flight, keyed by entity id.
    private readonly Dictionary<int, Node3D> _thrownDcNodes = new();
    /// <summary>
    /// Two levels of lookup: the outer int selects a dictionary, whose own int keys map to plane
    /// nodes.
    /// </summary>
    private readonly Dictionary<int, Dictionary<int, Node3D>> _deckPlanes =
        new();
    private readonly Dictionary<int, (float Progress, float LaunchY)> _climbOut = new();
    /// <summary>
    /// A set, so each string is stored once however often it is added.
    /// </summary>
    private readonly HashSet<string> _reportedMissingMarkers = new();

    /// <summary>
    /// Per id, records a carrier id, a spec id, a side and an entry point held as a local Vector3.
    /// </summary>
    private readonly Dictionary<int, (int CarrierId, string SpecId, int Side, Vector3 EntryLocal)> _recoveryWatch = new();
    /// <summary>Recoveries being shown on a carrier's deck.</summary>
    private readonly List<RecoveryShow> _recoveryShows = new();
    private readonly Dictionary<int, Dictionary<int, Node3D>> _parkedPlanes = new();
    /// <summary>Weapon specs by id.</summary>
    private Dictionary<string, WeaponSpec> _weapons = new();
    /// <summary>Vessel specs by id — same shape as <see cref="_weapons"/>.</summary>
    private readonly Dictionary<string, VesselSpec> _vesselSpecs = new();
    // Cosmetic variant overrides chosen from the console.
    private readonly Dictionary<string, string> _activeVariant = new();
    private readonly Dictionary<string, string> _modelSceneOverride = new();
    private readonly ReplayObserver _observer = new();
    /// <summary>
    /// These three values start at -1 rather than at zero.
    /// </summary>
    private long _pauseHarnessTick = -1;
    private long _pauseHarnessHeldAt = -1;
    private int _observerAuditCountdown = -1;

    /// <summary>
    /// The arrays hold one node or stream per cradle, muzzle or tracer. LastFiringTime starts at
    /// -999, far below any normal elapsed time.
    /// </summary>
    private sealed class AaRig
    {
        public required Node3D Root;
        public required Node3D Traverse;
        public required Node3D[] Cradles;
        public required Node3D[] Muzzles;
        public required Node3D Crew;
        public required TracerStream[] Tracers;
        public float DashThickness;
        public float DashLength;
        public float Pitch;
        public int LastTargetId;
        public float LastFiringTime = -999f;
    }

    /// <summary>
    /// One tracer mesh with its own material instance. Dist grows toward MaxDist along Dir, offset
    /// sideways by OffA and OffB along the two perpendicular vectors. Active marks whether the slot
    /// is in use.
    /// </summary>
    private sealed class TracerRound
    {
        public required MeshInstance3D Mesh;
        public required StandardMaterial3D Mat;
        public Vector3 Origin;
        public Vector3 Dir;
        public Vector3 PerpA;
        public Vector3 PerpB;
        public float OffA;
        public float OffB;
        public Basis Orient;
        public float Dist;
        public float MaxDist;
        public bool Active;
    }

    /// <summary>
    /// A fixed pool of rounds reused through the NextSlot index. Speed and Spacing default to the
    /// TracerFlowSpeed and TracerRoundSpacing constants but can be changed per stream.
    /// </summary>
    private sealed class TracerStream
    {
        public required Node3D Root;
        public required TracerRound[] Rounds;
        public float EmitTimer;
        public int NextSlot;
        public int ColourStep;
        public float Speed = TracerFlowSpeed;
        public float Spacing = TracerRoundSpacing;
    }

    private sealed class TurretRig
    {
        public required Node3D Turret;
        /// <summary>
        /// Each barrel is stored with its rest transform, so its pose can be put back after being
        /// moved.
        /// </summary>
        public required (Node3D Barrel, Transform3D RestPose)[] Barrels;
        public float Yaw;
        public float Pitch;
    }

    internal static class DeckMarkers
    {
        public const string Root = "DeckSpots";
        public const string LaunchPoint = "DeckSpots/LaunchPoint";
        public const string TouchdownPoint = "DeckSpots/TouchdownPoint";
        public const string ParkSpotsRoot = "DeckSpots/ParkSpots";

        /// <summary>
        /// Inserts the index into the path, so Spot(3) gives "DeckSpots/spot_3" and ParkSpot(0)
        /// gives "DeckSpots/ParkSpots/park_0".
        /// </summary>
        public static string Spot(int index) => $"DeckSpots/spot_{index}";

        public static string ParkSpot(int index) => $"DeckSpots/ParkSpots/park_{index}";
    }

    /// <summary>
    /// All properties are fixed at creation except Elapsed, which is settable so time can be added
    /// to it.
    /// </summary>
    private sealed class RecoveryShow
    {
        public int CarrierId { get; init; }
        public Node3D Node { get; init; }
        public DeckVec Entry { get; init; }
        public int ParkIndex { get; init; }
        public double Elapsed { get; set; }
    }
}
