// Stand-in for CyvaNia's relay server (not the real relay), written from what NetSession sends and expects.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using CyvaNia.Net;
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Missions;

// Usage: dotnet run --project stubs/Relay -- [--port 7777] [--code ABCD] [--rows 2]
for (var i = 0; i < args.Length; i += 2)
{
    var value = i + 1 < args.Length ? args[i + 1] : "";
    switch (args[i])
    {
        case "--port": Relay.Port = int.Parse(value); break;
        case "--code": Relay.NextCode = value.Trim().ToUpperInvariant(); break;
        case "--rows": Relay.Rows = int.Parse(value); break;
        default:
            Console.Error.WriteLine("usage: Relay [--port N] [--code CODE] [--rows N]");
            return 2;
    }
}

await Relay.RunAsync();
return 0;

/// <summary>One client connection; frames to it go through a queue drained by its own writer.</summary>
sealed class Conn
{
    public readonly Channel<(FrameType Type, byte[] Payload)> Out = Channel.CreateUnbounded<(FrameType, byte[])>();
    public string Name = "";
    public Room? Room;

    public void Send<T>(FrameType type, T message) =>
        Out.Writer.TryWrite((type, JsonSerializer.SerializeToUtf8Bytes(message, Frames.JsonOptions)));
}

sealed class Row
{
    public Conn? Holder;
    public bool Ready;
    public string? Vessel;
}

sealed class Room(string code, string mission, string build, int rows)
{
    public readonly string Code = code, Mission = mission, Build = build;
    public readonly Row[] Rows = Enumerable.Range(0, rows).Select(_ => new Row()).ToArray();
    public readonly List<Conn> Members = [];
    public bool Started, Stopped;
    public int Generation;
    public long NextWindow;
    public Conn?[] Seats = [];
    public readonly Dictionary<long, List<WindowCommand>> Buffer = [];
    public readonly Dictionary<long, SortedDictionary<string, string>> Hashes = [];
    public readonly HashSet<Conn> Loaded = [], Finished = [];

    public int SeatCount => Seats.Count(s => s != null);
    public int SeatOf(Conn c) => Array.IndexOf(Seats, c);
    public int RowOf(Conn c) => Array.FindIndex(Rows, r => r.Holder == c);
    public LobbySlot[] Slots() => Rows.Select((r, i) => new LobbySlot(i, r.Holder?.Name, r.Ready, r.Vessel)).ToArray();

    public void Broadcast<T>(FrameType type, T message)
    {
        foreach (var m in Members) m.Send(type, message);
    }

    public void SendLobby() => Broadcast(FrameType.Lobby, new LobbyFrame(Slots(), Mission, Started, Code));
}

/// <summary>The lobby frame with the join code, which <see cref="LobbyMessage"/> has no field for.</summary>
sealed record LobbyFrame(IReadOnlyList<LobbySlot> Slots, string Mission, bool Started, string Code);

/// <summary>A join frame; the creating one (no code) also names the mission.</summary>
sealed record JoinFrame(string? Code, string? Name, string? Build, string? Mission);

static class Relay
{
    public const int TickWindow = 4;
    public const double Speed = 1.0;
    public static int Port = 7777, Rows = 2;
    public static string? NextCode;

    private static readonly object Gate = new();
    private static readonly Dictionary<string, Room> Rooms = [];

    private static void Log(string line) => Console.WriteLine("relay: " + line);

