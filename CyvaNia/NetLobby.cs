using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyvaNia.Net;
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Missions;
using Godot;

namespace CyvaNia;

/// <summary>
/// The lobby surface. The session code lives in
/// <c>CyvaNia.Net</c>; this is the part GDScript talks to. It hands the
/// game the REAL <see cref="StartInfo"/> the simulation runs on — the same
/// seed and tick window every player receives.
/// </summary>
[GlobalClass]
[ScriptPath("res://NetLobby.cs")]
public partial class NetLobby : RefCounted
{
    /// <summary>Relay address and port used when nothing has been saved.</summary>
    public const string DefaultHost = RelayEndpoint.DefaultHost;
    public const int DefaultPort = 7777;

    private const string ConfigPath = "user://settings.cfg";
    private NetSession? _session;
    private string _error = "";
    private bool _handedOff;

    /// <summary>The running session, held across the scene change back to
    /// the menu so the lobby can pick it up again.</summary>
    public static NetSession? ReturnedSession { get; set; }

    /// <summary>Reclaim whatever the last lobby visit handed off.
    /// Returns true only if it is actually worth rejoining (really in the
    /// lobby) — a session that died while its owner was elsewhere must
    /// fall through to a FRESH connect, never hang the menu.</summary>
    public bool Resume()
    {
        var held = ReturnedSession;
        if (held == null) return false;
        // Cleared first so a second Resume call cannot pick up the same session again.
        ReturnedSession = null;
        NetSession.Diagnostics ??= Log.Info;
        // Disconnects whatever this lobby still holds before it adopts the held session, so the
        // old one is not dropped while still connected. This does nothing once a handoff has
        // happened.
        Leave("resuming");
        _error = "";
        _session = held;
        // Polled before the state check, so a session that died while its owner was away reports
        // that now instead of looking like it is still in the lobby.
        held.Poll();
        if (held.State == NetState.Lobby)
        {
            Log.Info($"M13.3 lobby: resumed session {held.JoinCode} in slot {held.MySlot}");
            return true;
        }
        _error = "The session ended while returning to the lobby — " + (held.Error ?? held.State.ToString());
        Log.Error("M13.3 lobby: could not resume — " + _error);
        // Guard acts on _session, which is now the held session, so this disconnects the stale
        // one.
        Guard(s => s.Disconnect("stale on resume"));
        _session = null;
        return false;
    }

    // ---- transport ----

    public void OpenRelay(string host, int port)
    {
        NetSession.Diagnostics ??= Log.Info;
        Leave("reconnecting");
        _error = "";
        try
        {
            _session = NetSession.Connect(host, port, Log.Debug);
            Log.Info($"NET.5 lobby: connecting to {host}:{port}");
        }
        catch (Exception ex)
        {
            // Left null so IsOpen reports false and State reports the error.
            _session = null;
            // The operator is told this.
            _error = $"Could not reach {host}:{port} — {ex.Message}";
            Log.Error("NET.5 lobby: connect failed — " + ex.Message);
        }
    }

    public bool IsOpen() => _session != null;

    public void Poll() => Guard(s => s.Poll());

    // ---- lobby commands ----

    public void HostSession(string missionId, string playerName)
        => Guard(s => s.Host(missionId, playerName, BuildInfo.Version));

    /// <summary>
    /// The code is trimmed and upper-cased so typed spaces or lower case still match.
    /// </summary>
    public void JoinSession(string code, string playerName)
        => Guard(s => s.Join(code.Trim().ToUpperInvariant(), playerName, BuildInfo.Version));

    public void Claim(int slot)
        => Guard(s => s.ClaimSlot(slot, null));

    /// <summary>The vessel this player wants when the mission is handed off.
    /// Selecting one also claims that slot.</summary>
    public void ChooseVessel(string vesselId)
    {
        var session = _session;
        // Without a claimed slot the choice is dropped. An empty id is sent as null.
        if (session != null && session.MySlot >= 0)
            Guard(s => s.ClaimSlot(session.MySlot, string.IsNullOrEmpty(vesselId) ? null : vesselId));
    }

    public void Ready(bool ready) => Guard(s => s.SetReady(ready));

