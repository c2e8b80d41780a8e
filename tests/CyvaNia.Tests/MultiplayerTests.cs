/*
 * Runs networked matches as separate GodotHost processes, each a Child with its own XDG_DATA_HOME,
 * connected through a Relay process on a loopback port. Client puts the role, the mission or join
 * code, the relay port and a result file path into environment variables. Each test then compares
 * exit codes, printed output and the one-line result files the clients write. The lobby test
 * instead drives two NetLobby objects inside this test process, polling both until each expected
 * state arrives, and finishes with a Game.Run that plays out the handed-off session.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace CyvaNia.Tests;

/// <summary>Matches through the relay stand-in on loopback; game clients run as child processes, each with its own user://.</summary>
[Collection("Game")]
public class MultiplayerTests
{
    /// <summary>
    /// The working directory for every child that should read the normal data folder.
    /// </summary>
    private static readonly string Root = Game.Root;

    [Fact]
    public void Two_game_processes_play_a_match_in_lockstep_through_the_relay_and_agree_on_the_hash()
    {
        string dir = Temp();
        // The host turns its own hull at tick 20.
        File.WriteAllText(Path.Combine(dir, "host.script"), "@20 heading me 90\n");
        // The joiner also orders the host's hull: every client refuses that one.
        File.WriteAllText(Path.Combine(dir, "join.script"), "@20 telegraph me 0.5\n@25 sink 1\n");
        using var relay = Relay();
        // The joiner starts first, with the same 90-tick limit and its own script.
        using var join = Client("join", relay, dir, Root, ("CYVANIA_NET_TICKS", "90"), ("CYVANIA_CONSOLE_SCRIPT", Path.Combine(dir, "join.script")));
        // Too early: the relay answers "session not created yet" and the joiner dials again.
        join.WaitFor("NET.5 lobby: connecting", 2);
        using var host = Client("host", relay, dir, Root, ("CYVANIA_NET_TICKS", "90"), ("CYVANIA_CONSOLE_SCRIPT", Path.Combine(dir, "host.script")));

        // Both must exit with 0 before the result files are read, so the files are complete.
        Assert.Equal((0, 0), (host.Exit(), join.Exit()));
        string result = File.ReadAllText(Path.Combine(dir, "host.txt"));
        // dropped=1 counts the joiner's sink of vessel 1, which every client refuses.
        Assert.Matches(@"^ended tick=90 hash=[0-9a-f]{16} slot=0 dropped=1 held=0 outcome=complete mission=wolfpack_02 seed=\d+\n$", result);
        // The two results differ only in the slot, so both clients ended at the same tick with the
        // same hash.
        Assert.Equal(result.Replace("slot=0", "slot=1"), File.ReadAllText(Path.Combine(dir, "join.txt")));
        Assert.Contains("dropped a slot 1 command: SinkCommand for vessel 1, which slot 1 does not own", host.Output);
    }

    [Fact]
    public void A_relay_stopped_mid_match_leaves_each_client_a_disconnected_result()
    {
        string dir = Temp();
        using var relay = Relay();
        // A tick limit of 100000 keeps the match running until the relay is stopped.
        using var host = Client("host", relay, dir, Root, ("CYVANIA_NET_TICKS", "100000"));
        using var join = Client("join", relay, dir, Root, ("CYVANIA_NET_TICKS", "100000"));
        // Waiting for every seat to load and then one more second means the match is under way
        // when the relay stops.
        relay.WaitFor("every seat loaded");
        Thread.Sleep(1000);
        relay.Stop();

        foreach (var (client, role) in new[] { (host, "host"), (join, "join") })
        {
            Assert.Equal(1, client.Exit());
            Assert.Contains("B-040 NET.5 DISCONNECTED @tick", client.Output);
            Assert.StartsWith("disconnected tick=", File.ReadAllText(Path.Combine(dir, role + ".txt")));
        }
    }

    [Fact]
    public void A_client_whose_mission_file_was_edited_desyncs_and_both_freeze()
    {
        // A second install of the same build whose Wolfpack mission moves one freighter.
        string dir = Temp(), install = Path.Combine(dir, "install");
        // Copies the data folder and project.godot into a second install, replacing "x: -4000"
        // with "x: -4100" in every file, so the two clients load different positions.
        foreach (var file in Directory.GetFiles(Path.Combine(Root, "data"), "*", SearchOption.AllDirectories).Append(Path.Combine(Root, "CyvaNia", "project.godot")))
        {
            string to = Path.Combine(install, Path.GetRelativePath(Root, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.WriteAllText(to, File.ReadAllText(file).Replace("x: -4000", "x: -4100"));
        }
        using var relay = Relay();
        using var host = Client("host", relay, dir, Root, ("CYVANIA_NET_TICKS", "900"));
        // Only the joiner runs from the edited install.
        using var join = Client("join", relay, dir, install, ("CYVANIA_NET_TICKS", "900"));

        Assert.Equal((1, 1), (host.Exit(), join.Exit()));
        // The relay's output is checked only after both clients have exited with code 1.
        relay.WaitFor("desync at tick 30");
        foreach (var (client, role) in new[] { (host, "host"), (join, "join") })
        {
            Assert.Contains("NET.5 DESYNC @tick", client.Output);
            Assert.Contains("outcome=desync", File.ReadAllText(Path.Combine(dir, role + ".txt")));
        }
    }

    [Fact]
    public void A_joiner_with_an_unknown_code_retries_until_its_wait_runs_out()
    {
        using var relay = Relay();
        string result = Path.Combine(Temp(), "join.txt");
        // NOPE42 is a code the relay never created, and a one-second join wait makes the retries
        // end quickly.
        var (code, output, _) = Game.Run(["--headless"], "", ("CYVANIA_NET", "join"), ("CYVANIA_NET_CODE", "NOPE42"),
            ("CYVANIA_NET_HOST", "127.0.0.1"), ("CYVANIA_NET_PORT", relay.Port), ("CYVANIA_NET_JOIN_WAIT_SECONDS", "1"), ("CYVANIA_NET_RESULT", result));

        Assert.Equal(1, code);
        // At least two connecting lines show that the joiner dialed again before giving up.
        Assert.True(Regex.Count(output, "NET.5 lobby: connecting") >= 2, output);
        // The result names the phase the driver was in, not "Failed".
        Assert.Matches(@"^failed role=join phase=(?!Failed)\w+ reason=host never created session NOPE\*{4} after \d+s \(\d+ attempts\)\n$", File.ReadAllText(result));
    }

    [Fact]
    public void A_driver_whose_result_variable_is_empty_still_quits_with_its_failure()
    {
        // CYVANIA_NET_RESULT is empty and no join code is given, yet the driver must still exit
        // with 1 and print its failure.
        using var driver = new Child("GodotHost.dll", Root, ["--headless"], ("XDG_DATA_HOME", Temp()), ("CYVANIA_NET", "join"), ("CYVANIA_NET_RESULT", ""));
        Assert.Equal(1, driver.Exit());
        Assert.Contains("NTEST.2 driver FAILED: joining needs CYVANIA_NET_CODE", driver.Output);
    }

    [Fact]
    public void The_lobby_API_takes_two_players_from_an_empty_room_into_the_mission_and_back_to_the_lobby()
    {
        using var relay = Relay();
        Game.Run([], ""); // reads project.godot, so the lobby finds the data folder outside a run
        string? xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp());
        NetLobby ann = new(), bob = new();
        NetSession? bobSession = null;
        // Polls both lobbies every 20 ms until the condition holds, and fails after 15 seconds
        // with both states and error texts.
        void Until(Func<bool> done)
        {
            for (var clock = Stopwatch.StartNew(); !done(); Thread.Sleep(20))
            {
                Assert.True(clock.Elapsed.TotalSeconds < 15, $"stuck: {ann.State()} {ann.ErrorText()} | {bob.State()} {bob.ErrorText()}");
                ann.Poll();
                bob.Poll();
            }
        }
        try
        {
            ann.SaveConnect("Ann", "127.0.0.1", int.Parse(relay.Port));
            var connect = ann.LoadConnect();
            Assert.Contains(ann.MultiSlotMissions(), m => (string)((Godot.Collections.Dictionary)m)["id"] == "wolfpack_02");
            ann.OpenRelay((string)connect["host"], (int)connect["port"]);
            ann.HostSession("wolfpack_02", (string)connect["name"]);
            // The relay was started to hand out K3YX as the next code, so state 1 with that code
            // means the room is open.
            Until(() => ann.State() == 1 && ann.JoinCode() == "K3YX");
            bob.OpenRelay("127.0.0.1", int.Parse(relay.Port));
            // The code is given with spaces and in lower case, and must still find the room.
            bob.JoinSession(" k3yx ", "Bob");
            Until(() => bob.State() == 1);
            // In the fresh room Bob can claim slot 1 but not slot 2.
            Assert.Equal((true, false), (bob.CanClaim(1), bob.CanClaim(2)));
            ann.Claim(0);
            bob.Claim(1);
            Until(() => ann.MySlot() == 0 && bob.MySlot() == 1);
            bob.ChooseVessel("uboat_type7");
            ann.Ready(true);
            bob.Ready(true);
            // Both lobbies reach state 2 only after both players have claimed seats and marked
            // ready.
            Until(() => ann.State() == 2 && bob.State() == 2);
            Assert.Equal("Bob", (string)((Godot.Collections.Dictionary)ann.Slots()[1])["name"]);
            Assert.True((bool)ann.Seating()["ok"]);

            // Bob's session is taken from SimHost.PendingSession right after his HandOff and
            // before Ann's.
            Assert.True(bob.HandOff());
            bobSession = SimHost.PendingSession!;
            Assert.True(ann.HandOff());
            // Bob's client loads at once and finishes; the room reopens once Ann has finished too.
            var bobBack = Task.Run(() =>
            {
                // Bob's session runs on another thread: each poll reports it loaded and finished
                // as "lost", until it returns to Lobby or 30 seconds pass.
                for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 30; Thread.Sleep(20))
                {
                    bobSession.Poll();
                    bobSession.SendLoaded();
                    bobSession.Finish("lost");
                    if (bobSession.State == NetState.Lobby) return true;
                }
                return false;
            });
            // Ann's boat goes down; Enter then returns her to the lobby.
            string script = Path.Combine(Temp(), "sink.script");
            File.WriteAllText(script, "@10 sink me\n");
            // Twenty-four rounds of 30 frames, each followed by ui_accept, give Ann's run time to
            // end the mission and go back to the lobby.
            var (code, output, _) = Game.Run([], string.Concat(Enumerable.Repeat("wait 30\naction ui_accept\n", 24)),
                ("CYVANIA_MISSION", "missions/wolfpack_02.yaml"), ("CYVANIA_CONSOLE_SCRIPT", script));

            Assert.Equal(0, code);
            Assert.Contains("NET.5 lockstep ← relay: mission 'wolfpack_02'", output);
            Assert.Contains("M13.3: session is back in the lobby — handing it to lobby.tscn", output);
            Assert.True(bobBack.Result);
            var lobby = new NetLobby();
            // A new NetLobby must resume the returned session in state 1 with Ann still in slot 0.
            Assert.True(lobby.Resume());
            Assert.Equal((1, 0), (lobby.State(), lobby.MySlot()));
            lobby.Leave("done");
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
            ann.Leave("done");
            bob.Leave("done");
            bobSession?.Disconnect("done");
        }
    }

    [Fact]
    public void Two_claims_of_one_boat_row_seat_only_the_first()
    {
        // Both players claim row 0. Plan seats only Ann, and Explain tells Bob to take BOAT 1 or 2
        // instead.
        var plan = CyvaNia.Sim.Missions.MissionSeating.Plan(RepoData.Mission("wolfpack_02"), [new(0, "Ann"), new(0, "Bob")]);
        Assert.Equal(["Ann"], plan.Seated.Select(c => c.Name));
        Assert.Contains("Bob (BOAT 1) has no boat here", plan.Explain());
        Assert.EndsWith("Claim BOAT 1–2 instead — 1 of them is still open.", plan.Explain());
    }

    private static string Temp() => Directory.CreateTempSubdirectory("cyvania-mp-").FullName;

    /// <summary>The relay stand-in on a free loopback port, with the next room's code fixed to K3YX.</summary>
    private static Child Relay()
    {
        // Port 0 asks for a free port, which the tests then read from relay.Port. The code K3YX
        // fixes the next room's join code.
        var relay = new Child("Relay.dll", Root, ["--port", "0", "--code", "K3YX"]);
        // Waiting for the listening line means callers never connect before the relay is up.
        relay.WaitFor("listening on 127.0.0.1:");
        return relay;
    }

    /// <summary>A headless game as <c>CYVANIA_NET=host|join</c> starts it; its result goes to dir/role.txt.</summary>
    private static Child Client(string role, Child relay, string dir, string cwd, params (string, string)[] env) =>
        new("GodotHost.dll", cwd, ["--headless"], [("XDG_DATA_HOME", Path.Combine(dir, role)), ("CYVANIA_NET", role),
            role == "host" ? ("CYVANIA_NET_MISSION", "wolfpack_02") : ("CYVANIA_NET_CODE", "k3yx"), ("CYVANIA_NET_HOST", "127.0.0.1"),
            ("CYVANIA_NET_PORT", relay.Port), ("CYVANIA_NET_RESULT", Path.Combine(dir, role + ".txt")), .. env]);
}
