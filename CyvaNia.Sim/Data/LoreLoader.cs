using System.Collections.Generic;
using System.IO;
using System.Linq;
using YamlDotNet.Serialization;

namespace CyvaNia.Sim.Data;

/// <summary>
/// Parses and validates a lore menu entry (schema 1;
/// <c>data/lore/*.yaml</c>). Pure logic: YAML text in a
/// validated <see cref="LoreSpec"/> out — the caller reads the file and
/// hands the text here, so this library stays testable from
/// plain .NET. An authored file that fails a rule is rejected whole.
/// </summary>
public static class LoreLoader
{
    /// <summary>Schema revision this build understands.</summary>
    public const int SupportedSchema = 1;

    /// <summary>Id prefix every lore entry carries; the file name is the id
    /// with the prefix omitted.</summary>
    public const string IdPrefix = "lore_";

    /// <summary>Page index vocabulary; an entry's category is one
    /// of these.</summary>
    public static readonly string[] KnownCategories =
    {
        "faction", "vessel_class", "place", "event", "person", "technology"
    };

    /// <summary>Unlock rule vocabulary.</summary>
    public static readonly string[] KnownUnlocks = { "default", "late" };

    /// <summary>Reads and validates one lore-entry file; the id is
    /// <see cref="IdPrefix"/> plus the file name sans ".yaml".</summary>
    public static LoreSpec LoadFile(string path) =>
        Load(File.ReadAllText(path), Path.GetFileNameWithoutExtension(path));

    /// <summary>Parses lore-entry YAML, rejecting unknown keys at every
    /// level (the deserializer's default). <paramref name="fileId"/> is the
    /// logical id used in diagnostics and for the id/file-name check.</summary>
    public static LoreSpec Load(string yaml, string fileId)
    {
        var spec = DataYaml.Deserialize<LoreSpec>(yaml, fileId);
        Validate(spec, fileId);
        return spec;
    }

    private static void Validate(LoreSpec spec, string fileId)
    {
        // Schema first, so a file of another revision reports that instead of a field error.
        DataYaml.Require(fileId, spec.Schema == SupportedSchema,
            $"schema is {spec.Schema}; this build supports schema {SupportedSchema} only");
        // The file stem omits the prefix: a file "kraken.yaml" must carry id "lore_kraken".
        DataYaml.Require(fileId, spec.Id == IdPrefix + fileId,
            $"id '{spec.Id}' must be '{IdPrefix}{fileId}' (the file name is the id)");
        // A whitespace-only title is rejected; summary and body follow the same rule.
        DataYaml.Require(fileId, spec.Title?.Trim().Length > 0, "title is required");
        // Array Contains uses ordinal equality, so "Place" is rejected.
        DataYaml.Require(fileId, KnownCategories.Contains(spec.Category),
            $"category '{spec.Category}' is not one of: " +
            string.Join(", ", KnownCategories));
        // Unlock defaults to "default", so a file that omits it passes.
        DataYaml.Require(fileId, KnownUnlocks.Contains(spec.Unlock),
            $"unlock '{spec.Unlock}' is not one of: " + string.Join(", ", KnownUnlocks));
        DataYaml.Require(fileId, spec.Summary?.Trim().Length > 0, "summary is required");
        DataYaml.Require(fileId, spec.Body?.Trim().Length > 0, "body is required");
        // Tags are checked only for emptiness: a whitespace-only tag passes and repeats are
        // allowed.
        foreach (var tag in spec.Tags)
        {
            DataYaml.Require(fileId, !string.IsNullOrEmpty(tag), "tags must be non-empty strings");
        }

        // The default string comparer is ordinal; the second occurrence of a related id is the one
        // reported.
        var related = new HashSet<string>();
        // spec.Id has already been matched to the prefixed file id, so the self-reference check
        // compares against that.
        foreach (var reference in spec.Related)
        {
            DataYaml.Require(fileId, !string.IsNullOrEmpty(reference),
                "related ids must be non-empty strings");
            // Referenced ids are not checked against real entries.
            DataYaml.Require(fileId, reference != spec.Id,
                "an entry cannot list itself as related");
            DataYaml.Require(fileId, related.Add(reference),
                $"duplicate related id '{reference}'");
        }
    }
}

/// <summary>
/// The in-memory shape of a lore menu entry (<c>data/lore/*.yaml</c>,
/// schema 1). Mirrors the on-disk shape with snake_case property names
/// mapped by the deserializer.
/// </summary>
public sealed class LoreSpec
{
    /// <summary>Schema revision of this file; must equal
    /// <see cref="LoreLoader.SupportedSchema"/>.</summary>
    public int Schema { get; set; }

    /// <summary>Stable identifier — <see cref="LoreLoader.IdPrefix"/> plus
    /// the file name.</summary>
    public string Id { get; set; } = "";

    /// <summary>Display title for the detail pane.</summary>
    public string Title { get; set; } = "";

    /// <summary>Index category; one of
    /// <see cref="LoreLoader.KnownCategories"/>.</summary>
    public string Category { get; set; } = "";

    /// <summary>Search keywords.</summary>
    public List<string> Tags { get; set; } = new();

    /// <summary>Ids of related entries; unique, non-empty, and never the
    /// entry's own id.</summary>
    public List<string> Related { get; set; } = new();

    /// <summary>Unlock rule; one of <see cref="LoreLoader.KnownUnlocks"/>.
    /// Missing means <c>default</c>.</summary>
    public string Unlock { get; set; } = "default";

    /// <summary>One-paragraph summary.</summary>
    public string Summary { get; set; } = "";

    /// <summary>The readable detail-pane text; plain text with
    /// paragraph breaks.</summary>
    public string Body { get; set; } = "";

    /// <summary>True when <see cref="Unlock"/> is <c>default</c>.</summary>
    public bool IsDefaultUnlock => Unlock == "default";
}