    public void Leave(string reason)
    {
        // After a handoff the session belongs to SimHost. Leave must not disconnect it or clear
        // SimHost.PendingSession.
        if (_session == null || _handedOff) return;
        Guard(s => s.Disconnect(reason));
        _session = null;
        SimHost.PendingSession = null;
    }

    // ---- state, as GDScript reads it ----

    /// <summary>-1 no session, else (int)NetState, or 5 when <see cref="_error"/> is set.</summary>
    public int State()
    {
        // A stored error wins over the session state. It stays until OpenRelay or Resume clears
        // it, even if later polls succeed.
        if (_error.Length > 0) return (int)NetState.Error;
        return _session == null ? -1 : (int)_session.State;
    }

    public string JoinCode() => _session?.JoinCode ?? "";
    public string ErrorText() => _error.Length > 0 ? _error : _session?.Error ?? "";
    public int MySlot() => _session?.MySlot ?? -1;

    public Godot.Collections.Array Slots()
    {
        var rows = new Godot.Collections.Array();
        var missionSlots = SessionMission()?.PlayerSlots;
        foreach (var row in _session?.Slots ?? Array.Empty<LobbySlotView>())
        {
            // A slot index outside the mission's slot list gets no choices and an empty vessel.
            var slot = missionSlots is not null && row.Slot >= 0 && row.Slot < missionSlots.Count
                ? missionSlots[row.Slot]
                : null;
            // Unclaimed rows pass no vessel, so the mission's own choice for that slot is what is
            // shown.
            string chosen = slot is null ? "" : MissionSetup.SlotVessel(slot, row.Name is null ? null : row.Vessel);
            var choices = new Godot.Collections.Array();
            foreach (string id in slot?.Choices ?? new List<string>())
                choices.Add(new Godot.Collections.Dictionary { { "id", id }, { "name", VesselName(id) } });
            rows.Add(new Godot.Collections.Dictionary
            {
                { "slot", row.Slot }, { "name", row.Name ?? "" }, { "ready", row.Ready },
                { "vessel", chosen }, { "vessel_name", chosen.Length > 0 ? VesselName(chosen) : "" },
                { "choices", choices },
            });
        }
        return rows;
    }

    /// <summary>The selected mission, read from the local mission file so the
    /// boat menu offers exactly the hulls this mission allows. Null if not yet
    /// received/readable.</summary>
    private MissionSpec? SessionMission()
    {
        string id = _session?.LobbyMissionId ?? "";
        if (id.Length == 0) return null;
        var path = Path.Combine(GamePaths.DataPath("missions"), id + ".yaml");
        return File.Exists(path) ? TryLoad(path) : null;
    }

    /// <summary>Vessel yaml file name → DisplayName, cached. A chooser that
    /// shows "slvr01" to a player is the placeholder problem back again.</summary>
    private static Dictionary<string, string>? _vesselNames;
    private static string VesselName(string vesselId)
    {
        // Built once per process. Vessel files added later are not seen, and unreadable ones fall
        // back to showing their id.
        if (_vesselNames == null)
        {
            _vesselNames = new Dictionary<string, string>();
            foreach (var file in Directory.GetFiles(GamePaths.DataPath("vessels"), "*.yaml"))
            {
                try { var v = VesselLoader.LoadFile(file); _vesselNames[v.Id] = v.DisplayName; }
                catch (Exception ex) { Log.Error("M13.2c lobby: skipping unreadable vessel " + file + " — " + ex.Message); }
            }
        }
        // A missing or empty display name falls back to the raw id.
        return _vesselNames.TryGetValue(vesselId, out var name) && name.Length > 0 ? name : vesselId;
    }

    public Godot.Collections.Array MultiSlotMissions()
    {
        Godot.Collections.Array rows = [];
        foreach (MissionSpec mission in HostableMissions())
            rows.Add(new Godot.Collections.Dictionary
            {
                { "id", mission.Id },
                { "name", mission.DisplayName },
                { "slots", MissionSeating.Capacity(mission) },
            });
        return rows;
    }

