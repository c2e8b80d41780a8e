using Godot;

namespace CyvaNia;

/// <summary>
/// The local player's persisted preferences: the paint-shop livery (pattern, colours,
/// insignia). It is DISPLAY CONFIG, never sim state; nothing here ever reaches the
/// sim, the loop, or a single hash byte.
/// </summary>
public static class Profile
{
    /// <summary>
    /// Stored under Godot's per-user data directory, not inside the project.
    /// </summary>
    private const string ConfigPath = "user://profile.cfg";

    // The pattern shaders that take an angle (6 pinstripe, 7 wide stripe, 9 tiger stripes).
    public static bool PatternHasSlant(int id) => id is 6 or 7 or 9;

    public static int PatternId { get; set; } = 0;
    public static float PatternAngle { get; set; } = 0f;

    // The livery scale; a loaded value is clamped to 0.25x–4x.
    public static float PatternScale { get; set; } = 1.0f;
    public static Color PrimaryColor { get; set; } = new Color(0.45f, 0.47f, 0.5f, 1f);
    public static Color SecondaryColor { get; set; } = new Color(0.85f, 0.45f, 0.1f, 1f);

    public static readonly string[] PatternNames =
        { "Plain", "Razzle-Dazzle", "Splinter", "Wave Bands", "Polka Dot", "Leopard Spots", "Pinstripe", "Wide Stripe", "Checkerboard", "Tiger Stripes", "False Bow Wave", "Waterline Band", "Counter-Shade" };

    public static int InsigniaId { get; set; } = 0;
    public static readonly string[] InsigniaNames = { "None", "Roundel", "Cross", "Chevron", "Star" };

    public static void Load()
    {
        var cfg = new ConfigFile();
        // A missing or unreadable file leaves every property at its current value, which on first
        // run is the defaults above.
        if (cfg.Load(ConfigPath) != Error.Ok) return;

        // Clamped so an out-of-range id cannot index past PatternNames: 20 loads as 12.
        PatternId = Mathf.Clamp((int)cfg.GetValue("livery", "pattern", 0), 0, PatternNames.Length - 1);
        PatternAngle = (float)cfg.GetValue("livery", "pattern_angle", 0f);
        // 10 loads as 4, and 0.1 loads as 0.25.
        PatternScale = Mathf.Clamp((float)cfg.GetValue("livery", "pattern_scale", 1f), 0.25f, 4f);
        // Fallback colours repeat the property defaults, so a missing key looks the same as a
        // fresh profile.
        PrimaryColor = (Color)cfg.GetValue("livery", "primary", new Color(0.45f, 0.47f, 0.5f, 1f));
        SecondaryColor = (Color)cfg.GetValue("livery", "secondary", new Color(0.85f, 0.45f, 0.1f, 1f));
        InsigniaId = Mathf.Clamp((int)cfg.GetValue("livery", "insignia", 0), 0, InsigniaNames.Length - 1);
    }
    public static void Save()
    {
        var cfg = new ConfigFile();
        // Section and key names must match Load exactly, or the value silently reverts to its
        // default on the next load.
        cfg.SetValue("livery", "pattern", PatternId);
        cfg.SetValue("livery", "pattern_angle", PatternAngle);
        cfg.SetValue("livery", "pattern_scale", PatternScale);
        cfg.SetValue("livery", "primary", PrimaryColor);
        cfg.SetValue("livery", "secondary", SecondaryColor);
        cfg.SetValue("livery", "insignia", InsigniaId);
        // A fresh ConfigFile is written, so any other section or key already in the file is
        // dropped.
        cfg.Save(ConfigPath);
    }

    public static void ApplyTo(Node3D vessel)
    {
        // Through the vessel's published methods: palette, then pattern, then insignia.
        vessel.Call("set_palette", PrimaryColor, SecondaryColor);
        vessel.Call("set_pattern", PatternId, PatternAngle, PatternScale);
        ApplyInsignia(vessel);

    }

    public static void ApplyInsignia(Node3D vessel)
    {
        // A vessel without DecalSlots gets no insignia and no error.
        var slots = vessel.GetNodeOrNull<Node3D>("DecalSlots");
        if (slots == null) return;
        foreach (var child in slots.GetChildren(false))
        {
            // Only Node3D children count as slots.
            if (child is not Node3D glyphSlot) continue;
            var stale = glyphSlot.GetNodeOrNull("Emblem");
            if (stale != null)
            {
                // Renamed so the new node can take the name at once: QueueFree only
                // frees the old one at end-of-frame.
                stale.Name = "EmblemStale";
                stale.QueueFree();
            }
            // Insignia 0 ("None") still removes any existing emblem above; it just adds no new
            // one.
            if (InsigniaId == 0) continue;
            var mat = new ShaderMaterial { Shader = GD.Load<Shader>("res://vessels/emblem.gdshader") };
            mat.SetShaderParameter("emblem_id", InsigniaId);
            mat.SetShaderParameter("color_a", SecondaryColor);
            mat.SetShaderParameter("color_b", new Color(0.92f, 0.92f, 0.9f, 1f)); // chalk-white field
            var emblem = new MeshInstance3D { Name = "Emblem" };
            // A 3 × 3 quad, placed 0.06 along the slot's local Z.
            emblem.Mesh = new QuadMesh { Size = new Vector2(3, 3) };
            emblem.MaterialOverride = mat;
            emblem.Position = new Vector3(0f, 0f, 0.06f);
            glyphSlot.AddChild(emblem);
        }
    }
}
