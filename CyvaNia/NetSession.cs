using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CyvaNia.Net;
using CyvaNia.Sim;
using CyvaNia.Sim.Commands;
using CyvaNia.Sim.Missions;

namespace CyvaNia;

/// <summary>
/// The client half of a multiplayer session. It dials a relay, plays the membership protocol —
/// lobby, claim, ready, start — and then rides the relay's deterministic command stream: held
/// commands go up as <c>cmd</c> frames, and <c>window</c> frames come back down.
/// </summary>
/// <remarks>
/// <para>
/// One instance — and therefore one socket — lives exactly as long as a match. Leaving a match
/// (<see cref="Disconnect"/>) or losing the connection retires it for good; a later match dials a
/// fresh session. Nothing is reused, so a reconnect can never be misread as part of the old match.
/// </para>
/// <para>
/// TCP ordering does the heavy lifting: the relay has buffered every window's commands before it
/// announces that the window has closed, and this client reads its socket from one task, so by the
/// time a closed window is applied every one of its commands is already queued. What remains here
/// is purely a local matter — a synchronized command must be <i>applied</i> at its recorded tick on
/// this machine, or every replica drifts. <see cref="DrainInto"/> does that at the tick boundary.
/// </para>
/// </remarks>
public sealed partial class NetSession
{
    /// <summary>
    /// The relay's error reason when a join code names a session that has not been created yet.
    /// </summary>
    public const string SessionNotCreatedYetReason = "session not created yet";

    /// <summary>The name used when the player has not given a usable one.</summary>
    public const string FallbackPlayerName = "Kaleun";

    /// <summary>
    /// Caps the desync error line at four slot entries and one overflow marker, so it has at most
    /// five parts however many hashes the relay sends.
    /// </summary>
    private const int MaxDesyncEntries = 4;
    /// <summary>
    /// Each slot key from a desync frame is cut to this many characters before it is shown.
    /// </summary>
    private const int MaxDesyncSlotLength = 4;

    private readonly CancellationTokenSource _cancel = new();

    /// <summary>
    /// The reader posts here; the main thread applies. One hand-off point means the whole
    /// <see cref="NetSession"/> surface below is read and written from the main thread alone.
    /// </summary>
    private readonly ConcurrentQueue<object> _inbox = new();

    /// <summary>
    /// Outbound frames as raw bytes, already serialized, so the writer task never touches a JSON
    /// type.
    /// </summary>
    private readonly ConcurrentQueue<(FrameType Type, byte[] Payload)> _outbox = new();

    /// <summary>
    /// Wakes the writer task without a timer; released once for every queued frame.
    /// </summary>
    private readonly SemaphoreSlim _outboxSignal = new(0);

    /// <summary>Bounds the connect and the banner read.</summary>
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Completes with true once the relay's banner has been validated, or with false if the
    /// connection ended before that. Only after a valid banner is a goodbye queued on the wire.
    /// </summary>
    private readonly TaskCompletionSource<bool> _banner = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Entries must be in nondecreasing tick order. DrainInto stops at the first entry past the
    /// current tick, so an earlier tick queued behind a later one would wait for it.
    /// </summary>
    private readonly Queue<(long Tick, int Slot, SimCommand Command)> _pending = new();
    private Task? _reader;
    private Task? _writer;
    private volatile bool _closeAfterFlush;
    private bool _disconnected;
    private int _tickWindow;
    private string _playerName = "";
    private int _claimRequest = -1;
    /// <summary>
    /// -1 means no window has closed yet, so OpenWindow starts at 0 and ReleasedThroughTick stays
    /// 0.
    /// </summary>
    private long _highestWindow = -1;

    // ---------------------------------------------------------------------------------------------
    // Observed state — main thread only.
    // ---------------------------------------------------------------------------------------------

    public string? JoinCode { get; private set; }

    /// <summary>The mission named by the latest lobby or start frame.</summary>
    public string? LobbyMissionId { get; private set; }

    /// <summary>
    /// The match's seed and roster, as the start frame gave them. Cleared when the session returns
    /// to the lobby.
    /// </summary>
    /// <remarks>Assigned <b>before</b> <see cref="State"/> moves: a reader that observes
    /// <c>Starting</c> is guaranteed to find this populated.</remarks>
    public StartInfo? Start { get; private set; }