    /// <summary>
    /// Files starting with '_' are skipped. Ordinal sorting keeps the list order independent of
    /// culture. Missions that seat fewer than 2 are left out.
    /// </summary>
    private static IEnumerable<MissionSpec> HostableMissions() =>
        from path in Directory
            .GetFiles(GamePaths.DataPath("missions"), "*.yaml")
            .Where(path => !Path.GetFileName(path).StartsWith('_'))
            .OrderBy(path => path, StringComparer.Ordinal)
        select TryLoad(path) into mission
        where mission is not null && MissionSeating.Capacity(mission) >= 2
        select mission;

    /// <summary>Cache: picking a mission in the lobby re-queries every
    /// mission's seating, which re-loaded the full catalogue each time — a
    /// noticeable hitch on mobile for no reason.</summary>
    private static readonly Dictionary<string, MissionSpec> MissionCache = [];
    private static MissionSpec? TryLoad(string file)
    {
        // The cache is keyed by the path string and also stores null. An unreadable file is logged
        // once and not retried, and edits to it made during the run are not picked up.
        if (MissionCache.TryGetValue(file, out var cached)) return cached;
        MissionSpec? spec;
        try { spec = MissionCatalogue.Load(file); }
        catch (Exception ex) { Log.Error($"NET.5 lobby: skipping unreadable mission {file} — {ex.Message}"); spec = null; }
        return MissionCache[file] = spec;
    }

    /// <summary>Player slots a mission seats, from its file alone.</summary>
    public int MissionSeats(string missionId)
    {
        var path = Path.Combine(GamePaths.DataPath("missions"), missionId + ".yaml");
        var mission = File.Exists(path) ? TryLoad(path) : null;
        // Returns -1 when the mission file is missing or unreadable.
        return mission is null ? -1 : MissionSeating.Capacity(mission);
    }

    /// <summary>Does the selected mission seat everyone who has joined? The
    /// answer is cached until the mission, this player's slot or the roster
    /// changes.</summary>
    public Godot.Collections.Dictionary Seating()
    {
        // The key holds the mission, my slot, and each row's slot and name, e.g. "m1|0|0:Ann,1:".
        // Ready flags and vessels are not in it, so toggling them reuses the cached answer.
        string key = $"{_session?.LobbyMissionId}|{_session?.MySlot}|" +
            string.Join(",", (_session?.Slots ?? Array.Empty<LobbySlotView>())
                .Select(r => $"{r.Slot}:{r.Name}"));
        if (key == _seatingSignature && _seating != null) return _seating;
        _seatingSignature = key;
        return _seating = BuildSeating();
    }

    private string _seatingSignature = "";

    private Godot.Collections.Dictionary? _seating;

    private Godot.Collections.Dictionary BuildSeating()
    {
        var info = new Godot.Collections.Dictionary
        {
            { "known", false }, { "mission", "" }, { "mission_id", "" }, { "seats", -1 },
            { "joined", 0 }, { "ok", true }, { "overbooked", false },
            { "unseated", new Godot.Collections.Array() }, { "mine_ok", true }, { "text", "" },
        };
        string missionId = _session?.LobbyMissionId ?? "";
        // With no session or mission, the defaults say known=false and ok=true, so callers do not
        // block on it.
        if (_session == null || missionId.Length == 0) return info;
        // The catalogue's cache: this runs on every Refresh and most Polls, and
        // re-loading the whole mission file each time was visible on mobile.
        var path = Path.Combine(GamePaths.DataPath("missions"), missionId + ".yaml");
        MissionSpec? mission = File.Exists(path) ? TryLoad(path) : null;
        if (mission is null) { Log.Error($"NET.5 lobby: cannot read mission '{missionId}' to check seating"); return info; }
        // Only rows with a name count as claims. Empty slots are ignored.
        var plan = MissionSeating.Plan(mission, _session.Slots
            .Where(row => !string.IsNullOrEmpty(row.Name))
            .Select(row => new SeatClaim(row.Slot, row.Name!)));
        var unseated = new Godot.Collections.Array();
        foreach (var claim in plan.Unseated) unseated.Add(claim.Name);
        info["known"] = true;
        info["mission"] = plan.MissionName;
        info["mission_id"] = plan.MissionId;
        info["seats"] = plan.Capacity;
        info["joined"] = plan.JoinedPlayers;
        info["ok"] = plan.EveryoneSeated;
        info["overbooked"] = plan.Overbooked;
        info["unseated"] = unseated;
        // A player with no slot yet (MySlot < 0) is counted as fine.
        info["mine_ok"] = _session.MySlot < 0 || MissionSeating.IsSeatable(mission, _session.MySlot);
        info["text"] = plan.EveryoneSeated
            ? plan.Explain()
            : plan.Explain() + Alternatives(plan.MissionId, plan.JoinedPlayers);
        return info;
    }

