using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CyvaNia.Sim;
using CyvaNia.Sim.Commands;
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Entities;
using CyvaNia.Net;
using CyvaNia.Sim.Missions;
using Godot;

namespace CyvaNia;

/// <summary>
/// The Godot wrapper around the plain-.NET simulation.
/// Everything deterministic — steering, dynamics, combat — happens in
/// <see cref="Simulation"/>; this node feeds it input, selects the fixed
/// tick that actually advances, and renders the interpolated snapshot.
/// </summary>
public partial class SimHost : Node3D
{
    /// <summary>
    /// _previous is the snapshot one tick before _current. Every path that advances the sim shifts
    /// _current into _previous first, so rendering can blend between the two.
    /// </summary>
    private Simulation _sim = null!;
    private SimSnapshot _previous = null!;
    private SimSnapshot _current = null!;
    private double _renderTime;
    private ShaderMaterial _oceanMaterial = null!;
    private MeshInstance3D _sea = null!;
    private DetectionSpec _detection = null!;

    /// <summary>
    /// The time scale while command slow-mo is active.
    /// </summary>
    private const double CommandSlowMoScale = 0.25;
    private bool _commandSlowMo;
    private Mesh _chevronMesh = null!;

    private const float AaFireHoldSeconds = 0.9f;
    private double _lastAaReport;

    private float _frameDelta;

    private const float TracerFlowSpeed = 115f;
    private const float TracerRoundSpacing = 40f;
    private const int TracerPoolSize = 72;

    private static readonly Color[] TracerPalette =
    {
        new Color(1.0f, 0.93f, 0.50f), new Color(0.45f, 0.78f, 1.0f),
        new Color(1.0f, 0.55f, 0.35f), new Color(0.70f, 1.0f, 0.60f),
        new Color(0.95f, 0.70f, 1.0f), new Color(1.0f, 0.90f, 0.35f),
    };

    private const double PlayerAimHoldSeconds = 2.5;

    /// <summary>
    /// Turret limits are kept in radians, converted once from degree values.
    /// </summary>
    private static readonly float TurretMaxElevation = (float)Mathf.DegToRad(GunSolution.MaxElevationDeg);
    private static readonly float TurretMaxDepression = (float)Mathf.DegToRad(GunSolution.MaxDepressionDeg);
    private static readonly float TurretYawRate = (float)Mathf.DegToRad(80.0);
    private static readonly float TurretPitchRate = (float)Mathf.DegToRad(60.0);

    /// <summary>
    /// Hull id, then mount name, then the scene node names of that mount. Both hulls listed here
    /// use the same node names.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string[]>> TurretNodeMap = new()
    {
        ["charleston"] = new Dictionary<string, string[]>
        {
            ["bow"] = new[] { "Turret_I_C", "Turret_I_C001" },
            ["aft"] = new[] { "Turret_J_C", "Turret_J_C001" },
        },
        ["castle"] = new Dictionary<string, string[]>
        {
            ["bow"] = new[] { "Turret_I_C", "Turret_I_C001" },
            ["aft"] = new[] { "Turret_J_C", "Turret_J_C001" },
        },
    };

    private AudioStreamWav _pingSound = null!;
    private AudioStreamWav _explosionSound = null!;
    private AudioStreamWav _splashSound = null!;
    private AudioStreamWav _groanSound = null!;
    private int _knownTorpedoCount;

    private static readonly Dictionary<string, (Color Primary, Color Secondary)> FactionPalettes = new()
    {
        ["CAD"] = (new Color(0.25f, 0.30f, 0.35f), new Color(0.08f, 0.09f, 0.11f)),
        ["TZN"] = (new Color(0.20f, 0.24f, 0.37f), new Color(0.18f, 0.42f, 0.58f)),
    };

    // Determinism anchors: one seed here, plus lockstep in pace modes.
    private const ulong SimSeed = 1UL;
    /// <summary>
    /// Replaced at boot. It becomes null when neither a replay nor a relay start names the human
    /// slots.
    /// </summary>
    private IReadOnlyList<int> _humanSlots = [];
    /// <summary>
    /// Replaced at boot. It becomes null when neither a replay nor a relay start carries vessel
    /// picks.
    /// </summary>
    private IReadOnlyDictionary<int, string> _vesselPicks = new Dictionary<int, string>();

    // Input record/replay. A net session is also always recorded: its file
    // carries the shared meta line, its own released commands as they reach
    // the sim, and the footer, so any machine that holds those commands can
    // replay the session byte for byte.
    private ReplayRecorder _recorder = null!;
    private ReplayPlayer? _playback;
    private bool _playbackFast;
    private bool _playbackDone;

