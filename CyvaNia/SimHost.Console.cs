using Godot;
using CyvaNia.Net;
using CyvaNia.Sim;
using CyvaNia.Sim.Commands;
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Entities;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CyvaNia;

public partial class SimHost
{
	public Godot.Collections.Dictionary GunRangeStatus(string hardpointId)
	{
		var dict = new Godot.Collections.Dictionary();
		if (_current == null) return dict;
		var player = _current.Vessels.FirstOrDefault(v => v.Id == PlayerVesselId);
		var mount = player?.Mounts.FirstOrDefault(m => m.HardpointId == hardpointId);
		// An empty dictionary means no readout: there is no tick yet, no player, no such mount, an
		// unknown weapon, no gun, or a non-positive muzzle velocity. Callers must test for the
		// keys.
		if (player == null || mount == null
			|| !_weapons.TryGetValue(mount.WeaponId, out var weapon)
			|| weapon.Gun == null || weapon.Gun.MuzzleVelocity <= 0) return dict;
		// v²/g is the no-drag range at 45° elevation on flat ground. For example, 300 m/s gives
		// 90000 / 9.81 ≈ 9174 m. The reported range is the smaller of this and the spec's Range.
		double ballisticRange = weapon.Gun.MuzzleVelocity * weapon.Gun.MuzzleVelocity / 9.81;
		dict["effective_range"] = Math.Min(weapon.Gun.Range, ballisticRange);
		// This includes any other vessel, whatever its side, that is no deeper than ScopeMaxDepth.
		// Ordering by squared distance avoids a square root per vessel; only the chosen one is
		// rooted below.
		var nearest = _current.Vessels
			.Where(v => v.Id != PlayerVesselId && v.Depth <= ScopeMaxDepth)
			.OrderBy(v => Sq(v.X - player.X) + Sq(v.Y - player.Y)).FirstOrDefault();
		// target_range is absent when no vessel passes the depth filter.
		if (nearest != null)
			dict["target_range"] = Math.Sqrt(Sq(nearest.X - player.X) + Sq(nearest.Y - player.Y));
		return dict;
	}

	/// <summary>
	/// The player's discipline-governed state, for the order-discipline
	/// readout. Empty until the sim has produced a tick.
	/// </summary>
	public Godot.Collections.Dictionary GetPlayerVesselState()
	{
		if (_current == null) return new Godot.Collections.Dictionary();
		foreach (var v in _current.Vessels)
		{
			if (v.Id != PlayerVesselId) continue;
			return new Godot.Collections.Dictionary
			{
				["x"] = v.X, ["y"] = v.Y, ["depth"] = v.Depth, ["speed"] = v.Speed,
				["heading"] = v.Heading, ["noise"] = v.Noise,
				["tubes_loaded"] = v.TubesLoaded, ["tubes_total"] = v.TubesTotal,
				["torpedo_reserve"] = v.TorpedoReserve,
				["reload_fraction"] = v.ReloadFraction,
				["aground"] = v.Aground, ["beached"] = v.Beached,
			};
		}
		return new Godot.Collections.Dictionary();
	}

	/// <summary>The player boat's state, for the damage/caution UI.</summary>
	public Godot.Collections.Dictionary GetFeedbackState()
	{
		// Mission and tick keys are always present, with "" and 0 before a mission or tick. The
		// player_* keys appear only while the player vessel is in the snapshot.
		var result = new Godot.Collections.Dictionary
		{
			["mission_id"] = _mission?.Id ?? "",
			["mission_name"] = _mission?.DisplayName ?? "",
			["tick"] = _current?.Tick ?? 0L,
		};
		var player = _current?.Vessels.FirstOrDefault(v => v.Id == PlayerVesselId);
		if (player != null)
		{
			result["player_spec"] = player.SpecId;
			result["player_x"] = player.X;
			result["player_y"] = player.Y;
			result["player_depth"] = player.Depth;
			result["player_hp"] = player.Hp;
		}
		return result;
	}

	public void OrderHeading(double heading)
	{
		// Network play: heading orders are throttled against the session's
		// open window; a refused order is dropped. Single player has no limit.
		var net = _net;
		if (net != null && !_headingOrders.Offer(net.OpenWindow, heading)) return;
		EnqueuePlayer(new SetHeadingCommand(PlayerVesselId, heading));
	}

	/// <summary>The telegraph — a normalized engine-order fraction (-1..1).</summary>
	public void OrderTelegraph(double fraction) =>
		EnqueuePlayer(new SetTelegraphCommand(PlayerVesselId, fraction));

