using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CyvaNia.Sim;
using CyvaNia.Sim.Ai;
using CyvaNia.Sim.Entities;

namespace CyvaNia;

/// <summary>
/// Accumulates scaled frame time and steps the simulation at its fixed tick, keeping every snapshot produced
/// during the current frame so the presentation can replay the frame's events.
/// </summary>
public sealed class SimTickPump
{
    private const double TickSeconds = 1d / Scenario.TicksPerSecond;

    private readonly List<SimSnapshot> _frameTicks = new();
    private double _accumulator;
    private double _catchUp;

    /// <summary>How far the accumulated time has progressed toward the next tick, in ticks.</summary>
    public double Alpha => _accumulator / TickSeconds;

    /// <summary>The snapshots stepped since the last <see cref="BeginFrame"/>.</summary>
    public IReadOnlyList<SimSnapshot> FrameTicks => _frameTicks;

    public IEnumerable<PingSnapshot> Pings => _frameTicks.SelectMany(s => s.Pings);

    public IEnumerable<DetonationSnapshot> Detonations => _frameTicks.SelectMany(s => s.Detonations);

    public IEnumerable<AircraftDownSnapshot> AircraftDowns => _frameTicks.SelectMany(s => s.AircraftDowns);

    /// <summary>
    /// Checks only the ticks stepped this frame, so a downing from an earlier frame returns false.
    /// </summary>
    public bool WasDowned(int aircraftId) => AircraftDowns.Any(down => down.Id == aircraftId);

    public void BeginFrame() => _frameTicks.Clear();

    /// <summary>
    /// Adds <paramref name="scaledDelta"/> to the accumulator and steps whole ticks out of it while
    /// <paramref name="canAdvance"/> allows; returns the number of ticks stepped.
    /// </summary>
    public int Drain(double scaledDelta, Func<bool>? canAdvance, Func<SimSnapshot> tick)
    {
        ArgumentNullException.ThrowIfNull(tick);
        _accumulator += scaledDelta;
        int stepped = 0;
        // Time leaves the accumulator only when a tick actually runs. A refused tick keeps its
        // time for the next frame, so Alpha can pass 1 until CapDebt trims it.
        while (_accumulator >= TickSeconds)
        {
            if (canAdvance != null && !canAdvance())
                break;
            _accumulator -= TickSeconds;
            _frameTicks.Add(tick());
            stepped++;
        }

        return stepped;
    }

    /// <summary>Limits the accumulated time to at most <paramref name="maxSeconds"/>.</summary>
    public void CapDebt(double maxSeconds)
    {
        if (_accumulator > maxSeconds)
            _accumulator = maxSeconds;
    }

    /// <summary>
    /// Steps extra ticks while the backlog is above the policy's threshold, banking catch-up time at the policy's rate and
    /// spending no more than the wall-clock budget for this frame; returns the number of ticks stepped.
    /// </summary>
    public int CatchUp(CatchUpPolicy policy, double wallDelta, Func<long> backlogTicks, Func<bool>? canAdvance,
        Func<SimSnapshot> tick, Func<double>? clockSeconds = null)
    {
        ArgumentNullException.ThrowIfNull(backlogTicks);
        ArgumentNullException.ThrowIfNull(tick);
        // At or below the threshold the bank is emptied, so time banked during a lag cannot set
        // off a burst after the run has caught up.
        if (backlogTicks() <= policy.ThresholdTicks)
        {
            _catchUp = 0d;
            return 0;
        }

        clockSeconds ??= StopwatchSeconds;
        // A negative frame delta would drain the bank and shrink the budget, so it counts as zero.
        wallDelta = Math.Max(0d, wallDelta);
        _catchUp = Math.Min(_catchUp + wallDelta * policy.RateFor(backlogTicks()), policy.MaxBankSeconds);
        double budget = CatchUpPolicy.WallBudgetSeconds(wallDelta);
        double started = clockSeconds();
        int stepped = 0;
        // Stops at whichever runs out first: banked time, backlog above the threshold, or this
        // frame's wall-clock budget.
        while (_catchUp >= TickSeconds && backlogTicks() > policy.ThresholdTicks && clockSeconds() - started < budget)
        {
            if (canAdvance != null && !canAdvance())
                break;
            _catchUp -= TickSeconds;
            _frameTicks.Add(tick());
            stepped++;
        }

        // Drops any unspent bank once the backlog is repaid, for the same reason as the early
        // exit.
        if (backlogTicks() <= policy.ThresholdTicks)
            _catchUp = 0d;
        return stepped;
    }

    private static double StopwatchSeconds() =>
        (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
}
