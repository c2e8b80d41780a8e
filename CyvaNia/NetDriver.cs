using System;
using System.IO;
using CyvaNia.Net;
using System.Globalization;

namespace CyvaNia;

/// <summary>
/// The relay driver. Lives only in the client application, one more
/// seam-consumer beside DesktopNetTransport: it operates the relay the way the
/// lobby menu will once that is built, and ends by changing scene into the real
/// mission. Nothing here changes the architecture — the transport, the
/// plugin-level NetLobby and the lockstep run all already did the
/// work; this is the piece the menu was still missing.
///
/// Lifecycle:
///   connect → HOSTED/JOINED → claim a slot → (host) create the session and
///   hand over the code → (join) claim a named seat → wait
///   until every intended seat is taken → ready → START
///   → HandOff() hands the live connection over → change to main.tscn.
///
/// Writes its outcome to CYVANIA_NET_RESULT when that names a file, so a seat
/// launch can be told apart from a deadlock either on screen or from the log.
/// </summary>
public partial class NetDriver : Godot.Node
{
    /// <summary>
    /// The real progress comes from the transport state read each frame. Phase only records where
    /// the driver is, for failure text, the result file and the Done/Failed guard.
    /// </summary>
    private enum Phase
    {
        Connecting,
        Requesting,
        WaitingForSession,
        Claiming,
        Readying,
        WaitingForStart,
        HandingOff,
        Done,
        Failed,
    }

    // The transport state numbers _net.State() reports — the values of
    // NetState.
    private const int StateConnecting = (int)NetState.Connecting;
    /// <summary>
    /// These numbers must match what _net.State() returns. Renumbering them silently changes which
    /// switch arm runs.
    /// </summary>
    private const int StateLobby = (int)NetState.Lobby;
    private const int StateStarting = (int)NetState.Starting;
    private const int StateRunning = (int)NetState.Playing;
    private const int StateFrozen = (int)NetState.Frozen;
    private const int StateError = (int)NetState.Error;

    /// <summary>Does not need the engine to have open()ed before any request
    /// reaches it — the wire queue holds them until the handshake completes.
    /// 1.5 s so a link that was merely slow to announce itself is not mistaken
    /// for a dead one (the rebaseline driver's own grace, same reasoning).</summary>
    private const double RequestGrace = 1.5;

    /// <summary>How often a join retries an ABSENT session while its
    /// wait budget runs. LOW on purpose: polling much slower than this is
    /// what let the arriving host close its own lobby first.</summary>
    private const double RetryCadence = 2.0;

    /// <summary>
    /// One NetLobby serves the whole driver. A join retry dials again through this same object with
    /// OpenRelay.
    /// </summary>
    private readonly NetLobby _net = new NetLobby();
    private Phase _phase;
    private string _role = "";
    private string _mission = "";
    private string _code = "";
    private string _name = "";
    private int _slot;
    private double _timeout = 90.0;
    private double _elapsed;
    private double _waited;

    /// <summary>Where the host listened and how long a join samples for a host
    /// before giving up. A JOINER's own "not created yet" is an answer–at the
    /// address the host announced, not a link that was lost.</summary>
    private string _host = "";
    private int _port;
    private double _joinWait = 180.0;
    /// <summary>
    /// -1 means no "not created yet" answer has arrived yet. It is set on the first one and never
    /// reset, so re-dials do not restart the join budget.
    /// </summary>
    private double _waitingSince = -1.0;
    private double _retryAt;
    private int _joinAttempts;

    private bool _requested;
    private bool _claimSent;
    private bool _claimed;
    private bool _readied;