    // Lockstep networking. Set only by a session the client opened
    // itself. While connected, simulation ticks come from the runner's tick
    // window instead of the local clock and the local pump is bypassed.
    private NetSession? _net;
    /// <summary>
    /// 0 means no lockstep frame has been timed yet.
    /// </summary>
    private ulong _lockstepFrameUsec;
    private bool _catchingUp;
    private bool _netFrozenLogged;
    // A full-state digest every 30 fixed ticks, sent to the relay for comparison.
    private const int HashIntervalTicks = 30;
    private ulong _lastSentHash;
    private long _netTickBudget; // 0 = play until someone wins; > 0 = run to this absolute tick, then report

    private bool _netRunFinished;
    private NetRunStop? _netRun; // the tick budget the run stops at, fixed before its first tick

    // Mission state: script spawns and objective polling.
    private MissionSpec _mission = null!;

    // The mission's AO biome + its loaded flora pieces (null when the
    // mission declares no terrain_gen). The material is shared + static so
    // the stylized-flora pass cost is paid once across every spawned piece.
    private BiomeSpec? _biome;
    private const string FloraMaterialPath = "res://terrain/flora_material.tres";
    private const float FloraPlaceholderHeight = 6f;
    private MissionOutcome _outcome;
    private const float TorpedoTrailMaxLength = 150f;
    private const float TorpedoTrailWidth = 9f;
    private MeshInstance3D _farSea = null!;
    private const float FarSeaPlaneY = -0.9f;
    private const float ClimbOutSeconds = 3.5f;
    private const float DeckPrepFraction = 0.35f;
    private const float RecoveryWatchRange = 400f;
    private const float TracerSpreadRadius = 3.5f;

    private bool _turnRateMissingLogged;

    public const double ScopeMaxDepth = 14.0;
    private bool _netReturning;

    // Default depth-charge fuse depth, in metres.
    private const double DefaultDcFuseDepth = 30.0;

    // Legibility graticule: the dashed aim arc and its reticle.
    private MultiMeshInstance3D _arcDashes = null!;
    private MeshInstance3D _arcReticle = null!;
    private const int ArcSamples = 64;

    private int _commandedVesselId;
    private Godot.Collections.Dictionary _terrainFieldMap = null!;

    // Contact designation: screen-space pick radii.
    private const float MountPickRadiusPx = 28f;
    private const float WingPickRadiusPx = 44f;
    private const float VesselPickRadiusPx = 40f;

    // Predicted course graticule: the waypoint route as a dashed BOX mesh laid
    // flat on the water. The count is fixed — a long route is sampled down so
    // the visible segment length equals RouteDashSpacing, never blended.
    private MultiMeshInstance3D _routeDashes = null!;
    private const int RouteDashCount = 96;
    private const float RouteDashSpacing = 60f;
    private VariantRegistrySpec? _variants;

    private bool _observerHeadless;
    private long _refusedObserverInput;

    // The headless pause harness's progress, counted in rendered frames.
    private int _pauseHarnessFrames;
    private int _pauseHarnessHeld;
    private bool _pauseHarnessDone;
    private bool _observerHarnessFailed;

    private string? _observerAuditRequest;
    public static string? MissionPath { get; set; } = "missions/slice_convoy_01.yaml";

    public static string? ReturnScene { get; set; } = "res://menu.tscn";

    /// <summary>
    /// The boot order matters. Sinks are installed, then the replay sources are read, then the net
    /// session. The last of these to set MissionPath and _seed decides what loads. After that come
    /// the data, the mission setup, one shared tick, the first snapshot, and finally the recorder.
    /// </summary>
    public override void _Ready()
    {
        Profile.Load();
        // Each sink is installed only when it is still null, so a sink the caller set up earlier
        // is kept.
        if (ReplayRecorder.Diagnostics == null)
        {
            ReplayRecorder.Diagnostics = Log.Info;
        }
        if (ReplayPlayer.Diagnostics == null)
        {
            ReplayPlayer.Diagnostics = Log.Info;
        }
        if (ReplayPlayer.Failures == null)
        {
            ReplayPlayer.Failures = Log.Error;
        }
        if (ReplayPlayer.Warnings == null)
        {
            ReplayPlayer.Warnings = Log.Warn;
        }
        // A warning or error from this point on also reaches the GAME LOG —
        // the sim tick when the session has one, -1 while still loading.
        Log.TickSource = () => _current?.Tick ?? -1;
        Log.Info("logging: " + Log.Describe());

        // Playback boots on the recorded session's own mission and seed, so
        // determinism holds as long as the command stream and tick sequence
        // reproduce.
        string? replayPath = System.Environment.GetEnvironmentVariable("CYVANIA_REPLAY");
        if (replayPath != null)
        {
            _playback = ReplayPlayer.Load(ResolveReplayPath(replayPath), BuildInfo.Version);
            // A headless verify run with an unloadable file exits with code 1, so it cannot pass
            // silently. With a display, a failed load falls through to ordinary play with no
            // playback.
            if (_playback == null && DisplayServer.GetName() == "headless")
            {
                Log.Error($"PT.10 playback ← {replayPath}: could not load — headless verify run fails (exit 1)");
                GetTree().Quit(1);
                return;
            }

            if (_playback != null)
            {
                MissionPath = _playback.MissionPath;
                _seed = _playback.Seed;
                // Headless playback runs straight to the target tick in a single frame; see
                // AdvancePlayback.
                _playbackFast = DisplayServer.GetName() == "headless";
                Log.Info($"PT.10 playback ← {replayPath}: mission '{_playback.MissionPath}', " +
                    $"seed {_playback.Seed}, {_playback.CommandCount} cmds ({_playback.SkippedCount} skipped), " +
                    $"target tick {_playback.TargetTick}");
            }
        }
        // The same replay brought in from the main menu, whose PLAY
        // REPLAY button sends the chosen file through here (PendingReplay).
        string? guiReplay = PendingReplay;
        if (guiReplay != null)
        {
            // Cleared before loading, so a menu replay is consumed once even when it fails or is
            // ignored.
            PendingReplay = null;
            // A replay named by CYVANIA_REPLAY takes precedence; in that case the menu's file is
            // dropped.
            if (_playback == null)
            {
                _playback = ReplayPlayer.Load(guiReplay, BuildInfo.Version);
                if (_playback == null)
                {
                    // The menu picks FailedReplay up and says the file could
                    // not be watched.
                    Log.Error($"OBS.2 playback ← {guiReplay}: could not load — returning to the menu");
                    FailedReplay = guiReplay;
                    // Change the scene only once the tree is free to take it
                    // (it may be mid-_Ready).
                    GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, "res://menu.tscn");
                    return;
                }

                MissionPath = _playback.MissionPath;
                _seed = _playback.Seed;
                _playbackFast = DisplayServer.GetName() == "headless";
                Log.Info($"OBS.2 playback ← menu: {guiReplay}: mission '{_playback.MissionPath}', " +
                    $"seed {_playback.Seed}, {_playback.CommandCount} cmds ({_playback.SkippedCount} skipped), " +
                    $"target tick {_playback.TargetTick}");
            }
        }

