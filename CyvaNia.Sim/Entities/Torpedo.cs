using CyvaNia.Sim.Data;

namespace CyvaNia.Sim.Entities;

/// <summary>
/// A torpedo in flight — straight, waypoint-following or seeking geometry only.
/// With a <see cref="WeaponSpec.SeekerSpec"/> it swerves toward
/// the nearest live hostile hull within acquisition range; otherwise it holds
/// its heading or follows its route. Homes on hulls only, in 2D.
/// </summary>
internal sealed class Torpedo
{
    /// <summary>
    /// Speed and turn rate are per second and scaled by this fixed 30 Hz tick, e.g. Speed 15 moves
    /// 0.5 per tick.
    /// </summary>
    private const double TickSeconds = 1.0 / Scenario.TicksPerSecond;

    private readonly IReadOnlyList<(double X, double Y)>? _route;
    private int _waypointIndex;
    /// <summary>
    /// Zero means no lock, so a vessel with id 0 can never stay locked.
    /// </summary>
    private int _lockedTargetId;

    public Torpedo(int id, WeaponSpec weapon, int ownerId, double x, double y, double heading,
        IReadOnlyList<(double X, double Y)>? route, int firerSide)
    {
        Id = id;
        Weapon = weapon;
        OwnerId = ownerId;
        X = x;
        Y = y;
        Heading = heading;
        _route = route; // waypoints to follow, or null to run straight
        OwnerSide = firerSide;
    }

    public int Id { get; }
    public WeaponSpec Weapon { get; }
    public int OwnerId { get; }
    public int OwnerSide { get; }
    public double X { get; private set; }
    public double Y { get; private set; }
    public double Heading { get; private set; }
    public double DistanceRun { get; private set; }

    /// <summary>
    /// Range 3000 at Speed 15 (0.5 per tick) expires after 6000 ticks.
    /// </summary>
    public bool Expired => DistanceRun >= Weapon.Torpedo.Range;

    public void Update(IReadOnlyList<Vessel> vessels)
    {
        // While the seeker tracks, the route is ignored and the waypoint index doesn't advance.
        bool seeking = UpdateSeeker(vessels);

        if (!seeking && _route is not null && _waypointIndex < _route.Count)
        {
            var (targetX, targetY) = _route[_waypointIndex];
            double dx = targetX - X;
            double dy = targetY - Y;
            // Sitting exactly on the waypoint leaves the heading unchanged instead of turning
            // toward Atan2(0, 0).
            if (dx != 0.0 || dy != 0.0)
                Heading = SimMath.RotateToward(Heading, SimMath.Atan2(dy, dx),
                                               Weapon.Torpedo.TurnRate * TickSeconds);
            // Arrival uses the position before this tick's move and advances at most one waypoint
            // per tick. Past the last waypoint the heading is held.
            if (System.Math.Sqrt(dx * dx + dy * dy) <= WaypointArrivalTolerance)
                _waypointIndex++;
        }

        double stepDistance = Weapon.Torpedo.Speed * TickSeconds;
        X += stepDistance * SimMath.Cos(Heading);
        Y += stepDistance * SimMath.Sin(Heading);
        DistanceRun += stepDistance;
    }

    /// <summary>
    /// Turns toward the locked target, or — if there is none or it is gone —
    /// acquires the nearest live hostile hull within acquisition range.
    /// Returns false when there is no seeker or nothing to
    /// track, so the caller keeps its straight/waypoint course.
    /// </summary>
    private bool UpdateSeeker(IReadOnlyList<Vessel> vessels)
    {
        var seeker = Weapon.Torpedo.Seeker;
        if (seeker is null)
            return false;

        Vessel? target = null;
        if (_lockedTargetId != 0)
        {
            // A lock is kept while the vessel is in the list, regardless of range or side. It is
            // only re-acquired once the vessel is gone.
            target = FindHull(vessels, _lockedTargetId);
            if (target is null)
                _lockedTargetId = 0;
        }

        if (_lockedTargetId == 0)
        {
            double closest = double.MaxValue;
            foreach (var vessel in vessels)
            {
                if (vessel.Id == OwnerId || vessel.Spec.IsLandBased)
                    continue;
                if (!Iff.Hostile(OwnerSide, vessel.Side))
                    continue;
                double dx = vessel.X - X;
                double dy = vessel.Y - Y;
                double distance = System.Math.Sqrt(dx * dx + dy * dy);
                // Strict less-than keeps the earlier vessel in list order on a tie, so the pick
                // stays deterministic.
                if (distance <= seeker.AcquisitionRange && distance < closest)
                {
                    closest = distance;
                    target = vessel;
                }
            }
            if (target is null)
                return false;
            _lockedTargetId = target.Id;
        }

        // Non-null here: either the lock was found or a vessel was just acquired.
        double deltaX = target!.X - X;
        double deltaY = target.Y - Y;
        if (deltaX != 0.0 || deltaY != 0.0)
            Heading = SimMath.RotateToward(Heading, SimMath.Atan2(deltaY, deltaX),
                                           Weapon.Torpedo.TurnRate * TickSeconds);
        return true;
    }

    private static Vessel? FindHull(IReadOnlyList<Vessel> vessels, int id)
    {
        foreach (var vessel in vessels)
            if (vessel.Id == id)
                return vessel;
        return null;
    }

    /// <summary>True if this torpedo's current position falls inside a vessel's
    /// length x beam hull rectangle, widened slightly across the beam. Never
    /// hits its own owner or a land-based participant.</summary>
    public bool Hits(Vessel vessel)
    {
        if (vessel.Id == OwnerId || vessel.Spec.IsLandBased)
            return false;
        double dx = X - vessel.X;
        double dy = Y - vessel.Y;
        double cos = SimMath.Cos(vessel.Heading);
        double sin = SimMath.Sin(vessel.Heading);
        double along = dx * cos + dy * sin;
        double across = -dx * sin + dy * cos;
        // Checks position only, with no depth. The 0.5 margin widens the beam but not the length.
        return System.Math.Abs(along) <= vessel.Spec.Hull.Length / 2.0
               && System.Math.Abs(across) <= vessel.Spec.Hull.Beam / 2.0 + 0.5;
    }

    /// <summary>How close (world distance) a torpedo must get to a route
    /// waypoint to count as "arrived" and move on to the next one.</summary>
    private const double WaypointArrivalTolerance = 20.0;

    /// <summary>Folds this torpedo's state and waypoint-following state into
    /// the running tick hash. The locked target id is only
    /// added when there is a seeker, so non-seeker torpedoes hash without
    /// it.</summary>
    public void AddToHash(ref StateHash hash)
    {
        hash.Add((ulong)Id);
        hash.Add(X);
        hash.Add(Y);
        hash.Add(Heading);
        hash.Add(DistanceRun);
        // The route is hashed only when present, so torpedoes without one hash without route
        // fields.
        if (_route is not null)
        {
            hash.Add((ulong)_route.Count);
            foreach (var (wx, wy) in _route)
            {
                hash.Add(wx);
                hash.Add(wy);
            }
            hash.Add((ulong)_waypointIndex);
        }
        if (Weapon.Torpedo.Seeker is not null)
            hash.Add((ulong)_lockedTargetId);
    }

    public TorpedoSnapshot ToSnapshot() => new(Id, X, Y, Heading);
}
