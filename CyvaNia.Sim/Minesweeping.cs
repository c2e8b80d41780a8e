using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim;

/// <summary>
/// Vessels with a sweep gear clear the nearest mine within their sweep radius, one mine per
/// SecondsPerMine. Progress is counted in ticks per sweeper in the hashed SweepProgress and starts
/// over when no mine is in reach.
/// </summary>
internal static class Minesweeping
{
    public static void Update(SimState state)
    {
        foreach (var vessel in state.Vessels)
        {
            if (vessel.IsSunk || vessel.Spec.Sweep is not { } sweep)
                continue;

            Mine? nearest = null;
            double best = double.MaxValue;
            foreach (var mine in state.Mines)
            {
                double dx = mine.X - vessel.X, dy = mine.Y - vessel.Y;
                double d = Math.Sqrt(dx * dx + dy * dy);
                // Strict less-than keeps the earlier mine on a tie, so the pick is deterministic.
                if (d <= sweep.Radius && d < best)
                {
                    best = d;
                    nearest = mine;
                }
            }

            if (nearest is null)
            {
                state.SweepProgress.Remove(vessel.Id);
                continue;
            }

            int progress = state.SweepProgress.GetValueOrDefault(vessel.Id) + 1;
            if (progress >= Math.Ceiling(sweep.SecondsPerMine * Scenario.TicksPerSecond))
            {
                state.Mines.Remove(nearest);
                progress = 0;
            }
            state.SweepProgress[vessel.Id] = progress;
        }
    }
}
