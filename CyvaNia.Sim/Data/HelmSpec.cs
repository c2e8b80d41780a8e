using System.Collections.Generic;
using YamlDotNet.Serialization;

namespace CyvaNia.Sim.Data;

/// <summary>
/// The in-memory shape of one helm file (<c>data/helm.yaml</c>):
/// the helm-assist presets the station bar's assist
/// control cycles, plus the default rung. Mirrors the on-disk shape with
/// snake_case property names mapped by the deserializer.
/// </summary>
public sealed class HelmSpec
{
    /// <summary>Schema revision of this file; must equal
    /// <see cref="HelmLoader.SupportedSchema"/>.</summary>
    public int Schema { get; set; }

    /// <summary>The assist block — the helm-assist presets and their factors.</summary>
    public AssistSpec Assist { get; set; } = new();

    /// <summary>Named assist preset set and the default rung — the presets
    /// are cycled in file order.
    /// </summary>
    public sealed class AssistSpec
    {
        /// <summary>Preset id the ladder opens on. Must name one of
        /// <see cref="Presets"/>' ids; the loader rejects a dangling
        /// reference.</summary>
        public string Default { get; set; } = "";

        /// <summary>The presets in cycle order:
        /// the first entry MUST be the off rung — factor exactly
        /// <see cref="HelmLoader.OffFactor"/> — so the player can
        /// always get back to off; the loader rejects a first entry that is
        /// not.</summary>
        public List<PresetSpec> Presets { get; set; } = new();
    }

    /// <summary>One rung of the station bar's assist cycle.</summary>
    public sealed class PresetSpec
    {
        /// <summary>Stable identifier — unique across the whole file and
        /// never empty.
        /// </summary>
        public string Id { get; set; } = "";

        /// <summary>The station-bar wording for this rung — nonempty.</summary>
        public string Label { get; set; } = "";

        /// <summary>The assist multiplier, a finite value > 0 and at most
        /// <see cref="HelmLoader.MaxFactor"/>.</summary>
        public double Factor { get; set; }
    }
}
