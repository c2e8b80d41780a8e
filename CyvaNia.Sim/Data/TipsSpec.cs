using System.Collections.Generic;

namespace CyvaNia.Sim.Data;

/// <summary>
/// The YAML shape of <c>data/tips.yaml</c>, schema v1 — the cockpit's contextual flavour
/// lines. Decoupled from the domain model, as every spec is.
/// </summary>
public sealed class TipsSpec
{
    /// <summary>From the top-level <c>schema:</c> key.</summary>
    public int Schema { get; set; }

    /// <summary>The tips themselves.</summary>
    public List<TipSpec> Tips { get; set; } = [];

    /// <summary>One tip: stable id, channel, unlock level, line.</summary>
    public sealed class TipSpec
    {
        /// <summary>Stable id, never changed once shipped.</summary>
        public string Id { get; set; } = "";

        /// <summary>The cockpit-voice channel it speaks on (helm, stealth, weapons, detection, survival, campaign, world).</summary>
        public string Category { get; set; } = "";

        /// <summary><c>default</c>, or <c>late</c> for a tip that only unlocks later.</summary>
        public string Unlock { get; set; } = "default";

        /// <summary>The displayed line.</summary>
        public string Text { get; set; } = "";
    }
}
