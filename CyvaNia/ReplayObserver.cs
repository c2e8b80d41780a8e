using CyvaNia.Sim;

namespace CyvaNia;

/// <summary>
/// The replay viewer's clock: pacing, the offered speeds and pause. Paced playback steps
/// through the same <see cref="SimTickPump"/> as interactive play, at the chosen speed, and never
/// past the recording's target tick.
/// </summary>
public sealed class ReplayObserver
{
    /// <summary>The speeds a viewer may pick, slowest first: the time-scale cycle's steps.</summary>
    public static IReadOnlyList<int> OfferedSpeeds => Speeds;

    private static readonly int[] Speeds = [1, 2, 4, 8];

    public int Speed { get; private set; } = 1;

    public bool Paused { get; private set; }

    /// <summary>One recorded tick: the commands due at <paramref name="currentTick"/>, then the tick.</summary>
    public static SimSnapshot Step(ReplayPlayer player, Simulation sim, long currentTick)
    {
        player.DrainInto(sim, currentTick);
        sim.Tick();
        return sim.Snapshot();
    }

    /// <summary>
    /// Rolls one frame of wall time into ticks at the chosen speed, none while paused, stopping at
    /// the recording's target tick. Each stepped snapshot goes to <paramref name="onTick"/>.
    /// </summary>
    public void Advance(SimTickPump pump, double delta, ReplayPlayer player, Simulation sim, long currentTick,
        Action<SimSnapshot> onTick)
    {
        long tick = currentTick;
        pump.Drain(Paused ? 0 : delta * Speed, () => !Paused && tick < player.TargetTick, () =>
        {
            SimSnapshot next = Step(player, sim, tick);
            tick = next.Tick;
            onTick(next);
            return next;
        });
    }

    /// <summary>Flips pause; returns whether playback is now paused.</summary>
    public bool TogglePause() => Paused = !Paused;

    public void SetPaused(bool paused) => Paused = paused;

    /// <summary>Takes an offered speed; any other leaves the speed as it was and returns false.</summary>
    public bool SetSpeed(int speed)
    {
        if (!Speeds.Contains(speed))
            return false;
        Speed = speed;
        return true;
    }

    /// <summary>The next offered speed, from the fastest back to the slowest.</summary>
    public void CycleSpeed() => Speed = Speeds[(Array.IndexOf(Speeds, Speed) + 1) % Speeds.Length];

    /// <summary>For the log, e.g. <c>4×, paused</c>.</summary>
    public string Describe() => $"{Speed}×{(Paused ? ", paused" : "")}";
}