        NetSession? pendingSession = PendingSession;
        if (pendingSession != null)
        {
            // Lockstep: the relay hands this client its mission and
            // seed, and from then on every sim tick comes from the relay's
            // release, everywhere. A network session's client always records
            // its own released commands (meta, tagged commands as the sim
            // sees them, footer): any client's file can be replayed.
            if (NetSession.Diagnostics == null)
            {
                NetSession.Diagnostics = Log.Info;
            }
            // A Verbose sink already installed by the caller is left alone.
            pendingSession.Verbose ??= Log.Debug;
            // The value is parsed with the invariant culture. An absent, unparsable, zero or
            // negative value leaves the budget at 0.
            if (long.TryParse(System.Environment.GetEnvironmentVariable("CYVANIA_NET_TICKS"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long budget) && budget > 0)
            {
                _netTickBudget = budget;
                Log.Info($"NTEST.2: this session runs to tick {budget} and then reports");
            }
            // Consumed even when it has no start payload, so the next scene load does not pick it
            // up again.
            PendingSession = null;
            if (pendingSession.Start is StartInfo start)
            {
                _net = pendingSession;
                _netSlot = pendingSession.MySlot;
                // A relay that clamps a value has quietly run a session
                // at something other than what its creator asked for. Reported
                // here, where this client still has a channel to the human.
                if (NetSpeed.WouldClamp(start.Speed))
                {
                    Log.Warn($"NET.5: relay announced speed {start.Speed}×, which is outside the usable range " +
                        $"[{NetSpeed.Min}, {NetSpeed.Max}] — pacing this session at {NetSpeed.Clamp(start.Speed)}× instead. " +
                        "A relay that validates its own limits cannot announce this, so the session is misconfigured or the frame was tampered with.");
                }

                _netSpeed = NetSpeed.Clamp(start.Speed);
                // A window of 0 or less becomes 1. The catch-up policy and the debt cap both scale
                // with this value.
                _netTickWindow = Math.Max(1, start.TickWindow);
                // A mission id of "m1" becomes "missions/m1.yaml".
                MissionPath = "missions/" + start.MissionId + ".yaml";
                _seed = start.Seed;
                Log.Info($"NET.5 lockstep ← relay: mission '{start.MissionId}', seed {start.Seed}, slot {_netSlot}, " +
                    $"window {_netTickWindow} ticks, speed {_netSpeed:F2}×");
            }
            else
            {
                Log.Error("NET.5: session handed over without a start payload — running single-player instead");
            }
        }
        _sea = GetNode<MeshInstance3D>("Sea");
        // This cast throws unless the Sea node's first active material is a ShaderMaterial.
        _oceanMaterial = (ShaderMaterial)_sea.GetActiveMaterial(0);
        Ocean.ApplyTo(_oceanMaterial);
        var sun = GetNode<DirectionalLight3D>("Sun");
        sun.RotationDegrees = new Vector3(-50f, -30f, 0f);

        _pingSound = GD.Load<AudioStreamWav>("res://audio/ping.wav");
        _explosionSound = GD.Load<AudioStreamWav>("res://audio/explosion.wav");
        _splashSound = GD.Load<AudioStreamWav>("res://audio/splash.wav");
        _groanSound = GD.Load<AudioStreamWav>("res://audio/groan.wav");

        _detection = DetectionLoader.LoadFile(DataPath("detection.yaml"));
        var ai = AiLoader.LoadFile(DataPath("ai.yaml"));
        MissionSpec mission = MissionCatalogue.LoadRelative(MissionPath);
        _mission = mission;
        // A biome is looked up only for a non-empty biome name. An unknown name yields null, just
        // like having no terrain_gen.
        _biome = mission.Map.TerrainGen is { Biome: { Length: > 0 } name } ? MissionCatalogue.Biomes.GetValueOrDefault(name) : null;
        _seaState = mission.Map.SeaState;
        Ocean.SetSeaState(_oceanMaterial, (float)_seaState);

        _sim = new Simulation(seed: _seed, detection: _detection, ai: ai, seaState: _seaState);
        // ToDictionary throws on two weapon files with the same id. Aircraft behave the same way.
        _weapons = Directory.GetFiles(DataPath("weapons"), "*.yaml")
            .Select(WeaponLoader.LoadFile)
            .ToDictionary(w => w.Id);
        foreach (string vesselPath in Directory.GetFiles(DataPath("vessels"), "*.yaml"))
        {
            VesselSpec loadedVessel = VesselLoader.LoadFile(vesselPath);
            // Vessels go through the indexer, so a duplicate id replaces the earlier file's spec
            // instead of throwing.
            _vesselSpecs[loadedVessel.Id] = loadedVessel;
        }
        _aircraftSpecs = Directory.GetFiles(DataPath("aircraft"), "*.yaml")
            .Select(AircraftLoader.LoadFile)
            .ToDictionary(a => a.Id);
        // The variant registry is optional. Only data and IO failures are absorbed; any other
        // exception stops the boot. Each domain starts on its declared default.
        try
        {
            _variants = VariantRegistry.LoadFile(DataPath("variants.yaml"));
            foreach (VariantRegistrySpec.DomainSpec dom in _variants.Domains)
            {
                _activeVariant[dom.Id] = dom.Default;
            }
        }
        catch (Exception ex) when (ex is DataException or IOException)
        {
            Log.Error($"variant registry unavailable: {ex.Message}");
            _variants = null;
        }
        // Spawn the whole roster, apply the picks, and resolve every
        // mission player slot to the entity it captains. Without this map a
        // net client drives hull 0 while the relay's ids are slot numbers.
        _humanPlayers = _playback?.NetHumans
            ?? (_net?.Start is StartInfo hs ? Math.Max(1, hs.Slots.Count(s => s.Name != null)) : 1);
        // Slot numbers are sorted ascending, and only named (human) seats are counted.
        _humanSlots = _playback?.NetHumanSlots
            ?? (_net?.Start is StartInfo hsl
                ? new List<int>(hsl.Slots.Where(s => s.Name != null).Select(s => s.Slot).OrderBy(s => s))
                : null);
        _vesselPicks = _playback?.NetSlotVessels
            ?? _net?.Start?.VesselPicks();
        // This must run after every spec dictionary is filled, since it spawns the roster from
        // them.
        _slotMap = MissionSetup.Apply(
            _sim, mission, _vesselSpecs, _weapons, _aircraftSpecs,
            _humanPlayers, _humanSlots, _vesselPicks);
        _objectiveTargetIds = MissionSetup.ObjectiveTargetIds(mission, _humanPlayers, _humanSlots);
        if (_net != null)
        {
            Log.Info($"M13.2b slot→entity map: {_slotMap}; this client (slot {_netSlot}) drives vessel id {PlayerVesselId}");
            // Each player slot now carries its chosen hull
            // — say which, so the boot line shows the per-slot lineup.
            Log.Info("M13.2c hulls: " + string.Join(", ", mission.PlayerSlots.Select((slot, i) =>
                $"slot {i} → {(_slotMap.HasHull(i) ? MissionSetup.SlotVessel(slot, _vesselPicks?.GetValueOrDefault(i)) : "none")}")));
        }

        SpawnProps(mission.Map.Props);
        SpawnTerrain(mission.Map.Terrain);
        SpawnNavPoints(mission.Map.NavPoints);
        SpawnFarSea();
        _sim.Tick();  // single shared source: see Simulation.TerrainSnapshot
        SpawnTerrainField(_sim.TerrainSnapshot());
        // Both snapshots start out equal, so the first rendered frame interpolates from a snapshot
        // to itself.
        _previous = _current = _sim.Snapshot();
        ConfigureObserver();

        // No recorder is made during playback, so a watched replay never writes a new file. The
        // net-only meta fields stay null in single-player.
        _recorder = _playback != null
            ? null
            : new ReplayRecorder(ProjectSettings.GlobalizePath("user://replays"), BuildInfo.Version, _mission.Id, MissionPath, _seed, _net?.Start?.Slots.Count, _net != null ? _humanPlayers : null, _net == null ? null : _humanSlots, _net == null ? null : _vesselPicks, HelmAssistOptions.CurrentFactor());
        if (_net != null && _recorder != null)
        {
            // Every command released into this simulation, stamped with the tick
            // it applied at: records the session's own stream, and nothing else.
            var recorder = _recorder;
            // In a net session this hook is the only path into the recorder. EnqueuePlayer returns
            // right after sending, so each command is recorded once, at the tick it applied.
            _net.CommandApplied = (tick, slot, command) => recorder.Record(tick, command, slot);
        }
        // A replay's meta line carries the slot count of the session it
        // was captured in. When the mission now declares a different count, the
        // seats it recorded no longer mean the vessels they meant. Say so,
        // rather than reporting a desync nobody can explain.
        if (_playback?.NetSlots is int recordedSlots && recordedSlots != mission.PlayerSlots.Count)
        {
            Log.Error($"PT.10/NET.7 playback: '{_playback.MissionId}' now declares {mission.PlayerSlots.Count} player " +
                $"slots but was recorded with {recordedSlots} — entity and objective ids have shifted, so this " +
                "re-run is NOT comparable to the recorded session");
        }

        // Prove the co-op spawn scaling direction — how many spawns
        // actually field at this human count of this mission.
        if (mission.Spawns.Any(s => s.MinPlayers > 1))
        {
            int active = MissionSetup.ActiveSpawns(mission, _humanPlayers).Count();
            Log.Info($"COOP.3 scaling: {_humanPlayers} human player(s) → {active}/{mission.Spawns.Count} spawns fielded");
        }

        // The vessel this client drives must be live: say what is wrong
        // rather than leaving every order silently without effect.
        if (!_current.Vessels.Any(v => v.Id == PlayerVesselId))
        {
            Log.Error($"NET.5/COOP.4/M13.2b: this client sits in slot {_netSlot} but the slot→entity map for mission " +
                $"'{mission.Id}' ({_slotMap}; {mission.PlayerSlots.Count} declared slot(s)) gives it vessel id " +
                $"{PlayerVesselId}, which is not in the water — there is no such hull, so no helm, gunnery or " +
                "dive order from this client can take effect");
        }

        // Apply the player's helm-assist difficulty to this
        // single-player session's own hull before the run begins. Multiplayer
        // sessions keep the stock hull.
        ApplyHelmAssist(mission);
        Log.Info($"boot OK — mission '{mission.DisplayName}' with {_current.Vessels.Length} vessels");
    }

