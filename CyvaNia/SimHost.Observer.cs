using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Godot;
using CyvaNia.Sim;
using CyvaNia.Sim.Commands;
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Entities;

namespace CyvaNia;

public partial class SimHost : Node3D
{
    /// <summary>
    /// Where the sea view is anchored: the camera rig while observing, otherwise the
    /// player's own vessel (null when neither exists).
    /// </summary>
    private Vector3? SeaAnchor()
    {
        // While observing, the camera rig wins over the player's vessel, even if that vessel has a
        // node.
        if (IsObserving
            && GetNodeOrNull<Node3D>("CameraRig") is { } rig) return rig.Position;
        return _vesselNodes.TryGetValue(PlayerVesselId, out var node) ? node.Position : null;
    }

    public bool IsObserving => _playback != null;

    /// <summary>The observer's play/pause state.</summary>
    public bool ObserverPaused => _observer.Paused;

    /// <summary>The observer's current playback speed.</summary>
    public int ObserverSpeed => _observer.Speed;

    /// <summary>The tick the playback has reached.</summary>
    public long PlaybackTick => _current?.Tick ?? 0;

    /// <summary>
    /// Zero when not observing.
    /// </summary>
    public long PlaybackTargetTick => _playback?.TargetTick ?? 0;

    /// <summary>True once playback is done.</summary>
    public bool PlaybackEnded => _playbackDone;

    /// <summary>Count of live commands refused during observing.</summary>
    public long RefusedObserverInput => _refusedObserverInput;

    private bool ObserverHeadless => _observerHeadless;

    /// <summary>Toggles playback pause. Only has an effect while observing.</summary>
    public bool ToggleObserverPause() => IsObserving && _observer.TogglePause();

    /// <summary>
    /// A live command arrived while observing. It is dropped: a replay takes only its recorded
    /// stream. Logged once at info, then counted, so a flood of input cannot become a flood of log.
    /// </summary>
    private void NoteRefusedObserverInput(SimCommand command)
    {
        _refusedObserverInput++;
        // The count is bumped before the test so that exactly the first refusal is logged.
        if (_refusedObserverInput == 1)
            Log.Info($"OBS.3: live input refused while observing ({command.GetType().Name}) — a replay takes only its recorded stream");
    }

    public void OrderDepthState(int vesselId, int order, double depth)
    {
        EnqueuePlayer(new SetDepthOrderCommand(vesselId, (DepthOrder)order, depth));
    }

    public void OrderDefend(int vesselId)
    {
        EnqueuePlayer(new SetDefendOrderCommand(vesselId));
    }

    /// <summary>Puts each listed hardpoint on the target: fire mode first, then the designation.</summary>
    public void OrderAttack(int vesselId, Godot.Collections.Array hardpointIds, int targetId)
    {
        // Each hardpoint's two commands are enqueued as a pair, with the fire mode ahead of its
        // designation.
        foreach (Variant id in hardpointIds)
        {
            string hardpointId = id.AsString();
            EnqueuePlayer(new SetFireModeCommand(vesselId, hardpointId, FireMode.Targeted));
            EnqueuePlayer(new DesignateTargetCommand(vesselId, hardpointId, targetId));
        }
    }

    /// <summary>The vessel's simulation position, or <c>valid = false</c> when it is unknown.</summary>
    public Godot.Collections.Dictionary GetVesselPosition(int vesselId)
    {
        var vessel = _current?.Vessels.FirstOrDefault(v => v.Id == vesselId);
        if (vessel != null)
            return new Godot.Collections.Dictionary { ["valid"] = true, ["x"] = vessel.X, ["y"] = vessel.Y };
        return new Godot.Collections.Dictionary { ["valid"] = false };
    }

    /// <summary>Whether <paramref name="vesselId"/>'s spec carries a dive capability.</summary>
    public bool VesselCanDive(int vesselId)
    {
        var vessel = _current?.Vessels.FirstOrDefault(x => x.Id == vesselId);
        return vessel != null && _vesselSpecs[vessel.SpecId].Dive != null;
    }

