using CyvaNia.Sim.Data;

namespace CyvaNia.Sim.Detection;

/// <summary>
/// Line-of-sight and lookout detection. Visual is the fallback sense:
/// close, unmapped, and indifferent to weather and hydrophone upgrades. Everything here is
/// a pure function over plain numbers — no entity graph, no Godot types.
/// </summary>
public static class VisualDetection
{
    /// <summary>
    /// How conspicuous a target is to the eye: where it is and how fast it goes. The
    /// signature belongs to the target, not its observer, which is why it has no
    /// observer input.
    /// </summary>
    /// <param name="depth">Target depth in metres; 0 is surface.</param>
    /// <param name="periscopeDepth">Periscope raise depth in metres, or null if the target has no periscope.</param>
    /// <param name="speedFraction">Target speed as a fraction of max, ∈ [0, 1].</param>
    /// <returns>The target's visual signature, ≥ 0.</returns>
    public static double Signature(double depth, double? periscopeDepth, double speedFraction, DetectionSpec spec)
    {
        double exposure;
        // Any depth at or above 0.1 m, including a negative one, counts as surfaced and takes full
        // exposure.
        if (depth <= 0.1)
        {
            exposure = 1.0;                       // on the surface
        }
        else if (periscopeDepth is double ps && depth <= ps + 2.0)
        {
            // The periscope band reaches 2 m below the raise depth. A target with a null periscope
            // depth falls through to the 0 return.
            exposure = spec.Visual.PeriscopeExposure;       // at periscope depth
        }
        else
        {
            // A zero signature makes DetectionRange zero as well, because the signature multiplies
            // the range.
            return 0.0;                                     // otherwise below eyesight
        }

        // Example: exposure 1, WakeSpeedBonus 0.5 and full speed give 1 × 1.5 = 1.5. A stopped
        // target keeps the bare exposure.
        return exposure * (1.0 + spec.Visual.WakeSpeedBonus * speedFraction);
    }

    /// <summary>
    /// Detection range: the observer's lookout and the target's signature push the base
    /// range out; the sea state drags it back. With signature 0 the range is 0 — nothing
    /// to see, provided the sea-state factor is positive (the config invariant).
    /// </summary>
    /// <param name="lookout">Observer lookout rating, ≥ 0.</param>
    /// <param name="signature">Target visual signature, ≥ 0 (from <see cref="Signature"/>).</param>
    /// <param name="seaState">Sea state multiplier, ≥ 1.</param>
    /// <param name="spec">The detection tuning, loaded once at startup.</param>
    /// <returns>Visual detection range in metres, ≥ 0.</returns>
    public static double DetectionRange(double lookout, double signature, DetectionSpec spec, double seaState = 1.0)
        => spec.Visual.BaseRange * signature * lookout / (spec.Visual.SeaStateFactor * seaState);
}