    /// <summary>
    /// Install the player's helm-assist factor on this single-player
    /// session's own hull (in playback, the recording's factor). No-op at the "Off" setting (factor 1), in a
    /// multiplayer session (logged), or when there is no player vessel.
    /// </summary>
    private void ApplyHelmAssist(MissionSpec mission)
    {
        // A vessel id of 0 is treated as having no player vessel.
        int assistVesselId = PlayerVesselId;
        double factor = _playback?.HelmAssist ?? HelmAssistOptions.CurrentFactor();
        string label = _playback != null ? "as recorded" : HelmAssistOptions.CurrentLabel();
        // A factor of exactly 1.0 is the "Off" setting.
        if (factor == 1.0 || _sim.Crew.IsMultiplayer || assistVesselId == 0)
        {
            if (_sim.Crew.IsMultiplayer && factor != 1.0)
            {
                Log.Info("HELM.3b: helm assist '" + label + "' (x" + factor
                    + ") NOT applied — " + _sim.Crew.HumanPlayers + " humans are crewing this session, and the assist is refused in "
                    + "a genuinely multiplayer session (it would desync lockstep clients)");
            }
            return;
        }
        _sim.Enqueue(new SetHelmAssistCommand(assistVesselId, factor, mission, _sim.Crew));
        Log.Info("HELM.3b: helm assist '" + label + "' (x" + factor + ") applied to vessel "
            + assistVesselId + " — " + _sim.Crew);
    }

