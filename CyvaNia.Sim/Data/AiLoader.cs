/*
 * Turns an AI personality YAML into an AiSpec and validates each of its three sections (escort,
 * convoy, torpedo run) against fixed ranges before returning it. LoadFile reads the file and uses
 * its name without the extension as the id. Load deserializes through DataYaml and passes that id
 * to every DataYaml.Require check, so each message names the file.
 */
using System.IO;

namespace CyvaNia.Sim.Data;

/// <summary>Loads and validates an AI personality spec (<c>data/ai/*.yaml</c>) — the shared
/// per-type tuning for every ship/aircraft <c>ai</c> component that names it.</summary>
public static class AiLoader
{
    /// <summary>The only AI personality schema this build understands.</summary>
    public const int SupportedSchema = 1;

    /// <summary>
    /// For example, "data/ai/destroyer.yaml" yields the id "destroyer".
    /// </summary>
    public static AiSpec LoadFile(string path)
        => Load(File.ReadAllText(path), Path.GetFileNameWithoutExtension(path));

    public static AiSpec Load(string yaml, string id)
    {
        AiSpec ai = DataYaml.Deserialize<AiSpec>(yaml, id);
        // The schema must equal 1 exactly, so neither older nor newer files are accepted.
        DataYaml.Require(id, ai.Schema == SupportedSchema, $"schema is {ai.Schema}; this build supports schema {SupportedSchema} only");

        // ScreenDistance is not range-checked here; it keeps its 750 default unless the YAML sets
        // it.
        AiSpec.EscortSpec e = ai.Escort;
        // Speed fractions are in (0, 1], so 0.5 and 1.0 pass while 0 and 1.2 fail; a NaN fails
        // every comparison and is rejected too.
        DataYaml.Require(id, e.PatrolSpeed > 0 && e.PatrolSpeed <= 1, "escort.patrol_speed must be in (0, 1]");
        DataYaml.Require(id, e.InvestigateSpeed > 0 && e.InvestigateSpeed <= 1, "escort.investigate_speed must be in (0, 1]");
        DataYaml.Require(id, e.AttackSpeed > 0 && e.AttackSpeed <= 1, "escort.attack_speed must be in (0, 1]");
        DataYaml.Require(id, e.PingInterval > 0, "escort.ping_interval must be > 0");
        DataYaml.Require(id, e.PingRange > 0, "escort.ping_range must be > 0");
        DataYaml.Require(id, e.DropRange > 0, "escort.drop_range must be > 0");
        DataYaml.Require(id, e.GiveUpSeconds > 0, "escort.give_up_seconds must be > 0");

        AiSpec.ConvoySpec c = ai.Convoy;
        DataYaml.Require(id, c.CruiseSpeed > 0 && c.CruiseSpeed <= 1, "convoy.cruise_speed must be in (0, 1]");
        // Zero is allowed, so a convoy may sail a straight course; 1.2 itself is rejected.
        DataYaml.Require(id, c.ZigzagAngle >= 0 && c.ZigzagAngle < 1.2, "convoy.zigzag_angle must be in [0, 1.2)");
        DataYaml.Require(id, c.ZigzagPeriod > 0, "convoy.zigzag_period must be > 0");
        DataYaml.Require(id, c.ArrivalRadius > 0, "convoy.arrival_radius must be > 0");
        DataYaml.Require(id, c.PanicRadius > 0, "convoy.panic_radius must be > 0");
        DataYaml.Require(id, c.ScatterSpeed > 0 && c.ScatterSpeed <= 1, "convoy.scatter_speed must be in (0, 1]");
        DataYaml.Require(id, c.ScatterSeconds > 0, "convoy.scatter_seconds must be > 0");

        AiSpec.TorpedoRunSpec t = ai.TorpedoRun;
        DataYaml.Require(id, t.PatrolSpeed > 0 && t.PatrolSpeed <= 1, "torpedo_run.patrol_speed must be in (0, 1]");
        DataYaml.Require(id, t.ApproachSpeed > 0 && t.ApproachSpeed <= 1, "torpedo_run.approach_speed must be in (0, 1]");
        DataYaml.Require(id, t.BreakoffSpeed > 0 && t.BreakoffSpeed <= 1, "torpedo_run.breakoff_speed must be in (0, 1]");
        DataYaml.Require(id, t.SearchRange > 0, "torpedo_run.search_range must be > 0");
        DataYaml.Require(id, t.LaunchRange > 0, "torpedo_run.launch_range must be > 0");
        // This check and the one on point_blank_range together enforce PointBlankRange ≤
        // LaunchRange ≤ SearchRange; the defaults 350 ≤ 1200 ≤ 6000 satisfy it.
        DataYaml.Require(id, t.LaunchRange <= t.SearchRange, "torpedo_run.launch_range must not exceed torpedo_run.search_range");
        // The launch arc is a half-angle strictly between 0 and π radians; the default is 0.6.
        DataYaml.Require(id, t.LaunchArc > 0 && t.LaunchArc < Math.PI, "torpedo_run.launch_arc must be in (0, π)");
        DataYaml.Require(id, t.PointBlankRange >= 0 && t.PointBlankRange < double.MaxValue, "torpedo_run.point_blank_range must be >= 0");
        DataYaml.Require(id, t.PointBlankRange <= t.LaunchRange, "torpedo_run.point_blank_range must not exceed torpedo_run.launch_range");
        // SpreadCount is an integer, so at least one torpedo per launch is required.
        DataYaml.Require(id, t.SpreadCount > 0, "torpedo_run.spread_count must be > 0");
        DataYaml.Require(id, t.SpreadAngle >= 0 && t.SpreadAngle < 1.2, "torpedo_run.spread_angle must be in [0, 1.2)");
        DataYaml.Require(id, t.BreakoffSeconds > 0, "torpedo_run.breakoff_seconds must be > 0");
        DataYaml.Require(id, t.HarassStandoff > 0 && t.HarassStandoff <= 1, "torpedo_run.harass_standoff must be in (0, 1]");
        // The same deserialized instance is returned once every check has passed.
        return ai;
    }
}
