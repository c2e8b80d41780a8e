using Godot;
using CyvaNia;
using CyvaNia.Sim;
using CyvaNia.Sim.Ai;
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Entities;
using CyvaNia.Sim.Missions;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace CyvaNia;

public partial class SimHost : Node3D
{
	public override void _Process(double delta)
	{
		if (_current == null) return;
		_pump.BeginFrame();
		// Replay playback drives the sim; in fast mode nothing else is
		// rendered this frame.
		if (_playback != null) { AdvancePlayback(delta); if (_playbackFast) return; }
		// MP online lockstep: tick only once every peer's command for the
		// turn has arrived — all clients apply identical inputs, so they
		// stay in deterministic sync (the simultaneous-play mode).
		else if (_net != null) { AdvanceLockstep(delta); if (_outcome == MissionOutcome.InProgress) UpdateMissionOutcome(); else if (_netReturning && TryHandBackToLobby()) return; }
		else if (_outcome == MissionOutcome.InProgress)
		{
			// Command slow-mo overrides the user time scale while it is active.
			var timeScale = _commandSlowMo ? CommandSlowMoScale : _timeScale;
			_pump.Drain(delta * timeScale, null, () =>
			{
				// The old snapshot is kept before each tick, so alpha always blends between the
				// last two ticks drained this frame.
				_previous = _current;
				_sim.Tick();
				_current = _sim.Snapshot();
				SpawnGunFireVfx();
				return _current;
			});
			UpdateMissionOutcome();
		}
		_renderTime += delta;
		_frameDelta = (float)delta;
		Ocean.SetTime(_oceanMaterial, _renderTime);
		// Only X and Z follow the anchor, so the sea plane stays at height 0.
		if (SeaAnchor() is Vector3 seaAt) _sea.Position = new Vector3(seaAt.X, 0f, seaAt.Z);

		float alpha = (float)_pump.Alpha;   // snapshot interpolation factor
		foreach (var v in _current.Vessels)
		{
			var node = NodeFor(v);
			// Interpolate from the previous snapshot toward the current one so
			// motion is smooth (new vessels fall back to the current state).
			var prev = FindInPrevious(v.Id) ?? v;
			var pos = ToGodot(prev).Lerp(ToGodot(v), alpha);
			float heading = Mathf.LerpAngle((float)prev.Heading, (float)v.Heading, alpha);
			var spec = _vesselSpecs[v.SpecId];
			if (spec.IsLandBased)
				node.Rotation = new Vector3(0f, heading, 0f);
			else if (v.Depth < 0.1)
			{
				// Fraction of top speed, which drives how hard the hull bobs.
				float speed = (float)(v.Speed / spec.Mobility.MaxSpeed);
				ApplySurfaceBob(node, ref pos, heading, speed);
			}
			else
				node.Rotation = new Vector3(0f, heading, 0f);
			node.Position = pos;
			// Depth 0 gives 0 and 40 or more gives 1. For example, depth 10 gives 0.25.
			node.Call("set_submergence", Mathf.Clamp((float)v.Depth / 40f, 0f, 1f));

			// Engine hum tracks the throttle: lower pitch + rumble when
			// drifting, a higher whine under load.
			if (_engineSounds.TryGetValue(v.Id, out var engineHum))
			{
				float speed = (float)(v.Speed / spec.Mobility.MaxSpeed);
				// At a stop this gives -34 dB and pitch 0.8, and at MaxSpeed -12 dB and pitch 1.5.
				// Speeds above MaxSpeed push both past that range.
				engineHum.VolumeDb = -34f + 22f * speed;
				engineHum.PitchScale = 0.8f + 0.7f * speed;
			}

			UpdateWake(v, node);
			UpdateContactMarker(v, node);
			UpdateHeadingChevron(v, node);
			UpdateAaRig(v, node, delta);
			UpdateTurretTraverse(v, node, delta);
			UpdateSilhouette(v, pos, heading);
			// Detection effort ring for every vessel except the player's own.
			if (v.Id != PlayerVesselId) UpdateDetectionRing(v, pos);
		}
		// Comm buoys ride the sea: visual-only vertical bob.
		foreach (var buoy in _buoyNodes)
		{
			var p = new Vector2(buoy.Position.X, buoy.Position.Z);
			var bp = buoy.Position;
			// Buoys move only vertically. X and Z are left as placed.
			bp.Y = Ocean.SampleHeight(p, _renderTime);
			buoy.Position = bp;
		}
		if (_farSea != null && SeaAnchor() is Vector3 farAt) _farSea.Position = new Vector3(farAt.X, FarSeaPlaneY, farAt.Z);

		// Weapon projectiles, depth charges and mines — in-flight + detonation
		// FX. Keeping them outside the generic Vessels loop matches the sim:
		// they aren't vessels.
		SyncTorpedoes(alpha);
		SyncShells(alpha);
		SyncThrownDepthCharges(alpha);
		SyncDepthCharges();
		SyncMines();
		SyncAircraft(alpha);
		SyncDeckPlanes();

		PlayEventSounds();
		RemoveStaleNodes();
		UpdateUnderwaterTreatment();
	}