    /// <summary>Read only while disconnected, to tell the player why. Null until something fails.</summary>
    public string? Error { get; private set; }

    /// <summary>
    /// True once <see cref="Finish"/> has told the authority this player's mission ended.
    /// </summary>
    public bool Finished { get; private set; }

    /// <summary>
    /// Remote commands that were dropped rather than applied.
    /// </summary>
    public int DroppedCommandCount { get; private set; }

    /// <summary>Where reports of dropped commands go, for every session. Null when nothing listens.</summary>
    public static Action<string>? Diagnostics { get; set; }

    /// <summary>
    /// Diagnostic lines from the running session: the handshake, and every frame sent or received.
    /// Null when nothing listens.
    /// </summary>
    public Action<string>? Verbose { get; set; }

    /// <summary>
    /// Every command this client <i>applied</i>, in the order it applied them: the tick boundary it
    /// was applied at, the slot it arrived under — the relay-assigned identity, never a declared one —
    /// and the command itself.
    /// </summary>
    public Action<long, int, SimCommand>? CommandApplied { get; set; }

    /// <summary>
    /// Stays Connecting through the banner, because the banner frame is consumed by ValidateBanner
    /// and never reaches the inbox. The first lobby frame applied after it, if it has rows, moves
    /// this to Lobby.
    /// </summary>
    public NetState State { get; private set; } = NetState.Connecting;
    public IReadOnlyList<LobbySlotView> Slots { get; private set; } = [];

    /// <summary>This client's own slot, or <c>-1</c> if it does not currently hold one.</summary>
    public int MySlot { get; private set; } = -1;

    // --- connect -----------------------------------------------------------------------------

    private NetSession()
    {
    }

    /// <summary>
    /// Dial a relay and read its banner. Returns immediately; watch <see cref="State"/>.
    /// </summary>
    public static NetSession Connect(string host, int port, Action<string>? verbose = null)
    {
        // Verbose is set before the reader starts, so the handshake's own trace lines reach the
        // listener.
        var session = new NetSession { Verbose = verbose };
        session.Trace($"connecting to {host}:{port}");
        session._reader = Task.Run(() => session.RunAsync(host, port));
        return session;
    }

    /// <summary>
    /// Ask the relay to create a lobby for this mission.
    /// </summary>
    public void Host(string? missionId, string? playerName, string build)
    {
        // The stored name is what Holds compares against, so it must be normalised the same way
        // the relay seats it.
        playerName = OwnName(playerName);
        Trace($"out join(create) mission='{missionId}' name='{playerName}' build='{build}'");
        Send(FrameType.Join, new JoinRequestPayload(Code: null, playerName, build, missionId));
    }

    /// <summary>
    /// Remember the name the relay will record for this seat. <see cref="LobbySlot.Name"/> is the one
    /// identity the protocol has, so this exact string is what has to match the rows that come back.
    /// Returns the normalised name so a caller can display what the relay will seat.
    /// </summary>
    private string OwnName(string? playerName)
    {
        var name = WireText.PlayerName(playerName) ?? FallbackPlayerName;
        _playerName = name;
        return name;
    }

    /// <summary>Join an existing lobby by its code.</summary>
    public void Join(string code, string? playerName, string build)
    {
        playerName = OwnName(playerName);
        // Recorded before the relay confirms anything. A later lobby frame that carries a code
        // overwrites it.
        JoinCode = code;
        Trace($"out join(code={Masked(code)}) name='{playerName}' build='{build}'");
        Send(FrameType.Join, new JoinMessage(code, playerName, build));
    }

    /// <summary>
    /// Take a slot. <paramref name="vessel"/> is carried for the roster; null asks for the mission's
    /// authored vessel.
    /// </summary>
    /// <remarks>
    /// The relay's next lobby frame is the only thing that confirms this: <see cref="MySlot"/> moves
    /// to <paramref name="slot"/> <i>if and only if</i> that frame's row names this session. Nothing
    /// here may assume it worked — the frame is the confirmation.
    /// </remarks>
    public void ClaimSlot(int slot, string? vessel = null)
    {
        // Stays set until the next claim, so any later lobby frame that names this session at this
        // slot assigns it, not just the next one.
        _claimRequest = slot;
        Trace($"out claim slot={slot} vessel='{vessel ?? "(authored)"}'");
        Send(FrameType.Claim, new ClaimMessage(slot, vessel));
    }

