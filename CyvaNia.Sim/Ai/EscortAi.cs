using CyvaNia.Sim.Data;
using CyvaNia.Sim.Detection;
using CyvaNia.Sim.Entities;
using static CyvaNia.Sim.Data.AiSpec;

namespace CyvaNia.Sim.Ai;

/// <summary>
/// Hunter-killer behaviour: screens the convoy, pings for contacts, closes on a
/// fix and drops depth charges over it.
///
/// Contact acquisition reads its own detector's tracks rather than any global
/// truth; with no hostile submarine tracked the escort stays on its screen.
/// </summary>
internal sealed class EscortAi : VesselAi
{
    // Angle off the convoy's mean course and distance in units of ScreenDistance.
    // The first slot is dead ahead; later escorts fill the bows, then the quarters.
    private static readonly (double Angle, double Weight)[] ScreenSlots =
    [
        (0.0, 1.2),
        (+0.7, 1.0),
        (-0.7, 1.0),
        (+2.4, 0.8),
        (-2.4, 0.8),
    ];

    public EscortAi(double patrolX, double patrolY)
    {
        CurrentMode = Mode.Patrol;
        PatrolX = patrolX;
        PatrolY = patrolY;
    }

    public override string ModeName => CurrentMode.ToString();

    public enum Mode
    {
        Patrol,
        Investigate,
        Ping,
        Attack,
    }

    public Mode CurrentMode { get; private set; }

    public double PatrolX { get; }

    public double PatrolY { get; }

    public double FixX { get; private set; }

    public double FixY { get; private set; }

    public double FixDepth { get; private set; }

    public int PingCooldownTicks { get; private set; }

    public int GiveUpTicks { get; private set; }

    /// <summary>Depth-charge drops ordered so far.</summary>
    public int DropsCompleted { get; private set; }

    public override void Update(Vessel self, SimState state, AiSpec ai, DetectionSpec detection)
    {
        var escort = ai.Escort;

        DetectionTrack? contact = null;
        // Only hostile submarines that this escort's own track shows above Unknown count. The
        // highest suspicion wins, and a tie keeps the earlier vessel in the list.
        foreach (var other in state.Vessels)
        {
            if (other.Spec.Class != "submarine" || !Iff.Hostile(self.Side, other.Side))
            {
                continue;
            }

            if (!state.DetectionTracks.TryGetValue((self.Id, other.Id), out var track)
                || track.StateFor(detection.Tracking.SuspectedThreshold) == DetectionState.Unknown)
            {
                continue;
            }

            if (contact == null || track.Suspicion > contact.Suspicion)
            {
                contact = track;
            }
        }

        // Each tick a contact is held refreshes the fix and the give-up timer. Only Patrol is
        // promoted; Ping and Attack keep their mode.
        if (contact != null)
        {
            FixX = contact.LastKnownX;
            FixY = contact.LastKnownY;
            GiveUpTicks = (int)(escort.GiveUpSeconds * Scenario.TicksPerSecond);
            if (CurrentMode == Mode.Patrol)
            {
                CurrentMode = Mode.Investigate;
            }
        }
        else if (CurrentMode != Mode.Patrol && --GiveUpTicks <= 0)
        {
            // The give-up countdown runs only outside Patrol and only on ticks with no contact.
            CurrentMode = Mode.Patrol;
        }

        // Runs every tick, before steering, whatever the mode.
        UpdateGunnery(self, state, detection);

        switch (CurrentMode)
        {
            case Mode.Patrol:
                // Screen the convoy if there is one, otherwise hold the post.
                var station = ScreenStation(self, state, escort);
                var (stationX, stationY) = station ?? (PatrolX, PatrolY);
                // More than 250 off a screen station means sprinting at investigate speed. A fixed
                // post is always approached at patrol speed.
                var cruise = station != null && DistanceTo(self, stationX, stationY) > 250
                    ? escort.InvestigateSpeed
                    : escort.PatrolSpeed;
                SteerTowards(self, stationX, stationY, cruise);
                break;

            case Mode.Investigate:
                SteerTowards(self, FixX, FixY, escort.InvestigateSpeed);
                // This is the same product TryPing uses, so Ping starts only once the fix is
                // inside ping range.
                if (DistanceTo(self, FixX, FixY) <= escort.PingRange * self.Spec.Sensors.ActiveSonar)
                {
                    CurrentMode = Mode.Ping;
                }

                break;

            case Mode.Ping:
                SteerTowards(self, FixX, FixY, escort.InvestigateSpeed);
                TryPing(self, state, escort, detection);
                break;

            case Mode.Attack:
                SteerTowards(self, FixX, FixY, escort.AttackSpeed);
                TryPing(self, state, escort, detection);
                // After a drop the escort goes back to Ping to re-acquire. The ping cooldown
                // carries over.
                if (DistanceTo(self, FixX, FixY) <= escort.DropRange)
                {
                    DropCharges(self, state);
                    CurrentMode = Mode.Ping;
                }

                break;
        }
    }