	// ── depth orders ────────────────────────────────────────────────
	public void OrderSurface() => EnqueuePlayer(new SetDepthOrderCommand(PlayerVesselId, DepthOrder.Surface));
	public void OrderPeriscopeDepth() => EnqueuePlayer(new SetDepthOrderCommand(PlayerVesselId, DepthOrder.Periscope));
	public void OrderDiveTo(double depth) => EnqueuePlayer(new SetDepthOrderCommand(PlayerVesselId, DepthOrder.ToDepth, depth));

	// ── console commands ──────
	//
	// Setup- and combat-shaping commands ride the one command queue like
	// discipline input, so a session using them replays deterministically —
	// the recorder marks it non-reproducible:
	//   teleport   → TeleportCommand            damage → DamageCommand
	//   sink       → SinkCommand                god    → SetInvulnerableCommand
	//   repair     → RepairCommand
	// Time scale and dumps stay observer-only (not in the command stream).

	public string ConsoleSpawnVessel(string specId, double x, double y, double headingDeg,
		int side, string? aiRole)
	{
		if (!_vesselSpecs.TryGetValue(specId, out var spec))
			return $"unknown vessel spec '{specId}' — try one of: " +
				string.Join(", ", _vesselSpecs.Keys.OrderBy(k => k));
		// Heading goes from degrees to radians through float, so the sim gets float precision.
		EnqueuePlayer(new SpawnVesselCommand(spec, x, y, Mathf.DegToRad((float)headingDeg),
			_weapons, aiRole, null, _aircraftSpecs, side));
		string ai = aiRole == null ? "no AI" : $"ai={aiRole}";
		return $"spawning '{specId}' at ({x:F0}, {y:F0}) hdg {headingDeg:F0}° side {side} " +
			$"({ai}) — recorder flags this replay non-reproducible";
	}

	public string ConsoleSpawnAircraft(string specId, double x, double y, double headingDeg, int side)
	{
		if (!_aircraftSpecs.TryGetValue(specId, out var spec))
			return $"unknown aircraft spec '{specId}' — try one of: " +
				string.Join(", ", _aircraftSpecs.Keys.OrderBy(k => k));
		EnqueuePlayer(new SpawnAircraftCommand(spec, x, y, Mathf.DegToRad((float)headingDeg),
			System.Array.Empty<(double X, double Y)>(), side));
		return $"spawning aircraft '{specId}' at ({x:F0}, {y:F0}) hdg {headingDeg:F0}° side {side} " +
			"— recorder flags this replay non-reproducible";
	}

	public string ConsoleTeleport(int id, double x, double y)
	{
		// Existence is checked against the latest snapshot, not when the queued command runs.
		if (VesselById(id) == null) return UnknownVessel(id);
		EnqueuePlayer(new TeleportCommand(id, x, y));
		return $"teleporting #{id} → ({x:F0}, {y:F0})";
	}

	public string ConsoleTelegraph(int id, double fraction)
	{
		if (VesselById(id) == null) return UnknownVessel(id);
		EnqueuePlayer(new SetTelegraphCommand(id, fraction));
		// Only the echoed text is clamped; the command carries the raw fraction. For example, 1.5
		// echoes 100%.
		return $"telegraph #{id} → {Math.Clamp(fraction, -1.0, 1.0):P0}";
	}

	public string ConsoleHeading(int id, double degrees)
	{
		if (VesselById(id) == null) return UnknownVessel(id);
		EnqueuePlayer(new SetHeadingCommand(id, Mathf.DegToRad((float)degrees)));
		return $"heading #{id} → {degrees:F0}° (sim)";
	}

	public string ConsoleDamage(int id, double amount)
	{
		var v = VesselById(id);
		if (v == null) return UnknownVessel(id);
		EnqueuePlayer(new DamageCommand(id, amount));
		// "was" is the HP before the queued command takes effect, not the result.
		return $"damaging #{id} ({v.SpecId}) by {amount:F0} HP (was {v.Hp:F0})";
	}

	public string ConsoleSink(int id)
	{
		var v = VesselById(id);
		if (v == null) return UnknownVessel(id);
		EnqueuePlayer(new SinkCommand(id));
		return $"sinking #{id} ({v.SpecId})";
	}