    /// <summary>The pointer ray projected onto the sea plane, in simulation coordinates
    /// (x = east, y = north); <c>valid</c> is false when the ray never reaches the sea.</summary>
    public Godot.Collections.Dictionary ScreenToSeaAnyZoom(Vector2 screenPos)
    {
        var hit = new Godot.Collections.Dictionary { ["valid"] = false, ["x"] = 0.0, ["y"] = 0.0 };
        var camera = GetViewport().GetCamera3D();
        if (camera == null) return hit;
        var from = camera.ProjectRayOrigin(screenPos);
        var dir = camera.ProjectRayNormal(screenPos);
        // Near-horizontal rays would put the hit point far out on the plane, so anything shallower
        // than −0.02 is refused.
        if (dir.Y > -0.02f) return hit; // parallel to, or climbing away from, the sea — no answer
        // The sea is taken as the plane Godot Y = 0. t is the ray length to reach it from the
        // camera's height.
        float t = -from.Y / dir.Y;
        var world = from + dir * t;
        hit["valid"] = true;
        hit["x"] = world.X;   // +x = east
        hit["y"] = -world.Z;  // simulation-plane y = north = -Godot-z
        return hit;
    }

    /// <summary>What a click lands on: the nearest hostile hull's id within a zoom-scaled screen
    /// radius of the pointer, or empty. Hostile means "not the player's side"; with side 0
    /// anything but the player's own vessel counts.</summary>
    public Godot.Collections.Dictionary PickHostile(Vector2 screenPos)
    {
        var result = new Godot.Collections.Dictionary();
        var camera = GetViewport().GetCamera3D();
        if (camera == null || _current is null) return result;
        int playerSide = PlayerSide();
        float best = float.MaxValue;
        foreach (var vessel in _current.Vessels)
        {
            // A vessel with side 0 counts as hostile whatever the player's side is, as does
            // everything when the player's side is 0.
            bool hostile = Iff.Hostile(playerSide, vessel.Side);
            if (vessel.Id == PlayerVesselId || !hostile || !_vesselNodes.TryGetValue(vessel.Id, out var node)) continue;
            // UnprojectPosition also returns a screen point for positions behind the camera, so
            // those must be skipped first.
            if (camera.IsPositionBehind(node.GlobalPosition)) continue;
            float d = camera.UnprojectPosition(node.GlobalPosition).DistanceTo(screenPos);
            float radius = VesselPickRadiusPx * PickRadiusScale(camera);
            // Strict less-than keeps the first vessel found when two are equally close. Only hulls
            // within 40 px, scaled by zoom, can win.
            if (d <= radius && d < best)
            {
                best = d;
                result["id"] = vessel.Id;
            }
        }
        return result;
    }

    /// <summary>One row per weapon mount of the vessel, for the HUD; empty when the vessel or its mounts are unknown.</summary>
    public Godot.Collections.Array GetVesselMounts(int vesselId)
    {
        var mounts = new Godot.Collections.Array();
        var vessel = _current?.Vessels.FirstOrDefault(v => v.Id == vesselId);
        // A default ImmutableArray throws on enumeration, so IsDefaultOrEmpty is checked rather
        // than Length.
        if (vessel == null || vessel.Mounts.IsDefaultOrEmpty) return mounts;
        foreach (var mount in vessel.Mounts)
        {
            mounts.Add(new Godot.Collections.Dictionary
            {
                ["hardpoint_id"] = mount.HardpointId,
                ["weapon_id"] = mount.WeaponId,
                ["weapon_type"] = mount.WeaponType,
                ["mode"] = mount.Mode.ToString(),
                ["designated_target"] = mount.DesignatedTargetId,
                ["disabled"] = mount.Disabled,
                ["can_engage_air"] = mount.CanEngageAir,
                ["can_engage_surface"] = mount.CanEngageSurface,
            });
        }
        return mounts;
    }

