using System;
using CyvaNia.Sim;

namespace CyvaNia;

/// <summary>
/// How a lagging run repays its backlog: ticks beyond <see cref="TickWindow"/> are repaid at a rate that clears them
/// within <see cref="RepayHorizonSeconds"/>, never slower than <see cref="Speed"/>, within a share of each frame's wall time.
/// </summary>
public readonly record struct CatchUpPolicy(int TickWindow, double Speed)
{
    private const double TickSeconds = 1d / Scenario.TicksPerSecond;

    public const double WallBudgetFraction = 0.25;
    public const double MinWallBudgetSeconds = 0.004;
    public const double MaxWallBudgetSeconds = 0.05;
    public const double RepayHorizonSeconds = 0.25;

    public long ThresholdTicks => TickWindow;

    /// <summary>The most catch-up time that may be banked: one second of wall time at the run's speed.</summary>
    public double MaxBankSeconds => 1d * Speed;

    /// <summary>
    /// Example: threshold 5 and backlog 35 leave 30 excess ticks (1 s). Repaying them within 0.25 s
    /// gives a rate of 4. A small excess falls back to Speed.
    /// </summary>
    public double RateFor(long backlogTicks)
    {
        long excess = Math.Max(0L, backlogTicks - ThresholdTicks);
        return Math.Max(Speed, excess * TickSeconds / RepayHorizonSeconds);
    }

    /// <summary>
    /// A quarter of the frame, clamped to 4–50 ms, so a 16.7 ms frame gets about 4.2 ms.
    /// </summary>
    public static double WallBudgetSeconds(double wallDelta) =>
        Math.Clamp(wallDelta * WallBudgetFraction, MinWallBudgetSeconds, MaxWallBudgetSeconds);
}