	public string ConsoleGod(int id, bool on)
	{
		if (VesselById(id) == null) return UnknownVessel(id);
		EnqueuePlayer(new SetInvulnerableCommand(id, on));
		return $"god mode {(on ? "ON" : "off")} for #{id}";
	}

	public string ConsoleRepair(int id)
	{
		if (VesselById(id) == null) return UnknownVessel(id);
		EnqueuePlayer(new RepairCommand(id));
		return $"repairing #{id} to full";
	}

	/// <summary>Time scale outside the tick barrier — an observer toggle,
	/// so it never enters the replayed command stream. In multiplayer it
	/// is the negotiated session speed: locked (see TimeControlLocked).</summary>
	public string ConsoleSetTimeScale(int scale)
	{
		// The multiplayer lock is checked first, so it also blocks replay speed changes.
		if (TimeControlLocked) return "time scale is locked in multiplayer (negotiated session speed)";
		if (IsObserving)
		{
			// Replay playback speed — the replay observer owns it.
			return _observer.SetSpeed(scale)
				? $"playback speed → {_observer.Speed}×"
				: $"playback speed must be one of {string.Join("/", ReplayObserver.OfferedSpeeds)}×";
		}
		// Values outside 1..8 are pinned, e.g. 0 → 1× and 20 → 8×.
		_timeScale = Math.Clamp(scale, 1, 8);
		return $"time scale → {_timeScale}×";
	}

	public int ConsolePlayerId => PlayerVesselId;
	/// <summary>Player vessel world position (first two axes).</summary>
	public Vector2 ConsolePlayerXy()
	{
		var v = VesselById(PlayerVesselId);
		// Vector2.Zero is returned when there is no player, which cannot be told apart from a
		// player at the origin.
		return v == null ? Vector2.Zero : new Vector2((float)v.X, (float)v.Y);
	}

	public string ConsoleDumpState()
	{
		if (_current == null) return "no sim state yet";
		var lines = new List<string>
		{
			$"tick {_current.Tick}   hash {_sim.StateHash():x16}   time scale {_timeScale}×",
			$"vessels {_current.Vessels.Length}  torpedoes {_current.Torpedoes.Length}  " +
				$"shells {_current.Shells.Length}  aircraft {_current.Aircraft.Length}",
		};
		var player = VesselById(PlayerVesselId);
		if (player != null)
			lines.Add($"player #{player.Id} ({player.SpecId}) " +
				$"pos ({player.X:F0}, {player.Y:F0}) depth {player.Depth:F1} " +
				$"spd {player.Speed:F1} hp {player.Hp:F0}/{player.MaxHp:F0}");
		return string.Join("\n", lines);
	}

	/// <summary>Performance snapshot for the dump_perf console command.
	/// Immediate monitors, not a sampled profiler — enough to see whether
	/// a hitch is the sim step or the render.</summary>
	public Godot.Collections.Dictionary ConsolePerfState()
	{
		var result = new Godot.Collections.Dictionary
		{
			["fps"] = Engine.GetFramesPerSecond(),
			["frame_ms"] = Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000.0,
			["time_scale"] = _timeScale,
			["net"] = NetActive,
		};
		if (_current != null)
		{
			result["tick"] = _current.Tick;
			result["vessels"] = _current.Vessels.Length;
			result["torpedoes"] = _current.Torpedoes.Length;
			result["shells"] = _current.Shells.Length;
			result["aircraft"] = _current.Aircraft.Length;
		}
		var net = _net;
		if (net != null)
		{
			result["net_state"] = net.State.ToString();
			result["net_slot"] = _netSlot;
			result["net_window"] = _netTickWindow;
			result["net_dropped"] = net.DroppedCommandCount;
			// A negative tick means no hash has been sent yet, so both hash keys are omitted.
			if (_lastSentHashTick >= 0)
			{
				result["net_hash_tick"] = _lastSentHashTick;
				result["net_hash"] = _lastSentHash.ToString("x16", CultureInfo.InvariantCulture);
			}
		}
		return result;
	}

	/// <summary>Current sim tick, -1 before the first step. For test
	/// probes driving the console.</summary>
	public long ConsoleTick => _current?.Tick ?? -1;

