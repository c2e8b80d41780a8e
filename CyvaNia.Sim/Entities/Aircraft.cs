/*
 * Simulates one launched flight tick by tick, from launch to loss or recovery. Update burns a tick
 * of fuel and checks whether fuel forces a return. It then runs exactly one behaviour: return and
 * landing, straight climb-out, forming up, or the behaviour chosen by the spec's role string.
 * UpdateTerrainInteraction is a separate per-tick step that sets altitude and can destroy the
 * flight. The aircraft reads and changes shared SimState: vessels, other aircraft, wing
 * membership, the random generator, detonations and torpedoes. It also drives its carrier's air
 * group through the marshal, landing and wave-off calls. AddToHash and ToSnapshot expose the state
 * for determinism checks and for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Terrain;

namespace CyvaNia.Sim.Entities;

/// <summary>
/// A launched flight.
///
/// BEHAVIOUR BY ROLE, not by platform — dive_bomber, torpedo_bomber, fighter and
/// scout each have their own behaviour, so a new aircraft type is spec data, not code.
///
/// The cycle for an attacker is: fly the route → acquire a hostile submarine that
/// surfaced or is shallow → approach → run in → release → egress → hunt the next
/// target. When fuel runs short the flight returns to a carrier, marshals and lands.
/// </summary>
internal sealed class Aircraft
{
    /// <summary>A vessel deeper than this is out of reach of aircraft.</summary>
    public const double SafeDepth = 15d;

    /// <summary>
    /// Distance at which a dive bomber stops steering, fixes its run heading on the target and
    /// begins the straight Run phase.
    /// </summary>
    private const double DiveCommitRange = 350d;
    /// <summary>
    /// A torpedo bomber commits to its run at twice the torpedo drop range: a 400 drop range starts
    /// the run at 800.
    /// </summary>
    private const double TorpedoCommitFactor = 2d;

    private const double TicksPerSecond = Scenario.TicksPerSecond;
    /// <summary>
    /// Seconds per tick; every speed, turn rate, climb rate and fire rate below is multiplied by it
    /// to get a per-tick step.
    /// </summary>
    private const double Dt = 1d / TicksPerSecond;

    /// <summary>
    /// The flight crashes within this height of the ground under it; AvoidClearance is the margin
    /// kept above the highest terrain it samples ahead.
    /// </summary>
    private const double CrashClearance = 5d;
    private const double AvoidClearance = 30d;
    /// <summary>
    /// Used both as the per-rank offset of a wedge station and as the distance beyond which a
    /// wingman speeds up to reach its station.
    /// </summary>
    private const double WedgeSpacing = 120d;
    private const double FormationCatchUp = 1.1;
    /// <summary>
    /// Within this distance of a form-up or marshal hold point the aircraft circles; farther out it
    /// steers toward the point.
    /// </summary>
    private const double MarshalOrbitRange = 600d;

    private const double FormUpDistance = 900d;
    /// <summary>
    /// Circling turns at 40% of the spec turn rate, which gives a wider circle than a full-rate
    /// turn.
    /// </summary>
    private const double OrbitTurnFactor = 0.4;
    private const double MarshalRadiusFactor = 0.6;
    /// <summary>
    /// A waypoint counts as reached inside this distance, and the route index then advances.
    /// </summary>
    private const double WaypointReachedDistance = 150d;
    /// <summary>
    /// During a torpedo run the heading changes at only 20% of the turn rate, so the run stays
    /// nearly straight while it still tracks the target.
    /// </summary>
    private const double TorpedoRunTurnScale = 0.2;

    /// <summary>
    /// Number of ticks flown straight after a release or an abort before the bomber hunts again.
    /// </summary>
    private static readonly int EgressTicks = 90;
    private static readonly int StraightClimbTicks = 120;
    /// <summary>
    /// A dive or torpedo run that has not released after this many ticks is abandoned into egress.
    /// </summary>
    private static readonly int RunTimeoutTicks = 180;
    /// <summary>
    /// Terrain is sampled at the points the aircraft would reach after each of these times on its
    /// current heading, at Speed × seconds.
    /// </summary>
    private static readonly double[] LookAheadSeconds = { 3d, 8d, 15d };

    /// <summary>
    /// The attack cycle of the dive and torpedo bombers; Route means the bomber follows its route
    /// or formation while it looks for a target.
    /// </summary>
    private enum Phase
    {
        Route,
        Approach,
        Run,
        Egress,
    }

    /// <summary>
    /// Route points; FollowRoute wraps the index, so a route repeats as a loop.
    /// </summary>
    private IReadOnlyList<(double X, double Y)> _waypoints;
    private int _waypointIndex;
    /// <summary>
    /// Remaining fuel in ticks; it counts down once per Update and the flight is destroyed when it
    /// reaches zero.
    /// </summary>
    private int _fuelTicks;
    private bool _formingUp;
    /// <summary>
    /// Ticks of straight climb-out still to fly; while this is nonzero the aircraft neither steers
    /// nor fires.
    /// </summary>
    private int _straightTicks;
    /// <summary>
    /// While this is nonzero AcquireSubTarget returns nothing, so no new bomb or torpedo target is
    /// picked up.
    /// </summary>
    private int _cooldownTicks;
    /// <summary>
    /// Id of the vessel under attack, and 0 when there is none.
    /// </summary>
    private int _attackTargetId;
    private int _airTargetId;
    private Phase _phase;
    private int _phaseTicks;
    /// <summary>
    /// Fixed heading flown by FlyStraight during a dive run or egress.
    /// </summary>
    private double _runHeading;
    /// <summary>
    /// Fractional rounds carried between ticks, so fire rates that are not whole rounds per tick
    /// still average out; air and strafe fire share it.
    /// </summary>
    private double _gunAccumulator;
    private double _tailAccumulator;
    /// <summary>
    /// Set only by FireTailGun and reported in the snapshot.
    /// </summary>
    private int _tailTargetId;

    public Aircraft(
        int id,
        AircraftSpec spec,
        int side,
        double x,
        double y,
        double heading,
        IReadOnlyList<(double X, double Y)> waypoints,
        int homeCarrierId = 0,
        int formationSlot = 0,
        bool formingUp = false)
    {
        Id = id;
        Spec = spec;
        Side = side;
        X = x;
        Y = y;
        Heading = SimMath.NormalizeAngle(heading);
        Hp = spec.Hp;
        Altitude = spec.CruiseAltitude;
        _waypoints = waypoints;
        HomeCarrierId = homeCarrierId;
        // Fuel is rounded up to whole ticks: at 10 ticks per second, 12.34 seconds aloft becomes
        // 124 ticks.
        _fuelTicks = (int)Math.Ceiling(spec.Fuel.SecondsAloft * TicksPerSecond);
        FormationSlot = formationSlot;
        _formingUp = formingUp;
        // Only a flight that launches into form-up flies the straight climb-out first.
        _straightTicks = formingUp ? StraightClimbTicks : 0;
        _phase = Phase.Route;
    }

    public int Id { get; }
    public AircraftSpec Spec { get; }
    public int Side { get; }
    public double X { get; private set; }
    public double Y { get; private set; }
    public double Heading { get; private set; }
    public double Hp { get; private set; }
    public double Altitude { get; private set; }

    /// <summary>The carrier this flight returns to.</summary>
    public int HomeCarrierId { get; private set; }

    public bool Returning { get; private set; }
    public bool Recovered { get; private set; }

    /// <summary>True when the return was forced by fuel rather than a recall.</summary>
    public bool FuelReturning { get; private set; }

    /// <summary>The route the flight was on when fuel sent it home.</summary>
    public IReadOnlyList<(double X, double Y)>? ResumeRoute { get; private set; }

    public int FormationSlot { get; }

    /// <summary>
    /// ApplyDamage(Hp) brings Hp to exactly zero, which is the path used for a crash or fuel
    /// exhaustion.
    /// </summary>
    public bool IsDown => Hp <= 0d;

    /// <summary>The flight's current activity, as shown to players.</summary>
    public string Mode =>
        Returning ? "Returning"
        : _formingUp ? "FormUp"
        : Spec.Role switch
        {
            "scout" => "Scout",
            "fighter" => _airTargetId != 0 ? "Dogfight"
                : _attackTargetId != 0 ? "Strafe"
                : "Patrol",
            "torpedo_bomber" => _phase switch
            {
                Phase.Approach => "Approach",
                Phase.Run => "TorpedoRun",
                Phase.Egress => "Egress",
                _ => "Patrol",
            },
            "dive_bomber" => _phase switch
            {
                Phase.Approach => "Approach",
                Phase.Run => "DiveRun",
                Phase.Egress => "Egress",
                _ => "Patrol",
            },
            _ => _attackTargetId != 0 ? "AttackRun" : "Patrol",
        };

    /// <summary>
    /// Hp is not clamped and can fall below zero; IsDown covers that case.
    /// </summary>
    public void ApplyDamage(double amount) => Hp -= amount;

    /// <summary>Orders the flight home.</summary>
    public void Recall()
    {
        // Clearing the fuel flags marks this as a recall, so no route is kept for resuming.
        BeginReturn();
        FuelReturning = false;
        ResumeRoute = null;
    }

    /// <summary>
    /// Shared by Recall and the fuel check; it drops the current targets and the attack phase so
    /// the return starts clean.
    /// </summary>
    private void BeginReturn()
    {
        Returning = true;
        _formingUp = false;
        _straightTicks = 0;
        _phase = Phase.Route;
        _attackTargetId = 0;
        _airTargetId = 0;
    }

    /// <summary>Sends the flight on a new route; an empty route is ignored.</summary>
    public void SetRoute(IReadOnlyList<(double X, double Y)> waypoints)
    {
        // An empty route is rejected because FollowRoute indexes the list and wraps by its count,
        // which needs at least one point.
        if (waypoints.Count == 0) return;
        _waypoints = waypoints;
        _waypointIndex = 0;
        Returning = false;
        FuelReturning = false;
        ResumeRoute = null;
        _formingUp = false;
        _straightTicks = 0;
        _phase = Phase.Route;
        _attackTargetId = 0;
        _airTargetId = 0;
    }

    public void Update(SimState state)
    {
        // Out of fuel: the flight is lost.
        if (--_fuelTicks <= 0)
        {
            // The decrement comes before everything else, so a flight with one tick of fuel left
            // is destroyed on its next Update without moving.
            ApplyDamage(Hp);
            return;
        }

        // Runs before the branch below, so a fuel-forced return takes effect on this same tick.
        CheckFuelRtb(state);
        if (_cooldownTicks > 0) _cooldownTicks--;

        // Exactly one branch runs per tick; the tail gun fires in every branch except the straight
        // climb-out.
        if (Returning)
        {
            UpdateReturning(state);
            FireTailGun(state);
        }
        else if (_straightTicks > 0)
        {
            // Straight climb-out after launch.
            _straightTicks--;
            X += Spec.Speed * Dt * SimMath.Cos(Heading);
            Y += Spec.Speed * Dt * SimMath.Sin(Heading);
        }
        else if (_formingUp)
        {
            UpdateFormingUp(state);
            FireTailGun(state);
        }
        else
        {
            // A role not listed falls through to UpdatePatrol, which bombs shallow submarines.
            switch (Spec.Role)
            {
                case "dive_bomber":
                    UpdateDiveBomber(state);
                    break;
                case "torpedo_bomber":
                    UpdateTorpedoBomber(state);
                    break;
                case "fighter":
                    UpdateFighter(state);
                    break;
                case "scout":
                    // Scouts only fly their route or hold formation; they never attack.
                    FollowRouteOrFormation(state);
                    break;
                default:
                    UpdatePatrol(state);
                    break;
            }
            FireTailGun(state);
        }
    }

    /// <summary>Climbs over terrain ahead (or settles back to cruise) at the climb
    /// rate; an aircraft that ends up too close to the ground crashes.</summary>
    public void UpdateTerrainInteraction(SimState state)
    {
        // Skipped once down or recovered, and skipped when the scenario has no terrain.
        var terrain = state.TerrainQuery;
        if (IsDown || Recovered || !terrain.HasTerrain) return;

        // The floor is the highest of the ground here and at three points ahead, plus 30: at speed
        // 100 the points lie 300, 800 and 1500 ahead.
        var floor = terrain.HeightAt(X, Y) + AvoidClearance;
        var cos = SimMath.Cos(Heading);
        var sin = SimMath.Sin(Heading);
        foreach (var seconds in LookAheadSeconds)
        {
            var ahead = Spec.Speed * seconds;
            floor = Math.Max(floor, terrain.HeightAt(X + ahead * cos, Y + ahead * sin) + AvoidClearance);
        }

        // The target altitude never falls below cruise altitude, so over open water the flight
        // settles back to cruise.
        var wanted = Math.Max(Spec.CruiseAltitude, floor);
        var step = Spec.ClimbRate * Dt;
        // Altitude moves at most ClimbRate × Dt per tick toward the target, so terrain that rises
        // faster than the climb rate can still bring the flight down.
        Altitude = Altitude < wanted
            ? Math.Min(wanted, Altitude + step)
            : Math.Max(wanted, Altitude - step);

        // The crash test uses only the ground directly below the current position.
        if (Altitude <= terrain.HeightAt(X, Y) + CrashClearance)
            ApplyDamage(Hp);
    }

    /// <summary>
    /// Orders a return when the fuel time left is no more than RtbMargin times the straight-line
    /// flight time to the carrier. For example, a carrier 6000 away at speed 100 is 60 s away; with
    /// a margin of 1.5 the return starts at 90 s of fuel.
    /// </summary>
    private void CheckFuelRtb(SimState state)
    {
        // A flight with no home carrier (id 0) is never sent home by fuel.
        if (Returning || HomeCarrierId == 0) return;

        var carrier = state.FindVessel(HomeCarrierId);
        // A lost or sunk home, or one without an air group, is replaced by the nearest friendly
        // carrier for this estimate only. UpdateReturning is where the new carrier is adopted.
        if (carrier?.AirGroup == null || carrier.IsSunk)
        {
            carrier = NearestFriendlyCarrier(state);
            if (carrier == null) return;
        }

        var secondsLeft = _fuelTicks * Dt;
        if (secondsLeft <= Spec.Fuel.RtbMargin * (Distance(carrier.X, carrier.Y) / Spec.Speed))
        {
            // The route in use is kept so it can be resumed later.
            ResumeRoute = _waypoints;
            FuelReturning = true;
            BeginReturn();
        }
    }

    /// <summary>
    /// Holds the flight near its carrier while its wing launches, and ends form-up once the wing is
    /// no longer launching or the carrier is lost.
    /// </summary>
    private void UpdateFormingUp(SimState state)
    {
        var carrier = state.FindVessel(HomeCarrierId);
        // Forming up ends as soon as the home carrier is gone or sunk, or stops launching this
        // aircraft's wing. An aircraft in no wing is looked up as wing 0.
        if (carrier?.AirGroup == null || carrier.IsSunk
            || !carrier.AirGroup.WingLaunching(state.WingMembership.GetValueOrDefault(Id)))
        {
            _formingUp = false;
            return;
        }

        // Orbit a point off the carrier's bow quarter until the wing is up.
        var bearing = SimMath.NormalizeAngle(carrier.Heading + Math.PI / 4);
        // The orbit point lies 900 from the carrier at 45° off its heading, so it moves with the
        // carrier.
        var orbitX = carrier.X + FormUpDistance * SimMath.Cos(bearing);
        var orbitY = carrier.Y + FormUpDistance * SimMath.Sin(bearing);
        if (Distance(orbitX, orbitY) > MarshalOrbitRange)
        {
            FlyToward(orbitX, orbitY);
        }
        else
        {
            // A constant turn at a constant speed flies a circle around the point.
            Heading = SimMath.NormalizeAngle(Heading + Spec.TurnRate * OrbitTurnFactor * Dt);
            X += Spec.Speed * Dt * SimMath.Cos(Heading);
            Y += Spec.Speed * Dt * SimMath.Sin(Heading);
        }
    }

    /// <summary>The wing member with the lowest formation slot, if that slot is
    /// ahead of this aircraft's own; null when this aircraft leads.</summary>
    private Aircraft? WingLead(SimState state)
    {
        // Wing 0 means no wing, so the aircraft has no lead and flies its own route.
        var wing = state.WingMembership.GetValueOrDefault(Id);
        if (wing == 0) return null;

        Aircraft? lead = null;
        foreach (var other in state.Aircraft)
        {
            // Members that are down, returning or still forming up are skipped, so the lead passes
            // to the lowest active slot.
            if (other.Id == Id || other.IsDown || other.Returning || other._formingUp) continue;
            if (state.WingMembership.GetValueOrDefault(other.Id) != wing) continue;
            if (lead == null || other.FormationSlot < lead.FormationSlot)
                lead = other;
        }
        // Null when this aircraft holds the lowest active slot, so exactly one active member of a
        // wing flies the route.
        return lead != null && lead.FormationSlot < FormationSlot ? lead : null;
    }

    private void FollowRouteOrFormation(SimState state)
    {
        var lead = WingLead(state);
        if (lead == null)
        {
            FollowRoute();
            return;
        }

        // Wedge: odd slots to one side, even slots to the other, one rank back per pair.
        var rank = (FormationSlot + 1) / 2;
        // Slots pair off by rank: slot 1 is rank 1 at +90°, slot 2 is rank 1 at −90°, and slot 3
        // is rank 2 at +90°. A rank 1 station is 120 behind and 120 abeam of the lead, about 170
        // away.
        var sideSign = FormationSlot % 2 == 1 ? 1d : -1d;
        var behind = SimMath.NormalizeAngle(lead.Heading + Math.PI);
        var abeam = SimMath.NormalizeAngle(lead.Heading + sideSign * Math.PI / 2);
        var stationX = lead.X + rank * WedgeSpacing * (SimMath.Cos(behind) + SimMath.Cos(abeam));
        var stationY = lead.Y + rank * WedgeSpacing * (SimMath.Sin(behind) + SimMath.Sin(abeam));
        // More than 120 from its station, a wingman flies at 1.1 times its speed to catch up.
        FlyToward(stationX, stationY, 1d,
            Distance(stationX, stationY) > WedgeSpacing ? FormationCatchUp : 1d);
    }

    /// <summary>
    /// Return and recovery run in three stages. The flight flies to the carrier and joins the
    /// marshal inside MarshalRadius. It then holds in the stack until the air group gives it the
    /// landing slot while flight operations run. Finally it flies in and is recovered inside
    /// RecoveryRadius.
    /// </summary>
    private void UpdateReturning(SimState state)
    {
        var carrier = state.FindVessel(HomeCarrierId);
        if (carrier?.AirGroup == null || carrier.IsSunk)
        {
            carrier = NearestFriendlyCarrier(state);
            if (carrier == null)
            {
                // Nowhere to land: circle.
                Heading = SimMath.NormalizeAngle(Heading + Spec.TurnRate * OrbitTurnFactor * Dt);
                X += Spec.Speed * Dt * SimMath.Cos(Heading);
                Y += Spec.Speed * Dt * SimMath.Sin(Heading);
                return;
            }
            // A replacement carrier is adopted here as the new home, unlike in the fuel estimate.
            HomeCarrierId = carrier.Id;
        }

        var groupSpec = carrier.Spec.AirGroup;
        var airGroup = carrier.AirGroup;
        // IsMarshalled is checked before the landing slot, so joining the marshal is always the
        // first stage.
        if (!airGroup.IsMarshalled(Id))
        {
            FlyToward(carrier.X, carrier.Y);
            if (Distance(carrier.X, carrier.Y) <= groupSpec.MarshalRadius)
                airGroup.JoinMarshal(Id);
        }
        else if (airGroup.LandingSlotHolder == Id && !carrier.FlightOpsHalted)
        {
            FlyToward(carrier.X, carrier.Y);
            if (Distance(carrier.X, carrier.Y) <= groupSpec.RecoveryRadius)
                Recovered = true;
        }
        else
        {
            // Hold in the marshal stack astern of the carrier.
            var bearing = SimMath.NormalizeAngle(carrier.Heading + Math.PI - Math.PI / 4);
            // The hold point is at 0.6 of the marshal radius, bearing 135° from the carrier
            // heading, on a quarter astern.
            var holdX = carrier.X + MarshalRadiusFactor * groupSpec.MarshalRadius * SimMath.Cos(bearing);
            var holdY = carrier.Y + MarshalRadiusFactor * groupSpec.MarshalRadius * SimMath.Sin(bearing);
            if (Distance(holdX, holdY) > MarshalOrbitRange)
            {
                FlyToward(holdX, holdY);
            }
            else
            {
                Heading = SimMath.NormalizeAngle(Heading + Spec.TurnRate * OrbitTurnFactor * Dt);
                X += Spec.Speed * Dt * SimMath.Cos(Heading);
                Y += Spec.Speed * Dt * SimMath.Sin(Heading);
            }
            // A holding aircraft that drifts inside the recovery radius without the landing slot
            // is reported to the air group through WaveOff.
            if (Distance(carrier.X, carrier.Y) <= groupSpec.RecoveryRadius)
                airGroup.WaveOff(Id);
        }
    }

    /// <summary>
    /// The closest carrier on this flight's own nonzero side that is afloat, has an air group and
    /// stocks this aircraft type; null if there is none.
    /// </summary>
    private Vessel? NearestFriendlyCarrier(SimState state)
    {
        Vessel? nearest = null;
        var nearestDistance = double.MaxValue;
        foreach (var vessel in state.Vessels)
        {
            // A flight on side 0 never finds a friendly carrier.
            if (vessel.AirGroup == null || vessel.IsSunk || Side == 0 || vessel.Side != Side) continue;
            if (!vessel.AirGroup.Stocks(Spec.Id)) continue;
            var distance = Distance(vessel.X, vessel.Y);
            if (distance < nearestDistance)
            {
                nearest = vessel;
                nearestDistance = distance;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Default role: it bombs as soon as the target is within bomb range, with no approach or
    /// egress phases. While the cooldown runs, AcquireSubTarget returns null, so the flight goes
    /// back to its route.
    /// </summary>
    private void UpdatePatrol(SimState state)
    {
        var target = AcquireSubTarget(state);
        if (target != null)
        {
            _attackTargetId = target.Id;
            FlyToward(target.X, target.Y);
            if (Distance(target.X, target.Y) <= Spec.Bomb.Range)
                DropBomb(state, target);
        }
        else
        {
            _attackTargetId = 0;
            FollowRouteOrFormation(state);
        }
    }

    /// <summary>
    /// A target found in the Route phase falls straight into the Approach case on the same tick.
    /// </summary>
    private void UpdateDiveBomber(SimState state)
    {
        if (_phase == Phase.Route)
        {
            var acquired = AcquireSubTarget(state);
            if (acquired == null)
            {
                _attackTargetId = 0;
                FollowRouteOrFormation(state);
                return;
            }
            _attackTargetId = acquired.Id;
            _phase = Phase.Approach;
            _phaseTicks = 0;
        }

        switch (_phase)
        {
            case Phase.Approach:
            {
                var target = LiveSubTarget(state);
                if (target == null)
                {
                    EnterEgress();
                    return;
                }
                FlyToward(target.X, target.Y);
                if (Distance(target.X, target.Y) <= DiveCommitRange)
                {
                    // The run heading is frozen here; the Run phase flies it straight even if the
                    // submarine moves.
                    _runHeading = SimMath.Atan2(target.Y - Y, target.X - X);
                    _phase = Phase.Run;
                    _phaseTicks = 0;
                }
                break;
            }
            case Phase.Run:
            {
                // The dive is flown straight first, and range is checked against the new position.
                FlyStraight();
                _phaseTicks++;
                var target = LiveSubTarget(state);
                if (target != null && Distance(target.X, target.Y) <= Spec.Bomb.Range)
                {
                    DropBomb(state, target);
                    EnterEgress();
                }
                else if (target == null || _phaseTicks >= RunTimeoutTicks)
                {
                    // The flight also egresses when the target dives, sinks or is lost, or when
                    // the timeout expires.
                    EnterEgress();
                }
                break;
            }
            case Phase.Egress:
                Egress();
                break;
        }
    }

    /// <summary>
    /// Like the dive bomber, except that the run keeps tracking the target with a reduced turn rate
    /// and releases at the torpedo drop range.
    /// </summary>
    private void UpdateTorpedoBomber(SimState state)
    {
        var drop = Spec.Torpedo;
        if (_phase == Phase.Route)
        {
            var acquired = AcquireSubTarget(state);
            if (acquired == null)
            {
                _attackTargetId = 0;
                FollowRouteOrFormation(state);
                return;
            }
            _attackTargetId = acquired.Id;
            _phase = Phase.Approach;
            _phaseTicks = 0;
        }

        switch (_phase)
        {
            case Phase.Approach:
            {
                var target = LiveSubTarget(state);
                if (target == null)
                {
                    EnterEgress();
                    return;
                }
                FlyToward(target.X, target.Y);
                if (Distance(target.X, target.Y) <= drop.DropRange * TorpedoCommitFactor)
                {
                    _phase = Phase.Run;
                    _phaseTicks = 0;
                }
                break;
            }
            case Phase.Run:
            {
                var target = LiveSubTarget(state);
                if (target == null)
                {
                    EnterEgress();
                    return;
                }
                // Speed stays at 1; only the turn is limited during the run.
                FlyToward(target.X, target.Y, TorpedoRunTurnScale, 1d);
                _phaseTicks++;
                if (Distance(target.X, target.Y) <= drop.DropRange)
                {
                    DropTorpedo(state, target);
                    EnterEgress();
                }
                else if (_phaseTicks >= RunTimeoutTicks)
                {
                    EnterEgress();
                }
                break;
            }
            case Phase.Egress:
                Egress();
                break;
        }
    }

    /// <summary>
    /// Air targets always come before surface targets, and a fighter with neither follows its route
    /// or formation.
    /// </summary>
    private void UpdateFighter(SimState state)
    {
        // Any aircraft on a different side within sight range qualifies; no line-of-sight test is
        // made.
        var airTarget = AcquireAirTarget(state);
        if (airTarget != null)
        {
            _airTargetId = airTarget.Id;
            _attackTargetId = 0;
            FlyToward(airTarget.X, airTarget.Y);
            if (Distance(airTarget.X, airTarget.Y) <= Spec.Guns.Range)
                FireAirGuns(state, airTarget);
            return;
        }

        _airTargetId = 0;
        var surfaceTarget = AcquireStrafeTarget(state);
        if (surfaceTarget != null)
        {
            _attackTargetId = surfaceTarget.Id;
            FlyToward(surfaceTarget.X, surfaceTarget.Y);
            if (Distance(surfaceTarget.X, surfaceTarget.Y) <= Spec.Guns.Range)
                StrafeGuns(state, surfaceTarget);
        }
        else
        {
            _attackTargetId = 0;
            FollowRouteOrFormation(state);
        }
    }

    private void FireAirGuns(SimState state, Aircraft target)
    {
        var guns = Spec.Guns;
        // Fire rate per tick adds up across ticks: 5 rounds per second at 0.1 s per tick adds 0.5,
        // so one round is rolled every other tick.
        _gunAccumulator += guns.RoundsPerSecond * Dt;
        while (_gunAccumulator >= 1d)
        {
            _gunAccumulator--;
            // Each round hits independently with probability AirHitChance.
            if (state.Rng.NextDouble() < guns.AirHitChance)
                target.ApplyDamage(guns.AirDamage);
        }
    }

    private void StrafeGuns(SimState state, Vessel target)
    {
        var guns = Spec.Guns;
        _gunAccumulator += guns.RoundsPerSecond * Dt;
        while (_gunAccumulator >= 1d)
        {
            _gunAccumulator--;
            if (state.Rng.NextDouble() < guns.SurfaceHitChance)
                target.ApplyHit(guns.SurfaceDamage, state.Rng);
        }
    }

    /// <summary>Fires the rear gun at the nearest hostile aircraft inside its rear arc.</summary>
    private void FireTailGun(SimState state)
    {
        // Cleared first so the snapshot shows no tail target on a tick without a shot.
        _tailTargetId = 0;
        var tailGun = Spec.TailGun;
        if (tailGun == null) return;

        Aircraft? target = null;
        var targetDistance = double.MaxValue;
        foreach (var other in state.Aircraft)
        {
            if (other.Id == Id || other.IsDown || other.Side == Side) continue;
            var distance = Distance(other.X, other.Y);
            // A candidate is dropped when it is beyond gun range or not closer than the best found
            // so far.
            if (distance > tailGun.Range || distance >= targetDistance) continue;
            var relativeBearing = SimMath.NormalizeAngle(SimMath.Atan2(other.Y - Y, other.X - X) - Heading);
            // Measures how far the bearing is from dead astern: a contact at 160° relative lies
            // 20° off the tail and is engaged when the half arc is at least 20°.
            if (Math.Abs(Math.PI - Math.Abs(relativeBearing)) <= tailGun.ArcHalfAngle)
            {
                target = other;
                targetDistance = distance;
            }
        }
        if (target == null) return;

        _tailTargetId = target.Id;
        _tailAccumulator += tailGun.RoundsPerSecond * Dt;
        while (_tailAccumulator >= 1d)
        {
            _tailAccumulator--;
            if (state.Rng.NextDouble() < tailGun.HitChance)
                target.ApplyDamage(tailGun.Damage);
        }
    }

    /// <summary>
    /// Casts from the aircraft's altitude to the vessel's top above water, which is its profile
    /// height minus its depth but not below zero. The target is visible when terrain does not block
    /// that segment.
    /// </summary>
    private bool CanSee(SimState state, Vessel vessel) =>
        !state.TerrainQuery.SegmentCast(X, Y, Altitude, vessel.X, vessel.Y,
            Math.Max(0d, vessel.Spec.ProfileHeight - vessel.Depth));

    /// <summary>The nearest visible hostile submarine shallower than
    /// <see cref="SafeDepth"/>; none while the release cooldown runs.</summary>
    private Vessel? AcquireSubTarget(SimState state)
    {
        // Returning null during the cooldown is what keeps every bombing role from chaining
        // releases.
        if (_cooldownTicks > 0) return null;

        Vessel? nearest = null;
        var nearestDistance = double.MaxValue;
        foreach (var vessel in state.Vessels)
        {
            // Only submarines shallower than SafeDepth can be targeted; one at exactly 15 is
            // already out of reach.
            if (vessel.IsSunk || vessel.Spec.Class != "submarine" || vessel.Depth >= SafeDepth) continue;
            if (!Iff.Hostile(Side, vessel.Side)) continue;
            var distance = Distance(vessel.X, vessel.Y);
            if (distance <= Spec.SightRange && distance < nearestDistance && CanSee(state, vessel))
            {
                nearest = vessel;
                nearestDistance = distance;
            }
        }
        return nearest;
    }

    /// <summary>The current attack target while it is still a shallow hostile submarine.</summary>
    private Vessel? LiveSubTarget(SimState state)
    {
        // Re-checked every tick, so a target that dives to SafeDepth, sinks or stops being hostile
        // ends the attack.
        var vessel = state.FindVessel(_attackTargetId);
        return vessel != null
            && !vessel.IsSunk
            && vessel.Spec.Class == "submarine"
            && vessel.Depth < SafeDepth
            && Iff.Hostile(Side, vessel.Side)
            ? vessel
            : null;
    }

    private Aircraft? AcquireAirTarget(SimState state)
    {
        Aircraft? nearest = null;
        var nearestDistance = double.MaxValue;
        foreach (var other in state.Aircraft)
        {
            if (other.Id == Id || other.IsDown || other.Side == Side) continue;
            var distance = Distance(other.X, other.Y);
            if (distance <= Spec.SightRange && distance < nearestDistance)
            {
                nearest = other;
                nearestDistance = distance;
            }
        }
        return nearest;
    }

    private Vessel? AcquireStrafeTarget(SimState state)
    {
        Vessel? nearest = null;
        var nearestDistance = double.MaxValue;
        foreach (var vessel in state.Vessels)
        {
            // Any hostile vessel class shallower than SafeDepth and within sight qualifies, not
            // only submarines.
            if (vessel.IsSunk || vessel.Depth >= SafeDepth || !Iff.Hostile(Side, vessel.Side)) continue;
            var distance = Distance(vessel.X, vessel.Y);
            if (distance <= Spec.SightRange && distance < nearestDistance && CanSee(state, vessel))
            {
                nearest = vessel;
                nearestDistance = distance;
            }
        }
        return nearest;
    }

    /// <summary>Detonates a bomb on the target's position: full damage within half the
    /// blast radius, falling off linearly to nothing at its edge, depth included.</summary>
    private void DropBomb(SimState state, Vessel target)
    {
        var bomb = Spec.Bomb;
        // The cooldown is rounded up to whole ticks, like fuel.
        _cooldownTicks = (int)Math.Ceiling(bomb.Cooldown * TicksPerSecond);
        // The blast is centred on the target, so a release inside bomb range always lands on it.
        var blastX = target.X;
        var blastY = target.Y;
        state.DetonationsThisTick.Add(new DetonationSnapshot(blastX, blastY, 0d));

        var radius = bomb.BlastRadius;
        // Every vessel inside the radius is hit, whatever its side, and the target's own depth
        // counts toward its distance.
        foreach (var vessel in state.Vessels)
        {
            var dx = vessel.X - blastX;
            var dy = vessel.Y - blastY;
            var dz = vessel.Depth;
            var distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (distance > radius) continue;

            // With radius 100, a vessel 50 away takes full damage, one 75 away takes half, and one
            // at 100 takes none. Penetration is not scaled.
            var falloff = distance <= radius / 2d ? 1d : 2d * (1d - distance / radius);
            vessel.ApplyHit(new WeaponSpec.DamageSpec
            {
                Penetration = bomb.Damage.Penetration,
                Amount = bomb.Damage.Amount * falloff,
                Flooding = bomb.Damage.Flooding * falloff,
            }, state.Rng);
        }
    }

    private void DropTorpedo(SimState state, Vessel target)
    {
        _cooldownTicks = (int)Math.Ceiling(Spec.Torpedo.Cooldown * TicksPerSecond);
        _runHeading = SimMath.Atan2(target.Y - Y, target.X - X);
        // The torpedo starts at the aircraft's position, aimed at where the target is now, and
        // takes the next entity id.
        state.Torpedoes.Add(new Torpedo(
            state.NextEntityId++, Spec.TorpedoWeapon, Id, X, Y, _runHeading, null, Side));
    }

    private void FollowRoute()
    {
        // The index wraps with the route's count, so after the last point the route starts again
        // at the first.
        var (aimX, aimY) = _waypoints[_waypointIndex];
        if (Distance(aimX, aimY) < WaypointReachedDistance)
        {
            _waypointIndex = (_waypointIndex + 1) % _waypoints.Count;
            (aimX, aimY) = _waypoints[_waypointIndex];
        }
        FlyToward(aimX, aimY);
    }

    /// <summary>
    /// The heading turns toward the aim point by at most TurnRate × turnScale × Dt, then the
    /// aircraft always moves forward. An aim point inside the turning circle is therefore circled
    /// rather than reached.
    /// </summary>
    private void FlyToward(double aimX, double aimY, double turnScale = 1d, double speedScale = 1d)
    {
        var dx = aimX - X;
        var dy = aimY - Y;
        // When the aircraft is exactly on the aim point the heading is left as it is.
        if (dx != 0d || dy != 0d)
            Heading = SimMath.RotateToward(Heading, SimMath.Atan2(dy, dx), Spec.TurnRate * turnScale * Dt);
        X += Spec.Speed * speedScale * Dt * SimMath.Cos(Heading);
        Y += Spec.Speed * speedScale * Dt * SimMath.Sin(Heading);
    }

    private void FlyStraight()
    {
        Heading = _runHeading;
        X += Spec.Speed * Dt * SimMath.Cos(_runHeading);
        Y += Spec.Speed * Dt * SimMath.Sin(_runHeading);
    }

    private void EnterEgress()
    {
        // Egress keeps whatever heading the flight had at release or abort.
        _runHeading = SimMath.NormalizeAngle(Heading);
        _phase = Phase.Egress;
        _phaseTicks = 0;
    }

    private void Egress()
    {
        FlyStraight();
        // After EgressTicks ticks the bomber returns to Route and drops its target, so the next
        // tick can acquire a new one.
        if (++_phaseTicks >= EgressTicks)
        {
            _phase = Phase.Route;
            _attackTargetId = 0;
        }
    }

    /// <summary>
    /// Horizontal distance only; altitude and depth are ignored.
    /// </summary>
    private double Distance(double toX, double toY)
    {
        var dx = toX - X;
        var dy = toY - Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Fields are added in a fixed order; adding, removing or reordering any of them changes every
    /// hash.
    /// </summary>
    public void AddToHash(ref StateHash hash)
    {
        hash.Add((ulong)Id);
        hash.Add(X);
        hash.Add(Y);
        hash.Add(Heading);
        hash.Add(Hp);
        hash.Add((ulong)_waypointIndex);
        hash.Add((ulong)_cooldownTicks);
        hash.Add((ulong)_attackTargetId);
        hash.Add((ulong)Side);
        hash.Add((ulong)_airTargetId);
        hash.Add((ulong)_phase);
        hash.Add((ulong)_phaseTicks);
        hash.Add(_runHeading);
        hash.Add(_gunAccumulator);
        hash.Add(_tailAccumulator);
        hash.Add((ulong)HomeCarrierId);
        hash.Add(Returning ? 1UL : 0UL);
        hash.Add((ulong)_fuelTicks);
        hash.Add(FuelReturning ? 1UL : 0UL);
        hash.Add((ulong)FormationSlot);
        hash.Add(_formingUp ? 1UL : 0UL);
        hash.Add((ulong)_straightTicks);
        hash.Add(Altitude);
        // The count comes first; a null route and an empty one both add 0.
        hash.Add((ulong)(ResumeRoute?.Count ?? 0));
        if (ResumeRoute != null)
        {
            foreach (var (x, y) in ResumeRoute)
            {
                hash.Add(x);
                hash.Add(y);
            }
        }
    }

    /// <summary>
    /// Fuel is reported in seconds, and the tail target is the one chosen on the last FireTailGun
    /// call.
    /// </summary>
    public AircraftSnapshot ToSnapshot() =>
        new AircraftSnapshot(Id, Spec.Id, Side, X, Y, Heading, Hp, Mode, _tailTargetId, 0,
            _fuelTicks * Dt, FormationSlot, Altitude);
}
