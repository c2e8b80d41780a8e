using System;
using System.IO;
using System.Linq;

namespace CyvaNia.Sim.Data;

/// <summary>Loads the variant registry, <c>data/variants.yaml</c>.</summary>
public static class VariantRegistry
{
    /// <summary>The schema this loader understands.</summary>
    public const int SupportedSchema = 1;

    /// <summary>Loads and validates the registry from a file.</summary>
    public static VariantRegistrySpec LoadFile(string path) =>
        Load(File.ReadAllText(path), Path.GetFileNameWithoutExtension(path));

    /// <summary>Validates a registry document.</summary>
    /// <exception cref="DataException">Bad schema, empty/duplicate/unknown domain, empty/duplicate version, or an unresolvable default.</exception>
    public static VariantRegistrySpec Load(string yaml, string id)
    {
        var spec = DataYaml.Deserialize<VariantRegistrySpec>(yaml, id);
        Validate(spec, id);
        return spec;
    }

    /// <summary>
    /// Rules are checked in order, and the first failure throws, so only one problem is reported
    /// per load.
    /// </summary>
    private static void Validate(VariantRegistrySpec spec, string id)
    {
        DataYaml.Require(id, spec.Schema == SupportedSchema,
            $"schema is {spec.Schema}; this build supports schema {SupportedSchema} only");
        // An empty registry is always a mistake.
        DataYaml.Require(id, spec.Domains.Count > 0, "at least one domain is required");

        // Ids are compared ordinally, so ids differing only in case count as distinct domains.
        var domainIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var d in spec.Domains)
        {
            DataYaml.Require(id, d.Id.Length > 0, "domain id is required");
            DataYaml.Require(id, domainIds.Add(d.Id), $"duplicate domain id '{d.Id}'");
            // Kind is checked before the id prefix. With kind "model", the id "model/hull" passes,
            // while "model" alone or "models/hull" fails for lacking "model/".
            DataYaml.Require(id, KnownKinds.Contains(d.Kind),
                $"domain '{d.Id}': kind '{d.Kind}' is not one of: {string.Join(", ", KnownKinds)}");
            // A mismatch is caught at load rather than when something finally reads it.
            DataYaml.Require(id, d.Id.StartsWith(d.Kind + "/", StringComparison.Ordinal),
                $"domain '{d.Id}': id must start with '{d.Kind}/' to match its kind");
            // A domain with no versions could never resolve its default, so it is rejected here.
            DataYaml.Require(id, d.Versions.Count > 0, $"domain '{d.Id}': at least one version is required");

            // Version names only need to be unique within their domain; two domains may reuse a
            // name.
            var versionNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (var v in d.Versions)
            {
                DataYaml.Require(id, v.Name.Length > 0, $"domain '{d.Id}': every version needs a name");
                DataYaml.Require(id, versionNames.Add(v.Name),
                    $"domain '{d.Id}': duplicate version name '{v.Name}'");
                // Declared-but-empty is rejected rather than read as absent.
                DataYaml.Require(id, v.Ref is not { Length: 0 },
                    $"domain '{d.Id}': version '{v.Name}' ref is present but empty");
            }

            // The default must name a declared version.
            DataYaml.Require(id, d.Default.Length > 0, $"domain '{d.Id}': default is required");
            // The default is checked after every version is collected, so it may name a version in
            // any position.
            DataYaml.Require(id, versionNames.Contains(d.Default),
                $"domain '{d.Id}': default '{d.Default}' names no declared version");
        }
    }

    /// <summary>The recognised domain kinds.</summary>
    public static readonly string[] KnownKinds = ["balance", "model", "feature"];
}
