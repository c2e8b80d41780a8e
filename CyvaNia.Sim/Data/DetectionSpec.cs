namespace CyvaNia.Sim.Data;

/// <summary>
/// The in-memory shape of a detection calibration file (<c>data/detection.yaml</c>,
/// schema 1): the visual and passive picture's values plus
/// the contact log's evidence tuning. Mirrors the on-disk shape
/// with snake_case property names mapped by the deserializer.
/// <para>
/// ONE schema-1 type for the visual / hydrophone and tracking sections: they
/// calibrate two halves of one detection picture, and a shared type is the
/// simpler contract.
/// </para>
/// </summary>
public sealed class DetectionSpec
{
    /// <summary>Schema revision of this file; must equal
    /// <see cref="DetectionLoader.SupportedSchema"/>.</summary>
    public int Schema { get; set; }

    // ---- Visual ----

    public VisualSpec Visual { get; set; } = new();

    // ---- Hydrophone ----

    public HydrophoneSpec Hydrophone { get; set; } = new();

    // ---- Tracking ----

    public TrackingSpec Tracking { get; set; } = new();

    /// <summary>
    /// Contact tracking: evidence rates and the verdict threshold.
    /// </summary>
    public sealed class TrackingSpec
    {
        /// <summary>Evidence per second while a contact is corroborated.</summary>
        public double AccumulationRate { get; set; }

        /// <summary>Evidence lost per second of silence.</summary>
        public double DecayRate { get; set; }

        /// <summary>Evidence at which a contact is promoted SUSPECTED —
        /// inside (0, 1).</summary>
        public double SuspectedThreshold { get; set; }
    }

    /// Visual contact acquisition.
    public sealed class VisualSpec
    {
        /// <summary>Baseline visual range in meters, > 0.</summary>
        public double BaseRange { get; set; }

        /// <summary>Periscope-depth multiplier inside (0, 1).</summary>
        public double PeriscopeExposure { get; set; }

        /// <summary>Wake detectability bonus, >= 0.</summary>
        public double WakeSpeedBonus { get; set; }

        /// <summary>Sea-state factor, > 0; 1.0 when not authored.</summary>
        public double SeaStateFactor { get; set; } = 1.0;
    }

    /// <summary>Passive-acoustic contact acquisition.</summary>
    public sealed class HydrophoneSpec
    {
        /// <summary>Baseline hydrophone range in meters, > 0.</summary>
        public double BaseRange { get; set; }

        /// <summary>Own-speed penalty, a fraction inside [0, 1).</summary>
        public double OwnSpeedPenalty { get; set; }

        /// <summary>Range resolution, > 0.</summary>
        public double RangeResolution { get; set; }
    }
}