	void PlayEventSounds()
	{
		foreach (var ping in _pump.Pings)
			PlayAt(_pingSound, new Vector3((float)ping.X, 0, -(float)ping.Y), 6000f, 6f);
		foreach (var blast in _pump.Detonations)
		{
			// The 0.5 threshold matches SyncDepthCharges, where shallow bursts get a splash that
			// carries its own sound.
			if (blast.Depth < 0.5f) continue;   // shallow bursts get the splash instead
			PlayAt(_explosionSound, new Vector3((float)blast.X, -(float)blast.Depth, -(float)blast.Y), 6000f, 8f);
		}
		// Torpedoes that entered the water since the last frame get a
		// launch splash.
		if (_current.Torpedoes.Length > _knownTorpedoCount)
			foreach (var launched in _current.Torpedoes.Skip(_knownTorpedoCount))
				PlayAt(_splashSound, new Vector3((float)launched.X, 0f, -(float)launched.Y), 2000f, 0f);
		// Launches are found by count growth, so only torpedoes past the last-seen count get a
		// splash. If the count drops, nothing plays and the baseline simply resets.
		_knownTorpedoCount = _current.Torpedoes.Length;
	}

	void PlayAt(AudioStreamWav stream, Vector3 position, float maxDistance, float volumeDb)
	{
		var player = new AudioStreamPlayer3D
		{
			Stream = stream,
			Position = position,
			MaxDistance = maxDistance,
			VolumeDb = volumeDb,
			Bus = "SFX",
		};
		AddChild(player);
		player.Play();
		// Each one-shot player frees itself when playback ends, so nodes don't pile up.
		player.Finished += player.QueueFree;
	}

