using CyvaNia.Sim.Data;

namespace CyvaNia.Sim.Detection;

/// <summary>
/// Passive acoustic detection. A submarine is detected by noise: its own
/// noise and its own listening equipment both shrink the listening range. Everything here
/// is a pure function over plain numbers — no entity graph, no grid access.
/// </summary>
public static class PassiveHydrophone
{
    /// <summary>
    /// How far a submarine listens for a target: the listener's hydrophone rating, penalised
    /// by its own propulsion noise (a sub that races cannot hear), times how loud the target
    /// is. The equipment factor is clamped at zero so the range never goes negative.
    /// </summary>
    /// <param name="hydrophoneRating">Listener hydrophone rating, ≥ 0 (the `hydrophone` upgrade).</param>
    /// <param name="ownSpeedFraction">Listener's own speed as a fraction of max, ∈ [0, 1].</param>
    /// <param name="targetNoise">Target noise multiplier in its current state, ≥ 0.</param>
    /// <param name="spec">The detection tuning, loaded once at startup.</param>
    /// <returns>Listening range in metres; 0 when hearing is fully lost.</returns>
    public static double ListeningRange(double hydrophoneRating, double ownSpeedFraction, double targetNoise,
        DetectionSpec spec)
    {
        // Worked example: rating 2, OwnSpeedPenalty 0.5, ownSpeedFraction 0.8 gives 2 × (1 − 0.4)
        // = 1.2. The factor goes negative only when penalty × speed fraction exceeds 1. For
        // example, penalty 1.5 at full speed gives 2 × (1 − 1.5) = −1, which the return below
        // clamps to 0.
        double equipment = hydrophoneRating * (1.0 - spec.Hydrophone.OwnSpeedPenalty * ownSpeedFraction);
        // Clamp the equipment factor at the floor: a penalty past full rating contributes nothing.
        return spec.Hydrophone.BaseRange * targetNoise * Math.Max(0.0, equipment);
    }

    /// <summary>
    /// The reported range is coarsened to the sonar's resolution: round
    /// <paramref name="distance"/> up to the next multiple of RangeResolution.
    /// </summary>
    /// <param name="distance">True distance to the target, ≥ 0.</param>
    /// <returns>The coarsened distance the sonar reports; 0 when distance is 0.</returns>
    public static double RoughRange(double distance, DetectionSpec spec)
        => Math.Ceiling(distance / spec.Hydrophone.RangeResolution) * spec.Hydrophone.RangeResolution;
}
