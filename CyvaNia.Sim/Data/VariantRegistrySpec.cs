using System.Collections.Generic;

namespace CyvaNia.Sim.Data;

/// <summary>
/// The YAML shape of the data-driven variant registry, <c>data/variants.yaml</c> —
/// the record of what is a selectable comparison and what each option names.
/// </summary>
public sealed class VariantRegistrySpec
{
    /// <summary>From the top-level <c>schema:</c> key.</summary>
    public int Schema { get; set; }

    /// <summary>Every comparison domain, in authored order.</summary>
    public List<DomainSpec> Domains { get; set; } = [];

    /// <summary>A comparison axis and the options it selects between.</summary>
    public sealed class DomainSpec
    {
        /// <summary>Stable id, kind first (<c>balance/…</c>, <c>model/…</c>, <c>feature/…</c>).</summary>
        public string Id { get; set; } = "";

        /// <summary><c>balance</c>, <c>model</c> or <c>feature</c>; the id's first segment.</summary>
        public string Kind { get; set; } = "";

        /// <summary>Optional human-readable description.</summary>
        public string? Description { get; set; }

        /// <summary>The option a session runs by default, by name; must name a declared version.</summary>
        public string Default { get; set; } = "";

        /// <summary>Every option this axis offers, in the order it is offered.</summary>
        public List<VersionSpec> Versions { get; set; } = [];
    }

    /// <summary>One option of an axis.</summary>
    public sealed class VersionSpec
    {
        /// <summary>Stable identity.</summary>
        public string Name { get; set; } = "";

        /// <summary>Optional human-readable description.</summary>
        public string? Description { get; set; }

        /// <summary>
        /// Optional artifact reference. Absent means no reference; present but empty is
        /// rejected at load.
        /// </summary>
        public string? Ref { get; set; }
    }
}
