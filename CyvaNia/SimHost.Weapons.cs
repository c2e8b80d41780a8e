/*
 * Turns the current simulation snapshot into the player's weapon, detection and mission views, and
 * turns the player's weapon actions into queued commands. Detection rings and the stealth readout
 * read the snapshot's vessels and tracks. UpdateMissionOutcome sets _outcome. That field gates
 * _UnhandledInput, which either restarts or leaves a local game, or starts the network hand-back.
 * In the hand-back, RequestReturnToLobby sends the result once and TryHandBackToLobby later passes
 * _net to the lobby. Fire orders locate the player's mount in the snapshot and go out through
 * EnqueuePlayer. The arc previews share one lazily built set of dash and reticle nodes drawn by
 * DrawArcPreview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using CyvaNia.Sim;
using CyvaNia.Sim.Commands;
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Detection;
using CyvaNia.Sim.Entities;
using CyvaNia.Sim.Missions;

namespace CyvaNia;

public partial class SimHost : Node3D
{
    /// <summary>
    /// Sizes a ring around one observer to the farther of its visual and hydrophone ranges against
    /// the player boat, then tints it by that observer's track on the player.
    /// </summary>
    private void UpdateDetectionRing(VesselSnapshot observer, Vector3 observerPosition)
    {
        // The target is always the player's vessel, so every observer's ring measures range
        // against that one boat.
        var target = _current!.Vessels.FirstOrDefault(v => v.Id == PlayerVesselId);
        // Rings are keyed by observer id, built on the first call for that id and reused
        // afterwards.
        if (!_detectionRings.TryGetValue(observer.Id, out var ring))
        {
            // The outer radius of 1 lets the node's scale equal the detection range in world
            // units. The inner radius of 0.985 keeps the band thin at any scale.
            ring = new MeshInstance3D
            {
                Mesh = new TorusMesh { InnerRadius = 0.985f, OuterRadius = 1f },
            };
            // Each ring gets its own material because its colour changes per observer. Unshaded
            // rendering with alpha transparency lets the tint's alpha show through.
            var mat = new StandardMaterial3D();
            mat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
            mat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
            ring.MaterialOverride = mat;
            AddChild(ring);
            _detectionRings[observer.Id] = ring;
        }

        // If the player vessel is absent from the snapshot, there is nothing to measure against,
        // so the ring is hidden.
        if (target is null)
        {
            ring.Visible = false;
            return;
        }

        var targetSpec = _vesselSpecs[target.SpecId];
        var observerSpec = _vesselSpecs[observer.SpecId];
        // The player's signature depends on its depth, its periscope depth (null when its spec has
        // no dive data) and its speed as a fraction of its maximum speed.
        var signature = VisualDetection.Signature(
            target.Depth,
            targetSpec.Dive?.PeriscopeDepth,
            target.Speed / targetSpec.Mobility.MaxSpeed,
            _detection!);
        var visual = VisualDetection.DetectionRange(
            observerSpec.Sensors.Lookout,
            signature,
            _detection!,
            _seaState);
        // Hydrophone range depends on the observer's own speed fraction and on the target's noise.
        var passive = PassiveHydrophone.ListeningRange(
            observerSpec.Sensors.Hydrophone,
            observer.Speed / observerSpec.Mobility.MaxSpeed,
            target.Noise,
            _detection!);
        // The ring shows whichever sensor reaches farther. For example, a visual range of 3000 and
        // a passive range of 4500 give a ring radius of 4500.
        var range = (float)Math.Max(visual, passive);
        // A range of 1 or less hides the ring and skips the positioning and tinting below.
        ring.Visible = range > 1.0f;
        if (!ring.Visible)
        {
            return;
        }

        // The ring sits at the observer's horizontal position at a fixed height of 1.
        ring.Position = observerPosition with { Y = 1.0f };
        // Only X and Z are scaled, so the band's vertical thickness does not grow with range.
        ring.Scale = new Vector3(range, 1f, range);
        // With no track for this observer–player pair, track is null and the colour falls to the
        // pale default.
        var track = _current.Tracks.FirstOrDefault(
            t => t.ObserverId == observer.Id && t.TargetId == PlayerVesselId);
        var ringMat = (StandardMaterial3D)ring.MaterialOverride!;
        // Red means a confirmed track and amber a suspected one. A faint white covers any other
        // state or a missing track.
        ringMat.AlbedoColor = track?.State switch
        {
            DetectionState.Confirmed => new Color(1.0f, 0.2f, 0.15f, 0.60f),
            DetectionState.Suspected => new Color(1.0f, 0.8f, 0.2f, 0.55f),
            _ => new Color(0.9f, 0.95f, 1.0f, 0.25f),
        };
    }

    /// <summary>
    /// Reports the highest suspicion among tracks that target the player, together with that
    /// track's state. The strict comparison keeps the first track on ties. A track with suspicion
    /// of 0 or less never replaces the defaults, so the result stays HIDDEN with 0.
    /// </summary>
    public Godot.Collections.Dictionary GetStealthStatus()
    {
        var maxSuspicion = 0.0;
        var state = "HIDDEN";
        foreach (var track in _current!.Tracks)
        {
            if (track.TargetId != PlayerVesselId || track.Suspicion <= maxSuspicion)
            {
                continue;
            }

            maxSuspicion = track.Suspicion;
            // The enum name is upper-cased, so Suspected becomes "SUSPECTED".
            state = track.State.ToString().ToUpperInvariant();
        }

        return new Godot.Collections.Dictionary
        {
            ["state"] = state,
            ["suspicion"] = maxSuspicion,
        };
    }

    /// <summary>
    /// Re-evaluates the outcome on each call. While the mission is in progress nothing on screen
    /// changes. Once it ends, the result panel is filled and shown.
    /// </summary>
    private void UpdateMissionOutcome()
    {
        _outcome = MissionTracker.Evaluate(
            _current!,
            PlayerVesselId,
            _objectiveTargetIds,
            _mission);
        if (_outcome == MissionOutcome.InProgress)
        {
            return;
        }

        var label = GetNode<Label>("MissionOver/Panel/Layout/Result");
        label.Text = OutcomeText();
        // Only a win is tinted green; any other ended outcome is tinted red.
        label.Modulate = _outcome == MissionOutcome.Won
            ? new Color(0.5f, 1f, 0.5f, 1.0f)
            : new Color(1f, 0.35f, 0.3f, 1f);

        // In a network session the panel is a waiting room — the server
        // tears the session down when the LAST boat's mission ends, and this
        // boat's exit then waits for State == Lobby (TryHandBackToLobby).
        if (_net is not null)
        {
            // Outside a network session the panel keeps whatever hint text it already has.
            SetMissionOverHint("ENTER return to lobby   ·   ESC leave session");
            Log.Info($"M13.3 mission over in multiplayer: {_outcome} for slot {_netSlot} @tick {_current!.Tick}");
        }

        GetNode<CanvasItem>("MissionOver/Panel").Visible = true;
    }

    /// <summary>
    /// Any outcome other than Won reads BOAT LOST. A win reads ENEMY FLEET DESTROYED only for the
    /// last_side_standing objective; any other objective, or a null mission, reads CONVOY
    /// DESTROYED.
    /// </summary>
    private string OutcomeText()
    {
        if (_outcome != MissionOutcome.Won)
        {
            return "BOAT LOST";
        }

        return _mission?.Objectives.Win == "last_side_standing"
            ? "ENEMY FLEET DESTROYED"
            : "CONVOY DESTROYED";
    }

    private void SetMissionOverHint(string text)
        => GetNode<Label>("MissionOver/Panel/Layout/Hint").Text = text;

    /// <summary>
    /// Input is ignored until the mission has ended, because _outcome is still InProgress.
    /// </summary>
    public override void _UnhandledInput(InputEvent @event)
    {
        if (_outcome == MissionOutcome.InProgress)
        {
            return;
        }

        // In a network session both actions go to RequestReturnToLobby, and neither a reload nor a
        // scene change happens here.
        if (_net is not null)
        {
            if (@event.IsActionPressed("ui_accept") || @event.IsActionPressed("return_to_menu"))
            {
                RequestReturnToLobby();
            }
            return;
        }

        if (@event.IsActionPressed("ui_accept"))
        {
            // In a local game, accept restarts the mission by reloading the current scene.
            GetTree().ReloadCurrentScene();
        }
        else if (@event.IsActionPressed("return_to_menu"))
        {
            // The destination is read before ReturnScene is reset, so a custom return target is
            // used once and later exits go to the menu.
            var destination = ReturnScene;
            ReturnScene = "res://menu.tscn";
            GetTree().ChangeSceneToFile(destination);
        }
    }

    // This boat finished its mission. Report the result to the server and
    // wait — keep stepping (the other human may still be fighting), show a
    // waiting room, and auto-return to the lobby when the server sends State.
    private void RequestReturnToLobby()
    {
        // The _netReturning flag means repeated presses send Finish only once.
        if (_net is null || _netReturning)
        {
            return;
        }

        _netReturning = true;
        // Any outcome other than Won is reported as "lost".
        _net.Finish(_outcome == MissionOutcome.Won ? "won" : "lost");
        SetMissionOverHint("Waiting for the other boats to finish…   ·   ESC leave session");
        Log.Info("M13.3: finish sent — waiting for the session to return to the lobby");
    }

    // Runs each frame while waiting: hands the still-connected NetSession to the
    // lobby once the server returned it (State == Lobby), else shows why when
    // the server closed the room before returning (Error).
    private bool TryHandBackToLobby()
    {
        // The caller must only invoke this while _net is set.
        var net = _net!;
        if (net.State == NetState.Lobby)
        {
            Log.Info("M13.3: session is back in the lobby — handing it to lobby.tscn");
            NetLobby.ReturnedSession = net;
            // _net is cleared before the scene change, so the session now belongs to the lobby
            // through NetLobby.ReturnedSession.
            _net = null;
            GetTree().ChangeSceneToFile("res://lobby.tscn");
            return true;
        }

        if (net.State == NetState.Error)
        {
            // On Error the method keeps _net and returns false, so the hint is rewritten with the
            // error on every call.
            SetMissionOverHint("Session closed — " + net.Error + "   ·   ESC leave");
        }
        return false;
    }

    /// <summary>
    /// Returns an empty dictionary before the first snapshot exists. player_hp is -1 and aa_firing
    /// is 0 when the player vessel is missing. aircraft_pos describes only the first aircraft.
    /// </summary>
    public Godot.Collections.Dictionary GetDebugCounts()
    {
        if (_current is null)
        {
            return new Godot.Collections.Dictionary();
        }

        return new Godot.Collections.Dictionary
        {
            ["vessels"] = _current.Vessels.Length,
            ["torpedoes"] = _current.Torpedoes.Length,
            ["aircraft"] = _current.Aircraft.Length,
            ["aircraft_pos"] = _current.Aircraft.Length > 0
                ? $"{_current.Aircraft[0].X:F0},{_current.Aircraft[0].Y:F0} hp={_current.Aircraft[0].Hp:F0} {_current.Aircraft[0].Mode}"
                : "none",
            ["player_hp"] = _current.Vessels.FirstOrDefault(v => v.Id == PlayerVesselId)?.Hp ?? -1.0,
            ["aa_firing"] = _current.Vessels.FirstOrDefault(v => v.Id == PlayerVesselId)?.AaFiringAtId ?? 0,
        };
    }

    // --- Real weapon views ---------------------------------------------
    //
    // The player torpedo tube's hardpoint id is read from the live snapshot,
    // so the actions fire whichever tube the boat actually carries.

    public string PlayerTorpedoHardpoint()
    {
        // An empty string is the "no tube" result; every torpedo order checks for it before
        // queueing a command.
        if (_current is null)
        {
            return string.Empty;
        }

        var player = _current.Vessels.FirstOrDefault(v => v.Id == PlayerVesselId);
        if (player is null || player.Mounts.IsDefaultOrEmpty)
        {
            return string.Empty;
        }

        // The first mount in mount order whose weapon type is "torpedo" is chosen.
        foreach (var mount in player.Mounts)
        {
            if (mount.WeaponType == "torpedo")
            {
                return mount.HardpointId;
            }
        }

        return string.Empty;
    }

    public void OrderFireTorpedo()
    {
        var hardpoint = PlayerTorpedoHardpoint();
        if (hardpoint == string.Empty)
        {
            return;
        }

        // The torpedo runs along the boat's current snapshot heading. If the player vessel were
        // missing, the hardpoint lookup would already have returned empty.
        foreach (var vessel in _current!.Vessels)
        {
            if (vessel.Id == PlayerVesselId)
            {
                EnqueuePlayer(new FireTorpedoCommand(PlayerVesselId, hardpoint, vessel.Heading, null));
                return;
            }
        }
    }

    public void OrderFireTorpedoAt(double bearing)
    {
        var hardpoint = PlayerTorpedoHardpoint();
        if (hardpoint != string.Empty)
        {
            // A null route means a straight run on the given bearing.
            EnqueuePlayer(new FireTorpedoCommand(PlayerVesselId, hardpoint, bearing, null));
        }
    }

    public void OrderFireTorpedoRoute(double bearing, Godot.Collections.Array points)
    {
        // An empty waypoint list falls back to a straight shot on the same bearing.
        if (points.Count == 0)
        {
            OrderFireTorpedoAt(bearing);
            return;
        }

        var hardpoint = PlayerTorpedoHardpoint();
        if (hardpoint == string.Empty)
        {
            return;
        }

        var route = new List<(double, double)>(points.Count);
        foreach (var point in points)
        {
            // Each waypoint arrives as a Variant. Its Vector2 X and Y become one route tuple, in
            // order.
            var waypoint = point.AsVector2();
            route.Add((waypoint.X, waypoint.Y));
        }

        EnqueuePlayer(new FireTorpedoCommand(PlayerVesselId, hardpoint, bearing, route));
    }

    public void CycleFireMode(string hardpointId)
    {
        // No command is queued if the player has no mount with this hardpoint id.
        var mount = PlayerMountSnapshot(hardpointId);
        if (mount is null)
        {
            return;
        }

        // Cycles Direct → Auto → Targeted → Direct; any other mode resets to Direct.
        var next = mount.Mode switch
        {
            FireMode.Direct => FireMode.Auto,
            FireMode.Auto => FireMode.Targeted,
            _ => FireMode.Direct,
        };
        // The next mode is computed from the snapshot's current mode. So the cycle advances from
        // what the snapshot reports, not from earlier requests.
        EnqueuePlayer(new SetFireModeCommand(PlayerVesselId, hardpointId, next));
    }

    public void ToggleGunAmmo(string hardpointId)
    {
        var mount = PlayerMountSnapshot(hardpointId);
        if (mount is null || !mount.HasAmmoVariants)
        {
            return;
        }

        // He switches to Ap; Ap or any other selection switches to He.
        var next = mount.SelectedAmmo == AmmoKind.He ? AmmoKind.Ap : AmmoKind.He;
        EnqueuePlayer(new SelectAmmoCommand(PlayerVesselId, hardpointId, next));
    }

    public void OrderFireGun(string hardpointId, double bearing)
    {
        if (_current is null)
        {
            return;
        }

        var player = _current.Vessels.FirstOrDefault(v => v.Id == PlayerVesselId);
        var mount = player?.Mounts.FirstOrDefault(m => m.HardpointId == hardpointId);
        // Muzzle velocity is 0 when the mount, the weapon table, the weapon entry or its gun data
        // is missing. A velocity of 0 leaves the elevation at 0 below.
        var muzzleVelocity = mount is null || _weapons is null || !_weapons.TryGetValue(mount.WeaponId, out var weapon)
            ? 0.0
            : weapon.Gun?.MuzzleVelocity ?? 0.0;

        var elevation = 0.0;
        if (player is not null && muzzleVelocity > 0.0)
        {
            // Auto-elevation aims at the nearest hostile vessel no deeper than ScopeMaxDepth.
            // Sorting by squared distance avoids a square root per vessel. Only the elevation is
            // derived; the caller's bearing is used unchanged.
            var target = _current.Vessels
                .Where(v => v.Id != PlayerVesselId && v.Depth <= ScopeMaxDepth && HostileToPlayer(v))
                .OrderBy(v => Sq(v.X - player.X) + Sq(v.Y - player.Y))
                .FirstOrDefault();
            if (target is not null)
            {
                elevation = Ballistics.ElevationFor(
                    Math.Sqrt(Sq(target.X - player.X) + Sq(target.Y - player.Y)),
                    muzzleVelocity);
            }
        }

        EnqueuePlayer(new FireGunCommand(PlayerVesselId, hardpointId, bearing, elevation));
        // The aim is stored with the render time for later use.
        _playerGunAim[hardpointId] = (bearing, elevation, _renderTime);
        SpawnPlayerGunMuzzleFlash(hardpointId);
    }

    public void OrderFireGunAt(string hardpointId, double bearing, double elevation)
    {
        EnqueuePlayer(new FireGunCommand(PlayerVesselId, hardpointId, bearing, elevation));
        _playerGunAim[hardpointId] = (bearing, elevation, _renderTime);
        SpawnPlayerGunMuzzleFlash(hardpointId);
    }

    private void SpawnPlayerGunMuzzleFlash(string hardpointId)
    {
        if (_current is null || !_vesselNodes.TryGetValue(PlayerVesselId, out var node))
        {
            return;
        }

        var player = _current.Vessels.FirstOrDefault(v => v.Id == PlayerVesselId);
        if (player is null)
        {
            return;
        }

        var turret = AnchorTurret(hardpointId);
        // With a turret anchor, the muzzle is 6 units along the hull's local X axis and 1.5 up
        // from the turret. Without one, GunMuzzleWorld gives the position.
        var muzzle = turret is null
            ? GunMuzzleWorld(node, player)
            : turret.GlobalPosition + node.GlobalTransform.Basis.X.Normalized() * 6f + Vector3.Up * 1.5f;
        SpawnGunMuzzleFlash(muzzle, node.Rotation.Y);
    }

    public void OrderDropDepthCharge(string hardpointId)
        => EnqueuePlayer(new DropDepthChargeCommand(PlayerVesselId, hardpointId, DefaultDcFuseDepth));

    public void OrderThrowDepthCharge(string hardpointId, double bearing, double elevation, double fuseDepth)
        => EnqueuePlayer(new ThrowDepthChargeCommand(PlayerVesselId, hardpointId, bearing, elevation, fuseDepth));

    public float GunMinElevation() => TurretMaxDepression;

    public float GunMaxElevation() => TurretMaxElevation;

    public bool PlayerCanDive()
    {
        var player = _current!.Vessels.FirstOrDefault(v => v.Id == PlayerVesselId);
        // The player can dive only when its vessel spec has dive data.
        return player is not null && _vesselSpecs[player.SpecId].Dive is not null;
    }

    /// <summary>
    /// Draws a drag-free ballistic arc as dashes plus a landing reticle, or hides both when show is
    /// false or the launch speed is not positive.
    /// </summary>
    private void DrawArcPreview(bool show, Vector3 muzzle, double bearing, double elevation, double launchSpeed)
    {
        EnsureArcNodes();
        if (!show || launchSpeed <= 0.0)
        {
            _arcDashes!.Visible = false;
            _arcReticle!.Visible = false;
            return;
        }

        var yaw = (float)bearing;
        var pitch = (float)elevation;
        var speed = (float)launchSpeed;
        // A bearing of 0 points along +X, and positive bearings turn toward -Z.
        var heading = new Vector3(Mathf.Cos(yaw), 0f, -Mathf.Sin(yaw));
        var horizontal = speed * Mathf.Cos(pitch);
        var vertical = speed * Mathf.Sin(pitch);
        // This is the positive root of y0 + v·t − 4.905·t² = 0, where 19.62 = 2·9.81. For example,
        // v = 0 and y0 = 4.905 give sqrt(96.2) / 9.81 = 1 s. The Max clamps a negative
        // discriminant to 0.
        var flightTime = (vertical + Mathf.Sqrt(Mathf.Max(vertical * vertical + 19.62f * muzzle.Y, 0f))) / 9.81f;

        var multimesh = _arcDashes!.Multimesh;
        var count = 0;
        // Only even samples are placed, so the gaps read as dashes. With ArcSamples = 64 there are
        // 33 dashes at t = 0, 2/64, … 64/64 of the flight. The count guard keeps writes inside the
        // multimesh's instance buffer.
        for (var i = 0; i <= ArcSamples && count < multimesh.InstanceCount; i++)
        {
            if (i % 2 != 0)
            {
                continue;
            }

            var t = flightTime * i / ArcSamples;
            var point = muzzle + heading * (horizontal * t) + Vector3.Up * (vertical * t - 4.905f * t * t);
            multimesh.SetInstanceTransform(count, new Transform3D(Basis.Identity, point));
            count++;
        }

        // Instances past count stay allocated but are not drawn.
        multimesh.VisibleInstanceCount = count;
        _arcDashes.Visible = true;

        // The landing point uses the horizontal distance covered in the full flight time. The
        // reticle then sits 1.5 above the sampled ocean height there.
        var landing = muzzle + heading * (horizontal * flightTime);
        var landingFlat = new Vector2(landing.X, landing.Z);
        _arcReticle!.Visible = true;
        _arcReticle.Position = new Vector3(landing.X, Ocean.SampleHeight(landingFlat, _renderTime) + 1.5f, landing.Z);
        _arcReticle.Rotation = new Vector3((float)(Math.PI / 2.0), 0f, 0f);
    }

    /// <summary>
    /// Builds the dash and reticle nodes once; later calls return at once. Both nodes share one
    /// material. InstanceCount equals ArcSamples, which leaves room for the even-sample dashes.
    /// TopLevel makes their positions world-space, independent of the SimHost transform.
    /// </summary>
    private void EnsureArcNodes()
    {
        if (_arcDashes is not null)
        {
            return;
        }

        var material = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoColor = new Color(1f, 0.85f, 0.4f, 0.85f),
        };
        var dashes = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            Mesh = new SphereMesh { Radius = 2.2f, Height = 4.4f, RadialSegments = 6, Rings = 3 },
            InstanceCount = ArcSamples,
        };

        _arcDashes = new MultiMeshInstance3D
        {
            Multimesh = dashes,
            MaterialOverride = material,
            Visible = false,
            TopLevel = true,
        };
        AddChild(_arcDashes);

        _arcReticle = new MeshInstance3D
        {
            Mesh = new TorusMesh { InnerRadius = 16f, OuterRadius = 22f },
            MaterialOverride = material,
            Visible = false,
            TopLevel = true,
        };
        AddChild(_arcReticle);
    }

    /// <summary>
    /// Uses the same nearest-hostile elevation rule as OrderFireGun, so the arc matches what a fire
    /// order would compute.
    /// </summary>
    public void UpdateGunArcPreview(bool show, string hardpointId, double bearing)
    {
        if (!show || _current is null || !_vesselNodes.TryGetValue(PlayerVesselId, out var node))
        {
            DrawArcPreview(false, Vector3.Zero, 0.0, 0.0, 0.0);
            return;
        }

        var player = _current.Vessels.FirstOrDefault(v => v.Id == PlayerVesselId);
        var mount = player?.Mounts.FirstOrDefault(m => m.HardpointId == hardpointId);
        var muzzleVelocity = mount is null || !_weapons.TryGetValue(mount.WeaponId, out var weapon)
            ? 0.0
            : weapon.Gun?.MuzzleVelocity ?? 0.0;
        if (player is null || muzzleVelocity <= 0.0)
        {
            DrawArcPreview(false, Vector3.Zero, 0.0, 0.0, 0.0);
            return;
        }

        var elevation = 0.0;
        var target = _current.Vessels
            .Where(v => v.Id != PlayerVesselId && v.Depth <= ScopeMaxDepth && HostileToPlayer(v))
            .OrderBy(v => Sq(v.X - player.X) + Sq(v.Y - player.Y))
            .FirstOrDefault();
        if (target is not null)
        {
            elevation = Ballistics.ElevationFor(
                Math.Sqrt(Sq(target.X - player.X) + Sq(target.Y - player.Y)),
                muzzleVelocity);
        }

        var turret = AnchorTurret(hardpointId);
        var muzzle = turret is null
            ? GunMuzzleWorld(node, player)
            : turret.GlobalPosition + node.GlobalTransform.Basis.X.Normalized() * 6f + Vector3.Up * 1.5f;
        DrawArcPreview(true, muzzle, bearing, elevation, muzzleVelocity);
    }

    public void UpdateThrowArcPreview(bool show, string hardpointId, double bearing, double elevation)
    {
        if (!show || _current is null || !_vesselNodes.TryGetValue(PlayerVesselId, out var node))
        {
            DrawArcPreview(false, Vector3.Zero, 0.0, 0.0, 0.0);
            return;
        }

        var player = _current.Vessels.FirstOrDefault(v => v.Id == PlayerVesselId);
        var mount = player?.Mounts.FirstOrDefault(m => m.HardpointId == hardpointId);
        var throwVelocity = mount is null || !_weapons.TryGetValue(mount.WeaponId, out var weapon)
            ? 0.0
            : weapon.DepthCharge?.ThrowVelocity ?? 0.0;
        if (throwVelocity <= 0.0)
        {
            DrawArcPreview(false, Vector3.Zero, 0.0, 0.0, 0.0);
            return;
        }

        // Thrown charges launch 3 units above the vessel node's origin, with the caller's bearing
        // and elevation.
        var launch = node.GlobalPosition + Vector3.Up * 3f;
        DrawArcPreview(true, launch, bearing, elevation, throwVelocity);
    }
}