    /// <summary>Draws (or hides) the dashed route at sea level from the vessel through the
    /// given waypoints and, when valid, on to the cursor.</summary>
    public void UpdateRoutePreview(bool show, int vesselId, Godot.Collections.Array points,
        bool cursorValid, double cursorX, double cursorY)
    {
        EnsureRouteNodes();
        // EnsureRouteNodes must run first, because hiding the preview touches _routeDashes even on
        // the early return.
        if (!show || !_vesselNodes.TryGetValue(vesselId, out var vesselNode)) { _routeDashes!.Visible = false; return; }
        var path = new List<Vector3>();
        // Every dash sits at height 2, so the vessel's own depth does not tilt the first segment.
        var start = vesselNode.GlobalPosition; start.Y = 2f;
        path.Add(start);
        // Waypoints arrive in sim coordinates (y = north) and are flipped to Godot −Z here.
        foreach (Variant p in points) { var v = p.AsVector2(); path.Add(new Vector3(v.X, 2f, -v.Y)); }
        if (cursorValid) path.Add(new Vector3((float)cursorX, 2f, (float)-cursorY));
        var mm = _routeDashes!.Multimesh;
        int n = 0;
        // Dashes stop at the multimesh's InstanceCount; the rest of a long route is simply not
        // drawn.
        for (int s = 0; s + 1 < path.Count && n < mm.InstanceCount; s++)
        {
            Vector3 a = path[s], b = path[s + 1];
            int steps = Mathf.Max(1, (int)(a.DistanceTo(b) / RouteDashSpacing));
            // i runs to steps inclusive, so each segment places steps + 1 dashes and shared
            // waypoints get two. With a spacing of 25, a 100-unit leg gives dashes at 0, 25, 50,
            // 75 and 100.
            for (int i = 0; i <= steps && n < mm.InstanceCount; i++, n++)
                mm.SetInstanceTransform(n, new Transform3D(Basis.Identity, a.Lerp(b, (float)i / steps)));
        }
        // Instances past n keep stale transforms from a longer earlier route, so only the first n
        // are shown.
        mm.VisibleInstanceCount = n;
        _routeDashes.Visible = n > 0;
    }