    public static bool Requested =>
        !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("CYVANIA_NET"));

    public override void _Ready()
    {
        // Trimmed and lower-cased, so " Host " is accepted as "host".
        _role = (Environment.GetEnvironmentVariable("CYVANIA_NET") ?? "").Trim().ToLowerInvariant();
        if (_role is not ("host" or "join"))
        {
            // _Ready runs BEFORE main.tscn adds its server and frame loop. A
            // mistyped value must still leave the external observer a verdict, not
            // only a title for a screen it never renders.
            Fail($"CYVANIA_NET='{_role}' is neither 'host' nor 'join'");
            return;
        }

        _mission = Environment.GetEnvironmentVariable("CYVANIA_NET_MISSION") ?? "";
        _code = (Environment.GetEnvironmentVariable("CYVANIA_NET_CODE") ?? "").Trim();
        // Only an unset variable falls back to the role; a set but empty value stays an empty
        // name.
        _name = Environment.GetEnvironmentVariable("CYVANIA_NET_NAME") ?? _role;
        // Slots count from 0. A negative or unparsable value falls back to 0 for a host and 1 for
        // a join.
        _slot = Env("CYVANIA_NET_SLOT", _role == "host" ? 0 : 1);
        // The literal 90 is an int, so the integer overload parses this: "90.5" falls back to 90,
        // and 0 is accepted.
        _timeout = Env("CYVANIA_NET_TIMEOUT", 90);

        if (_role == "host" && _mission.Length == 0)
        {
            Fail("hosting needs CYVANIA_NET_MISSION");
            return;
        }
        if (_role == "join" && _code.Length == 0)
        {
            Fail("joining needs CYVANIA_NET_CODE");
            return;
        }

        // Empty is "not supplied", not "use the empty name".
        var host = Environment.GetEnvironmentVariable("CYVANIA_NET_HOST");
        var port = Env("CYVANIA_NET_PORT", NetLobby.DefaultPort);
        if (string.IsNullOrWhiteSpace(host))
        {
            host = RelayEndpoint.DefaultHost;
        }

        // The endpoint and the join grace are KEPT: a joiner that arrives before
        // the host creates the session gets the relay's honest "not created yet"
        // and must be able to ask again. The budget is measured from
        // when that first answer lands.
        _host = host;
        _port = port;
        _joinWait = Env("CYVANIA_NET_JOIN_WAIT_SECONDS", 180);
        if (_role == "join")
        {
            // Extend only the outer watchdog so a seat waiting for its host
            // is not recorded as a failed driver.
            _timeout = Math.Max(_timeout, _joinWait + 30);
        }

        Log.Info($"NTEST.2 driver: {_role} on {host}:{port.ToString(CultureInfo.InvariantCulture)}, " +
            $"slot {_slot.ToString(CultureInfo.InvariantCulture)}, name '{_name}'" +
            (_role == "host" ? $", mission '{_mission}'" : ", code supplied"));
        _net.OpenRelay(host, port);
    }

    public override void _Process(double delta)
    {
        // Once finished or failed, no further frame work runs, so the scene change or Quit is
        // requested only once.
        if (_phase is Phase.Done or Phase.Failed)
        {
            return;
        }
        _elapsed += delta;
        // _elapsed counts from the first frame and runs through re-dials, so the timeout covers
        // the whole run.
        if (_elapsed > _timeout)
        {
            // _timeout rose to 210 s for a waiting joiner and the message
            // reports the real elapsed time. The default still gives the host
            // 90 s to publish its code.
            Fail($"timed out after {_elapsed:F0}s in phase {_phase} (transport state {_net.State()})");
            return;
        }
        // Poll comes before State, so this frame's state already reflects any messages just
        // received.
        _net.Poll();

        var state = _net.State();
        // The request is sent before the switch, so a link that is already Lobby or later does not
        // wait for another frame.
        SendRequestWhenReady(state, delta);

        switch (state)
        {
            case StateError:
                // A joiner opens before the host creates the session
                // — that is the designed path for showing a code to a friend —
                // and the relay answers "session not created yet" on the still
                // OPEN link. That is an answer, not a drop: keep asking at a
                // low cadence inside the existing wait budget instead of dying.
                if (RetryJoinIfHostIsLate())
                {
                    break;
                }
                // Every other Error is terminal — useless after it
                // (transport semantics). The reason carries the relay's own
                // words: "match already full" is the common one when a slot is
                // held over from a panel that closed without leaving it.
                Fail($"relay refused or the connection failed in phase {_phase}: {_net.ErrorText()}");
                break;
            case StateFrozen:
                // A lockstep freeze before the run started means the two clients
                // disagreed about something — it is reported, never forced past.
                Fail("session froze (desync) before the mission started: " + _net.ErrorText());
                break;
            case StateConnecting:
                _phase = Phase.Connecting;
                break;
            case StateLobby:
                Lobby();
                break;
            case StateStarting:
            case StateRunning:
                HandOff();
                break;
        }
    }

    /// <summary>
    /// Dial again while the planned host has not created the session yet.
    /// Returns true when the caller should stop for this frame (retrying or
    /// failing). A clean answer, so it is safe to ask again — unlike a
    /// dropped link, which is never repaired this way.
    /// </summary>
    private bool RetryJoinIfHostIsLate()
    {
        // This is an exact ordinal match on the relay's text. Any other wording, or the host role,
        // goes to the terminal failure.
        if (_role != "join" || !string.Equals(_net.ErrorText(), NetSession.SessionNotCreatedYetReason, StringComparison.Ordinal))
        {
            return false; // Not this machine's case: every other Error is terminal.
        }
        if (_waitingSince < 0)
        {
            _waitingSince = _elapsed;
        }

        var waited = _elapsed - _waitingSince;
        if (waited > _joinWait)
        {
            Fail($"host never created session {Masked(_code)} after {waited.ToString("F0", CultureInfo.InvariantCulture)}s " +
                $"({_joinAttempts.ToString(CultureInfo.InvariantCulture)} attempts)");
            return true;
        }

        _phase = Phase.WaitingForSession;
        // Between retries the Error frame is absorbed without failing; the link is dialled again
        // only once the cadence has elapsed.
        if (_elapsed < _retryAt)
        {
            return true;
        }
        _joinAttempts++;
        _retryAt = _elapsed + RetryCadence;
        Log.Debug($"[net] session {Masked(_code)} does not exist yet — retry {_joinAttempts.ToString(CultureInfo.InvariantCulture)} after {waited.ToString("F1", CultureInfo.InvariantCulture)}s");

        // Re-dial the same relay endpoint chosen in _Ready. _waitingSince is
        // kept, so the join budget still runs from the first clean answer.
        _requested = false;
        _waited = 0;
        _net.OpenRelay(_host, _port);
        return true;
    }

    /// <summary>A session code in trace output: only its first four
    /// characters, so ordinary debug lines do not carry a joinable code
    /// (operational security).</summary>
    private static string Masked(string code)
    {
        if (string.IsNullOrEmpty(code))
        {
            return "-";
        }
        // A code longer than four characters keeps its first four plus "****". A code of four or
        // fewer shows only "****", so none of its characters appear.
        return code.Length > 4 ? code.Substring(0, 4) + "****" : "****";
    }

    private void SendRequestWhenReady(int state, double delta)
    {
        // Once a request is sent, nothing is re-sent until a retry clears _requested.
        if (_requested || state == StateError || state < 0)
        {
            return;
        }
        // Peer rows survive a lost connection, so "fifteen seconds of
        // no peer rows" is not a dead-link test — the transport's own state is.
        // Give a link that was merely slow to announce itself a quick head start
        // before sending a request it would refuse.
        _waited += delta;
        // While Connecting, the request waits 1.5 s of accumulated frame time. In any other usable
        // state it goes out at once.
        if (state == StateConnecting && _waited < RequestGrace)
        {
            return;
        }
        _requested = true;
        _phase = Phase.Requesting;
        if (_role == "host")
        {
            _net.HostSession(_mission, _name);
        }
        else
        {
            _net.JoinSession(_code, _name);
        }
    }

    private void Lobby()
    {
        var slots = _net.Slots();
        // An empty roster means the lobby data has not arrived yet, not that the session has no
        // seats.
        if (slots.Count == 0)
        {
            return;
        }

        if (!_claimed)
        {
            // With 2 slots, only indices 0 and 1 exist; CYVANIA_NET_SLOT=2 fails here.
            if (_slot >= slots.Count)
            {
                // A sixth client would be refused with "all slots are taken" —
                // a message that misleads. Say what is actually wrong.
                Fail($"slot {_slot} does not exist — this session has {slots.Count} slot(s)");
                return;
            }
            if (!_claimSent)
            {
                // The claim is sent only once. Later frames just wait for MySlot to echo the
                // claimed index.
                _claimSent = true;
                _phase = Phase.Claiming;
                _net.Claim(_slot);
            }
            if (_net.MySlot() != _slot)
            {
                return; // Not yet echoed back — the next roster proves it.
            }
            _claimed = true;
            Log.Info($"NTEST.2 driver: holding slot {_slot.ToString(CultureInfo.InvariantCulture)}");
            if (_role == "host")
            {
                Log.Info($"NTEST.2 driver: join code {_net.JoinCode()}");
            }
        }

        if (!_readied)
        {
            _phase = Phase.Readying;
            // A player whose chosen ship is still loading must read NOT READY,
            // not as a READY vote — hence "deck ready", not "taken".
            var deckReady = 0;
            // The roster is re-read on every lobby frame until enough seats carry a name.
            foreach (Godot.Variant row in _net.Slots())
            {
                if (((Godot.Collections.Dictionary)row).TryGetValue("name", out var n) && n.AsString().Length > 0)
                {
                    deckReady++;
                }
            }
            // How many named players the LAUNCHER ASKED FOR — the harness sets
            // this, because turning ready does not dim the lobby buttons and a
            // DevCombatDriver at large on a shared relay could occupy the seat
            // the second player needed. Real players omit it and
            // get the server's allowance unchanged.
            int requiredPlayers = Env("CYVANIA_NET_PLAYERS", 2);
            if (deckReady < requiredPlayers)
            {
                return; // The other seats are still being filled.
            }
            _readied = true;
            // _readied guards this, so Ready(true) is sent only once.
            _net.Ready(true);
            Log.Info($"NTEST.2 driver: ready ({deckReady.ToString(CultureInfo.InvariantCulture)} of {requiredPlayers.ToString(CultureInfo.InvariantCulture)} seats taken) — waiting for start");
            _phase = Phase.WaitingForStart;
        }
    }

    private void HandOff()
    {
        _phase = Phase.HandingOff;
        // While the state stays Starting or Running, HandOff is retried every frame in phase
        // HandingOff.
        if (!_net.HandOff())
        {
            return; // pending_connection() not consumable yet — next frame.
        }
        _phase = Phase.Done;
        Log.Info("NTEST.2 driver: session handed off — entering the mission");
        // Phase.Done guards the scene change against _Process re-firing.
        GetTree().ChangeSceneToFile("res://main.tscn");
    }

    private void Fail(string reason)
    {
        Log.Error("NTEST.2 driver FAILED: " + reason);
        // The result names the phase that failed; Failed is set next so that no later frame acts before Quit takes effect.
        WriteResult(reason);
        _phase = Phase.Failed;
        _net.Leave("driver failed");
        // Exit code 1 lets an external launcher see the failure without reading the log.
        GetTree().Quit(1);
    }

    private void WriteResult(string reason)
    {
        var path = Environment.GetEnvironmentVariable("CYVANIA_NET_RESULT");
        // When the variable is unset or empty, no file is written and the verdict lives only in the log.
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        try
        {
            File.WriteAllText(path, $"failed role={_role} phase={_phase} reason={NetRunStop.ReasonField(reason)}\n");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Error("NTEST.2 driver: result write failed: " + e.Message);
        }
    }

    /// <summary>
    /// Zero is accepted; negative or unparsable values give the fallback.
    /// </summary>
    private static int Env(string name, int fallback) =>
        int.TryParse(Environment.GetEnvironmentVariable(name), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var v) && v >= 0 ? v : fallback;

    /// <summary>
    /// The value must be strictly positive, so 0 gives the fallback.
    /// </summary>
    private static double Env(string name, double fallback) =>
        double.TryParse(Environment.GetEnvironmentVariable(name), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var v) && v > 0 ? v : fallback;
}