	/// <summary>Multiplayer session diagnostics — connection health,
	/// tick-window progress, mismatch counters — for the <c>netdebug</c>
	/// console command. Single player: just says so.</summary>
	public string ConsoleNetStatus()
	{
		var net = _net;
		if (net == null) return "single player — no session";
		var lines = new List<string>
		{
			$"state {net.State}   slot {_netSlot}   window {_netTickWindow} ticks   speed {_netSpeed:0.##}×",
			$"tick {ConsoleTick}   dropped {net.DroppedCommandCount}" +
				(net.Finished ? "   (this boat has finished)" : ""),
		};
		if (_lastSentHashTick >= 0)
			lines.Add($"last hash exchanged @tick {_lastSentHashTick}: {_lastSentHash:x16}");
		string? err = net.Error;
		if (!string.IsNullOrEmpty(err)) lines.Add($"error: {err}");
		return string.Join("\n", lines);
	}

	/// <summary>One line per live entity, for the console's list command.</summary>
	public string ConsoleListEntities()
	{
		if (_current == null) return "no sim state yet";
		var lines = _current.Vessels.Select(v =>
			$"  #{v.Id,-3} {v.SpecId,-22} side {v.Side} pos ({v.X:F0}, {v.Y:F0}) hp {v.Hp:F0}" +
			(v.Id == PlayerVesselId ? "  ← player" : "")).ToList();
		foreach (var a in _current.Aircraft)
			lines.Add($"  air #{a.Id,-3} {a.SpecId,-20} side {a.Side} pos ({a.X:F0}, {a.Y:F0})");
		// "no entities" appears only when there are neither vessels nor aircraft.
		return lines.Count == 0 ? "no entities" : string.Join("\n", lines);
	}

	/// <summary>Catalogued ids for tab completion — entries otherwise
	/// need exact ids, which are unguessable.</summary>
	public IReadOnlyList<string> ConsoleVesselSpecIds() =>
		_vesselSpecs.Keys.OrderBy(k => k).ToArray();
	public IReadOnlyList<string> ConsoleAircraftSpecIds() =>
		_aircraftSpecs.Keys.OrderBy(k => k).ToArray();

	// ── console: model/world variant management ────
	//
	// List and switch the variant candidates declared in the variant
	// registry. Balance variants go through the command queue; model
	// variants hot-swap the live hulls; feature variants toggle settings.
	// Any other kind applies at the next mission load.
	public string ConsoleVariantList()
	{
		if (_variants == null) return "variant registry unavailable (see log)";
		var lines = new List<string>();
		foreach (var d in _variants.Domains)
		{
			// A domain with no recorded choice shows its registry Default as active.
			string active = _activeVariant.GetValueOrDefault(d.Id, d.Default);
			string how = d.Kind switch { "balance" => "live via command queue",
				"model" => "live hot-swap", "feature" => "live toggle", _ => "next mission load" };
			string names = string.Join(", ", d.Versions.Select(v => v.Name == active ? "★" + v.Name : v.Name));
			lines.Add($"  {d.Id,-24} [{d.Kind}] {names}   ({how})");
		}
		return "variant domains (★ = active):\n" + string.Join("\n", lines);
	}

	public string ConsoleVariantSet(string domainId, string version)
	{
		if (_variants == null) return "variant registry unavailable (see log)";
		var domain = _variants.Domains.FirstOrDefault(d => d.Id == domainId);
		if (domain == null)
			return $"unknown domain '{domainId}' — try one of: " +
				string.Join(", ", _variants.Domains.Select(d => d.Id));
		var v = domain.Versions.FirstOrDefault(x => x.Name == version);
		if (v == null)
			return $"domain '{domainId}' has no version '{version}' — try: " +
				string.Join(", ", domain.Versions.Select(x => x.Name));
		string outcome = domain.Kind switch
		{
			"balance" => ApplyBalanceVariant(domain, v),
			"model" => ApplyModelVariant(domain, v),
			"feature" => ApplyFeatureVariant(domain, v),
			_ => $"'{domainId}' kind '{domain.Kind}' is not switchable in-session — applies at next mission load",
		};
		// The choice is recorded for every other kind, including those that only take effect at the
		// next mission load; a balance or model variant records it once it has been applied.
		if (domain.Kind is not ("balance" or "model")) _activeVariant[domainId] = version;
		return outcome;
	}