    public static string? PendingReplay { get; set; }

    public static string? FailedReplay { get; set; }

    private static string ResolveReplayPath(string value)
    {
        if (!value.StartsWith("user://") && !value.StartsWith("res://"))
        {
            return value;
        }
        return ProjectSettings.GlobalizePath(value);
    }

    /// <summary>
    /// The mission's scene is ending (a scene change or the game quitting): the recording gets its
    /// footer, so it can be verified.
    /// </summary>
    public override void _ExitTree()
    {
        if (_sim != null && _current != null)
        {
            _recorder?.Close(_current.Tick, _sim.StateHash());
        }
    }

    /// <summary>
    /// Observer and playback input is refused and counted. In a net session input goes to the
    /// relay, and the local sim only sees it once it is released. Otherwise it is recorded at the
    /// current tick and queued on the local sim.
    /// </summary>
    private void EnqueuePlayer(SimCommand command)
    {
        CommandRoute route = CommandFunnel.Route(_playback != null, _net != null);
        if (route == CommandRoute.RefusedObserving)
        {
            NoteRefusedObserverInput(command);
            return;
        }

        if (route == CommandRoute.SentToRelay && _net != null)
        {
            // Lockstep: the runner queues it for the next tick window, and the
            // relay releases it back to every client stamped with the tick it
            // applies at. The local sim sees it through Poll, a window later.
            try
            {
                _net.SendCommand(command);
            }
            catch (UnknownCommandException ex)
            {
                // A command that cannot be sent is dropped and is not retried.
                Log.Error("NET.5: command not sendable, dropped — " + ex.Message);
            }
            return;
        }

        // The tick is 0 before the first snapshot exists.
        _recorder?.Record(_current?.Tick ?? 0L, command);
        _sim.Enqueue(command);
    }

