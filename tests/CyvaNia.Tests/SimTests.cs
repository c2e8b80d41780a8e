/*
 * Drives the simulation directly, with no UI, using the shipped specs. A test either hand-places
 * vessels with Scene or boots a whole mission with RepoData.Boot, then enqueues commands, ticks
 * and inspects snapshots. Time is counted in ticks at 30 per second. The tests cover determinism
 * of the state hash, each weapon type, aircraft wings and carrier recovery, escort detection and
 * gunnery, mission win and loss, and how seats are filled for one or two humans. A vessel missing
 * from a snapshot is treated as sunk.
 */
using CyvaNia.Sim;
using CyvaNia.Sim.Commands;
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Detection;
using CyvaNia.Sim.Entities;
using CyvaNia.Sim.Missions;

namespace CyvaNia.Tests;

public class SimTests
{
    /// <summary>A hand-placed scene from the shipped specs; ids follow the Add order.</summary>
    private sealed class Scene
    {
        /// <summary>
        /// Each Scene owns a fresh Simulation, so tests never share state.
        /// </summary>
        public readonly Simulation Sim = RepoData.NewSim();
        public readonly Dictionary<string, WeaponSpec> Weapons = RepoData.Weapons();
        private readonly Dictionary<string, VesselSpec> _vessels = RepoData.Vessels();
        private readonly Dictionary<string, AircraftSpec> _aircraft = RepoData.Aircraft();
        private int _next;

        /// <summary>
        /// The id is predicted, not read back. It is right only while the simulation hands out ids
        /// 1, 2, 3… in the order spawns are enqueued and nothing else spawns in between.
        /// </summary>
        public int Add(string vessel, double x, double y, double heading = 0, int side = 1)
        {
            Sim.Enqueue(new SpawnVesselCommand(_vessels[vessel], x, y, heading, Weapons, aircraft: _aircraft, side: side));
            return ++_next;
        }

        /// <summary>
        /// Runs the given number of ticks and returns the state after the last one; Run(0) just
        /// takes a snapshot.
        /// </summary>
        public SimSnapshot Run(int ticks)
        {
            for (var i = 0; i < ticks; i++) Sim.Tick();
            return Sim.Snapshot();
        }
    }

    /// <summary>
    /// Ticks per simulated second, so that 45 * Second is 1350 ticks.
    /// </summary>
    private const int Second = 30;

    /// <summary>
    /// Returns null once the vessel is gone from the snapshot, which the tests use to detect a
    /// sinking.
    /// </summary>
    private static VesselSnapshot? Find(SimSnapshot snap, int id) => snap.Vessels.FirstOrDefault(v => v.Id == id);

    [Fact]
    public void Mission_run_is_deterministic_and_a_different_command_stream_changes_the_hash()
    {
        // Each run boots the same mission with seed 7, orders the player's boat ahead on a
        // heading, fires a torpedo at tick 300 and stops at tick 600. Only the heading differs
        // between runs, so unequal hashes show that the command stream reaches the state hash.
        static ulong Run(double heading)
        {
            var (sim, _, slots) = RepoData.Boot("slice_convoy_01", seed: 7);
            var me = slots.EntityIdFor(0);
            sim.Enqueue(new SetTelegraphCommand(me, 1));
            sim.Enqueue(new SetHeadingCommand(me, heading));
            for (var t = 0; t < 20 * Second; t++)
            {
                if (t == 10 * Second) sim.Enqueue(new FireTorpedoCommand(me, "bow_tubes", 1.2));
                sim.Tick();
            }
            return sim.StateHash();
        }

        Assert.Equal(Run(1.0), Run(1.0));
        Assert.NotEqual(Run(1.0), Run(2.0));
    }

    [Fact]
    public void Deck_gun_shell_flies_an_arc_and_hits_with_the_loaded_ammo()
    {
        var s = new Scene();
        var sub = s.Add("uboat_type7", 0, 0);
        var ship = s.Add("freighter", 1500, 0, side: 2);
        s.Sim.Enqueue(new FireGunCommand(sub, "deck_gun", 0, Ballistics.ElevationFor(1500, 700)));
        // One tick after the order, exactly one shell is airborne (Z > 0), carrying the gun's
        // default HE.
        var shell = Assert.Single(s.Run(1).Shells);
        Assert.True(shell.Z > 0);
        Assert.Equal(AmmoKind.He, shell.Ammo);

        var snap = s.Run(4 * Second);
        Assert.Empty(snap.Shells);
        Assert.InRange(Find(snap, ship)!.Hp, 214, 240 - 25); // the he variant's 25, then its flooding
    }

