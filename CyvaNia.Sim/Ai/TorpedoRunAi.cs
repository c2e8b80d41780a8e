using CyvaNia.Sim.Data;
using CyvaNia.Sim.Detection;
using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim.Ai;

/// <summary>
/// A fast, lightly armed torpedo boat whose business is to close on hostile
/// surface hulls and put torpedo spreads into them, then break off and come
/// back for another run.
///
/// It closes on a lead-solution bearing, launches once inside launch range and
/// pointing near that bearing, turns away from the shot, and once its tubes are
/// empty harasses with its guns. Everything it holds across ticks is a plain
/// property and folds into the state hash.
/// </summary>
internal sealed class TorpedoRunAi : VesselAi
{
    /// <summary>
    /// Hulls deeper than this are treated as submerged and are never targeted.
    /// </summary>
    private const double SurfaceDepthThreshold = 1.0;

    public enum Mode
    {
        Patrol,
        Approach,
        Attack,
        Breakoff,
        Retire,
    }

    public TorpedoRunAi(double patrolX, double patrolY)
    {
        CurrentMode = Mode.Patrol;
        PatrolX = patrolX;
        PatrolY = patrolY;
    }

    public override string ModeName => CurrentMode.ToString();

    public Mode CurrentMode { get; private set; }

    public double PatrolX { get; }

    public double PatrolY { get; }

    public int TargetId { get; private set; }

    public int BreakoffTicks { get; private set; }

    public int TorpedoesLaunched { get; private set; }

    public int RunsCompleted { get; private set; }

    public override void Update(Vessel self, SimState state, AiSpec ai, DetectionSpec detection)
    {
        var run = ai.TorpedoRun;

        // Guns are left on automatic fire throughout.
        foreach (var mount in self.Mounts)
        {
            if (mount.Weapon.Gun != null)
            {
                mount.Mode = FireMode.Auto;
            }
        }

        // Only the first torpedo mount that is not disabled is used.
        var tubes = self.Mounts.Find(m => m.Weapon.Type == "torpedo" && !m.Disabled);
        var empty = tubes == null || (tubes.LoadedTubes <= 0 && tubes.AvailableReserve <= 0);

        // Finish the break-off it already decided on before deciding anything new.
        if (CurrentMode == Mode.Breakoff)
        {
            self.Telegraph = run.BreakoffSpeed;
            // The heading is not re-ordered here; the turn-away from LaunchSpread stands. On the
            // tick the count runs out, a new decision is made.
            if (--BreakoffTicks > 0)
            {
                return;
            }
        }

        if (empty)
        {
            // This is checked after break-off, so a boat that fired its last rounds finishes
            // turning away first.
            CurrentMode = Mode.Retire;
            Harass(self, state, run);
            return;
        }

        var target = NearestHostileSurfaceHull(self, state, run.SearchRange);
        // The target id is 0 when nothing is in search range.
        TargetId = target?.Id ?? 0;

        if (target == null)
        {
            CurrentMode = Mode.Patrol;
            SteerTowards(self, PatrolX, PatrolY, run.PatrolSpeed);
            return;
        }

        CurrentMode = Mode.Approach;
        var weapon = tubes!.Weapon.Torpedo!;
        var lead = FireSolution.LeadHeading(
            self.X, self.Y, target.X, target.Y,
            target.Speed, target.Heading, weapon.Speed);

        // Steer onto the lead the whole way in, so that the closing itself is the
        // swing toward the firing bearing rather than something to come back to.
        self.OrderedHeading = lead;
        self.Telegraph = run.ApproachSpeed;

        var distance = DistanceTo(self, target.X, target.Y);
        // Must be inside both the run's launch range and the weapon's own range.
        if (distance > run.LaunchRange || distance > weapon.Range)
        {
            return;
        }

        // Hold fire until the bow is within the launch arc of the lead bearing,
        // unless the target is already at point-blank range.
        var turn = Math.Abs(SimMath.NormalizeAngle(lead - self.Heading));
        // The turn is the absolute bow-to-lead difference after normalising. Point-blank range
        // waives this check.
        if (turn > run.LaunchArc && distance > run.PointBlankRange)
        {
            return;
        }

        LaunchSpread(self, state, tubes!, lead, run);
    }

