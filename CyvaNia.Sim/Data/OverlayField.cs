using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CyvaNia.Sim.Data;

/// <summary>
/// Resolves a dotted snake_case field path against the spec types and applies a value
/// through it. The path grammar mirrors the mission YAML's own: lowercase snake
/// segments (<c>max_speed_kts</c>).
/// </summary>
public static class OverlayField
{
    /// <summary>The root an overlay path starts from for a target kind.</summary>
    public static Type RootType(OverlayTargetKind kind) => kind switch
    {
        OverlayTargetKind.Weapon => typeof(WeaponSpec),
        _ => typeof(VesselSpec),
    };

    /// <summary>
    /// Resolves every segment of <paramref name="path"/> against <paramref name="root"/>
    /// and returns the property chain, rejecting — before a single override applies —
    /// any path that doesn't exist or doesn't land on a numeric
    /// <c>double</c>/<c>int</c> leaf.
    /// </summary>
    /// <exception cref="DataException">
    /// Unknown field (names the property and what was found instead), a non-numeric
    /// leaf, or an empty path.
    /// </exception>
    public static PropertyInfo[] Resolve(Type root, string path, string sourceId)
    {
        DataYaml.Require(sourceId, path.Length > 0, "overlay field path is empty");

        // "a..b" yields an empty segment, which matches no property and is reported as an unknown
        // field.
        var segments = path.Split('.');
        var chain = new PropertyInfo[segments.Length];
        var type = root;
        for (var i = 0; i < segments.Length; i++)
        {
            var property = FindProperty(type, segments[i]);
            if (property is null)
            {
                throw new DataException(
                    sourceId,
                    $"unknown field '{segments[i]}' in path '{path}' on {type.Name} " +
                    $"(no property matches; known: {string.Join(", ", Fields(type))})");
            }

            chain[i] = property;
            // Nullable wrappers are unwrapped, so an int? leaf counts as numeric and the next
            // segment resolves on the underlying type.
            type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        }

        // After the loop, type holds the leaf's own type.
        DataYaml.Require(
            sourceId,
            IsNumeric(type),
            $"path '{path}' resolves to {type.Name}, not a numeric field " +
            $"(only double/int leaves can be overlaid)");
        return chain;
    }

    /// <summary>Walks <paramref name="chain"/> to its parent and assigns the leaf.</summary>
    /// <remarks>
    /// A null intermediate block silently skips — overlaying a field onto a spec with
    /// no such block is a no-op, not an error.
    /// </remarks>
    public static void Set(object target, PropertyInfo[] chain, double value)
    {
        var current = target;
        for (var i = 0; i < chain.Length - 1; i++)
        {
            current = chain[i].GetValue(current);
            // A null block ends the walk with nothing assigned. No error is raised.
            if (current is null)
            {
                return;
            }
        }

        var leaf = chain[^1];
        var leafType = Nullable.GetUnderlyingType(leaf.PropertyType) ?? leaf.PropertyType;
        // Int leaves use banker's rounding: 2.5 → 2, 3.5 → 4, 2.6 → 3.
        var converted = leafType == typeof(int)
            ? (object)((int)Math.Round(value, MidpointRounding.ToEven))
            : value;
        leaf.SetValue(current, converted);
    }

    /// <summary>
    /// Finds the property whose snake-case name equals <paramref name="snakeSegment"/>,
    /// its PascalCase form collapsed to match.
    /// </summary>
    private static PropertyInfo? FindProperty(Type type, string snakeSegment)
    {
        // Matching ignores case and underscores, so "MAX_SPEED_KTS" and "maxspeed_kts" also hit
        // MaxSpeedKts. The first match in reflection order wins.
        var wanted = Normalize(snakeSegment);
        foreach (var candidate in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (Normalize(candidate.Name) == wanted)
            {
                return candidate;
            }
        }

        return null;
    }

    private static bool IsNumeric(Type type) => type == typeof(double) || type == typeof(int);

    /// <summary>"MaxSpeedKts" and "max_speed_kts" both normalise to "maxspeedkts".</summary>
    private static string Normalize(string name) =>
        name.Replace("_", "").ToLowerInvariant();

    /// <summary>Every addressable property name on <paramref name="type"/>, for error messages.</summary>
    private static IEnumerable<string> Fields(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Select(p => p.Name);
}
