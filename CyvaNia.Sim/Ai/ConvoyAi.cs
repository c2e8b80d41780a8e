/*
 * Sets a merchant vessel's ordered heading and telegraph each tick. A recent torpedo hit inside
 * the panic radius starts a timed scatter away from it, which overrides everything else. Otherwise
 * the vessel zigzags towards the current waypoint, moves to the next one on arrival, and stops
 * after the last. All per-vessel state is in properties that AddToHash folds into the state hash.
 */
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Detection;
using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim.Ai;

/// <summary>
/// Merchant behaviour. Steers to each waypoint in turn, zigzagging on the way,
/// and scatters away from a recent torpedo hit close by.
/// </summary>
internal sealed class ConvoyAi : VesselAi
{
    private readonly IReadOnlyList<(double X, double Y)> _waypoints;

    public ConvoyAi(IReadOnlyList<(double X, double Y)> waypoints) => _waypoints = waypoints;

    public override string ModeName => ScatterTicksLeft > 0 ? "Scatter"
        : RouteComplete ? "Arrived" : "Transit";

    public int WaypointIndex { get; private set; }

    public int ZigzagTicks { get; private set; }

    public bool ZigzagStarboard { get; private set; }

    public int ScatterTicksLeft { get; private set; }

    public double ScatterHeading { get; private set; }

    public bool RouteComplete => WaypointIndex >= _waypoints.Count;

    public override void Update(Vessel self, SimState state, AiSpec ai, DetectionSpec detection)
    {
        var convoy = ai.Convoy;
        // A hit only triggers scatter for one second of ticks after it lands, and each tick in
        // that window restarts the full scatter countdown.
        if (state.LastTorpedoHit is { } hit
            && state.Tick - hit.Tick < Scenario.TicksPerSecond
            && Distance(self.X - hit.X, self.Y - hit.Y) <= convoy.PanicRadius)
        {
            ScatterTicksLeft = (int)(convoy.ScatterSeconds * Scenario.TicksPerSecond);
            // The vector runs from the hit to the vessel, so this heading points straight away
            // from the hit.
            ScatterHeading = SimMath.Atan2(self.Y - hit.Y, self.X - hit.X);
        }

        if (ScatterTicksLeft > 0)
        {
            ScatterTicksLeft--;
            self.OrderedHeading = ScatterHeading;
            self.Telegraph = convoy.ScatterSpeed;
            return;
        }

        if (RouteComplete)
        {
            self.Telegraph = 0;
            return;
        }

        var (waypointX, waypointY) = _waypoints[WaypointIndex];
        var bearingX = waypointX - self.X;
        var bearingY = waypointY - self.Y;

        if (Distance(bearingX, bearingY) <= convoy.ArrivalRadius)
        {
            // Returning here issues no orders this tick, so the previous heading and telegraph
            // carry over until the next waypoint is steered for.
            WaypointIndex++;
            return;
        }

        // ZigzagTicks starts at zero, so the first call flips to starboard at once. With
        // ZigzagPeriod 20 and 10 ticks per second, the side then alternates every 200 ticks.
        if (--ZigzagTicks <= 0)
        {
            ZigzagTicks = (int)(convoy.ZigzagPeriod * Scenario.TicksPerSecond);
            ZigzagStarboard = !ZigzagStarboard;
        }

        var heading = SimMath.Atan2(bearingY, bearingX);
        // Starboard gives a negative offset, and ground vessels never zigzag.
        var offset = self.Spec.IsGround ? 0.0 : (ZigzagStarboard ? -1 : 1) * convoy.ZigzagAngle;
        self.OrderedHeading = SimMath.NormalizeAngle(heading + offset);
        self.Telegraph = convoy.CruiseSpeed;
    }

    private static double Distance(double dx, double dy) => Math.Sqrt(dx * dx + dy * dy);

    public override void AddToHash(ref StateHash hash)
    {
        hash.Add((ulong)WaypointIndex);
        hash.Add((ulong)ZigzagTicks);
        hash.Add((ulong)(ZigzagStarboard ? 1 : 0));
        hash.Add((ulong)ScatterTicksLeft);
        hash.Add(ScatterHeading);
    }
}