    private void LaunchSpread(Vessel self, SimState state, Mount tubes, double lead, AiSpec.TorpedoRunSpec spec)
    {
        var fired = 0;
        for (var i = 0; i < spec.SpreadCount; i++)
        {
            // A spread cut short by an empty mount still counts as a run.
            if (!tubes.TryConsumeRound())
            {
                break;
            }

            // The spread is centred on the lead. Three fish 0.1 apart go to lead −0.1, lead and
            // lead +0.1; two go to ±0.05.
            var heading = lead + (i - (spec.SpreadCount - 1) * 0.5) * spec.SpreadAngle;
            state.Torpedoes.Add(new Torpedo(
                state.NextEntityId++, tubes.Weapon, self.Id,
                self.X, self.Y, heading, route: null, firerSide: self.Side));
            fired++;
        }

        // If nothing fired, the boat stays in Approach and does not break off.
        if (fired == 0)
        {
            return;
        }

        TorpedoesLaunched += fired;
        RunsCompleted++;
        CurrentMode = Mode.Breakoff;
        BreakoffTicks = (int)(spec.BreakoffSeconds * Scenario.TicksPerSecond);

        // Turn away from the firing bearing.
        self.OrderedHeading = lead + Math.PI;
        self.Telegraph = spec.BreakoffSpeed;
    }

    /// <summary>
    /// Out of torpedoes: closes on the nearest hostile surface hull to within a
    /// fraction of its gun range and stops there while the automatic guns engage.
    /// Without a target or a working gun it returns to its patrol point.
    /// </summary>
    private void Harass(Vessel self, SimState state, AiSpec.TorpedoRunSpec spec)
    {
        var target = NearestHostileSurfaceHull(self, state, spec.SearchRange);
        TargetId = target?.Id ?? 0;

        // The guns were set to Auto in Update. Only a working gun's range sets the standoff.
        var gun = self.Mounts.Find(m => m.Weapon.Gun != null && !m.Disabled);
        if (target == null || gun == null)
        {
            SteerTowards(self, PatrolX, PatrolY, spec.PatrolSpeed);
            return;
        }

        var standoff = gun.Weapon.Gun!.Range * spec.HarassStandoff;
        // With gun range 5000 and HarassStandoff 0.6, it stops 3000 out and keeps its last
        // heading.
        if (DistanceTo(self, target.X, target.Y) <= standoff)
        {
            self.Telegraph = 0;
            return;
        }

        SteerTowards(self, target.X, target.Y, spec.ApproachSpeed);
    }

    private static Vessel? NearestHostileSurfaceHull(Vessel self, SimState state, double searchRange)
    {
        Vessel? best = null;
        var bestDistance = double.MaxValue;

        foreach (var other in state.Vessels)
        {
            // Self, land-based hulls, submerged hulls and non-hostiles are skipped. The nearest
            // hull within range wins, and a tie keeps the earlier one.
            if (other.Id == self.Id || other.Spec.IsLandBased || other.Depth > SurfaceDepthThreshold
                || !Iff.Hostile(self.Side, other.Side))
            {
                continue;
            }

            var distance = DistanceTo(self, other.X, other.Y);
            if (distance <= searchRange && distance < bestDistance)
            {
                best = other;
                bestDistance = distance;
            }
        }

        return best;
    }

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
        hash.Add((ulong)TargetId);
        hash.Add((ulong)BreakoffTicks);
        hash.Add((ulong)TorpedoesLaunched);
        hash.Add((ulong)RunsCompleted);
    }
}
