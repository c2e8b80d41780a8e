namespace CyvaNia.Sim.Data;

/// <summary>AI personality tuning (<c>data/ai/*.yaml</c>) — shared, per-type: every
/// ship/aircraft/sub block whose <c>ai</c> component names an id in this file
/// drives itself with these numbers; no per-instance copies (mirrors hull/ship tuning).</summary>
public sealed class AiSpec
{
    /// <summary>
    /// Must equal AiLoader.SupportedSchema. A missing key reads 0, which that check refuses.
    /// </summary>
    public int Schema { get; set; }
    /// <summary>
    /// The new() default means a missing escort section still yields an object. Its zeroed fields
    /// then fail the loader's &gt; 0 checks.
    /// </summary>
    public EscortSpec Escort { get; set; } = new();
    /// <summary>
    /// A missing convoy section behaves the same way: every field reads 0 and fails its check.
    /// </summary>
    public ConvoySpec Convoy { get; set; } = new();
    /// <summary>
    /// A missing torpedo_run section keeps every property default. Those defaults pass the nesting
    /// checks, since 350 ≤ 1200 ≤ 6000.
    /// </summary>
    public TorpedoRunSpec TorpedoRun { get; set; } = new();

    /// <summary>Escort personality. Every field except <see cref="ScreenDistance"/>
    /// deserializes unset (0) — AiLoader.Load rejects anything non-positive rather
    /// than inventing a default.</summary>
    public sealed class EscortSpec
    {
        /// <summary>Screen offset from the flagship, metres (defaulted to 750 when unset).</summary>
        public double ScreenDistance { get; set; } = 750.0;
        /// <summary>
        /// This field and the next two are fractions of base speed in (0, 1].
        /// </summary>
        public double PatrolSpeed { get; set; }
        public double InvestigateSpeed { get; set; }
        public double AttackSpeed { get; set; }
        /// <summary>Seconds between active pings.</summary>
        public double PingInterval { get; set; }
        /// <summary>
        /// Required to be &gt; 0 at load.
        /// </summary>
        public double PingRange { get; set; }
        /// <summary>Depth charge drop radius, metres.</summary>
        public double DropRange { get; set; }
        /// <summary>Resume patrol after this many seconds without fresh detections.</summary>
        public double GiveUpSeconds { get; set; }
    }

    /// <summary>Convoy personality — a merchant holds station, zigzags to spoil torpedo
    /// firing solutions, and scatters when threatened. Mirrors EscortSpec above: every
    /// field deserializes unset (0) and AiLoader.Load rejects anything non-positive
    /// rather than inventing a default.</summary>
    public sealed class ConvoySpec
    {
        /// <summary>Fraction of base speed while holding station.</summary>
        public double CruiseSpeed { get; set; }
        /// <summary>Amplitude, radians — the course swings ±this from base heading during
        /// a leg; must stay below 1.2 rad.</summary>
        public double ZigzagAngle { get; set; }
        /// <summary>Seconds per full port-starboard cycle.</summary>
        public double ZigzagPeriod { get; set; }
        /// <summary>Metres within which an off-station convoy ship counts as home.</summary>
        public double ArrivalRadius { get; set; }
        /// <summary>Metres an escort must come within of a merchant to set it panicking.</summary>
        public double PanicRadius { get; set; }
        /// <summary>Fraction of base speed while panicking.</summary>
        public double ScatterSpeed { get; set; }
        /// <summary>Seconds of panic after the escort moves away before station resumes.</summary>
        public double ScatterSeconds { get; set; }
    }

    /// <summary>Torpedo-run submarine personality: stalk a surface contact,
    /// sprint to range, launch a spread oriented along the heading, then break off. Every
    /// field has a default at the property; AiLoader.Load still rejects out-of-range
    /// values.</summary>
    public sealed class TorpedoRunSpec
    {
        /// <summary>Fraction of base speed while drifting toward the launch area.</summary>
        public double PatrolSpeed { get; set; } = 0.4;
        /// <summary>Fraction of base speed for the approach to launch range (the sprint).</summary>
        public double ApproachSpeed { get; set; } = 1.0;
        /// <summary>Metres — a contact must come within this distance of the sub for the
        /// opening leg to turn into an approach.</summary>
        public double SearchRange { get; set; } = 6000.0;
        /// <summary>Metres — the launch envelope; must not exceed <see cref="SearchRange"/>.</summary>
        public double LaunchRange { get; set; } = 1200.0;
        /// <summary>Radians — half-angle between heading and bearing-to-target the sub must be
        /// within to launch (small value = nearly dead ahead, so the spread along the heading
        /// spans the wedge toward the target).</summary>
        public double LaunchArc { get; set; } = 0.6;
        /// <summary>Metres — a standoff inside <see cref="LaunchRange"/>; must not exceed it.</summary>
        public double PointBlankRange { get; set; } = 350.0;
        /// <summary>Torpedoes fired per launch (two per launch).</summary>
        public int SpreadCount { get; set; } = 2;
        /// <summary>Radians — lateral angle between adjacent spread torpedoes.</summary>
        public double SpreadAngle { get; set; } = 0.035;
        /// <summary>Speed fraction for diving + fleeing after a launch.</summary>
        public double BreakoffSpeed { get; set; } = 1.0;
        /// <summary>Seconds to hold the breakoff after the launch before acquiring again.</summary>
        public double BreakoffSeconds { get; set; } = 45.0;
        /// <summary>Standoff fraction of SearchRange kept while stalking, ∈ (0, 1].</summary>
        public double HarassStandoff { get; set; } = 0.5;
    }
}
