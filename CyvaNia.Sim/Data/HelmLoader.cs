using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using YamlDotNet.Serialization;

namespace CyvaNia.Sim.Data;

/// <summary>
/// Parses and validates the authored helm file (schema 1; the
/// authored numbers live in <c>data/helm.yaml</c>). Pure
/// logic: YAML text in a validated <see cref="HelmSpec"/> out — the caller
/// reads the file and hands the text here, so this library stays testable
/// from plain .NET.
/// </summary>
public static class HelmLoader
{
    /// <summary>Schema revision this build understands.</summary>
    public const int SupportedSchema = 1;

    /// <summary>The off rung's factor: the assist is inert. The
    /// loader REQUIRES the first preset (the off rung) to carry exactly this
    /// factor. A bit-exact equality check, which is why the files carry the
    /// literal <c>1.0</c>, not something close to it.
    /// </summary>
    public const double OffFactor = 1.0;

    /// <summary>Sanity ceiling on an authored assist factor.
    /// A multiplier this large snaps the rudder to the ordered heading within
    /// one tick, so beyond it the file is a typo for something else.
    /// </summary>
    public const double MaxFactor = 4.0;

    /// <summary>Reads and validates one helm file from disk.</summary>
    public static HelmSpec LoadFile(string path) =>
        Load(File.ReadAllText(path), Path.GetFileNameWithoutExtension(path));

    /// <summary>
    /// Parses and validates helm YAML. Unknown keys are rejected at every
    /// level (the deserializer's default).
    /// <paramref name="id"/> feeds diagnostics only. Throws
    /// <see cref="DataException"/> on malformed YAML, a non-schema-1 file, a
    /// bad ladder, or a <c>default</c> naming no preset.
    /// </summary>
    public static HelmSpec Load(string yaml, string id)
    {
        var spec = DataYaml.Deserialize<HelmSpec>(yaml, id);
        Validate(spec, id);
        return spec;
    }

    /// <summary>The preset's factor for a preset named by id; an unknown id
    /// yields <see cref="OffFactor"/>. Throws <see cref="ArgumentNullException"/>
    /// on a null spec.
    /// </summary>
    public static double FactorFor(HelmSpec spec, string presetId)
    {
        ArgumentNullException.ThrowIfNull(spec);
        foreach (var preset in spec.Assist.Presets)
        {
            // Ordinal, case-sensitive match. After validation ids are unique, so at most one
            // preset matches.
            if (preset.Id == presetId)
            {
                return preset.Factor;
            }
        }

        // An id matching no preset gives the inert factor rather than an error.
        return OffFactor;
    }

    /// <summary>The cycle order's integrity:
    /// a schema-1 file; a non-empty ladder starting at the off rung (factor
    /// exactly <see cref="OffFactor"/>); unique non-empty ids; non-empty labels;
    /// factors finite, > 0 and at most <see cref="MaxFactor"/>; and
    /// <c>default</c> naming an authored id.</summary>
    private static void Validate(HelmSpec spec, string id)
    {
        DataYaml.Require(id, spec.Schema == SupportedSchema,
            $"schema is {spec.Schema}; this build supports schema {SupportedSchema} only");

        var presets = spec.Assist.Presets;
        // Must come before presets[0]: Require throws, so an empty list never reaches the index.
        DataYaml.Require(id, presets.Count > 0,
            "assist.presets: at least one preset is required");
        // Exact double equality: 1.0 passes and 0.9999999 fails. A NaN first factor also fails
        // here.
        DataYaml.Require(id, presets[0].Factor == OffFactor,
            $"assist.presets[0] must be the off rung (factor exactly {OffFactor}), got " +
            $"{presets[0].Factor} — the assist ships off and the player must be " +
            "able to get back to it from the same control");

        // The default string comparer is ordinal, so ids that differ only in case are distinct.
        var ids = new HashSet<string>();
        foreach (var preset in presets)
        {
            DataYaml.Require(id, preset.Id.Length > 0,
                "assist preset id is required");
            DataYaml.Require(id, ids.Add(preset.Id),
                $"duplicate assist preset id '{preset.Id}'");
            DataYaml.Require(id, preset.Label.Length > 0,
                $"assist preset '{preset.Id}' label is required");
            // Rejects NaN, both infinities, zero and negatives. The ceiling is checked separately
            // so the message names the bound that failed.
            DataYaml.Require(id,
                double.IsFinite(preset.Factor) && preset.Factor > 0,
                $"assist preset '{preset.Id}' factor must be a finite positive " +
                $"multiplier, got {preset.Factor}");
            DataYaml.Require(id, preset.Factor <= MaxFactor,
                $"assist preset '{preset.Id}' factor {preset.Factor} exceeds the " +
                $"sanity ceiling {MaxFactor} — a multiplier this large snaps the " +
                "rudder to the ordered heading within a tick");
        }

        // Runs after every id is known to be non-empty, so an absent default ("") always fails.
        // The message lists the ids that were authored.
        DataYaml.Require(id,
            presets.Any(preset => preset.Id == spec.Assist.Default),
            $"assist.default '{spec.Assist.Default}' is not one of the authored " +
            "presets: " + string.Join(", ", presets.Select(preset => preset.Id)));
    }
}