	private string ApplyBalanceVariant(VariantRegistrySpec.DomainSpec domain, VariantRegistrySpec.VersionSpec version)
	{
		string? refPath = version.Ref;
		if (string.IsNullOrEmpty(refPath))
			return $"balance '{domain.Id}' v'{version.Name}' declares no overlay ref — nothing to apply";
		IReadOnlyList<SpecOverride> overrides;
		// Only data and IO failures become a console message; any other exception propagates to
		// the caller.
		try { overrides = OverlayLoader.LoadFile(DataPath(refPath)); }
		catch (Exception e) when (e is DataException or IOException)
		{
			return $"overlay load failed for '{domain.Id}' v'{version.Name}': {e.Message}";
		}
		// Overrides are parsed here but applied only when the queued command runs, so they are
		// replay-recorded like any other input.
		EnqueuePlayer(new ReloadSpecOverlayCommand(domain.Id, version.Name, overrides));
		_activeVariant[domain.Id] = version.Name;
		return $"balance '{domain.Id}' → {version.Name}: {overrides.Count} override(s) applied through the command queue " +
			"(deterministic; state hash legitimately changes from here; replay-recorded)";
	}

	private string ApplyModelVariant(VariantRegistrySpec.DomainSpec domain, VariantRegistrySpec.VersionSpec version)
	{
		// Model domain ids must begin with "model/". The prefix length is cut without checking, so
		// a shorter id throws. For example, "model/x" → "x".
		string specId = domain.Id["model/".Length..];
		string? refPath = version.Ref;
		if (!string.IsNullOrEmpty(refPath))
		{
			// The scene is validated before the override is recorded, so an unloadable scene
			// leaves the previous override and the live hulls untouched.
			if (ResourceLoader.Load(refPath, cacheMode: ResourceLoader.CacheMode.Reuse) is not PackedScene)
				return $"model '{domain.Id}' v'{version.Name}' scene '{refPath}' is missing or unloadable — not swapped " +
					"(the greybox blockout snapshots need authoring/retaining — Art-Agent follow-up)";
			_modelSceneOverride[specId] = refPath;
		}
		else _modelSceneOverride.Remove(specId);
		// This runs after the override map is updated, so rebuilt hulls pick up the new scene.
		int n = RebuildVesselNodesForSpec(specId);
		_activeVariant[domain.Id] = version.Name;
		return $"model '{domain.Id}' → {version.Name}: hot-swapped {n} live hull(s)";
	}

	private string ApplyFeatureVariant(VariantRegistrySpec.DomainSpec domain, VariantRegistrySpec.VersionSpec version)
	{
		if (domain.Id == "feature/helm")
		{
			// Both toggles come from the one ref, so any other ref turns both off.
			Settings.SetHelmAutoCenter(version.Ref == "helm_autocenter");
			Settings.SetHelmMouse(version.Ref == "helm_mouse");
			// The settings are persisted, so the helm choice outlives the session.
			Settings.Save();
			return $"feature '{domain.Id}' → {version.Name} (helm feel applied live)";
		}
		return $"feature '{domain.Id}' has no in-session toggle wired — applies at next mission load";
	}

	private int RebuildVesselNodesForSpec(string specId)
	{
		// Free every visual node carrying this spec, together with its
		// silhouette/ring/wake/marker/chevron children, its gun rigs and its
		// engine sound, so the hull is rebuilt from the overridden scene.
		if (_current == null) return 0;
		var ids = _current.Vessels.Where(v => v.SpecId == specId).Select(v => v.Id).ToList();
		foreach (int id in ids)
		{
			// A vessel with no visual node is skipped, and its other per-id entries are left as
			// they are.
			if (!_vesselNodes.Remove(id, out var node)) continue;
			_silhouettes.Remove(id, out var s); s?.QueueFree();
			_detectionRings.Remove(id, out var r); r?.QueueFree();
			_wakes.Remove(id, out var w); w?.QueueFree();
			_contactMarkers.Remove(id, out var m); m?.QueueFree();
			_headingChevrons.Remove(id, out var c); c?.QueueFree();
			// Keys are copied first, because removing from a dictionary while enumerating its keys
			// throws.
			foreach (var k in _aaRigs.Keys.Where(k => k.Item1 == id).ToList()) _aaRigs.Remove(k);
			foreach (var k in _turretRigs.Keys.Where(k => k.Item1 == id).ToList()) _turretRigs.Remove(k);
			_engineSounds.Remove(id);
			// QueueFree defers deletion to the end of the frame, so the node stays valid for the
			// rest of this frame.
			node.QueueFree();
		}
		// The count covers every live vessel of the spec, including any that had no node to free.
		return ids.Count;
	}

	private VesselSnapshot? VesselById(int id) =>
		_current?.Vessels.FirstOrDefault(v => v.Id == id);

	private static string UnknownVessel(int id) => $"no vessel with id #{id} (try 'ents' to list entities)";
}