    /// <summary>
    /// A relayed command applies only when its slot owns what it names: the hull (or the
    /// launching carrier) must be the slot's own, and a wing must fly on that hull's side. Decided
    /// from the shared sim state alone, so every client drops the same commands.
    /// </summary>
    public static bool ValidateRemoteCommand(Simulation sim, SlotEntityMap slots, int slot, SimCommand command, out string invalid)
    {
        invalid = "";
        // The wire names of the command's fields: "vessel", "carrier" or "wing" say what it drives.
        var fields = CommandSerializer.Serialize(command);
        if (fields == null)
        {
            invalid = $"{command.GetType().Name} has no wire form";
            return false;
        }
        if ((fields.GetValueOrDefault("vessel") ?? fields.GetValueOrDefault("carrier")) is int vessel
            && !VesselOwnership.IsOwnVessel(slot, slots, vessel))
        {
            invalid = $"{command.GetType().Name} for vessel {vessel}, which slot {slot} does not own";
            return false;
        }
        if (fields.GetValueOrDefault("wing") is int wing)
        {
            SimSnapshot world = sim.Snapshot();
            int own = VesselOwnership.OwnVesselId(slot, slots);
            int? side = world.Vessels.FirstOrDefault(v => v.Id == own)?.Side;
            if (!world.Aircraft.Any(a => a.WingId == wing && a.Side == side))
            {
                invalid = $"{command.GetType().Name} for wing {wing}, which is not on slot {slot}'s side";
                return false;
            }
        }
        return true;
    }

    private void AdvancePlayback(double delta)
    {
        if (_playbackDone)
        {
            return;
        }

        long target = _playback!.TargetTick;
        if (_playbackFast)
        {
            // Every intermediate tick is stepped, so _previous ends as the tick just before the
            // target.
            while (_current.Tick < target)
            {
                _previous = _current;
                _current = ReplayObserver.Step(_playback, _sim, _current.Tick);
            }
        }
        else
        {
            ObserverFrame();
            // The observer's clock rolls into ticks here, through the same
            // pump path interactive play uses, so playback stays on the
            // recorded session's own tick boundaries.
            _observer.Advance(_pump, delta, _playback, _sim, _current.Tick, nextSnapshot =>
            {
                _previous = _current;
                _current = nextSnapshot;
                SpawnGunFireVfx();
            });
        }

        // This is checked after both the fast and the paced path, and it runs FinishPlayback once.
        if (_current.Tick >= target)
        {
            FinishPlayback();
        }
    }

    private void FinishPlayback()
    {
        if (_playbackDone)
        {
            return;
        }

        // Set first, so any later call returns at once.
        _playbackDone = true;
        ulong finalHash = _sim.StateHash();
        // With no footer this stays false. A headless run then exits 1 even when the harness
        // passes.
        bool match = false;
        if (_playback!.StateHash is ulong recorded)
        {
            match = finalHash == recorded;
            Log.Info($"PT.10 replay verify @tick {_current!.Tick}: {(match ? "MATCH" : "MISMATCH")} — " +
                $"recorded={recorded:x16} replayed={finalHash:x16} " +
                $"({_playback.CommandCount} cmds replayed, {_playback.SkippedCount} skipped)");
        }
        else
        {
            Log.Info($"PT.10 replay: no footer — ran {_playback.CommandCount} cmds to tick {_current!.Tick}, " +
                $"final hash {finalHash:x16} (UNVERIFIABLE — recording ended before its footer)");
        }

        // A test can inspect the verification outcome instead of parsing
        // a log line.
        string? resultFile = System.Environment.GetEnvironmentVariable("CYVANIA_REPLAY_RESULT");
        if (resultFile != null)
        {
            // The line reads "<verdict> tick=<n> recorded=<16 hex digits or none> replayed=<16 hex
            // digits>".
            string verdict = _playback.StateHash == null ? "unverifiable" : (match ? "match" : "mismatch");
            string expected = _playback.StateHash is ulong r ? r.ToString("x16") : "none";
            try
            {
                File.WriteAllText(resultFile, $"{verdict} tick={_current!.Tick} recorded={expected} replayed={finalHash:x16}\n");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Error($"replay result write failed: {ex.Message}");
            }
        }

        // The harness is evaluated even when the hash already mismatched.
        bool harnessPassed = ObserverHarnessPassed();
        if (_playbackFast || ObserverHeadless)
        {
            // Exit code 0 needs both a matching hash and a passing harness. Windowed playback
            // keeps running.
            GetTree().Quit(match && harnessPassed ? 0 : 1);
        }
    }