    [Fact]
    public void He_bounces_off_armour_and_ap_selected_loads_with_the_next_reload()
    {
        var s = new Scene();
        var sub = s.Add("uboat_type7", 0, 0);
        var dd = s.Add("escort_destroyer", 1500, 0, side: 2);
        var elevation = Ballistics.ElevationFor(1500, 700);
        // Firing and switching to AP in the same tick: the round already loaded goes out as HE and
        // bounces, while AP becomes the loaded round for the next shot.
        s.Sim.Enqueue(new FireGunCommand(sub, "deck_gun", 0, elevation));
        s.Sim.Enqueue(new SelectAmmoCommand(sub, "deck_gun", AmmoKind.Ap));
        var snap = s.Run(5 * Second);
        Assert.Equal(600, Find(snap, dd)!.Hp);            // he (penetration 0) vs armour 1
        Assert.Equal(AmmoKind.Ap, Find(snap, sub)!.Mounts.Single(m => m.HardpointId == "deck_gun").LoadedAmmo);

        // The second shot uses the different elevation input and carries AP, which does get
        // through the destroyer's armour.
        s.Sim.Enqueue(new FireGunCommand(sub, "deck_gun", 0, Ballistics.ElevationFor(1500, 720)));
        snap = s.Run(5 * Second);
        Assert.True(Find(snap, dd)!.Hp < 600);
    }

    [Fact]
    public void Torpedo_leaves_the_tubes_and_sinks_a_freighter()
    {
        var s = new Scene();
        var sub = s.Add("uboat_type7", 0, 0);
        var ship = s.Add("freighter", 600, 0, heading: Math.PI / 2, side: 2);
        // One launch empties a single tube, leaving 3 loaded.
        s.Sim.Enqueue(new FireTorpedoCommand(sub, "bow_tubes", 0));
        var snap = s.Run(1);
        Assert.Single(snap.Torpedoes);
        Assert.Equal(3, Find(snap, sub)!.TubesLoaded);

        // 600 m at 15 m/s is 40 s, or 1200 ticks; 1350 ticks leaves margin for launch and
        // detonation.
        snap = s.Run(45 * Second); // 600 m at 15 m/s
        Assert.Empty(snap.Torpedoes);
        Assert.Null(Find(snap, ship));
    }

    [Fact]
    public void Rack_drops_astern_and_only_the_thrower_lobs_a_charge_clear_onto_a_submerged_boat()
    {
        var s = new Scene();
        var dd = s.Add("escort_destroyer", 0, 0, side: 2);
        var sub = s.Add("uboat_type7", 64, 0);
        s.Sim.Enqueue(new SetDepthOrderCommand(sub, DepthOrder.ToDepth, 60));
        // The dive to 60 m is given 65 s and then checked to six decimal places, so the boat must
        // be holding its depth, not passing through it.
        Assert.Equal(60, Find(s.Run(65 * Second), sub)!.Depth, 6);

        s.Sim.Enqueue(new ThrowDepthChargeCommand(dd, "dc_rack", 0, Math.PI / 4, 60)); // a rack does not throw
        // The rack drops its charge at the destroyer's own position (0, 0), and one tube is left
        // loaded. The thrower's charge is airborne with Z > 0.
        s.Sim.Enqueue(new DropDepthChargeCommand(dd, "dc_rack", 60));
        s.Sim.Enqueue(new ThrowDepthChargeCommand(dd, "dc_thrower", 0, Math.PI / 4, 60));
        var snap = s.Run(1);
        var dropped = Assert.Single(snap.DepthCharges);
        Assert.Equal((0.0, 0.0), (dropped.X, dropped.Y));
        Assert.True(Assert.Single(snap.ThrownDepthCharges).Z > 0);
        Assert.Equal(1, Find(snap, dd)!.Mounts.Single(m => m.HardpointId == "dc_rack").LoadedTubes);

        snap = s.Run(25 * Second);
        Assert.Empty(snap.DepthCharges);
        Assert.Empty(snap.ThrownDepthCharges);
        Assert.InRange(Find(snap, sub)!.Hp, 1, 400 - 250); // 64 m from the rack's blast: the thrown charge hit
    }