    /// <summary>Flip this slot's own ready flag.</summary>
    public void SetReady(bool ready)
    {
        Trace($"out ready={ready}");
        Send(FrameType.Ready, new ReadyMessage(ready));
    }

    /// <summary>
    /// Tell the authority this player's mission is over, so the match can end once <i>every</i>
    /// player has said so. Sent at most once — the first outcome is the one that counts. Ignored
    /// anywhere but a live match: an event handler can fire while this client is disconnecting.
    /// </summary>
    public void Finish(string outcome)
    {
        // A Finish after a rematch is allowed again only because ReturnToLobby clears Finished.
        if (Finished || State is not (NetState.Starting or NetState.Playing))
        {
            return;
        }

        // Set before sending, so a handler that fires again while this frame is still queued
        // cannot send a second outcome.
        Finished = true;
        Trace($"out finish outcome='{outcome}'");
        Send(FrameType.Finish, new FinishMessage(outcome));
    }

    /// <summary>
    /// True once this session has reported the mission loaded.
    /// </summary>
    public bool LoadedSent { get; private set; }

    /// <summary>
    /// Player commands dropped while this session waited for the other clients to load. A number,
    /// not a line per command.
    /// </summary>
    public int HeldCommandCount { get; private set; }

    /// <summary>
    /// True once this client has told the relay its mission is loaded but the match is still
    /// starting. Reset when the session returns to the lobby.
    /// </summary>
    public bool HoldingForLoad => State == NetState.Starting && LoadedSent;

    /// <summary>
    /// Tell the relay this client has loaded the mission. Sent once, and only during a match.
    /// </summary>
    public void SendLoaded()
    {
        if (LoadedSent || State is not (NetState.Starting or NetState.Playing))
        {
            return;
        }

        LoadedSent = true;
        Trace($"out loaded (state {State}, relay has closed {_highestWindow})");
        // The loaded signal reuses the ready frame with its second flag set.
        Send(FrameType.Ready, new ReadyMessage(true, true));
    }

    /// <summary>Leave politely, then stop reading, whatever the outcome.</summary>
    /// <remarks>
    /// Once the banner has arrived the writer owns the socket's stream, so the goodbye is queued as
    /// a frame rather than written by this thread; the writer closes the session after sending it.
    /// </remarks>
    public void Disconnect(string? reason)
    {
        // Makes Disconnect idempotent. Only the first reason is kept and only one goodbye is
        // queued.
        if (_disconnected)
        {
            return;
        }

        _disconnected = true;
        Trace($"out leave reason='{reason}' (state {State})");

        // A freeze is a harder stop than a bare leave, and keeps its own reason.
        if (State != NetState.Frozen)
        {
            State = NetState.Error;
            Error = reason;
        }

        // Before a valid banner, no writer exists to send a goodbye, so the session is simply
        // cancelled.
        if (_banner.Task.IsCompletedSuccessfully && _banner.Task.Result)
        {
            // Queued rather than written from this thread: the writer owns the socket's stream,
            // and closing first would cut a command mid-frame.
            _closeAfterFlush = true;
            // The writer may see the flag before this frame is queued, so it exits only once it
            // has written the goodbye itself.
            Send(FrameType.Leave, new LeaveMessage(reason));
            return;
        }

        Cancel();
    }

    // ---------------------------------------------------------------------------------------------
    // Main-thread consumption.
    // ---------------------------------------------------------------------------------------------
    //
    // The reader enqueues what it receives, and this is the one place that applies it. A wire fault
    // is delivered this way too — boxed as a marker — so every consequence of a frame lands here.

    /// <summary>
    /// Apply everything the reader has received since the last call, in arrival order, and stop early
    /// after a start frame (see <see cref="Apply"/>).
    /// </summary>
    public void Poll()
    {
        // The inbox holds only Frame and Fault objects, as the cast below assumes.
        while (_inbox.TryDequeue(out var item))
        {
            try
            {
                if (item is Fault fault)
                {
                    Fail(fault.Reason);
                    // A fault does not stop the loop. Later items are still applied, and once the
                    // session is terminal Fail ignores them.
                    continue;
                }

                if (Apply((Frame)item))
                {
                    // Frames after a start frame stay queued for the next call, so the caller sees
                    // Starting before any later frame is applied.
                    break;
                }
            }
            catch (Exception ex)
            {
                // Anything malformed closes the session cleanly rather than corrupting it silently.
                Fail("bad frame from relay: " + ex.Message);
            }
        }
    }