	void SyncDepthCharges()
	{
		foreach (DepthChargeSnapshot c in _current.DepthCharges)
		{
			if (!_chargeNodes.ContainsKey(c.Id))
			{
				var node = new MeshInstance3D
				{
					Mesh = new CylinderMesh { TopRadius = 0.5f, BottomRadius = 0.5f, Height = 1.2f }
				};
				node.MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.12f, 0.12f, 0.14f) };
				AddChild(node);
				_chargeNodes[c.Id] = node;
			}
			_chargeNodes[c.Id].Position = new Vector3((float)c.X, -(float)c.Depth, -(float)c.Y);
		}
		// ToList snapshots the stale ids first, because the loop body removes entries from the
		// dictionary it would otherwise still be enumerating.
		foreach (int stale in _chargeNodes.Keys.Where(id => _current.DepthCharges.All(c => c.Id != id)).ToList())
		{
			_chargeNodes[stale].QueueFree();
			_chargeNodes.Remove(stale);
		}
		// FX for any charge going off this tick: an underwater blast when
		// deep, a surface splash when shallow.
		foreach (var blast in _pump.Detonations)
		{
			// Deep bursts are drawn at their depth as negative Y, and shallow ones at the surface.
			if (blast.Depth < 0.5f) SpawnShellSplash(new((float)blast.X, 0f, -(float)blast.Y));
			else FxLib.Spawn(this, "explosion_underwater", new Vector3((float)blast.X, -(float)blast.Depth, -(float)blast.Y), 1.5f);
		}
	}

	void SyncMines()
	{
		foreach (MineSnapshot m in _current.Mines)
		{
			if (!_mineNodes.ContainsKey(m.Id))
			{
				var node = new MeshInstance3D
				{
					Mesh = new SphereMesh { Radius = 0.8f, Height = 1.6f }
				};
				node.MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.1f, 0.11f, 0.1f) };
				AddChild(node);
				_mineNodes[m.Id] = node;
			}
			_mineNodes[m.Id].Position = new Vector3((float)m.X, -(float)m.Depth, -(float)m.Y);
		}
		foreach (int stale in _mineNodes.Keys.Where(id => _current.Mines.All(m => m.Id != id)).ToList())
		{
			_mineNodes[stale].QueueFree();
			_mineNodes.Remove(stale);
		}
	}

	void SyncThrownDepthCharges(float alpha)
	{
		foreach (ThrownDepthChargeSnapshot t in _current.ThrownDepthCharges)
		{
			if (!_thrownDcNodes.TryGetValue(t.Id, out var node))
			{
				node = CreateThrownDcNode();
				AddChild(node);
				_thrownDcNodes[t.Id] = node;
			}
			// Entities new this tick have no previous entry and fall back to themselves, so they
			// appear in place instead of sliding in from elsewhere.
			var prev = _previous.ThrownDepthCharges.FirstOrDefault(p => p.Id == t.Id) ?? t;
			var prevPos = new Vector3((float)prev.X, (float)prev.Z, -(float)prev.Y);
			var curPos = new Vector3((float)t.X, (float)t.Z, -(float)t.Y);
			node.Position = prevPos.Lerp(curPos, alpha);
		}
		foreach (int stale in _thrownDcNodes.Keys.Where(id => _current.ThrownDepthCharges.All(t => t.Id != id)).ToList())
		{
			// The node is removed from the map before being freed, and the splash uses its last
			// interpolated position pinned to sea level.
			var dyingNode = _thrownDcNodes[stale];
			_thrownDcNodes.Remove(stale);
			var splashAt = dyingNode.Position;
			splashAt.Y = 0f;
			SpawnShellSplash(splashAt);
			dyingNode.QueueFree();
		}
	}

	static Node3D CreateThrownDcNode()
	{
		var node = new Node3D();
		var body = new MeshInstance3D
		{
			Mesh = new CylinderMesh { TopRadius = 0.5f, BottomRadius = 0.5f, Height = 1.2f }
		};
		body.MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.12f, 0.12f, 0.14f) };
		node.AddChild(body);
		return node;
	}

	void SyncTorpedoes(float alpha)
	{
		foreach (var torp in _current.Torpedoes)
		{
			if (!_torpedoNodes.TryGetValue(torp.Id, out var node))
			{
				node = CreateTorpedoNode();
				AddChild(node);
				_torpedoNodes[torp.Id] = node;
			}
			var prev = _previous.Torpedoes.FirstOrDefault(x => x.Id == torp.Id) ?? torp;
			var prevPos = new Vector3((float)prev.X, -1.5f, -(float)prev.Y);
			var curPos = new Vector3((float)torp.X, -1.5f, -(float)torp.Y);
			node.Position = prevPos.Lerp(curPos, alpha);
			// Heading is taken from the current snapshot unblended, and depth is fixed at 1.5
			// below the surface.
			node.Rotation = new Vector3(0f, (float)torp.Heading, 0f);
			UpdateTorpedoTrail(torp.Id, node);
		}
		foreach (int stale in _torpedoNodes.Keys.Where(id => _current.Torpedoes.All(t => t.Id != id)).ToList())
		{
			var node = _torpedoNodes[stale];
			_torpedoNodes.Remove(stale);
			// Impact FX above the water when the torpedo ended near a vessel
			// this tick — we can't tell sim-hit from a miss reliably here,
			// but a burst near a vessel reads as "something happened there".
			bool nearVessel = _current.Vessels.Any(v =>
				new Vector2(node.Position.X - (float)v.X, node.Position.Z + (float)v.Y).Length() < 70f);
			// Also cover the frame where sim.Tick removed the vessel entirely:
			// nearVessel would be false, but the torpedo still impacted
			// the removed vessel whose node is still near it.
			if (nearVessel || _vesselNodes.Any(kv => _current.Vessels.All(v => v.Id != kv.Key)
				&& new Vector2(node.Position.X - kv.Value.Position.X, node.Position.Z - kv.Value.Position.Z).Length() < 70f))
			{
				var waterFlash = node.Position;
				waterFlash.Y = 0.5f;
				FxLib.Spawn(this, "explosion_surface", waterFlash, 3f);
				PlayAt(_explosionSound, waterFlash, 6000f, 8f);
			}
			// Fade the trail's strength to zero before freeing the streak.
			if (_torpedoTrails.Remove(stale, out var trail))
			{
				var mat = (ShaderMaterial)trail.Streak.MaterialOverride;
				// The tween runs on the trail node itself, and the free is chained after the fade,
				// so the streak outlives the torpedo by 2.5 s.
				var t = trail.Streak.CreateTween();
				t.TweenProperty(mat, "shader_parameter/strength", 0f, 2.5f);
				t.Chain().TweenCallback(Callable.From(trail.Streak.QueueFree));
			}
			node.QueueFree();
		}
	}

	// Per-torpedo wake streak behind the torpedo, up to TorpedoTrailMaxLength
	// long, oriented along its heading.
	void UpdateTorpedoTrail(int id, Node3D node)
	{
		if (!_torpedoTrails.TryGetValue(id, out var trail))
		{
			var mat = new ShaderMaterial
			{
				Shader = GD.Load<Shader>("res://fx/wake_streak.gdshader"),
				RenderPriority = 1,
			};
			mat.SetShaderParameter("follow_waves", true);
			mat.SetShaderParameter("strength", 1f);
			Ocean.ApplyTo(mat);
			var mi = new MeshInstance3D
			{
				// 40 along-track subdivisions so the streak follows the
				// waves smoothly.
				Mesh = new PlaneMesh { Size = new Vector2(1f, 1f), SubdivideWidth = 40, SubdivideDepth = 3 },
				MaterialOverride = mat,
				Visible = false,
			};
			// The node position when the trail is created is kept as the trail's fixed tail, so
			// the streak grows from the launch point until it reaches TorpedoTrailMaxLength.
			trail = (mi, new Vector2(node.Position.X, node.Position.Z));
			AddChild(mi);
			_torpedoTrails[id] = trail;
		}

		ShaderMaterial material = (ShaderMaterial)trail.Streak.MaterialOverride;
		material.SetShaderParameter("wave_time", (float)_renderTime);
		var head = new Vector2(node.Position.X, node.Position.Z);
		// A streak shorter than 1.5 units stays hidden, which also covers the first frame, where
		// head and tail coincide.
		var segmentLength = Mathf.Min((head - trail.Tail).Length(), TorpedoTrailMaxLength);
		if (segmentLength < 1.5f)
		{
			trail.Streak.Visible = false;
			return;
		}

		trail.Streak.Visible = true;
		// Unit vector along the heading in the XZ plane; the streak's centre
		// sits half its length behind the head.
		float heading = node.Rotation.Y;
		// Rotating node +X by the heading gives (cos, -sin) in XZ. Stepping back half the length
		// along it centres the 1x1 plane, and scaling X by the length makes it reach exactly from
		// tail to head.
		var astern = new Vector2(Mathf.Cos(heading), -Mathf.Sin(heading));
		var mid = head - astern * (segmentLength * 0.5f);
		trail.Streak.Position = new Vector3(mid.X, 0f, mid.Y);
		trail.Streak.Rotation = new Vector3(0f, heading, 0f);
		// For example, a 60-unit segment gives a 60 x 9 plane whose centre sits 30 units behind
		// the torpedo.
		trail.Streak.Scale = new Vector3(segmentLength, 1f, TorpedoTrailWidth);
	}

	static Node3D CreateTorpedoNode()
	{
		return GD.Load<PackedScene>("res://props/torpedo.tscn").Instantiate<Node3D>();
	}

	// Spawns a muzzle flash when a surface-capable mount starts firing at a
	// known vessel (rising edge of its firing target).
	void SpawnGunFireVfx()
	{
		foreach (var vessel in _current.Vessels)
		{
			if (vessel.Mounts.IsDefaultOrEmpty) continue;
			if (!_vesselNodes.TryGetValue(vessel.Id, out var node)) continue;
			foreach (var mount in vessel.Mounts)
			{
				if (!mount.CanEngageSurface) continue;
				var key = (vessel.Id, mount.HardpointId);
				int firingAt = mount.FiringAtId;
				// A missing key leaves lastFiringAt at 0, so a mount seen for the first time while
				// already firing counts as a rising edge.
				_gunLastFiring.TryGetValue(key, out int lastFiringAt);
				// The new state is stored before the skip tests, so a target that has no node
				// still clears the edge and won't flash later.
				_gunLastFiring[key] = firingAt;
				// Rising edge: a target now, none before.
				if (firingAt == 0 || lastFiringAt != 0 || !_vesselNodes.ContainsKey(firingAt)) continue;
				SpawnGunMuzzleFlash(GunMuzzleWorld(node, vessel), node.Rotation.Y);
			}
		}
	}

	// World-space muzzle for one vessel: just past the first barrel's tip
	// when the node has a barrel child, else a point forward and above the
	// hull.
	Vector3 GunMuzzleWorld(Node3D node, VesselSnapshot vessel)
	{
		var transform = node.GlobalTransform;
		var forward = transform.Basis.X.Normalized();   // muzzle/tip look along node +X
		var barrel = node.GetNodeOrNull<Node3D>("BarrelA0") ?? node.GetNodeOrNull<Node3D>("GunBarrel");
		if (barrel != null)
			return barrel.GlobalPosition + forward * 2.5f;
		float length = (float)_vesselSpecs[vessel.SpecId].Hull.Length;
		// Local offset forward and up from the node origin. For a 100-unit hull the muzzle sits 32
		// units ahead and 4 up.
		return node.GlobalTransform * new Vector3(length * 0.32f, 4f, 0f);
	}

	void SpawnGunMuzzleFlash(Vector3 muzzle, float yaw)
	{
		FxLib.Spawn(this, "muzzle_flash", muzzle, 1f, yaw);
	}

	// In-flight shells; a shell ending near a vessel gets an impact
	// flash, mirroring the torpedo impact-FX pattern above.
	void SyncShells(float alpha)
	{
		foreach (var shell in _current.Shells)
		{
			if (!_shellNodes.TryGetValue(shell.Id, out var node))
			{
				node = CreateShellNode();
				AddChild(node);
				_shellNodes[shell.Id] = node;
			}
			// Shells report X/Y/Z directly — Z is the arc altitude, rendered raw.
			var prev = _previous.Shells.FirstOrDefault(s => s.Id == shell.Id) ?? shell;
			// A shell's sim Z is its arc altitude and becomes Godot Y unchanged.
			var prevPos = new Vector3((float)prev.X, (float)prev.Z, -(float)prev.Y);
			var curPos = new Vector3((float)shell.X, (float)shell.Z, -(float)shell.Y);
			node.Position = prevPos.Lerp(curPos, alpha);
		}
		foreach (int stale in _shellNodes.Keys.Where(id => _current.Shells.All(s => s.Id != id)).ToList())
		{
			var node = _shellNodes[stale];
			_shellNodes.Remove(stale);
			var landing = node.Position;
			// A shell that lands within 60 units of a vessel counts as near it.
			if (_current.Vessels.Any(v => new Vector2(landing.X - (float)v.X, landing.Z + (float)v.Y).Length() < 60f))
			{
				landing.Y = 2f;
				SpawnImpactFlash(landing);
				PlayAt(_explosionSound, landing, 6000f, 6f);
			}
			node.QueueFree();
		}
	}

	static Node3D CreateShellNode()
	{
		var node = new Node3D();
		var body = new MeshInstance3D
		{
			Mesh = new SphereMesh { Radius = 1.4f, Height = 2.8f }
		};
		var bodyMaterial = new StandardMaterial3D { AlbedoColor = new Color(1f, 0.86f, 0.5f) };
		bodyMaterial.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
		body.MaterialOverride = bodyMaterial;
		node.AddChild(body);
		return node;
	}

	void SpawnShellSplash(Vector3 near)
	{
		// The random offset spans ±2.25 units on each axis, and the splash is lifted to the
		// sampled wave height.
		var offset = new Vector2(GD.Randf() - 0.5f, GD.Randf() - 0.5f) * 4.5f;
		var pos = new Vector2(near.X + offset.X, near.Z + offset.Y);
		float y = Ocean.SampleSurfaceHeight(pos, _renderTime);
		var spawn = new Vector3(pos.X, y, pos.Y);
		FxLib.Spawn(this, "shell_splash", spawn);
		PlayAt(_splashSound, spawn, 4000f, -4f);
	}

	void SpawnImpactFlash(Vector3 near)
	{
		// Tiny localized burst right above the water's surface for a shell
		// landing near a vessel — short pop, no plume.
		var offset = new Vector2(GD.Randf() - 0.5f, GD.Randf() - 0.5f) * 2.5f;
		var spawn = new Vector3(near.X + offset.X, near.Y, near.Z + offset.Y);
		FxLib.Spawn(this, "impact_flash", spawn);
		PlayAt(_splashSound, spawn, 4000f, -6f);
	}
}
