using System;
using System.Globalization;
using System.Text;

namespace CyvaNia.Sim.Data;

/// <summary>
/// Serialises the editor's <see cref="MissionSpec"/> back to the same flat,
/// hand-authored YAML subset the loader reads — so a saved scenario is just
/// another readable mission file, not an opaque blob. This is an emitter, not
/// a round-tripper: comments in a loaded file are not preserved.
/// </summary>
public static class MissionWriter
{
    /// <summary>
    /// Serialises and then re-loads the result through the real
    /// <see cref="MissionLoader"/>, throwing <see cref="DataException"/> if the
    /// loader would reject it. Guards against the editor producing a file it
    /// could never read back. Given <paramref name="biomes"/>, the biome is checked too.
    /// </summary>
    public static string WriteValidated(MissionSpec mission, IReadOnlyDictionary<string, BiomeSpec>? biomes = null)
    {
        // The returned text is exactly the text checked below. The loaded result is discarded, so
        // only the throw matters, and an empty id is reported under the name "unsaved".
        var yaml = Write(mission);
        // Re-load through the real loader so an invalid result throws here.
        MissionLoader.Load(yaml, mission.Id.Length > 0 ? mission.Id : "unsaved", null, biomes);
        return yaml;
    }

    /// <summary>Serialises a mission to loader-compatible YAML.</summary>
    public static string Write(MissionSpec mission)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"schema: {mission.Schema}");
        sb.AppendLine($"display_name: {Q(mission.DisplayName)}"); // quoted: may contain spaces

        // Emitted only where a mission overrides its default category, so an
        // ordinary scenario stays lean.
        if (mission.Category != "scenario")
        {
            sb.AppendLine($"category: {mission.Category}");
        }

        // A null or empty legend is left out entirely rather than written as "[]".
        if (mission.Legend is { Count: > 0 })
        {
            sb.AppendLine($"legend: [{string.Join(", ", mission.Legend)}]");
        }

        if (mission.Briefing is { Length: > 0 })
        {
            sb.AppendLine("briefing: |");
            // TrimEnd drops trailing blank lines so the literal block ends on text. Each line is
            // indented two spaces to stay inside the "|" block.
            foreach (var line in mission.Briefing.TrimEnd().Split('\n'))
            {
                sb.AppendLine($"  {line}");
            }
        }

        sb.AppendLine("map:");
        sb.AppendLine($"  size: {N(mission.Map.Size)}");
        sb.AppendLine($"  sea_state: {N(mission.Map.SeaState)}");
        if (mission.Map.WindFrom is { } wind)
        {
            sb.AppendLine($"  wind_from: {N(wind)}");
        }

        if (mission.Map.Props is { Count: > 0 } props)
        {
            sb.AppendLine("  props:");
            foreach (var p in props)
            {
                // Scale is only written when it deviates from the authored default of
                // 1.0, keeping ordinary (unscaled) missions lean.
                var scaleField = Math.Abs(p.Scale - 1.0) > 1e-9
                    ? ", scale: " + N(p.Scale)
                    : "";
                // The 1e-9 tolerance and N's rounding differ: a scale of 1.0004 passes the test
                // yet prints as "1".
                sb.AppendLine(
                    $"    - {{ type: {p.Type}, x: {N(p.X)}, y: {N(p.Y)}{scaleField} }}");
            }
        }

        if (mission.Map.NavPoints is { Count: > 0 } nav)
        {
            sb.AppendLine("  nav_points:");
            foreach (var n in nav)
            {
                sb.AppendLine($"    - {{ name: {n.Name}, x: {N(n.X)}, y: {N(n.Y)} }}");
            }
        }

        if (mission.Map.Terrain is { Count: > 0 } terrain)
        {
            sb.AppendLine("  terrain:");
            foreach (var t in terrain)
            {
                sb.AppendLine(
                    $"    - {{ x: {N(t.X)}, y: {N(t.Y)}, radius: {N(t.Radius)}, height: {N(t.Height)} }}");
            }
        }

        if (mission.Map.TerrainGen is { } gen)
        {
            sb.AppendLine("  terrain_gen:");
            sb.AppendLine($"    seed: {gen.Seed}");
            sb.AppendLine($"    biome: {gen.Biome}");
            // Every param is written: the loader fills an omitted key from the biome, whose default
            // need not be the value held here.
            sb.AppendLine("    params:");
            void Emit(string key, double value) => sb.AppendLine($"      {key}: {N(value)}");
            Emit("center_x", gen.Params.CenterX);
            Emit("center_y", gen.Params.CenterY);
            Emit("radius", gen.Params.Radius);
            Emit("peak", gen.Params.Peak);
            Emit("detail", gen.Params.Detail);
            Emit("noise_scale", gen.Params.NoiseScale);
            Emit("octaves", gen.Params.Octaves);
            Emit("shelf_depth", gen.Params.ShelfDepth);
            Emit("shelf_width", gen.Params.ShelfWidth);
            Emit("sea_depth", gen.Params.SeaDepth);
            Emit("rocks", gen.Params.Rocks);
            Emit("flora", gen.Params.Flora);
            Emit("caldera_depth", gen.Params.CalderaDepth);
            if (gen.Pads is { Count: > 0 } pads)
            {
                sb.AppendLine("    pads:");
                foreach (var p in pads)
                {
                    // A pad height of exactly 2.0 is written with no height key, like the other
                    // omitted defaults here.
                    var heightField = p.Height != 2.0 ? ", height: " + N(p.Height) : "";
                    sb.AppendLine($"      - {{ x: {N(p.X)}, y: {N(p.Y)}, radius: {N(p.Radius)}{heightField} }}");
                }
            }
        }

        // Exactly one of the two player shapes is written. A non-null Players list selects the
        // "players:" block even when it is empty, and the single "player:" block is then never
        // emitted.
        if (mission.Players is not null)
        {
            sb.AppendLine("players:");
            foreach (var p in mission.Players)
            {
                WritePlayer(sb, p);
            }
        }
        else
        {
            sb.AppendLine("player:");
            sb.AppendLine($"  vessel: {mission.Player.Vessel}");
            if (mission.Player.At is { Length: > 0 })
            {
                sb.AppendLine($"  at: {mission.Player.At}");
            }

            sb.AppendLine($"  x: {N(mission.Player.X)}");
            sb.AppendLine($"  y: {N(mission.Player.Y)}");
            sb.AppendLine($"  heading: {N(mission.Player.Heading)}");
            // Default side 0 is omitted.
            if (mission.Player.Side != 0)
            {
                sb.AppendLine($"  side: {mission.Player.Side}");
            }

            if (mission.Player.Choices is { Count: > 0 } choices)
            {
                sb.AppendLine($"  choices: [{string.Join(", ", choices)}]");
            }
        }

        // An empty list is written as "spawns: []" so the key still holds an empty list; a bare
        // "spawns:" with no entries would read back as null in YAML.
        sb.AppendLine(mission.Spawns.Count == 0 ? "spawns: []" : "spawns:");
        foreach (var s in mission.Spawns)
        {
            WriteSpawn(sb, s);
        }

        if (mission.Aircraft is { Count: > 0 } aircraft)
        {
            sb.AppendLine("aircraft:");
            foreach (var a in aircraft)
            {
                WriteAircraft(sb, a);
            }
        }

        // Side 0 is the default and omitted.
        if (mission.Mines is { Count: > 0 } mines)
        {
            sb.AppendLine("mines:");
            foreach (var m in mines)
            {
                sb.AppendLine($"  - {{ weapon: {m.Weapon}, x: {N(m.X)}, y: {N(m.Y)}{(m.Side != 0 ? $", side: {m.Side}" : "")} }}");
            }
        }

        // Each tip becomes a two-key mapping, with its text double-quoted.
        if (mission.Tips is { Count: > 0 } tips)
        {
            sb.AppendLine("tips:");
            foreach (var tip in tips)
            {
                sb.AppendLine($"  - when: {tip.When}");
                sb.AppendLine($"    text: {Q(tip.Text)}");
            }
        }

        sb.AppendLine("objectives:");
        sb.AppendLine($"  win: {mission.Objectives.Win}");
        sb.AppendLine($"  lose: {mission.Objectives.Lose}");
        // Only a positive limit is written; zero or a negative value leaves win_seconds out.
        if (mission.Objectives.WinSeconds > 0)
        {
            sb.AppendLine($"  win_seconds: {N(mission.Objectives.WinSeconds)}");
        }

        return sb.ToString();
    }

    /// <summary>Emits one fleet vessel under the <c>players:</c> block.</summary>
    private static void WritePlayer(StringBuilder sb, MissionSpec.PlayerSpec p)
    {
        sb.AppendLine($"  - vessel: {p.Vessel}");
        // A null or empty At is left out, so no "at:" key with an empty value is written.
        if (p.At is { Length: > 0 })
        {
            sb.AppendLine($"    at: {p.At}");
        }

        sb.AppendLine($"    x: {N(p.X)}");
        sb.AppendLine($"    y: {N(p.Y)}");
        sb.AppendLine($"    heading: {N(p.Heading)}");
        if (p.Side != 0)
        {
            sb.AppendLine($"    side: {p.Side}");
        }

        // Unfilled-fallback policy; "ai" is the default and omitted.
        if (p.Unfilled != "ai")
        {
            sb.AppendLine($"    unfilled: {p.Unfilled}");
        }

        if (p.Choices is { Count: > 0 } choices)
        {
            sb.AppendLine($"    choices: [{string.Join(", ", choices)}]");
        }
    }

    /// <summary>Emits one spawn under the <c>spawns:</c> block.</summary>
    private static void WriteSpawn(StringBuilder sb, MissionSpec.SpawnSpec s)
    {
        sb.AppendLine($"  - vessel: {s.Vessel}");
        if (s.At is { Length: > 0 })
        {
            sb.AppendLine($"    at: {s.At}");
        }

        sb.AppendLine($"    x: {N(s.X)}");
        sb.AppendLine($"    y: {N(s.Y)}");
        sb.AppendLine($"    heading: {N(s.Heading)}");
        sb.AppendLine($"    ai: {s.Ai}");
        if (s.Side != 0)
        {
            sb.AppendLine($"    side: {s.Side}");
        }

        if (s.ObjectiveTarget)
        {
            sb.AppendLine("    objective_target: true");
        }

        // The default of 1 is omitted; any other value, including 0, is written.
        if (s.MinPlayers != 1)
        {
            sb.AppendLine($"    min_players: {s.MinPlayers}");
        }

        if (s.Waypoints is { Count: > 0 } waypoints)
        {
            sb.AppendLine("    waypoints:");
            foreach (var w in waypoints)
            {
                sb.AppendLine($"      - {{ x: {N(w.X)}, y: {N(w.Y)} }}");
            }
        }
    }

    /// <summary>Emits one air contact under the <c>aircraft:</c> block.</summary>
    private static void WriteAircraft(StringBuilder sb, MissionSpec.AircraftSpawnSpec a)
    {
        sb.AppendLine($"  - type: {a.Type}");
        sb.AppendLine($"    x: {N(a.X)}");
        sb.AppendLine($"    y: {N(a.Y)}");
        sb.AppendLine($"    heading: {N(a.Heading)}");
        // An aircraft's side defaults to 1, so only another side is written.
        if (a.Side != 1)
        {
            sb.AppendLine($"    side: {a.Side}");
        }

        sb.AppendLine("    waypoints:");
        foreach (var wp in a.Waypoints)
        {
            sb.AppendLine($"      - {{ x: {N(wp.X)}, y: {N(wp.Y)} }}");
        }
    }

    /// <summary>
    /// Invariant culture keeps a '.' decimal separator whatever the machine locale. At most three
    /// decimals, with trailing zeros dropped: 12.3456 → "12.346", 2.0 → "2", 0.0004 → "0".
    /// </summary>
    private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>A double-quoted YAML scalar, with '\\' and '"' escaped.</summary>
    private static string Q(string text) => $"\"{text.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"";
}