    public static NetSession? PendingSession { get; set; }

    public bool NetActive => _net != null;

    /// <summary>Connection state for the menu and the session log reader; null without a session.</summary>
    public NetState? NetSessionState => _net?.State;

    /// <summary>True once a network session has frozen.</summary>
    public bool NetFrozen => _net is { State: NetState.Frozen };

    /// <summary>The failure text for the log reader, empty otherwise.</summary>
    public string NetError() => _net?.Error ?? "";

    /// <summary>Label text for the disconnect notice.</summary>
    public string NetDisconnectNoticeText() => _netDisconnect.Text;

    /// <summary>True once the session's disconnect notice has fired.</summary>
    public bool NetDisconnected => _netDisconnect.Fired;

    /// <summary>The time controls are refused in a net session — a shared tick window is not one we can pace.</summary>
    private bool TimeControlLocked => _net != null;

    /// <summary>
    /// Per frame: poll, the load signal, the held helm flush, the wall-clock timing, and the state
    /// checks. Then the released-tick pump, catch-up, the behind/caught-up log, the debt cap, and
    /// the budget finish.
    /// </summary>
    private void AdvanceLockstep(double delta)
    {
        NetSession net = _net!;
        // Built on the first lockstep frame. The budget in force at that moment is fixed for the
        // whole run.
        NetRunStop run = _netRun ??= new NetRunStop(_netTickBudget);
        // Polled first, so the state, the open window and the released tick reflect this frame's
        // traffic.
        net.Poll();

        // The mission has finished setting up AND a frame has been
        // drawn over it. Reported once, on the main thread.
        if (_netLoadSignal.OnFrame())
        {
            Log.Info($"NET.11: mission loaded and a frame drawn at tick {_current.Tick} — telling the relay");
            net.SendLoaded();
        }

        // Held helm input is flushed as one heading order per open window.
        if (_headingOrders.TryFlush(net.OpenWindow, out double sentHeading))
        {
            // At most one heading order is sent per open window, however many helm inputs were
            // held.
            EnqueuePlayer(new SetHeadingCommand(PlayerVesselId, sentHeading));
        }

        ulong nowUsec = Time.GetTicksUsec();
        // This is wall-clock time between lockstep frames, used only by catch-up. On the first
        // frame, or when the clock has not moved on, the engine delta is used instead.
        double elapsed = _lockstepFrameUsec == 0 || nowUsec <= _lockstepFrameUsec
            ? delta
            : (nowUsec - _lockstepFrameUsec) / 1_000_000.0;
        _lockstepFrameUsec = nowUsec;

        // Report a dropped connection once; Frozen keeps its own message.
        if (_netDisconnect.Observe(net.State, net.Error) && !_netDisconnect.Frozen)
        {
            Log.Error(_netDisconnect.LogLine(_current.Tick, _netSlot));
        }

        // A frozen session never advances again. The desync is logged once, and a budgeted run is
        // reported as "desync" once.
        if (net.State == NetState.Frozen)
        {
            if (!_netFrozenLogged)
            {
                _netFrozenLogged = true;
                Log.Error($"NET.5 DESYNC @tick {_current.Tick} — session frozen: {net.Error ?? "hash divergence"}");
                if (_netTickBudget > 0)
                {
                    FinishNetRun("desync");
                }
            }
            return;
        }

        // A budgeted run that loses its connection is finished with the disconnect reason.
        if (net.State == NetState.Error)
        {
            if (_netTickBudget > 0)
            {
                FinishNetRunDisconnected(_netDisconnect.Reason);
            }
            return;
        }

        // A tick-driven run ends where its budget says; an undriven
        // run stops advancing once the mission has an outcome.
        if (run.Driven)
        {
            // A run that was driven by its budget and has ended stops here, even though the relay
            // may keep releasing ticks.
            if (run.Ended)
            {
                FinishNetRun("complete");
                return;
            }
        }
        else if (_outcome != MissionOutcome.InProgress)
        {
            return;
        }

        // Connecting, holding and finished states render but do not step.
        if (net.State != NetState.Playing)
        {
            return;
        }

        // A standing budget end is reported once, here where it becomes known.
        if (run.ObserveStandingTick(_current.Tick))
        {
            Log.Info($"NTEST.2 net run ends at tick {run.EndTick} ({run.Reason}) for slot {_netSlot} — " +
                $"the tick budget was already spent before lockstep produced a tick");
        }

        // The per-tick release gate AND the run's stop, decided once.
        bool Advance() => net.CanAdvance(_current.Tick + 1) && run.MayAdvanceTo(_current.Tick + 1);

        // Commands stamped for the next tick are drained into the sim before it ticks, so every
        // client applies them at the same tick. The budget is checked against the outcome seen by
        // the run's reference vessel.
        SimSnapshot StepNetworkTick()
        {
            _previous = _current;
            net.DrainInto(_sim, _slotMap, _current.Tick);
            _sim.Tick();
            _current = _sim.Snapshot();
            SpawnGunFireVfx();
            if (run.Driven && !run.Ended)
            {
                run.Observe(_current.Tick, MissionTracker.Evaluate(_current, NetRunReferenceVesselId, _objectiveTargetIds, _mission) != MissionOutcome.InProgress);
                if (run.Ended)
                {
                    Log.Info($"NTEST.2 net run ends at tick {run.EndTick} ({run.Reason}) for slot {_netSlot}");
                }
            }
            // The hash is taken after the tick's snapshot, so _lastSentHashTick matches the state
            // it digests.
            if (_current.Tick % HashIntervalTicks == 0)
            {
                _lastSentHash = _sim.StateHash();
                _lastSentHashTick = _current.Tick;
                net.SendHash(_current.Tick, _lastSentHash);
            }
            return _current;
        }

        // Normal lockstep pace: ticks only come from a release, never from a
        // timer, so a slow client waits instead of diverging.
        _pump.Drain(delta * _netSpeed, Advance, StepNetworkTick);

        // A client that fell behind converges at CatchUpPolicy's
        // ceiling rather than stalling — still tick by tick, still inside
        // released windows. Determinism forbids skipping a tick, so
        // convergence is a ceiling on how quickly an existing loop runs.
        CatchUpPolicy catchUp = new(_netTickWindow, _netSpeed);
        // Returns how many extra ticks it ran. That count only feeds the log line below.
        int caught = _pump.CatchUp(catchUp, elapsed, () => net.ReleasedThroughTick - _current.Tick, Advance, StepNetworkTick, null);

        // Say when, and whether, the client is behind and how far
        // behind — only on a change, never per frame.
        long behindBy = net.ReleasedThroughTick - _current.Tick;
        // Logs a transition only. It stays quiet once the run has ended, finished, or the session
        // itself is finished.
        if (!run.Ended && !_netRunFinished && !net.Finished && (behindBy > catchUp.ThresholdTicks) != _catchingUp)
        {
            _catchingUp = !_catchingUp;
            net.Verbose?.Invoke(
                _catchingUp
                    ? $"[net] behind: {behindBy} ticks released and unsimulated after this frame (> {catchUp.ThresholdTicks}), {caught} catch-up ticks run"
                    : $"[net] caught up: {behindBy} ticks released and unsimulated after this frame, {caught} catch-up ticks run");
        }

        // A pause held while a window is closed must not pile up into a dump
        // when the next tick is finally released.
        _pump.CapDebt(1.0 / Scenario.TicksPerSecond * _netTickWindow * 2.0 * _netSpeed);

        // A budget end reached during this frame's pumping is reported here. Other end reasons are
        // handled at the top of the next frame.
        if (run.Ended && run.Reason == "budget")
        {
            FinishNetRun("complete");
        }
    }