    /// <summary>Every tick up to <c>(highest closed window + 1) * TickWindow</c> is released.</summary>
    /// <remarks>
    /// Zero until the <c>start</c> frame has told this client the window, or before any window has
    /// closed.
    /// </remarks>
    public long ReleasedThroughTick => _tickWindow > 0 && _highestWindow >= 0
        ? (_highestWindow + 1) * _tickWindow
        : 0;

    /// <summary>
    /// The window an <b>outbound</b> command must carry: what the relay expects to close next.
    /// </summary>
    public long OpenWindow => _highestWindow + 1;

    /// <summary>
    /// True once the window holding <paramref name="nextTick"/> has been closed by the relay: the
    /// deterministic sim advances only past closed windows.
    /// </summary>
    /// <remarks>
    /// A frozen or failed session never advances.
    /// </remarks>
    public bool CanAdvance(long nextTick)
    {
        if (State is NetState.Frozen or NetState.Error ||
            _tickWindow <= 0 ||
            nextTick < 1)
        {
            return false;
        }

        // Tick 1 is the first tick. With a window of 4, ticks 1 to 4 are window 0 and tick 5 is
        // window 1.
        var window = (nextTick - 1) / _tickWindow;
        if (window <= _highestWindow)
        {
            return true;
        }

        // Traces only the first stall on each window, not once per frame while waiting.
        if (_stallTraced != window)
        {
            _stallTraced = window;
            Trace($"stall at tick {nextTick}: need window {window}, relay has closed {_highestWindow}");
        }

        return false;
    }

    private long _stallTraced = -1;

    /// <summary>
    /// Send a locally-authored command up to the relay, for the window the relay expects to close
    /// next.
    /// </summary>
    /// <remarks>
    /// While the match is held for loaded signals the command is dropped instead, and the first one
    /// dropped is traced.
    /// </remarks>
    public NetSendResult SendCommand(SimCommand command)
    {
        if (State is not (NetState.Starting or NetState.Playing))
        {
            return NetSendResult.NotInMatch;
        }

        if (HoldingForLoad)
        {
            HeldCommandCount++;
            if (HeldCommandCount == 1)
            {
                Trace($"holding: dropped {command.GetType().Name} while the relay waits for every client to load");
            }

            return NetSendResult.Held;
        }

        // Parsed outside the try, so if the serializer's output fails to parse there is nothing to
        // dispose.
        var json = JsonDocument.Parse(CommandSerializer.SerializeToJson(command));
        try
        {
            Trace($"out cmd {command.GetType().Name} for window {_highestWindow + 1}");
            // Clone detaches the element from the document, so it remains valid after the document
            // is disposed below.
            Send(FrameType.Cmd, new CmdMessage(_highestWindow + 1, json.RootElement.Clone()));
            return NetSendResult.Sent;
        }
        finally
        {
            json.Dispose();
        }
    }

    /// <summary>
    /// Apply every synchronized command recorded for a tick up to <paramref name="currentTick"/>, in
    /// the relay's order. Each is validated first; one that fails is dropped and reported through
    /// <see cref="Diagnostics"/>.
    /// </summary>
    public void DrainInto(Simulation sim, SlotEntityMap slots, long currentTick)
    {
        // Commands queued for earlier ticks that were not drained in time are applied at the
        // current tick. The trace and CommandApplied both report currentTick, not the recorded
        // tick.
        while (_pending.Count > 0 && _pending.Peek().Tick <= currentTick)
        {
            var next = _pending.Dequeue();
            if (!SimHost.ValidateRemoteCommand(sim, slots, next.Slot, next.Command, out var invalid))
            {
                DroppedCommandCount++;
                Diagnostics?.Invoke($"dropped a slot {next.Slot} command: {invalid}");
                // One invalid command is skipped and the rest of the queue is still drained.
                continue;
            }

            Trace($"apply slot {next.Slot} {next.Command.GetType().Name} at tick {currentTick}");
            CommandApplied?.Invoke(currentTick, next.Slot, next.Command);
            sim.Enqueue(next.Command);
        }
    }

