using CyvaNia.Sim.Data;
using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim.Ai;

/// <summary>
/// A ship carrying orders: either drive a list of waypoints at an ordered telegraph,
/// or hold position and defend.
/// </summary>
internal sealed class CommandedAi : VesselAi
{
    private const double ArrivalRadius = 150.0;
    private const double TorpedoCooldownSeconds = 20.0;
    private const double SurfaceDepthThreshold = 1.0;

    /// <summary>
    /// Owned copy: later edits to the caller's list never reach the route.
    /// </summary>
    private readonly List<(double X, double Y)> _waypoints = new();

    public PostureKind Posture { get; private set; }

    /// <summary>Index of the current waypoint; equals <c>_waypoints.Count</c> once the route is complete.</summary>
    public int WaypointIndex { get; private set; }

    /// <summary>
    /// The telegraph every waypoint is driven at; <see cref="SetMoveOrderCommand"/> clamps it to
    /// [0, 1] before it ever reaches here.
    /// </summary>
    public double OrderedTelegraph { get; private set; }

    /// <summary>Ticks left before the next ambush torpedo may be fired.</summary>
    public int TorpedoCooldownTicks { get; private set; }

    /// <summary>
    /// Appending to a finished route resumes it: WaypointIndex already equals the old count, which
    /// is the first appended waypoint.
    /// </summary>
    public bool RouteComplete => WaypointIndex >= _waypoints.Count;

    public override string ModeName => Posture == PostureKind.Defend
        ? "Defend"
        : RouteComplete ? "Holding" : "Move";

    /// <summary>
    /// A move order: drive <paramref name="waypoints"/> in order, starting from the first.
    /// </summary>
    public static CommandedAi Move(IReadOnlyList<(double X, double Y)> waypoints, double telegraph)
    {
        // TorpedoCooldownTicks starts at 0, so a fresh AI has no cooldown pending.
        var instance = new CommandedAi
        {
            Posture = PostureKind.Move,
            OrderedTelegraph = telegraph,
        };

        instance._waypoints.AddRange(waypoints);
        return instance;
    }

    /// <summary>
    /// Emplacement/crew posture: hold still; a surface platform keeps its guns on automatic, a
    /// diving platform sits at periscope depth and takes opportunistic torpedo shots at whatever
    /// hostile surface ship comes within torpedo range.
    /// </summary>
    public static CommandedAi Defend() => new() { Posture = PostureKind.Defend };

    /// <summary>
    /// Append drive waypoints to the route, switching to (or continuing) a move at
    /// <paramref name="telegraph"/>. <paramref name="waypoints"/> are absolute coordinates, same as
    /// <see cref="Move"/>.
    /// </summary>
    public void AppendWaypoints(IReadOnlyList<(double X, double Y)> waypoints, double telegraph)
    {
        // Existing waypoints and WaypointIndex are kept, so progress along the route is not reset.
        _waypoints.AddRange(waypoints);
        OrderedTelegraph = telegraph;
        // Switching a defending ship to Move stops its ambush; TorpedoCooldownTicks is kept, not
        // reset.
        Posture = PostureKind.Move;
    }

    public override void Update(Vessel self, SimState state, AiSpec ai, DetectionSpec detection)
    {
        switch (Posture)
        {
            case PostureKind.Move:
                UpdateMove(self);
                break;
            case PostureKind.Defend:
                UpdateDefend(self, state);
                break;
        }
    }

    private void UpdateMove(Vessel self)
    {
        if (RouteComplete)
        {
            self.Telegraph = 0.0;
            return;
        }

        var (wx, wy) = _waypoints[WaypointIndex];
        var dx = wx - self.X;
        var dy = wy - self.Y;
        // Within 150 m the waypoint counts as reached, e.g. 120 m away advances the index.
        if (Math.Sqrt((dx * dx) + (dy * dy)) <= ArrivalRadius)
        {
            // At most one waypoint advances per tick, and neither heading nor telegraph is touched
            // this tick.
            WaypointIndex++;
            return; // evaluate the next waypoint (or complete the route) next tick
        }

        self.OrderedHeading = SimMath.Atan2(dy, dx);
        self.Telegraph = OrderedTelegraph;
    }

    private void UpdateDefend(Vessel self, SimState state)
    {
        // Stops the drive every tick while defending, whatever the telegraph was.
        self.Telegraph = 0.0;

        var dive = self.Spec.Dive;
        if (dive is not null)
        {
            // A diving platform defends at periscope depth and ambushes with torpedoes.
            self.OrderedDepth = dive.PeriscopeDepth;
            TryTorpedoAmbush(self, state);
        }
        else
        {
            // Surface emplacement (the coast battery): keep its guns on automatic.
            foreach (var mount in self.Mounts)
            {
                if (mount.Weapon.Gun is not null)
                    mount.Mode = FireMode.Auto;
            }
        }
    }

    private void TryTorpedoAmbush(Vessel self, SimState state)
    {
        // Counts down only on Defend ticks; after a shot at 600, 600 more ticks pass before the
        // next try.
        if (TorpedoCooldownTicks > 0)
        {
            TorpedoCooldownTicks--;
            return;
        }

        // Takes the first intact torpedo mount; a disabled one is passed over even when it comes
        // first.
        var mount = self.Mounts.Find(m => m.Weapon.Type == "torpedo" && !m.Disabled);
        if (mount is null)
            return;

        // The null-forgiving operator assumes a "torpedo" weapon always carries its Torpedo spec.
        var torpedo = mount.Weapon.Torpedo!;
        Vessel? nearestHostile = null;
        var nearestDistance = double.MaxValue;
        foreach (var other in state.Vessels)
        {
            if (other.Id == self.Id || other.Depth > SurfaceDepthThreshold || !Iff.Hostile(self.Side, other.Side))
            {
                continue;
            }

            var dx = other.X - self.X;
            var dy = other.Y - self.Y;
            var distance = Math.Sqrt((dx * dx) + (dy * dy));
            // Only hostiles within torpedo range count, e.g. range 4000 skips a ship at 4100 m.
            if (distance <= torpedo.Range && distance < nearestDistance)
            {
                nearestHostile = other;
                nearestDistance = distance;
            }
        }

        // The round is consumed only once a target exists; an empty mount sets no cooldown, so it
        // retries every tick.
        if (nearestHostile is null || !mount.TryConsumeRound())
            return;

        // Lead the target.
        state.Torpedoes.Add(new Torpedo(
            state.NextEntityId++, mount.Weapon, self.Id, self.X, self.Y,
            LeadHeading(self, nearestHostile, torpedo.Speed), null, self.Side));
        TorpedoCooldownTicks = (int)(TorpedoCooldownSeconds * Scenario.TicksPerSecond);
    }

    private static double LeadHeading(Vessel self, Vessel target, double torpedoSpeed)
        => FireSolution.LeadHeading(self.X, self.Y, target.X, target.Y, target.Speed, target.Heading, torpedoSpeed);

    public override void AddToHash(ref StateHash hash)
    {
        // Every field that steers behaviour is hashed, so clients whose orders diverged show
        // different hashes.
        hash.Add((ulong)Posture);
        hash.Add((ulong)WaypointIndex);
        hash.Add(OrderedTelegraph);
        hash.Add((ulong)TorpedoCooldownTicks);
        // The count goes in before the coordinates, so routes that differ in length hash
        // differently.
        hash.Add((ulong)_waypoints.Count);
        foreach (var (wx, wy) in _waypoints)
        {
            hash.Add(wx);
            hash.Add(wy);
        }
    }

    public enum PostureKind
    {
        Move,
        Defend,
    }
}
