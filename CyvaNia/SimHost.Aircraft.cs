/*
 * Keeps the scene's wakes, carrier deck aircraft and airborne aircraft in step with the latest
 * simulation snapshots held in `_current` and `_previous`. Scene nodes are kept in dictionaries
 * keyed by vessel or aircraft id: each pass creates nodes for new ids, poses existing ones and
 * frees those whose ids are gone. On a carrier deck, three sets of planes are shown: planes on
 * launch spots, recovery shows that fly a vanished aircraft onto the deck, and planes parked in
 * park cells. `SyncDeckPlanes` watches for landings first, then advances recovery shows before
 * laying out parked planes, so the two share the park cells. Airborne aircraft are interpolated
 * between the two snapshots, and get a deck climb-out, an altitude marker, a sinking animation
 * when downed and an optional tail-gun tracer.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Godot;
using CyvaNia.Net;
using CyvaNia.Sim;
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Entities;

namespace CyvaNia;

public partial class SimHost
{
    /// <summary>
    /// Poses one stretched plane mesh behind a vessel as its wake, sized and faded by speed and
    /// depth; the node is created on first use and reused on later calls.
    /// </summary>
    private void UpdateWake(VesselSnapshot vessel, Node3D node)
    {
        // Land-based vessels return before any wake node is made, so they never get an entry in
        // `_wakes`.
        if (_vesselSpecs[vessel.SpecId].IsLandBased) return;
        if (!_wakes.TryGetValue(vessel.Id, out var wake))
        {
            var material = new ShaderMaterial
            {
                Shader = GD.Load<Shader>("res://fx/wake_streak.gdshader"),
                RenderPriority = 1,
            };
            material.SetShaderParameter("follow_waves", true);
            Ocean.ApplyTo(material);
            wake = new MeshInstance3D
            {
                Mesh = new PlaneMesh { Size = new Vector2(1f, 1f), SubdivideWidth = 40, SubdivideDepth = 3 },
                MaterialOverride = material,
                Visible = false,
            };
            AddChild(wake);
            _wakes[vessel.Id] = wake;
        }
        var spec = _vesselSpecs[vessel.SpecId];
        // Fraction of top speed, 0 when stopped; for example 10 of 20 gives 0.5.
        float speedFraction = (float)(vessel.Speed / spec.Mobility.MaxSpeed);
        // Submerged hulls leave a weaker wake.
        float surfaceFactor = 1f - Mathf.Clamp(((float)vessel.Depth - 1f) / 4f, 0f, 1f);
        // Depth up to 1 keeps full strength, and depth 5 or more gives zero. For example, depth 3
        // gives a surface factor of 1 - 0.5 = 0.5, and at half speed the strength is 0.25.
        float strength = speedFraction * surfaceFactor;
        // A strength of 0.05 or less hides the wake and skips every update below, so the shader
        // and transform keep their last values until the wake shows again.
        wake.Visible = strength > 0.05f;
        if (!wake.Visible) return;
        float hullLength = (float)spec.Hull.Length;
        // Length grows from half the hull at rest to three hulls at top speed; a 100-long hull at
        // half speed gives 100 × 1.75 = 175.
        float wakeLength = hullLength * (0.5f + 2.5f * speedFraction);
        float yaw = node.Rotation.Y;
        // Heading in the XZ plane for a Y rotation, taking +X as the bow; the deck code below
        // derives yaw with the same Atan2(-z, x) convention.
        var forward = new Vector2(Mathf.Cos(yaw), -Mathf.Sin(yaw));
        // Pushes the mesh centre aft by 40% of the hull plus half the wake, so the streak starts
        // near the stern; with the numbers above, that is 40 + 87.5 = 127.5 behind the node.
        var center = new Vector2(node.Position.X, node.Position.Z) - forward * (hullLength * 0.4f + wakeLength * 0.5f);
        var shader = (ShaderMaterial)wake.MaterialOverride;
        shader.SetShaderParameter("wave_time", (float)_renderTime);
        shader.SetShaderParameter("strength", 0.8f * strength);
        // At least 5 bands, otherwise one per 6 units of length: 175 gives about 29.
        shader.SetShaderParameter("bands", Mathf.Max(5f, wakeLength / 6f));
        wake.Position = new Vector3(center.X, 0f, center.Y);
        wake.Rotation = new Vector3(0f, yaw, 0f);
        // The mesh is 1×1, so the scale alone sets the wake's length and a width of 16% of the
        // hull.
        wake.Scale = new Vector3(wakeLength, 1f, hullLength * 0.16f);
    }

    /// <summary>
    /// Runs once per update for every vessel in the current snapshot that has a deck and a scene
    /// node, and frees deck nodes of carriers that have left the snapshot.
    /// </summary>
    private void SyncDeckPlanes()
    {
        // Runs first so that aircraft which vanished this tick start their recovery show before
        // the shows are advanced below.
        TrackRecoveryCandidates();
        foreach (var vessel in _current.Vessels)
        {
            if (vessel.Deck is null || !_vesselNodes.TryGetValue(vessel.Id, out var carrierNode)) continue;
            if (!_deckPlanes.TryGetValue(vessel.Id, out var byIndex))
            {
                byIndex = [];
                _deckPlanes[vessel.Id] = byIndex;
            }
            // Resolved once per carrier. If it is missing, no spot plane on this carrier is
            // created or moved.
            var launchPoint = ResolveDeckMarker(carrierNode, vessel.SpecId, DeckMarkers.LaunchPoint);
            foreach (var seat in vessel.Deck.Spots)
            {
                if (!seat.Occupied || seat.AircraftSpecId is null)
                {
                    // An empty spot, or one with no aircraft spec, frees any model left on it.
                    if (byIndex.Remove(seat.Index, out var empty)) empty.QueueFree();
                    continue;
                }
                var marker = ResolveDeckMarker(carrierNode, vessel.SpecId, DeckMarkers.Spot(seat.Index));
                // With a missing marker, a plane already on this spot keeps its last pose rather
                // than being freed.
                if (marker is null || launchPoint is null) continue;
                // Models are tagged with their spec through metadata, so a spot whose aircraft
                // changed gets a fresh model instead of a reused, wrong one.
                if (byIndex.TryGetValue(seat.Index, out var plane)
                    && (string)plane.GetMeta("spec", "") != seat.AircraftSpecId)
                {
                    // A different aircraft on the spot needs a new model.
                    plane.QueueFree();
                    byIndex.Remove(seat.Index);
                    plane = null;
                }
                if (plane is null)
                {
                    plane = CreateAircraftNode(seat.AircraftSpecId, vessel.Side);
                    plane.SetMeta("spec", seat.AircraftSpecId);
                    carrierNode.AddChild(plane);
                    byIndex[seat.Index] = plane;
                }
                var toLaunch = launchPoint.Position - marker.Position;
                // Yaw that points the plane from its spot toward the launch point, using the same
                // Atan2(-z, x) convention as the wake.
                float yaw = Mathf.Atan2(-toLaunch.Z, toLaunch.X);
                float progress = (float)seat.LaunchProgress;
                // Up to `DeckPrepFraction` of launch progress, the plane waits on its spot; only
                // the rest of the progress moves it.
                if (progress <= DeckPrepFraction)
                {
                    plane.Position = marker.Position;
                    plane.Rotation = new Vector3(0f, yaw, 0f);
                }
                else
                {
                    // The rest of the progress is rescaled to 0..1 and squared, so the plane
                    // speeds up along the deck. At p = 0.5 it has covered a quarter of the way to
                    // the launch point.
                    float p = (progress - DeckPrepFraction) / (1f - DeckPrepFraction);
                    float e = p * p;
                    plane.Position = marker.Position.Lerp(launchPoint.Position, e);
                    // In the last quarter of the run, a roll builds up to (1 − 0.75) × 1.1 = 0.275
                    // rad at p = 1.
                    plane.Rotation = new Vector3(0f, yaw, Mathf.Max(0f, p - 0.75f) * 1.1f);
                }
            }
            // Spots the server no longer reports lose their planes.
            foreach (var index in byIndex.Keys.Where(i => vessel.Deck.Spots.All(s => s.Index != i)).ToList())
            {
                byIndex[index].QueueFree();
                byIndex.Remove(index);
            }

            // Recovery shows and parked planes need both the touchdown and launch markers. If
            // either is missing, this carrier's shows do not advance and its parked planes stay as
            // they were.
            var touchdown = ResolveDeckMarker(carrierNode, vessel.SpecId, DeckMarkers.TouchdownPoint);
            if (touchdown is not null && launchPoint is not null)
            {
                AdvanceRecoveryShows(vessel, carrierNode, touchdown, launchPoint);
                SyncParkedPlanes(vessel, vessel.Deck, carrierNode, touchdown, launchPoint);
            }
        }
        // Frees the spot planes of carriers that are no longer in the snapshot.
        foreach (var id in _deckPlanes.Keys.Where(id => _current.Vessels.All(v => v.Id != id)).ToList())
        {
            foreach (var plane in _deckPlanes[id].Values) plane.QueueFree();
            _deckPlanes.Remove(id);
        }
        // Recovery shows and parked planes on carriers that have left the snapshot are freed here.
        DropRecoveryShowsForGoneCarriers();
    }

    /// <summary>
    /// Looks up a marker node under the carrier by path, and returns null when it is absent.
    /// </summary>
    private Node3D? ResolveDeckMarker(Node3D carrierNode, string specId, string path)
    {
        var marker = carrierNode.GetNodeOrNull<Node3D>(path);
        // The spec and path pair goes into `_reportedMissingMarkers`, and the error is logged only
        // when `Add` reports a new pair, so a missing marker does not log again on every frame.
        if (marker is null && _reportedMissingMarkers.Add($"{specId}|{path}"))
            Log.Error($"deck marker '{path}' missing on carrier '{specId}' — deck show skipped for this hull " +
                "(M-DECK.5a marker contract; see SimHost.DeckMarkers and scripts/test_deck_markers.py)");
        return marker;
    }

    private static DeckVec ToDeckVec(Vector3 v) => new(v.X, v.Y, v.Z);

    /// <summary>
    /// Maps the pose's pitch, yaw and roll onto Godot rotation X, Y and Z, in the parent's local
    /// space.
    /// </summary>
    private static void ApplyDeckPose(Node3D node, DeckPose pose)
    {
        node.Position = new Vector3((float)pose.Position.X, (float)pose.Position.Y, (float)pose.Position.Z);
        node.Rotation = new Vector3((float)pose.Pitch, (float)pose.Yaw, (float)pose.Roll);
    }

    /// <summary>
    /// Remember every aircraft close to a friendly carrier, so a recovery can
    /// stage its approach once the aircraft leaves the snapshot.
    /// </summary>
    private void TrackRecoveryCandidates()
    {
        foreach (var aircraft in _current.Aircraft)
        {
            // Takes the first friendly carrier in snapshot order within `RecoveryWatchRange` on
            // the sim X/Y plane, which is not necessarily the nearest one.
            var carrier = _current.Vessels.FirstOrDefault(v => v.Deck is not null && v.Side == aircraft.Side
                && new Vector2((float)(v.X - aircraft.X), (float)(v.Y - aircraft.Y)).Length() < RecoveryWatchRange);
            if (carrier is null || !_vesselNodes.TryGetValue(carrier.Id, out var carrierNode))
            {
                _recoveryWatch.Remove(aircraft.Id);
                continue;
            }
            // Sim Y maps to negative Godot Z and altitude to Y; this matches how `SyncAircraft`
            // places aircraft nodes.
            var globalPos = new Vector3((float)aircraft.X, (float)aircraft.Altitude, (float)(-aircraft.Y));
            // Overwritten every tick, so the entry point is the aircraft's last seen position,
            // stored in the carrier's local space so it moves with the carrier.
            _recoveryWatch[aircraft.Id] = (carrier.Id, aircraft.SpecId, aircraft.Side, carrierNode.ToLocal(globalPos));
        }
        // Watched aircraft that left the snapshot without being downed have
        // landed: stage their recovery.
        foreach (var id in _recoveryWatch.Keys.Where(id => _current.Aircraft.All(a => a.Id != id)).ToList())
        {
            var watch = _recoveryWatch[id];
            _recoveryWatch.Remove(id);
            // The watch entry is dropped in either case, so a downed aircraft gets no show and
            // each landing stages at most one show.
            if (_pump.WasDowned(id)) continue;
            BeginRecoveryShow(watch);
        }
    }

    /// <summary>Pick the next display-side park cell and start the approach.</summary>
    private void BeginRecoveryShow((int CarrierId, string SpecId, int Side, Vector3 EntryLocal) watch)
    {
        // If the carrier's node is already gone, the landing is not shown at all.
        if (!_vesselNodes.TryGetValue(watch.CarrierId, out var carrierNode)) return;
        // Cells held by shows still running and by planes already parked on this carrier are both
        // excluded from the choice.
        var taken = new HashSet<int>(_recoveryShows
            .Where(s => s.CarrierId == watch.CarrierId && s.ParkIndex >= 0).Select(s => s.ParkIndex));
        if (_parkedPlanes.TryGetValue(watch.CarrierId, out var parked)) taken.UnionWith(parked.Keys);
        var plane = CreateAircraftNode(watch.SpecId, watch.Side);
        carrierNode.AddChild(plane);
        // The plane is a child of the carrier, so every pose applied to it is in deck-local
        // coordinates.
        _recoveryShows.Add(new RecoveryShow
        {
            CarrierId = watch.CarrierId,
            Node = plane,
            Entry = ToDeckVec(watch.EntryLocal),
            ParkIndex = DeckCycle.FirstFreeParkSpot(ParkSpotCount(carrierNode), taken),
        });
    }

    /// <summary>
    /// The number of children under the park-spots root; 0 when that root is missing.
    /// </summary>
    private static int ParkSpotCount(Node3D carrierNode) =>
        carrierNode.GetNodeOrNull<Node3D>(DeckMarkers.ParkSpotsRoot)?.GetChildCount() ?? 0;

    /// <summary>
    /// Advances every show on this carrier by one process frame: first the approach from the entry
    /// point to touchdown, then a roll-out to its park cell.
    /// </summary>
    private void AdvanceRecoveryShows(VesselSnapshot vessel, Node3D carrierNode, Node3D touchdown, Node3D launchPoint)
    {
        var touchdownV = ToDeckVec(touchdown.Position);
        var launchV = ToDeckVec(launchPoint.Position);
        double dt = GetProcessDeltaTime();
        // Walks backwards so that `RemoveAt` for a finished show does not skip the next one.
        for (int i = _recoveryShows.Count - 1; i >= 0; i--)
        {
            var show = _recoveryShows[i];
            if (show.CarrierId != vessel.Id) continue;
            show.Elapsed += dt;
            // During the approach, the pose fraction runs from 0 to 1 over `ApproachSeconds`.
            if (show.Elapsed < DeckCycle.ApproachSeconds)
            {
                ApplyDeckPose(show.Node, DeckCycle.ApproachPose(show.Entry, touchdownV, show.Elapsed / DeckCycle.ApproachSeconds));
                continue;
            }
            // The roll-out fraction counts from the end of the approach; for example, an elapsed
            // time of `ApproachSeconds + RollOutSeconds / 2` gives 0.5.
            double rollout = (show.Elapsed - DeckCycle.ApproachSeconds) / DeckCycle.RollOutSeconds;
            // A negative index, or a park marker that cannot be found, makes the plane roll out to
            // the launch point instead.
            var park = show.ParkIndex >= 0 ? carrierNode.GetNodeOrNull<Node3D>(DeckMarkers.ParkSpot(show.ParkIndex)) : null;
            ApplyDeckPose(show.Node, DeckCycle.RollOutPose(touchdownV, launchV, park is null ? launchV : ToDeckVec(park.Position), rollout));
            // Once roll-out reaches 1, the show is freed. This runs before `SyncParkedPlanes`, so
            // a finished show stops reserving its cell that same frame.
            if (rollout >= 1)
            {
                show.Node.QueueFree();
                _recoveryShows.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Lays out the carrier's parked planes from the deck's rearm list and the park-cell markers,
    /// reusing a model per cell and freeing the cells left empty.
    /// </summary>
    private void SyncParkedPlanes(VesselSnapshot vessel, DeckSnapshot deck, Node3D carrierNode, Node3D touchdown, Node3D launchPoint)
    {
        if (!_parkedPlanes.TryGetValue(vessel.Id, out var parked))
        {
            parked = [];
            _parkedPlanes[vessel.Id] = parked;
        }
        var parkSpots = new List<DeckVec>();
        // Collects cell positions in index order, stopping at the first missing marker, so any
        // later cells are not used.
        for (int i = 0; i < ParkSpotCount(carrierNode); i++)
        {
            var spot = carrierNode.GetNodeOrNull<Node3D>(DeckMarkers.ParkSpot(i));
            if (spot is null) break;
            parkSpots.Add(ToDeckVec(spot.Position));
        }
        // Cells claimed by planes still mid-show are kept free so nothing is
        // parked on top of one rolling out.
        var incoming = _recoveryShows.Where(s => s.CarrierId == vessel.Id).ToList();
        // A default or empty rearm array becomes an empty list, because `Select` cannot run on a
        // default `ImmutableArray`. The layout also receives the cells held by incoming shows and
        // the count of those shows.
        var seats = DeckCycle.ParkedLayout(
            deck.Rearm.IsDefaultOrEmpty
                ? new List<DeckRearmEntry>()
                : deck.Rearm.Select(r => new DeckRearmEntry(r.AircraftSpecId, r.SecondsLeft)).ToList(),
            parkSpots,
            DeckCycle.DeckYaw(ToDeckVec(touchdown.Position), ToDeckVec(launchPoint.Position)),
            incoming.Where(s => s.ParkIndex >= 0).Select(s => s.ParkIndex).ToHashSet(),
            incoming.Count);
        // Seats with a negative park index get no model.
        foreach (var seat in seats.Where(seat => seat.ParkIndex >= 0))
        {
            if (parked.TryGetValue(seat.ParkIndex, out var plane))
            {
                if ((string)plane.GetMeta("spec", "") != seat.AircraftSpecId)
                {
                    // A different aircraft in this cell needs a new model.
                    plane.QueueFree();
                    parked.Remove(seat.ParkIndex);
                    plane = null;
                }
            }
            if (plane is null)
            {
                plane = CreateAircraftNode(seat.AircraftSpecId, vessel.Side);
                plane.SetMeta("spec", seat.AircraftSpecId);
                carrierNode.AddChild(plane);
                parked[seat.ParkIndex] = plane;
            }
            ApplyDeckPose(plane, seat.Pose);
        }
        // Any cell that got no seat this pass is freed, including cells beyond the markers
        // collected above.
        var seated = seats.Where(seat => seat.ParkIndex >= 0).Select(seat => seat.ParkIndex).ToHashSet();
        foreach (var index in parked.Keys.Where(i => !seated.Contains(i)).ToList())
        {
            parked[index].QueueFree();
            parked.Remove(index);
        }
    }

    /// <summary>
    /// Called after every carrier has been processed, so a carrier that has left the snapshot takes
    /// its shows and parked planes with it.
    /// </summary>
    private void DropRecoveryShowsForGoneCarriers()
    {
        // Walks backwards so that `RemoveAt` keeps the remaining indices valid.
        for (int i = _recoveryShows.Count - 1; i >= 0; i--)
        {
            if (_current.Vessels.All(v => v.Id != _recoveryShows[i].CarrierId))
            {
                _recoveryShows[i].Node.QueueFree();
                _recoveryShows.RemoveAt(i);
            }
        }
        foreach (var id in _parkedPlanes.Keys.Where(id => _current.Vessels.All(v => v.Id != id)).ToList())
        {
            foreach (var plane in _parkedPlanes[id].Values) plane.QueueFree();
            _parkedPlanes.Remove(id);
        }
    }

    /// <summary>
    /// `alpha` blends each aircraft's pose from the previous snapshot (0) to the current one (1).
    /// </summary>
    private void SyncAircraft(float alpha)
    {
        foreach (var aircraft in _current.Aircraft)
        {
            // The first sighting of an id creates its model and its altitude marker; both are
            // added under this host, not under a carrier.
            if (!_aircraftNodes.TryGetValue(aircraft.Id, out var node))
            {
                node = CreateAircraftNode(aircraft.SpecId, aircraft.Side);
                AddChild(node);
                _aircraftNodes[aircraft.Id] = node;
                // A new aircraft of a wing near a carrier of its side climbs out
                // from the deck's launch point.
                if (aircraft.WingId != 0
                    && _current.Vessels.FirstOrDefault(v => v.Deck is not null && v.Side == aircraft.Side
                            && new Vector2((float)(v.X - aircraft.X), (float)(v.Y - aircraft.Y)).Length() < RecoveryWatchRange)
                        is { } carrier)
                {
                    var launchPoint = _vesselNodes.TryGetValue(carrier.Id, out var carrierNode)
                        ? carrierNode.GetNodeOrNull<Node3D>(DeckMarkers.LaunchPoint) : null;
                    // Progress starts at 0; without a carrier node or launch marker the climb
                    // starts from height 15.
                    _climbOut[aircraft.Id] = (0f, launchPoint?.GlobalPosition.Y ?? 15f);
                }
                // Altitude marker, shown only from high camera positions.
                var altitudeMarker = new MeshInstance3D
                {
                    Mesh = new SphereMesh { Radius = 1f, Height = 2f, RadialSegments = 8, Rings = 4 },
                    MaterialOverride = new StandardMaterial3D
                    {
                        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                        AlbedoColor = new Color(0.55f, 0.8f, 1f),
                    },
                    Visible = false,
                };
                AddChild(altitudeMarker);
                _aircraftMarkers[aircraft.Id] = altitudeMarker;
            }
            // An aircraft with no previous entry uses its current one, so it appears in place
            // instead of sliding in from the origin.
            var prev = _previous.Aircraft.FirstOrDefault(a => a.Id == aircraft.Id) ?? aircraft;
            var prevPos = new Vector3((float)prev.X, (float)prev.Altitude, (float)(-prev.Y));
            var currPos = new Vector3((float)aircraft.X, (float)aircraft.Altitude, (float)(-aircraft.Y));
            node.Position = prevPos.Lerp(currPos, alpha);
            var travel = currPos - prevPos;
            // If the aircraft moved more than 0.05 units between snapshots, it faces along its
            // travel; otherwise it blends between the two headings.
            float yaw = travel.LengthSquared() > 0.0025f
                ? Mathf.Atan2(-travel.Z, travel.X)
                : Mathf.LerpAngle((float)prev.Heading, (float)aircraft.Heading, alpha);
            // Bank is 40 times the heading change, capped at ±0.9 rad: a change of 0.01 rad gives
            // 0.4, and 0.03 rad would give 1.2, which is capped to 0.9.
            float bank = Mathf.Clamp(Mathf.AngleDifference((float)prev.Heading, (float)aircraft.Heading) * 40f,
                -0.9f, 0.9f);
            node.Rotation = new Vector3(0f, yaw, bank);
            // Deck-launch climb-out: a fresh sortie rises from the launch point
            // to its sim altitude, nose tilted up at first.
            if (_climbOut.TryGetValue(aircraft.Id, out var climb))
            {
                // Progress is a 0..1 fraction, so the climb takes 3.5 s of process time.
                float t = climb.Progress + (float)GetProcessDeltaTime() / ClimbOutSeconds;
                // When the climb finishes, its entry is removed and the aircraft keeps the
                // interpolated pose set above.
                if (t >= 1f) _climbOut.Remove(aircraft.Id);
                else
                {
                    _climbOut[aircraft.Id] = (t, climb.LaunchY);
                    // Smoothstep eases the climb in and out. At t = 0.5 the height is halfway from
                    // the launch height to sim altitude, the bank is halved, and the extra tilt is
                    // 0.125 rad.
                    float e = Mathf.SmoothStep(0f, 1f, t);
                    node.Position = new Vector3(node.Position.X,
                        Mathf.Lerp(climb.LaunchY, (float)aircraft.Altitude, e), node.Position.Z);
                    node.Rotation = new Vector3(0f, yaw, bank * e);
                    // The extra rotation about the node's local Z axis, which is perpendicular to
                    // the +X nose, starts at 0.25 rad and fades to 0 by the end of the climb.
                    node.Rotate(node.Basis.Z.Normalized(), 0.25f * (1f - e));
                }
            }
            UpdateTailTracer(aircraft, node, yaw);

            var marker = _aircraftMarkers[aircraft.Id];
            float camHeight = GetViewport().GetCamera3D()?.GlobalPosition.Y ?? 0f;
            // The marker shows above a camera height of 400; at height 1000 the marker scale is
            // 12.
            marker.Visible = camHeight > 400f;
            if (marker.Visible)
            {
                float s = camHeight * 0.012f;
                marker.Position = new Vector3(node.Position.X, 6f, node.Position.Z);
                marker.Scale = new Vector3(s, s, s);
            }
        }

        // Downed aircraft: a splash sound, then the plane sinks to the water
        // and rolls over before a splash effect replaces it.
        foreach (var down in _pump.AircraftDowns)
        {
            // Removing the id first keeps the loops in later frames, and the cleanup loop below,
            // away from the sinking node; ids with no node are skipped.
            if (!_aircraftNodes.Remove(down.Id, out var node)) continue;
            if (_aircraftMarkers.Remove(down.Id, out var downMarker)) downMarker.QueueFree();

            PlayAt(_splashSound, node.Position with { Y = 0f }, 3000f, 2f);
            // The parallel tween sinks the plane to the water with ease-in while it rolls to 2.6
            // rad, both over 2.5 s.
            var tween = node.CreateTween().SetParallel();
            tween.TweenProperty(node, "position:y", 0.0f, 2.5).SetEase(Tween.EaseType.In);
            tween.TweenProperty(node, "rotation:z", 2.6f, 2.5);
            // `Chain` makes the callback wait for both tweens. It reads the node's final position,
            // so the splash appears where the plane came to rest.
            tween.Chain().TweenCallback(Callable.From(() =>
            {
                var at = node.Position with { Y = 0f };
                FxLib.Spawn(this, "shell_splash", at, 1.5f);
                node.QueueFree();
            }));
        }

        // A non-down disappearance (leaving the snapshot outright) cleans up
        // silently rather than leaking the node — alongside its altitude marker.
        foreach (var id in _aircraftNodes.Keys.Where(id => _current.Aircraft.All(a => a.Id != id) && !_pump.WasDowned(id)).ToList())
        {
            _aircraftNodes[id].QueueFree();
            _aircraftNodes.Remove(id);
            if (_aircraftMarkers.Remove(id, out var staleMarker)) staleMarker.QueueFree();
        }
    }

    /// <summary>
    /// Drive one plane's tail-gun tracer stream toward the aircraft it is
    /// firing at; the stream is only built once the plane first fires.
    /// </summary>
    private void UpdateTailTracer(AircraftSnapshot aircraft, Node3D node, float yaw)
    {
        // Firing counts only when the target id is non-zero and that target has a live node in
        // `_aircraftNodes`.
        bool shooting = aircraft.TailGunFiringAtId != 0 && _aircraftNodes.TryGetValue(aircraft.TailGunFiringAtId, out var target);
        if (!shooting && !_tailTracers.ContainsKey(aircraft.Id)) return;
        // The stream is built on the first shot and then kept under the plane, so after that it is
        // updated every frame even while idle.
        if (!_tailTracers.TryGetValue(aircraft.Id, out var stream))
        {
            stream = BuildTracerStream();
            node.AddChild(stream.Root);
            _tailTracers[aircraft.Id] = stream;
        }
        // Plane-forward in heading space.
        var forward = new Vector3(Mathf.Cos(yaw), 0f, -Mathf.Sin(yaw));
        // The muzzle sits 3.2 units behind the plane along its heading, which places it at the
        // tail.
        var muzzle = node.GlobalPosition - forward * 3.2f;
        // An idle stream aims at its own muzzle.
        var aim = shooting ? _aircraftNodes[aircraft.TailGunFiringAtId].GlobalPosition : muzzle;
        UpdateTracerStream(stream, muzzle, aim, 0.5f, 7f, shooting);
    }
}