    /// <summary>
    /// A budgeted net run is over. Its result line goes to the file CYVANIA_NET_RESULT
    /// names (when set and not empty), once, and the game quits: 0 for a completed run, 1 otherwise.
    /// </summary>
    private void FinishNetRun(string outcome, string status = "ended", string? reason = null)
    {
        if (_netRunFinished)
        {
            return;
        }

        _netRunFinished = true;
        string line = NetRunStop.ResultLine(status, _current.Tick, _sim.StateHash(), _netSlot,
            _net?.DroppedCommandCount ?? 0, _net?.HeldCommandCount ?? 0, outcome, _mission.Id, _seed, reason);
        Log.Info("NTEST.2 net run result: " + line.TrimEnd());
        string? resultFile = System.Environment.GetEnvironmentVariable("CYVANIA_NET_RESULT");
        if (!string.IsNullOrEmpty(resultFile))
        {
            try
            {
                File.WriteAllText(resultFile, line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Error($"NTEST.2 net run result write failed: {ex.Message}");
            }
        }
        // The relay learns this seat is done, so its leaving does not cut the partner's run short.
        _net?.Finish(_outcome == MissionOutcome.Won ? "won" : "lost");
        GetTree().Quit(outcome == "complete" ? 0 : 1);
    }

    /// <summary>A budgeted net run that lost its connection: the result line carries the reason.</summary>
    private void FinishNetRunDisconnected(string reason) =>
        FinishNetRun(NetRunStop.DisconnectedStatus, NetRunStop.DisconnectedStatus, reason);

    /// <summary>Whether the session is holding for the load signal.</summary>
    public bool NetHoldingForLoad => _net?.HoldingForLoad ?? false;

    /// <summary>Commands awaiting the next window close.</summary>
    public int NetHeldOrders => _net?.HeldCommandCount ?? 0;
}