    public static async Task RunAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, Port);
        listener.Start();
        Log($"listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        while (true)
        {
            _ = ServeAsync(await listener.AcceptTcpClientAsync());
        }
    }

    private static async Task ServeAsync(TcpClient tcp)
    {
        var c = new Conn();
        using (tcp)
        {
            tcp.NoDelay = true;
            var stream = tcp.GetStream();
            var writer = WriteLoopAsync(c, stream);
            c.Send(FrameType.Lobby, new { relay = "cyvania-relay", protocol = 1, slots = Array.Empty<LobbySlot>() });
            var reason = "connection lost";
            try
            {
                while (true)
                {
                    var frame = await Frames.ReadAsync(stream, CancellationToken.None);
                    if (frame.Type == FrameType.Leave)
                    {
                        reason = frame.Parse<LeaveMessage>().Reason;
                        break;
                    }

                    lock (Gate) Handle(c, frame);
                }
            }
            catch (EndOfStreamException)
            {
            }
            catch (Exception ex)
            {
                reason = "connection lost: " + ex.Message;
            }

            lock (Gate) Depart(c, reason);
            c.Out.Writer.TryComplete();
            await writer;
        }
    }

    private static async Task WriteLoopAsync(Conn c, Stream stream)
    {
        try
        {
            await foreach (var (type, payload) in c.Out.Reader.ReadAllAsync())
                await Frames.WriteAsync(stream, type, payload, CancellationToken.None);
        }
        catch (Exception)
        {
            // The reader sees the same broken connection and reports it.
        }
    }

    private static void Handle(Conn c, Frame frame)
    {
        var room = c.Room;
        switch (frame.Type)
        {
            case FrameType.Join:
                Join(c, frame.Parse<JoinFrame>());
                break;

            case FrameType.Claim when room != null:
                Claim(c, room, frame.Parse<ClaimMessage>());
                break;

            case FrameType.Ready when room != null:
                var ready = frame.Parse<ReadyMessage>();
                if (ready.Loaded)
                {
                    // The loaded signal: windows start closing once every seat has sent it.
                    if (room.Started && room.SeatOf(c) >= 0 && room.Loaded.Add(c) && room.Loaded.Count == room.SeatCount)
                    {
                        Log($"room {room.Code}: every seat loaded, closing windows");
                        _ = CloseWindowsAsync(room, room.Generation);
                    }
                }
                else if (!room.Started && room.RowOf(c) is var row and >= 0)
                {
                    room.Rows[row].Ready = ready.Ready;
                    room.SendLobby();
                    TryStart(room);
                }
                break;

            case FrameType.Cmd when room is { Started: true, Stopped: false } && room.SeatOf(c) >= 0:
                // A command for a window already closed goes into the next open one.
                var cmd = frame.Parse<CmdMessage>();
                var window = Math.Max(cmd.Window, room.NextWindow);
                if (!room.Buffer.TryGetValue(window, out var list)) room.Buffer[window] = list = [];
                list.Add(new WindowCommand(room.SeatOf(c), cmd.Payload));
                break;

            case FrameType.Hash when room is { Started: true, Stopped: false } && room.SeatOf(c) >= 0:
                Hash(c, room, frame.Parse<HashMessage>());
                break;

            case FrameType.Finish when room is { Started: true } && room.SeatOf(c) >= 0:
                room.Finished.Add(c);
                if (room.Finished.Count == room.SeatCount)
                {
                    // Everyone is done: the room reopens for a rematch with the same seats, unready.
                    room.Started = false;
                    room.Generation++;
                    foreach (var r in room.Rows) r.Ready = false;
                    Log($"room {room.Code}: finished, back to the lobby");
                    room.SendLobby();
                }
                break;
        }
    }

    private static void Join(Conn c, JoinFrame join)
    {
        var name = join.Name ?? "";
        if (c.Room != null)
        {
            c.Send(FrameType.Error, new ErrorMessage("already in a session"));
            return;
        }

        Room? room;
        if (string.IsNullOrEmpty(join.Code))
        {
            var code = NextCode ?? NewCode();
            NextCode = null;
            room = new Room(code, join.Mission ?? "", join.Build ?? "", SeatsFor(join.Mission));
            Rooms[code] = room;
            Log($"room {code} created for mission '{room.Mission}' with {room.Rows.Length} rows by '{name}'");
        }
        else if (!Rooms.TryGetValue(join.Code, out room))
        {
            // Exact text: NetDriver retries a join on it.
            c.Send(FrameType.Error, new ErrorMessage("session not created yet"));
            return;
        }
        else
        {
            var refusal = room.Started ? "the match has already started"
                : room.Build != join.Build ? $"build mismatch: the session runs '{room.Build}', you run '{join.Build}'"
                : room.Members.Any(m => m.Name == name) ? $"the name '{name}' is already taken in this session"
                : null;
            if (refusal != null)
            {
                Log($"room {room.Code}: refused '{name}': {refusal}");
                c.Send(FrameType.Error, new ErrorMessage(refusal));
                return;
            }

            Log($"room {room.Code}: '{name}' joined");
        }

        c.Name = name;
        c.Room = room;
        room.Members.Add(c);
        room.SendLobby();
    }

    private static void Claim(Conn c, Room room, ClaimMessage claim)
    {
        if (room.Started)
        {
            return;
        }

        if (claim.Slot < 0 || claim.Slot >= room.Rows.Length || room.Rows[claim.Slot].Holder is { } other && other != c)
        {
            c.Send(FrameType.Error, new ErrorMessage(claim.Slot >= 0 && claim.Slot < room.Rows.Length
                ? $"slot {claim.Slot} is taken" : $"slot {claim.Slot} does not exist"));
            return;
        }

        var old = room.RowOf(c);
        if (old >= 0 && old != claim.Slot)
        {
            room.Rows[old] = new Row();
        }

        var row = room.Rows[claim.Slot];
        row.Ready &= old == claim.Slot;
        row.Holder = c;
        row.Vessel = claim.Vessel;
        room.SendLobby();
        TryStart(room);
    }

    private static void TryStart(Room room)
    {
        var named = room.Rows.Where(r => r.Holder != null).ToList();
        if (room.Started || named.Count < 2 || !named.All(r => r.Ready))
        {
            return;
        }

        room.Started = true;
        room.Stopped = false;
        room.Generation++;
        room.NextWindow = 0;
        room.Seats = room.Rows.Select(r => r.Holder).ToArray();
        room.Buffer.Clear();
        room.Hashes.Clear();
        room.Loaded.Clear();
        room.Finished.Clear();
        var seed = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8));
        Log($"room {room.Code}: start mission '{room.Mission}' seed {seed} window {TickWindow} speed {Speed} with {named.Count} players");
        room.Broadcast(FrameType.Start, new StartMessage(room.Mission, seed, room.Slots(), TickWindow, Speed));
    }

    private static async Task CloseWindowsAsync(Room room, int generation)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(TickWindow / 30.0 / Speed));
        while (await timer.WaitForNextTickAsync())
        {
            lock (Gate)
            {
                if (room.Generation != generation || room.Stopped)
                {
                    return;
                }

                var n = room.NextWindow++;
                room.Buffer.Remove(n, out var cmds);
                room.Broadcast(FrameType.Window, new WindowMessage(n, cmds ?? []));
            }
        }
    }

    private static void Hash(Conn c, Room room, HashMessage hash)
    {
        if (!room.Hashes.TryGetValue(hash.Tick, out var hashes)) room.Hashes[hash.Tick] = hashes = [];
        hashes[room.SeatOf(c).ToString()] = hash.Hash;
        if (hashes.Values.Distinct().Count() > 1)
        {
            room.Stopped = true;
            Log($"room {room.Code}: desync at tick {hash.Tick} ({string.Join(", ", hashes.Select(h => h.Key + "=" + h.Value))})");
            room.Broadcast(FrameType.Desync, new DesyncMessage(hash.Tick, hashes));
        }
        else if (hashes.Count == room.SeatCount)
        {
            room.Hashes.Remove(hash.Tick);
        }
    }

    private static void Depart(Conn c, string reason)
    {
        var room = c.Room;
        if (room == null)
        {
            return;
        }

        c.Room = null;
        room.Members.Remove(c);
        if (room.RowOf(c) is var row and >= 0)
        {
            room.Rows[row] = new Row();
        }

        if (room.Started && room.SeatOf(c) >= 0 && !room.Stopped && !room.Finished.Contains(c))
        {
            // A seat lost mid-match ends it for everyone; a lobby departure or a finished seat's is only a new roster.
            room.Stopped = true;
            Log($"room {room.Code}: '{c.Name}' dropped mid-match ({reason})");
            room.Broadcast(FrameType.Leave, new LeaveMessage($"{c.Name} left the match: {reason}"));
        }
        else if (room.Members.Count > 0)
        {
            Log($"room {room.Code}: '{c.Name}' left");
            room.SendLobby();
        }

        if (room.Members.Count == 0)
        {
            room.Generation++;
            Rooms.Remove(room.Code);
            Log($"room {room.Code} closed");
        }
    }

    /// <summary>Seats from the mission file (<see cref="MissionSeating.Capacity"/>), or --rows if it can't be read.</summary>
    private static int SeatsFor(string? mission)
    {
        try
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "data", "missions"))) dir = dir.Parent;
            return MissionSeating.Capacity(MissionLoader.LoadFile(Path.Combine(dir!.FullName, "data", "missions", mission + ".yaml")));
        }
        catch (Exception ex)
        {
            Log($"mission '{mission}' unreadable ({ex.Message}); using {Rows} rows");
            return Rows;
        }
    }

    private static string NewCode()
    {
        string code;
        do code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6);
        while (Rooms.ContainsKey(code));
        return code;
    }
}