    /// <summary>
    /// Report this client's replica hash at <paramref name="tick"/>. A mismatch is not repaired, it
    /// is reported — the relay freezes the whole match.
    /// </summary>
    public void SendHash(long tick, ulong hash)
    {
        // Always 16 lowercase hex digits, zero-padded. For example, 255 becomes 00000000000000ff.
        var text = hash.ToString("x16", CultureInfo.InvariantCulture);
        Trace($"out hash tick={tick} {text}");
        Send(FrameType.Hash, new HashMessage(tick, text));
    }

    private bool Apply(Frame frame)
    {
        switch (frame.Type)
        {
            case FrameType.Lobby:
                ApplyLobby(frame);
                return false;

            case FrameType.Start:
                ApplyStart(frame.Parse<StartMessage>());
                // Returning true makes Poll stop after this frame.
                return true;

            case FrameType.Window:
                ApplyWindow(frame.Parse<WindowMessage>());
                return false;

            case FrameType.Desync:
                ApplyDesync(frame.Parse<DesyncMessage>());
                return false;

            case FrameType.Leave:
                // The reason is a server string — screen it before it is read anywhere.
                Fail("relay closed the session: " + RemoteReason(frame.Parse<LeaveMessage>().Reason));
                return false;

            case FrameType.Error:
                ApplyError(RemoteReason(frame.Parse<ErrorMessage>().Reason));
                return false;

            default:
                Fail($"relay sent a {frame.Type} frame, which is client-to-server only");
                return false;
        }
    }

    private void ApplyLobby(Frame frame)
    {
        var lobby = frame.Parse<LobbyMessage>();

        // A lobby frame without a mission keeps the last known one.
        if (!string.IsNullOrEmpty(lobby.Mission))
        {
            LobbyMissionId = lobby.Mission;
        }

        var rows = new LobbySlotView[lobby.Slots.Count];
        for (var i = 0; i < rows.Length; i++)
        {
            var s = lobby.Slots[i];
            rows[i] = new LobbySlotView(s.Slot, s.Name, s.Ready, s.Vessel);
        }

        Slots = rows;

        // The frame also carries the code as a top-level field the typed model has no place for;
        // pick it up without losing anything else about the frame.
        using var json = JsonDocument.Parse(frame.Payload);
        if (json.RootElement.ValueKind == JsonValueKind.Object &&
            json.RootElement.TryGetProperty("code", out var code) &&
            code.ValueKind == JsonValueKind.String)
        {
            JoinCode = code.GetString();
        }

        // The relay's seat assignment is authoritative: a row naming this session's name at the
        // slot it asked for means it has that slot. A row that no longer names this session clears
        // the indicator.
        if (Holds(rows, _claimRequest))
        {
            MySlot = _claimRequest;
        }
        else if (!Holds(rows, MySlot))
        {
            MySlot = -1;
        }

        Trace($"in lobby mission='{LobbyMissionId ?? "-"}' started={lobby.Started?.ToString() ?? "-"} " +
              $"code={Masked(JoinCode)} mine={MySlot} rows=[{Describe(rows)}]");

        // A lobby frame with no rows does not leave Connecting.
        if (State == NetState.Connecting && rows.Length > 0)
        {
            State = NetState.Lobby;
            return;
        }

        // A lobby frame that says nothing has started, arriving during a match, means the relay
        // reopened the room for a rematch.
        if (State is NetState.Starting or NetState.Playing && lobby.Started == false)
        {
            ReturnToLobby();
        }
    }

    /// <summary>
    /// Drop back to the pre-match lobby: the relay reopened the room for a rematch. Every
    /// match-scoped field is cleared so a fresh start frame can start the match again from a clean
    /// slate.
    /// </summary>
    private void ReturnToLobby()
    {
        // MySlot, Slots, JoinCode and the pending claim survive the rematch. The next lobby frame
        // refreshes them.
        State = NetState.Lobby;
        Start = null;
        Finished = false;
        LoadedSent = false;
        HeldCommandCount = 0;
        _tickWindow = 0;
        // With -1, outbound commands again target window 0 and nothing is released until the relay
        // closes a window.
        _highestWindow = -1;
        _pending.Clear();
    }

    private bool Holds(IReadOnlyList<LobbySlotView> rows, int slot)
    {
        return slot >= 0 && slot < rows.Count &&
               string.Equals(rows[slot].Name, _playerName, StringComparison.Ordinal);
    }