    [Fact]
    public void Laid_mine_arms_ignores_its_own_side_then_homes_on_a_hostile_hull()
    {
        var s = new Scene();
        var dd = s.Add("escort_destroyer", 0, 0, side: 2);
        var ship = s.Add("freighter", 60, 0, heading: Math.PI / 2, side: 1);
        // The mine is laid at its layer's position and starts unarmed. After 11 s it has armed
        // without detonating under its own side's destroyer, and it is moving toward the side-1
        // freighter.
        s.Sim.Enqueue(new LayMineCommand(dd, "mine_rails"));
        var mine = Assert.Single(s.Run(1).Mines);
        Assert.Equal((0.0, 0.0, "magnetic", false), (mine.X, mine.Y, mine.Kind, mine.Armed));

        var snap = s.Run(11 * Second);
        mine = Assert.Single(snap.Mines);
        Assert.True(mine.Armed);                 // armed right under its layer, which does not set it off
        Assert.True(mine.X > 0);                 // drifting towards the hostile freighter

        snap = s.Run(60 * Second);
        Assert.Empty(snap.Mines);
        Assert.Null(Find(snap, ship));
        // The layer's hit points are unchanged, so the detonation did not touch it.
        Assert.Equal(600, Find(snap, dd)!.Hp);
    }

    [Fact]
    public void Sweeper_clears_a_mine_in_reach_after_its_sweep_time_and_leaves_one_beyond()
    {
        var s = new Scene();
        s.Add("minesweeper", 0, 0, side: 1);
        // Two side-2 mines: one at 250 m from the sweeper and one at 400 m. After 595 ticks both
        // remain; after 605 only the far one does, which places the clearing of the near mine
        // within that ten-tick window.
        s.Sim.Enqueue(new SpawnMineCommand(s.Weapons["magnetic_mine"], 250, 0, 2));
        s.Sim.Enqueue(new SpawnMineCommand(s.Weapons["magnetic_mine"], 400, 0, 2));
        Assert.Equal(2, s.Run(20 * Second - 5).Mines.Length);
        Assert.Equal(400, Assert.Single(s.Run(10).Mines).X);
    }

    [Fact]
    public void Wing_launches_from_the_deck_takes_a_new_route_and_returns_when_recalled()
    {
        var s = new Scene();
        var cv = s.Add("escort_carrier", 0, 0, side: 2);
        s.Sim.Enqueue(new LaunchWingCommand(cv, "patrol_plane", 2, 2, WingOrder.FlyTo(5000, 0)));
        var snap = s.Run(10 * Second);
        Assert.Equal(2, snap.Aircraft.Length);
        Assert.All(snap.Aircraft, a => Assert.Equal(2, a.Side));
        var wing = snap.Aircraft[0].WingId;
        Assert.NotEqual(0, wing);
        // Two of the deck's patrol planes are in the air, and 2 remain in stock until they land
        // again.
        Assert.Equal(2, Find(snap, cv)!.Deck!.Stock.Single(st => st.AircraftSpecId == "patrol_plane").Remaining);

        s.Sim.Enqueue(new SetWingRouteCommand(wing, [(-8000, 0)]));
        snap = s.Run(30 * Second);
        // Atan2(-Y, -8000 - X) is the bearing from each aircraft to the new waypoint, so every
        // plane must have turned to within 0.05 rad of it.
        Assert.All(snap.Aircraft, a => Assert.True(
            Math.Abs(SimMath.NormalizeAngle(a.Heading - SimMath.Atan2(-a.Y, -8000 - a.X))) < 0.05));

        s.Sim.Enqueue(new RecallWingCommand(wing));
        Assert.All(s.Run(1).Aircraft, a => Assert.Equal("Returning", a.Mode));
        snap = s.Run(180 * Second);
        Assert.Empty(snap.Aircraft);
        Assert.Equal(4, Find(snap, cv)!.Deck!.Stock.Single(st => st.AircraftSpecId == "patrol_plane").Remaining); // landed and rearmed
    }

    [Fact]
    public void Returning_flight_lands_on_a_live_carrier_when_its_home_sinks_under_it()
    {
        var s = new Scene();
        var home = s.Add("escort_carrier", 0, 0);
        var other = s.Add("escort_carrier", 0, 4000);
        s.Sim.Enqueue(new LaunchWingCommand(home, "patrol_plane", 1, 1, WingOrder.FlyTo(3000, 0)));
        var wing = s.Run(10 * Second).Aircraft.Single().WingId;
        s.Sim.Enqueue(new RecallWingCommand(wing));
        // The home carrier sits at the origin, so the distance from (0, 0) is the distance to
        // home.
        while (s.Run(1).Aircraft.Single() is var a && double.Hypot(a.X, a.Y) > 252) { } // one 2 m step off the 250 m recovery radius
        s.Sim.Enqueue(new SinkCommand(home)); // the tick it would have touched down
        // The flight stays Returning, finds the other live carrier 4000 m away and lands there,
        // which shows up as a patrol plane in that carrier's Rearm list.
        Assert.Equal("Returning", Assert.Single(s.Run(1).Aircraft).Mode);
        var snap = s.Run(100 * Second);
        Assert.Empty(snap.Aircraft);
        Assert.Equal("patrol_plane", Assert.Single(Find(snap, other)!.Deck!.Rearm).AircraftSpecId);
    }