    private void TryPing(Vessel self, SimState state, EscortSpec escort, DetectionSpec detection)
    {
        // The cooldown only runs down while in Ping or Attack. With it at zero, the first call
        // pings at once.
        if (PingCooldownTicks > 0)
        {
            PingCooldownTicks--;
            return;
        }

        PingCooldownTicks = (int)(escort.PingInterval * Scenario.TicksPerSecond);
        // The ping is recorded whether or not anything answers.
        state.PingsThisTick.Add(new PingSnapshot(self.Id, self.X, self.Y));

        var pingRange = escort.PingRange * self.Spec.Sensors.ActiveSonar;

        // Active picks up a hostile submarine inside ping range regardless of noise,
        // and the echo gives its true position and depth.
        foreach (var other in state.Vessels)
        {
            if (other.Spec.Class != "submarine" || !Iff.Hostile(self.Side, other.Side))
            {
                continue;
            }

            // The first submarine in list order inside range is taken, not the nearest.
            if (DistanceTo(self, other.X, other.Y) > pingRange)
            {
                continue;
            }

            FixX = other.X;
            FixY = other.Y;
            FixDepth = other.Depth;
            GiveUpTicks = (int)(escort.GiveUpSeconds * Scenario.TicksPerSecond);
            // An echo makes this escort's track certain, but only if a track already exists.
            if (state.DetectionTracks.TryGetValue((self.Id, other.Id), out var track))
            {
                track.Suspicion = 1.0;
                track.LastKnownX = other.X;
                track.LastKnownY = other.Y;
            }

            CurrentMode = Mode.Attack;
            break;
        }
    }

    /// <summary>
    /// Designates the nearest surfaced hostile submarine the escort can currently
    /// see and that is within range as the gun's target, or clears the target if
    /// there is none.
    /// </summary>
    private static void UpdateGunnery(Vessel self, SimState state, DetectionSpec detection)
    {
        var gun = self.Mounts.Find(m => m.Weapon.Gun != null);
        if (gun == null)
        {
            return;
        }

        var range = gun.Weapon.Gun!.Range;
        Vessel? best = null;
        var bestDistance = double.MaxValue;

        foreach (var other in state.Vessels)
        {
            // Deeper than 1.0 counts as submerged and out of gun reach.
            if (other.Spec.Class != "submarine" || other.Depth > 1.0
                || !Iff.Hostile(self.Side, other.Side))
            {
                continue;
            }

            if (!state.DetectionTracks.TryGetValue((self.Id, other.Id), out var track)
                || track.StateFor(detection.Tracking.SuspectedThreshold) == DetectionState.Unknown)
            {
                continue;
            }

            var distance = DistanceTo(self, other.X, other.Y);
            if (distance <= range && distance < bestDistance)
            {
                best = other;
                bestDistance = distance;
            }
        }

        // Re-designated every tick. The target id is 0 when nothing qualifies.
        gun.Mode = FireMode.Targeted;
        gun.DesignatedTargetId = best?.Id ?? 0;
    }

    private void DropCharges(Vessel self, SimState state)
    {
        var depthCharges = self.Mounts.Find(m => m.Weapon.Type == "depth_charge");

        // Up to two charges per pass. Fewer are dropped if the mount is missing or runs dry, and
        // the pass is still counted.
        for (var i = 0; i < 2 && depthCharges != null && depthCharges.TryConsumeRound(); i++)
        {
            state.DepthCharges.Add(new DepthCharge(
                state.NextEntityId++, depthCharges.Weapon, self.X, self.Y,
                Math.Max(1.0, FixDepth)));
        }

        DropsCompleted++;
    }

    /// <summary>
    /// A screening station around the centroid of this escort's own convoy, set
    /// off the convoy's mean course and chosen by the escort's place among its
    /// side's escorts, or null if it has no convoy.
    /// </summary>
    private static (double X, double Y)? ScreenStation(Vessel self, SimState state, EscortSpec escort)
    {
        double x = 0, y = 0, headingX = 0, headingY = 0;
        var count = 0;
        foreach (var other in state.Vessels)
        {
            if (other.Ai is not ConvoyAi || !OwnFormation(self, other))
            {
                continue;
            }

            x += other.X;
            y += other.Y;
            // Headings are summed as unit vectors so courses either side of ±π average correctly.
            // For example, +179° and −179° give 180°, not 0°.
            headingX += SimMath.Cos(other.Heading);
            headingY += SimMath.Sin(other.Heading);
            count++;
        }

        // With no same-side convoy ship there is nothing to screen.
        if (count == 0)
        {
            return null;
        }

        var course = SimMath.Atan2(headingY, headingX);
        var slot = 0;
        foreach (var other in state.Vessels)
        {
            // The slot is the number of same-side escorts with a lower Id. This keeps it stable
            // whatever order the vessel list is in.
            if (other.Ai is EscortAi && OwnFormation(self, other) && other.Id < self.Id)
            {
                slot++;
            }
        }

        // Beyond five escorts the slots wrap, so the sixth shares the dead-ahead slot. With
        // ScreenDistance 1000, slot 0 sits 1200 ahead of the centroid.
        var (offset, weight) = ScreenSlots[slot % ScreenSlots.Length];
        var distance = escort.ScreenDistance * weight;
        return (x / count + distance * SimMath.Cos(course + offset),
                y / count + distance * SimMath.Sin(course + offset));
    }

    /// <summary>
    /// Formation means the same side, so all same-side convoys pool into one centroid.
    /// </summary>
    private static bool OwnFormation(Vessel self, Vessel other) => other.Side == self.Side;

    private static void SteerTowards(Vessel self, double x, double y, double telegraph)
    {
        self.OrderedHeading = SimMath.Atan2(y - self.Y, x - self.X);
        self.Telegraph = telegraph;
    }

    private static double DistanceTo(Vessel self, double x, double y)
    {
        var dx = x - self.X;
        var dy = y - self.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    public override void AddToHash(ref StateHash hash)
    {
        hash.Add((ulong)CurrentMode);
        hash.Add(FixX);
        hash.Add(FixY);
        hash.Add(FixDepth);
        hash.Add((ulong)PingCooldownTicks);
        hash.Add((ulong)GiveUpTicks);
        hash.Add((ulong)DropsCompleted);
    }
}