    private void ApplyStart(StartMessage start)
    {
        // Screened rather than clamped: a frame with an unusable window cannot be counted against.
        if (start.TickWindow <= 0)
        {
            Fail($"relay start frame has an unusable tick_window of {start.TickWindow}");
            return;
        }

        var rows = new LobbySlotView[start.Slots.Count];
        for (var i = 0; i < rows.Length; i++)
        {
            var s = start.Slots[i];
            rows[i] = new LobbySlotView(s.Slot, s.Name, s.Ready, s.Vessel);
        }

        _tickWindow = start.TickWindow;
        Slots = rows;
        LobbyMissionId = start.MissionId;

        // Published before State changes, so anything that sees Starting finds it populated.
        Start = new StartInfo(start.MissionId, start.Seed, start.TickWindow, start.Speed, rows);
        State = NetState.Starting;
        Trace($"in start mission='{start.MissionId}' seed={start.Seed} window={start.TickWindow} " +
              $"speed={start.Speed.ToString(CultureInfo.InvariantCulture)} rows=[{Describe(rows)}]");
    }

    /// <summary>
    /// A closed window: its commands are queued, in the relay's order, for the tick boundary before
    /// the window's first tick, and its ticks are released. The first closed window proves every
    /// client has loaded, so it moves Starting to Playing.
    /// </summary>
    private void ApplyWindow(WindowMessage window)
    {
        // A frozen or failed session takes nothing more, and outside a match a window is stale.
        if (State is not (NetState.Starting or NetState.Playing))
        {
            return;
        }

        // Windows close in order with no gaps: a skipped or repeated one would split the replicas.
        if (window.N != _highestWindow + 1)
        {
            Fail($"relay closed window {window.N}, expected {_highestWindow + 1}");
            return;
        }

        // Window n holds ticks n*W+1 to (n+1)*W, so its commands apply at the boundary n*W.
        var tick = window.N * _tickWindow;
        foreach (var cmd in window.Cmds ?? [])
        {
            try
            {
                _pending.Enqueue((tick, cmd.Slot, CommandSerializer.Deserialize(cmd.Payload.GetRawText())));
            }
            catch (Exception ex) when (ex is UnknownCommandException or JsonException or KeyNotFoundException
                                       or InvalidOperationException or FormatException or IndexOutOfRangeException)
            {
                // One command this build cannot read is dropped; the rest of the window still applies.
                DroppedCommandCount++;
                Diagnostics?.Invoke($"dropped a slot {cmd.Slot} command in window {window.N}: {ex.Message}");
            }
        }

        _highestWindow = window.N;
        if (State == NetState.Starting)
        {
            State = NetState.Playing;
        }

        Trace($"in window {window.N} cmds={window.Cmds?.Count ?? 0} released through tick {ReleasedThroughTick}");
    }

    private void ApplyDesync(DesyncMessage desync)
    {
        // The hash keys and values are the relay's words, so they are screened and bounded before
        // they reach the error line.
        var slots = new List<string>();
        // A desync frame without hashes still freezes the session, with an empty list on the error
        // line.
        foreach (var pair in desync.Hashes ?? new Dictionary<string, string>())
        {
            if (slots.Count >= MaxDesyncEntries)
            {
                // One overflow marker, not one per remaining key.
                slots.Add("…");
                break;
            }

            var slot = WireText.Clean(pair.Key, MaxDesyncSlotLength) ?? "?";
            // A 64-bit hash is 16 hex digits. The limit of 64 leaves room for longer relay values
            // and still bounds the line.
            var hash = WireText.Clean(pair.Value, WireText.MaxHashLength) ?? "?";
            slots.Add($"slot {slot}={hash}");
        }

        // Frozen is final. Fail ignores later faults, and Disconnect keeps this Error instead of
        // replacing it.
        State = NetState.Frozen;

        Error = $"desync at tick {desync.Tick} — the session is frozen ({string.Join(", ", slots)})";

        // Nothing queued may reach the simulation after the freeze is declared.
        _pending.Clear();
        Trace($"in desync tick={desync.Tick} {string.Join(", ", slots)} — FROZEN");
    }

    /// <summary>A reason string from the relay, screened before it is kept: bounded, with control
    /// and invisible formatting characters removed.</summary>
    private static string RemoteReason(string? raw) => WireText.Clean(raw, 120) ?? "";