    [Fact]
    public void Patrol_plane_and_fighter_drop_a_submarine_that_sank_this_tick()
    {
        var s = new Scene();
        var cv = s.Add("escort_carrier", 0, 0);
        var sub = s.Add("uboat_type7", 2000, 0, side: 2);
        s.Sim.Enqueue(new LaunchWingCommand(cv, "patrol_plane", 1, 1, WingOrder.FlyTo(5000, 0)));
        s.Sim.Enqueue(new LaunchWingCommand(cv, "fighter", 1, 1, WingOrder.FlyTo(5000, 0)));
        // After 15 s each plane has attacked the submarine 2000 m away in its own mode, listed in
        // launch order. Sinking the boat sends both back to Patrol on the very next tick.
        Assert.Equal(["AttackRun", "Strafe"], s.Run(15 * Second).Aircraft.Select(a => a.Mode));
        s.Sim.Enqueue(new SinkCommand(sub));
        Assert.All(s.Run(1).Aircraft, a => Assert.Equal("Patrol", a.Mode));
    }

    [Fact]
    public void Escort_detects_a_surfaced_boat_investigates_and_lays_its_gun_on_it()
    {
        // Default seed. After 8 s the escort has a confirmed track on the player, is
        // investigating, and has its main gun in targeted mode on the player. The gun shows 0
        // tubes loaded because its round has just been fired.
        var (sim, _, slots) = RepoData.Boot("slice_convoy_01");
        var me = slots.EntityIdFor(0);
        for (var t = 0; t < 8 * Second; t++) sim.Tick();
        var snap = sim.Snapshot();
        var escort = snap.Vessels.Single(v => v.SpecId == "escort_destroyer");
        var track = Assert.Single(snap.Tracks, t => t.ObserverId == escort.Id && t.TargetId == me);
        Assert.Equal(DetectionState.Confirmed, track.State);
        Assert.Equal("Investigate", escort.AiMode);
        var gun = escort.Mounts.Single(m => m.HardpointId == "main_gun");
        Assert.Equal((FireMode.Targeted, me, 0), (gun.Mode, gun.DesignatedTargetId, gun.LoadedTubes));
        Assert.NotEmpty(snap.Shells);                    // its first round is on the way
    }

    [Fact]
    public void Mission_is_won_when_every_target_sinks_and_lost_when_the_player_sinks()
    {
        var (sim, mission, slots) = RepoData.Boot("slice_convoy_01");
        var me = slots.EntityIdFor(0);
        var targets = MissionSetup.ObjectiveTargetIds(mission);
        Assert.Equal(2, targets.Count);
        // Enqueues the optional command, runs exactly one tick and judges the outcome from the
        // snapshot after that tick.
        MissionOutcome After(SimCommand? command)
        {
            if (command != null) sim.Enqueue(command);
            sim.Tick();
            return MissionTracker.Evaluate(sim.Snapshot(), me, targets, mission);
        }

        Assert.Equal(MissionOutcome.InProgress, After(null));
        Assert.Equal(MissionOutcome.InProgress, After(new SinkCommand(targets[0])));
        Assert.Equal(MissionOutcome.Won, After(new SinkCommand(targets[1])));
        // The player sinking after both targets are gone still gives Lost.
        Assert.Equal(MissionOutcome.Lost, After(new SinkCommand(me)));
    }

    [Fact]
    public void Two_seat_mission_brings_its_min_players_spawns_only_with_two_humans()
    {
        // The solo boot leaves the second seat to the AI. The duo boot marks seats 0 and 1 as
        // human.
        var (solo, mission, soloSlots) = RepoData.Boot("wolfpack_02");
        var (duo, _, duoSlots) = RepoData.Boot("wolfpack_02", humans: 2, humanSlots: [0, 1]);
        solo.Tick();
        duo.Tick();
        Assert.Equal([1, 2], soloSlots.EntityIds);  // the unfilled seat is crewed by the AI
        Assert.Equal([1, 2], duoSlots.EntityIds);
        // The two-human spawn brings 2 more vessels (7 against 5), and the objectives for two
        // humans in seats 0 and 1 count 3 targets.
        Assert.Equal(5, solo.Snapshot().Vessels.Length);
        Assert.Equal(7, duo.Snapshot().Vessels.Length);
        Assert.Equal(3, MissionSetup.ObjectiveTargetIds(mission, 2, [0, 1]).Count);
        Assert.Equal(2, duo.Crew.HumanPlayers);
    }
}
