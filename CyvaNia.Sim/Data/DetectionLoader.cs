using System.IO;
using YamlDotNet.Serialization;

namespace CyvaNia.Sim.Data;

/// <summary>
/// Parses and validates a detection calibration file (schema 1;
/// <c>data/detection.yaml</c>). Pure logic: YAML text in
/// a validated <see cref="DetectionSpec"/> out — the caller reads the file
/// and hands the text here, so this library stays testable from
/// plain .NET.
/// <para>
/// Rejected forms:
/// <list type="bullet">
/// <item>a file whose top-level <c>schema</c> is not 1</item>
/// <item>a magnitude outside its documented range (e.g. an exposure fraction
///       outside (0, 1), a non-positive range resolution, or a non-positive
///       tracking rate)</item>
/// </list>
/// A rejected file is reported with the file's identity.
/// </para>
/// </summary>
public static class DetectionLoader
{
    /// <summary>Schema revision this build understands.</summary>
    public const int SupportedSchema = 1;

    /// <summary>Reads and validates one detection file from disk.</summary>
    public static DetectionSpec LoadFile(string path) =>
        Load(File.ReadAllText(path), Path.GetFileNameWithoutExtension(path));

    /// <summary>
    /// Parses and validates detection-calibration YAML. Unknown keys are rejected at
    /// every level (the deserializer's default). <paramref name="id"/> feeds
    /// diagnostics only. Throws <see cref="DataException"/> on a malformed,
    /// non-schema-1 or invalid file.
    /// </summary>
    public static DetectionSpec Load(string yaml, string id)
    {
        var spec = DataYaml.Deserialize<DetectionSpec>(yaml, id);
        // NaN fails every comparison below, so a .nan value is rejected wherever it appears.
        DataYaml.Require(id, spec.Schema == SupportedSchema,
            $"schema is {spec.Schema}; this build supports schema {SupportedSchema} only");

        // Visual
        DataYaml.Require(id, spec.Visual.BaseRange > 0, "visual.base_range must be > 0");
        // Open interval: both 0 and 1 are rejected.
        DataYaml.Require(id, spec.Visual.PeriscopeExposure > 0 && spec.Visual.PeriscopeExposure < 1,
            "visual.periscope_exposure must be in (0, 1)");
        // Absent keys read as 0. That passes here, but base_range, range_resolution and both
        // tracking rates then fail their > 0 checks, so those must be authored.
        DataYaml.Require(id, spec.Visual.WakeSpeedBonus >= 0,
            "visual.wake_speed_bonus must be >= 0");
        // An absent sea_state_factor keeps its default 1.0 and passes.
        DataYaml.Require(id, spec.Visual.SeaStateFactor > 0,
            "visual.sea_state_factor must be > 0");

        DataYaml.Require(id, spec.Hydrophone.BaseRange > 0, "hydrophone.base_range must be > 0");
        // Half-open: 0 is allowed and 1 is not.
        DataYaml.Require(id, spec.Hydrophone.OwnSpeedPenalty >= 0
            && spec.Hydrophone.OwnSpeedPenalty < 1,
            "hydrophone.own_speed_penalty must be in [0, 1)");
        DataYaml.Require(id, spec.Hydrophone.RangeResolution > 0,
            "hydrophone.range_resolution must be > 0");

        // Tracking
        DataYaml.Require(id, spec.Tracking.AccumulationRate > 0,
            "tracking.accumulation_rate must be > 0");
        DataYaml.Require(id, spec.Tracking.DecayRate > 0,
            "tracking.decay_rate must be > 0");
        // Open interval, as for periscope_exposure.
        DataYaml.Require(id, spec.Tracking.SuspectedThreshold > 0
            && spec.Tracking.SuspectedThreshold < 1,
            "tracking.suspected_threshold must be in (0, 1)");

        return spec;
    }
}