    private void ApplyError(string reason)
    {
        Error = reason;
        Trace($"in error '{reason}' (state {State})");

        // In the lobby an error is reported but the seat stays; anywhere else it ends the session.
        if (State == NetState.Lobby)
        {
            // The lobby keeps its state, so the player can retry a claim or ready after the error.
            return;
        }

        State = NetState.Error;
    }

    private void Fail(string reason)
    {
        // Once the session has frozen or failed, a trailing wire fault must not overwrite the
        // reason the player already saw.
        if (State is NetState.Frozen or NetState.Error)
        {
            // This includes the cancellation fault that Disconnect itself triggers, because
            // Disconnect has already made the state terminal.
            Trace($"failure ignored, already terminal ({State}): {reason}");
            return;
        }

        State = NetState.Error;
        Error = reason;
        Trace($"failed: {reason}");
    }

    // ---------------------------------------------------------------------------------------------
    // Background tasks: the reader reads the socket; the writer writes it.
    // ---------------------------------------------------------------------------------------------

    /// <remarks>
    /// Connects, validates the banner within <see cref="HandshakeTimeout"/>, starts the writer, then
    /// reads frames into the inbox until the connection ends. Any failure is posted as a fault.
    /// </remarks>
    private async Task RunAsync(string host, int port)
    {
        using var socket = new TcpClient();
        try
        {
            {
                using var handshake = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token);
                handshake.CancelAfter(HandshakeTimeout);
                // When the timeout fires, this throws OperationCanceledException, which Describe
                // reports as the relay not answering in time.
                await socket.ConnectAsync(host, port, handshake.Token).ConfigureAwait(false);

                // Frames are small; send them without delay.
                socket.NoDelay = true;

                var banner = await Frames.ReadAsync(socket.GetStream(), handshake.Token).ConfigureAwait(false);
                ValidateBanner(banner);
            }
            // The banner frame is only validated and never queued to the inbox.
            Trace("in banner OK — cyvania-relay, protocol 1");

            // Only now is the session protocol allowed onto the wire.
            _banner.TrySetResult(true);

            _writer = Task.Run(() => WriteLoopAsync(socket.GetStream()));

            // The loop exits only by an exception: end of stream, a bad frame, or cancellation.
            while (true)
            {
                _inbox.Enqueue(await Frames.ReadAsync(socket.GetStream(), _cancel.Token).ConfigureAwait(false));
            }
        }
        catch (Exception ex)
        {
            // Queued as a Fault so the main thread applies it in order with the frames before it.
            _inbox.Enqueue(new Fault(Describe(ex)));
        }
        finally
        {
            // A connect that failed never moved past the gate; let anything still waiting on it
            // fall through rather than hang — the fault that followed is what reports.
            _banner.TrySetResult(false);

            // Losing the connection ends the session: one session, one socket, one match.
            Cancel();
        }
    }

    /// <summary>
    /// A connection that is not a compatible relay must be refused before any session message
    /// could be mistaken for one: the first frame must be a lobby frame naming the relay, speaking
    /// this build's protocol, and carrying a slot list.
    /// </summary>
    private static void ValidateBanner(Frame banner)
    {
        if (banner.Type != FrameType.Lobby)
        {
            throw new InvalidDataException(
                $"first frame was {banner.Type}, not a relay banner — not a CyvaNia relay");
        }

        using var json = JsonDocument.Parse(banner.Payload);
        var root = json.RootElement;
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("relay", out var relay) ||
            relay.ValueKind != JsonValueKind.String ||
            !string.Equals(relay.GetString(), "cyvania-relay", StringComparison.Ordinal))
        {
            throw new InvalidDataException("connect banner does not identify a CyvaNia relay");
        }

        if (!root.TryGetProperty("protocol", out var protocol) ||
            protocol.ValueKind != JsonValueKind.Number ||
            protocol.GetInt32() != 1)
        {
            throw new InvalidDataException(
                $"relay speaks protocol {(root.TryGetProperty("protocol", out var p) ? p.ToString() : "?")}, " +
                "this build speaks 1");
        }

        if (!root.TryGetProperty("slots", out var slots) || slots.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("connect banner is not a well-formed lobby frame");
        }
    }

    /// <summary>
    /// Drains the outbound queue, then sleeps on a semaphore until something is queued — no timer.
    /// Once <see cref="_closeAfterFlush"/> is set, it finishes the pass that writes the goodbye and
    /// then cancels the session.
    /// </summary>
    private async Task WriteLoopAsync(Stream stream)
    {
        try
        {
            var goodbyeWritten = false;
            do
            {
                await _outboxSignal.WaitAsync(_cancel.Token).ConfigureAwait(false);
                while (_outbox.TryDequeue(out var frame))
                {
                    // All queued frames are written on every wake. A semaphore release whose frame
                    // was already written just causes an empty pass.
                    await Frames.WriteAsync(stream, frame.Type, frame.Payload, _cancel.Token).ConfigureAwait(false);
                    goodbyeWritten |= frame.Type == FrameType.Leave;
                }
            }
            while (!_closeAfterFlush || !goodbyeWritten);

            // Cancelling after the goodbye ends the reader's pending read, and through it the
            // socket.
            Cancel();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException
                                   or OperationCanceledException or SocketException
                                   or FrameFormatException)
        {
            // The reader reports whatever ended the connection.
        }
    }

    private sealed record Fault(string Reason);

    /// <summary>
    /// The join frame sent when creating a lobby: no code, and the mission to host.
    /// </summary>
    private sealed record JoinRequestPayload(
        string? Code,
        string? Name,
        string Build,
        string? Mission);

    /// <summary>Hand a diagnostic line to <see cref="Verbose"/>.</summary>
    private void Trace(string message) => Verbose?.Invoke("[net] " + message);

    /// <summary>
    /// A join code is a secret, and logs travel: only its first four characters are shown.
    /// </summary>
    private static string Masked(string? code) =>
        string.IsNullOrEmpty(code) ? "-" : code.Length > 4 ? code[..4] + "****" : "****";

    /// <summary>
    /// One diagnostic line for the rows the relay last sent: slot, name, a ready mark and the vessel.
    /// </summary>
    private static string Describe(IReadOnlyList<LobbySlotView> rows)
    {
        var parts = new List<string>(rows.Count);
        foreach (var row in rows)
        {
            // For example, slot 0 named Kaleun, ready, with no vessel, gives 0:Kaleun!.
            parts.Add($"{row.Slot}:{row.Name ?? "-"}{(row.Ready ? "!" : "")}" +
                      (string.IsNullOrEmpty(row.Vessel) ? "" : "/" + row.Vessel));
        }

        return string.Join(" ", parts);
    }

    /// <summary>Queue one frame for the writer task. Never writes the socket directly.</summary>
    private void Send<T>(FrameType type, T message)
    {
        // Serialised on the calling thread, so the writer only ever sees bytes.
        _outbox.Enqueue((type, JsonSerializer.SerializeToUtf8Bytes(message, Frames.JsonOptions)));
        // One release per frame keeps the semaphore count from dropping below the queued frames.
        _outboxSignal.Release();
    }


    /// <summary>Wake both background loops so they can exit. Safe from any thread, any number of times.</summary>
    private void Cancel()
    {
        // Cancelling an already-cancelled source does nothing, so both loops and Disconnect may
        // call this.
        try
        {
            _cancel.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Already disposed — there is nothing left to cancel.
        }
    }

    /// <summary>The plain sentence a player sees — never a stack trace.</summary>
    private static string Describe(Exception e) => e switch
    {
        SocketException se => $"cannot reach the relay: {se.SocketErrorCode}",
        OperationCanceledException => "relay did not answer in time — it may be asleep or unreachable",
        InvalidDataException ide => ide.Message,
        UnsupportedFrameVersionException fve => fve.Message,
        FrameFormatException ffe => "corrupt frame from the relay: " + ffe.Message,
        EndOfStreamException => "the relay closed the connection",
        IOException ioe => "connection lost: " + ioe.Message,
        ObjectDisposedException => "the connection was closed",
        _ => "connection failed: " + e.Message,
    };
}

/// <summary>
/// Where a session stands. The numbers are what GDScript and <see cref="NetDriver"/> read
/// (Error = 5).
/// </summary>
public enum NetState
{
    Connecting,
    Lobby,
    Starting,
    Playing,
    Frozen,
    Error,
}

/// <summary>What <see cref="NetSession.SendCommand"/> did with a command.</summary>
public enum NetSendResult
{
    Sent,
    Held,
    NotInMatch,
}