    private void EnsureRouteNodes()
    {
        if (_routeDashes != null) return;
        // TopLevel makes the instance ignore SimHost's transform, since dash positions are global
        // ones.
        _routeDashes = new MultiMeshInstance3D
        {
            Multimesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                Mesh = new SphereMesh { Radius = 3.2f, Height = 6.4f, RadialSegments = 6, Rings = 3 },
                InstanceCount = RouteDashCount,
            },
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = new Color(0.45f, 0.9f, 1f, 0.85f),
            },
            Visible = false,
            TopLevel = true,
        };
        AddChild(_routeDashes);
    }

    /// <summary>Launches a wing from the carrier with an order at (x, y), on the carrier's side
    /// (side 1 when the carrier is unknown or sideless).</summary>
    public void OrderLaunchWingFrom(int carrierId, string aircraftId, int count, int orderKind, double x, double y)
    {
        var kind = orderKind == 1 ? WingOrderKind.FlyTo : WingOrderKind.Orbit;
        // An unknown carrier yields side 0, which is then sent as side 1.
        int side = _current?.Vessels.FirstOrDefault(v => v.Id == carrierId)?.Side ?? 0;
        EnqueuePlayer(new LaunchWingCommand(carrierId, aircraftId, count, side == 0 ? 1 : side, new WingOrder(kind, x, y)));
    }

    public void OrderRecallWing(int wingId)
    {
        EnqueuePlayer(new RecallWingCommand(wingId));
    }

    public void OrderSetWingRoute(int wingId, Godot.Collections.Array points)
    {
        // Points are passed in sim x/y as given. Unlike the preview, there is no flip here.
        var route = new List<(double, double)>(points.Count);
        foreach (Variant p in points)
        {
            var v = p.AsVector2();
            route.Add((v.X, v.Y));
        }
        EnqueuePlayer(new SetWingRouteCommand(wingId, route));
    }

    private MountSnapshot? PlayerMountSnapshot(string hardpointId)
    {
        var player = _current.Vessels.FirstOrDefault(v => v.Id == PlayerVesselId);
        if (player == null || player.Mounts.IsDefaultOrEmpty) return null;
        return player.Mounts.FirstOrDefault(m => m.HardpointId == hardpointId);
    }

    public Node3D? GetPlayerVesselNode() => _vesselNodes.GetValueOrDefault(PlayerVesselId);

    public float SampleWaveHeight(Vector2 xz) => Ocean.SampleHeight(xz, _renderTime);

    /// <summary>Bearing and range from the player's vessel to the nearest hostile vessel, plus the
    /// bearing that intercepts it at the player's torpedo speed (the plain bearing when no
    /// intercept exists). Empty when there is no snapshot, the player is deeper than
    /// <c>ScopeMaxDepth</c>, no hostile exists, or the player carries no torpedo.</summary>
    public Godot.Collections.Dictionary GetAimingSolution()
    {
        if (_current is null) return new Godot.Collections.Dictionary();
        var player = _current.Vessels.FirstOrDefault(v => v.Id == PlayerVesselId);
        // Below ScopeMaxDepth no solution is offered, even when a hostile and a torpedo exist.
        if (player == null || player.Depth > ScopeMaxDepth) return new Godot.Collections.Dictionary();
        var target = _current.Vessels
            .Where(v => v.Id != PlayerVesselId && HostileToPlayer(v))
            .OrderBy(v => Sq(v.X - player.X) + Sq(v.Y - player.Y))
            .FirstOrDefault();
        double? torpedoSpeed = TorpedoSpeedFor(player.SpecId);
        if (target == null || !torpedoSpeed.HasValue) return new Godot.Collections.Dictionary();

        double dx = target.X - player.X;
        double dy = target.Y - player.Y;
        // Heading is read as an angle from +x (east) toward +y (north), the same convention
        // Atan2(dy, dx) uses for the returned bearings.
        double vx = target.Speed * Math.Cos(target.Heading);
        double vy = target.Speed * Math.Sin(target.Heading);
        double qa = vx * vx + vy * vy - torpedoSpeed.Value * torpedoSpeed.Value;
        double qb = 2.0 * (dx * vx + dy * vy);
        double qc = dx * dx + dy * dy;
        double fireBearing = Math.Atan2(dy, dx);
        double discriminant = qb * qb - 4.0 * qa * qc;
        // qa near zero means target and torpedo speeds match. The quadratic then degenerates and
        // the plain bearing is returned.
        if (Math.Abs(qa) > 1e-9 && discriminant >= 0.0)
        {
            // Solves |D + V·t| = s·t for t, i.e. (V·V − s²)t² + 2(D·V)t + D·D = 0. When the
            // torpedo is faster, qa < 0 and this root is the single positive one. When the target
            // is faster, both roots share a sign and this one is the earlier.
            double t = (-qb - Math.Sqrt(discriminant)) / (2.0 * qa);
            // The later root is tried only when the first is negative. If both are negative, t
            // stays negative and the plain bearing is kept.
            if (t < 0.0) t = (-qb + Math.Sqrt(discriminant)) / (2.0 * qa);
            // Example: target 1000 east, moving north at 10, torpedo at 20. Then qa = −300, qb =
            // 0, qc = 1e6 and t ≈ 57.7, so the aim point is (1000, 577) and the fire bearing is
            // about 0.52 rad instead of 0.
            if (t > 0.0) fireBearing = Math.Atan2(dy + vy * t, dx + vx * t);
        }
        return new Godot.Collections.Dictionary
        {
            ["target_bearing"] = Math.Atan2(dy, dx),
            ["range"] = Math.Sqrt(qc),
            ["fire_bearing"] = fireBearing,
        };
    }

    private static double Sq(double v) => v * v;

    /// <summary>Speed of the first torpedo mounted on the spec's hardpoints, if any.</summary>
    private double? TorpedoSpeedFor(string specId)
    {
        foreach (var hardpoint in _vesselSpecs[specId].Hardpoints)
        {
            if (hardpoint.Mounted != null && _weapons.TryGetValue(hardpoint.Mounted, out var weapon)
                && weapon.Torpedo is { } torpedo)
                return torpedo.Speed;
        }
        return null;
    }

    /// <summary>The scene node for a vessel, instantiated on first sight with its engine sound
    /// and its livery (the player's profile, or the spec's faction palette).</summary>
    private Node3D NodeFor(VesselSnapshot vessel)
    {
        // Nodes are cached by vessel id; a second call never reloads the scene.
        if (_vesselNodes.TryGetValue(vessel.Id, out var existing)) return existing;

        string scenePath = _modelSceneOverride.TryGetValue(vessel.SpecId, out var overridePath)
            ? overridePath
            : "res://vessels/" + vessel.SpecId + ".tscn";
        var node = GD.Load<PackedScene>(scenePath).Instantiate<Node3D>();
        AddChild(node);
        if (vessel.Id == PlayerVesselId) node.AddToGroup("flagship");

        if (!_vesselSpecs[vessel.SpecId].IsEmplacement)
        {
            var loop = GD.Load<AudioStreamWav>("res://audio/engine_loop.wav");
            loop.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
            loop.LoopEnd = loop.Data.Length / 2;
            var engine = new AudioStreamPlayer3D
            {
                Stream = loop,
                MaxDistance = 1500f,
                Autoplay = true,
                VolumeDb = -60f,
                Bus = "SFX",
            };
            node.AddChild(engine);
            _engineSounds[vessel.Id] = engine;
        }

        if (vessel.Id == PlayerVesselId)
        {
            Profile.ApplyTo(node);
        }
        else
        {
            if (FactionPalettes.TryGetValue(vessel.SpecId, out var palette))
                node.Call("set_palette", palette.Primary, palette.Secondary);
            // Side > 0 keeps sideless vessels without the insignia even when PlayerSide() is 0.
            if (vessel.Side > 0 && vessel.Side == PlayerSide())
                Profile.ApplyInsignia(node);
        }
        _vesselNodes[vessel.Id] = node;
        return node;
    }

    private VesselSnapshot? FindInPrevious(int id)
    {
        foreach (var vessel in _previous.Vessels)
            if (vessel.Id == id) return vessel;
        return null;
    }

    // --- axis conversion ---
    // Sim east (x) → Godot +X; Sim north (y) → Godot -Z; Sim depth → Godot -Y.
    private static Vector3 ToGodot(VesselSnapshot v) => new((float)v.X, (float)-v.Depth, (float)-v.Y);

    private static string DataPath(string relative) => GamePaths.DataPath(relative);

    // --- playback observing ---

    private void ConfigureObserver()
    {
        if (_playback == null) return;
        bool headless = DisplayServer.GetName() == "headless";

        // CYVANIA_REPLAY_SPEED must be one of the offered speeds; a bad value fails a headless run.
        string? speedSpec = System.Environment.GetEnvironmentVariable("CYVANIA_REPLAY_SPEED");
        if (speedSpec is { Length: > 0 })
        {
            if (int.TryParse(speedSpec, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)
                && _observer.SetSpeed(n))
            {
                // A valid speed in a headless run switches off flat-out playback, so the harness
                // is paced.
                if (headless) { _playbackFast = false; _observerHeadless = true; }
            }
            else
            {
                Log.Error($"OBS.3: CYVANIA_REPLAY_SPEED='{speedSpec}' is not an offered speed " +
                    $"({string.Join("/", ReplayObserver.OfferedSpeeds)}) — " +
                    (headless ? "failing the run (exit 1)" : "ignored"));
                // Outside headless, a bad value is only logged; the run keeps its current speed.
                _observerHarnessFailed = headless;
            }
        }

        string? pauseSpec = System.Environment.GetEnvironmentVariable("CYVANIA_REPLAY_PAUSE");
        if (pauseSpec is { Length: > 0 })
        {
            string[] parts = pauseSpec.Split(':');
            if (parts.Length == 2
                && long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long atTick)
                && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int frames)
                && atTick >= 0 && frames > 0)
            {
                _pauseHarnessTick = atTick;
                _pauseHarnessFrames = frames;
            }
            else
            {
                Log.Error($"OBS.3: CYVANIA_REPLAY_PAUSE='{pauseSpec}' is not <tick>:<frames> — " +
                    (headless ? "failing the run (exit 1)" : "ignored"));
                _observerHarnessFailed = headless;
            }
        }
        _observerAuditRequest = System.Environment.GetEnvironmentVariable("CYVANIA_OBSERVER_AUDIT");
        // The audit runs on the third ObserverFrame after setup. −1 means none is requested.
        _observerAuditCountdown = _observerAuditRequest is { Length: > 0 } ? 3 : -1;
        if (_observerAuditCountdown > 0)
            GetWindow().Size = (Vector2I)UiAudit.ReferenceViewport(_observerAuditRequest);

        // The pause harness and the audit only run in paced playback. Asking for them in a
        // flat-out run fails it instead of passing silently.
        if (_playbackFast && ((_pauseHarnessTick >= 0) || _observerAuditCountdown > 0))
        {
            Log.Error("OBS.3: CYVANIA_REPLAY_PAUSE / CYVANIA_OBSERVER_AUDIT need a valid " +
                $"CYVANIA_REPLAY_SPEED ({string.Join("/", ReplayObserver.OfferedSpeeds)}) — " +
                "a flat-out headless run never runs them; failing the run (exit 1)");
            _observerHarnessFailed = true;
        }

        // A paced observer takes its playback controls through ObserverInput.
        if (!_playbackFast)
            AddChild(new ObserverInput { Name = "ObserverInput" });

        Log.Info($"OBS.3 observing: {(_playbackFast ? "flat-out (headless verify)" : $"paced at {_observer.Speed}×")}" +
            $"{(_pauseHarnessTick >= 0 ? $", pause harness at tick {_pauseHarnessTick} for {_pauseHarnessFrames} frames" : "")}");
    }

    /// <summary>
    /// Per-frame observer hooks: the pause harness (pause at a tick, check for the requested
    /// number of frames that the tick does not move, then resume) and the audit of the
    /// observing surface once its countdown runs out.
    /// </summary>
    private void ObserverFrame()
    {
        if (_pauseHarnessTick >= 0 && !_pauseHarnessDone)
        {
            if (_pauseHarnessHeldAt < 0)
            {
                // ">=" rather than "==", since one frame may advance several ticks past the
                // requested one.
                if (_current.Tick >= _pauseHarnessTick)
                {
                    _observer.SetPaused(true);
                    _pauseHarnessHeldAt = _current.Tick;
                    Log.Info($"OBS.3 pause harness: paused at tick {_current.Tick}");
                }
            }
            else
            {
                // The frame that paused is not counted; counting starts on the next frame.
                _pauseHarnessHeld++;
                if (_current.Tick != _pauseHarnessHeldAt)
                {
                    _observerHarnessFailed = true;
                    Log.Error($"OBS.3 pause harness: tick MOVED while paused — {_pauseHarnessHeldAt} → {_current.Tick} " +
                        $"after {_pauseHarnessHeld} held frame(s)");
                }
                // Playback resumes after the requested frames even if the tick moved; that failure
                // was already recorded.
                if (_pauseHarnessHeld >= _pauseHarnessFrames)
                {
                    _observer.SetPaused(false);
                    _pauseHarnessDone = true;
                    Log.Info($"OBS.3 pause harness: held {_pauseHarnessHeld} frames, tick {_pauseHarnessHeldAt} → {_current.Tick} " +
                        $"({(_current.Tick == _pauseHarnessHeldAt ? "HELD" : "MOVED")}); resuming");
                }
            }
        }

        // The pre-decrement fires exactly once, at zero. A countdown of −1 never reaches it.
        if (_observerAuditCountdown > 0 && --_observerAuditCountdown == 0)
        {
            var baseline = UiAudit.ReferenceViewport(_observerAuditRequest);
            var report = UiAudit.Report("observing", this, UiAudit.Observing, baseline);
            var lines = report.Split('\n');
            for (int i = 0; i < lines.Length; i++) Log.Info(lines[i]);
            if (report.Contains("observing FAILED", StringComparison.Ordinal))
                _observerHarnessFailed = true;
        }
    }

    /// <summary>Final observer-harness verdict (called once, when the replay ends).</summary>
    private bool ObserverHarnessPassed()
    {
        // A recorded failure decides the verdict before the flat-out shortcut, so flat-out runs
        // can still fail.
        if (_observerHarnessFailed)
        {
            Log.Error("OBS.3 observer harness: FAILED (see the error above)");
            return false;
        }
        if (_playbackFast)
            return true;
        Log.Info($"OBS.3 playback paced at {_observer.Describe()}; {_refusedObserverInput} live command(s) refused");
        // A pause tick that was never reached, for example one beyond the replay's end, fails the
        // run.
        if (_pauseHarnessTick >= 0 && !_pauseHarnessDone)
        {
            Log.Error($"OBS.3 pause harness: never completed (pause at tick {_pauseHarnessTick} not reached/released)");
            return false;
        }
        return true;
    }
}