    /// <summary>Whether this player may take a given slot in the current
    /// mission. GDScript offers every slot, so the check is made here.</summary>
    public bool CanClaim(int slot)
    {
        int seats = (int)Seating()["seats"];
        // Unknown seating (-1) allows any slot. With 4 seats, slots 0 to 3 are allowed.
        return seats < 0 || slot < seats;
    }

    private static string Alternatives(string missionId, int joined)
    {
        var options = HostableMissions()
            .Where(m => m.Id != missionId && MissionSeating.Capacity(m) >= joined)
            .Select(m => $"{m.DisplayName} ({MissionSeating.Capacity(m)} boats)")
            .ToList();
        // The leading space lets this be appended straight after Explain's text.
        return options.Count == 0 ? "" : $" Missions that seat {joined}: {string.Join("; ", options)}.";
    }

    /// <summary>Hand the real start condition to the game.
    /// GDScript then does a scene change and the game host builds with it.</summary>
    public bool HandOff()
    {
        // No Start yet means the session has not agreed a start, so there is nothing to hand off.
        if (_session?.Start is not { } s) return false;
        // Never hand off a mission the party cannot fill — every
        // machine's build would throw, at a moment nobody can act on it.
        var seating = Seating();
        // Refuses only when the mission could be read. If it is unknown, the handoff goes ahead.
        if ((bool)seating["known"] && !(bool)seating["ok"])
        {
            _error = (string)seating["text"];
            Log.Error("NET.5 lobby: refusing handoff — " + _error);
            return false;
        }
        // Set before the session is published, so any later Leave leaves the running game's
        // session alone.
        _handedOff = true;
        SimHost.PendingSession = _session;
        SimHost.MissionPath = "missions/" + s.MissionId + ".yaml";
        Log.Info($"NET.5 lobby: handoff — mission '{s.MissionId}', seed {s.Seed}, " +
                 $"slot {_session.MySlot}, window {s.TickWindow}, speed {s.Speed}");
        return true;
    }

    /// <summary>Where the name and the relay address persist between sessions,
    /// so nobody retypes them.</summary>
    public Godot.Collections.Dictionary LoadConnect()
    {
        var config = new ConfigFile();
        // The Load result is ignored. A missing file simply yields the defaults below.
        config.Load(ConfigPath);
        return new Godot.Collections.Dictionary
        {
            { "name", (string)config.GetValue("net", "player_name", "") },
            { "host", RelayEndpoint.Resolve((string)config.GetValue("net", "relay_host", DefaultHost)) },
            { "port", (int)config.GetValue("net", "relay_port", DefaultPort) },
        };
    }

    public void SaveConnect(string playerName, string host, int port)
    {
        var config = new ConfigFile();
        // Loaded first so other keys already in the file survive the Save.
        config.Load(ConfigPath);
        config.SetValue("net", "player_name", playerName);
        config.SetValue("net", "relay_host", host);
        config.SetValue("net", "relay_port", port);
        config.Save(ConfigPath);
    }

    private void Guard(Action<NetSession> call)
    {
        // With no session, commands are silently ignored.
        if (_session == null) return;
        try { call(_session); }
        catch (Exception ex)
        {
            // A NotImplementedException becomes a readable message for the player. Other failures
            // show their own message.
            _error = ex is NotImplementedException ? "The network transport is not wired up in this build yet." : ex.Message;
            Log.Error($"NET.5 lobby: transport call failed — {ex}");
        }
    }
}
