/*
 * Converts simulation commands to and from a flat JSON object whose string "cmd" field names the
 * command, followed by snake_case fields. Serialize pattern-matches the concrete command type into
 * a field dictionary and returns null for any type it does not match. SerializeToJson hands that
 * dictionary to System.Text.Json, or throws when it is null. Deserialize parses the text with
 * JsonDocument, checks the "cmd" field, and picks a constructor by name, reading each field
 * through small typed helpers. Enums travel as lowercase member names and routes as arrays of [x,
 * y] pairs. The class holds no state, so its methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CyvaNia.Sim.Commands;
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Entities;

namespace CyvaNia.Net;

/// <summary>
/// A command type with no wire schema. Distinct from a malformed-packet decode
/// error; see docs/ReplayFormat.md "Forward-compatibility".
/// </summary>
public sealed class UnknownCommandException : Exception
{
    /// <summary>
    /// The exception carries only a message, so callers tell it apart from JsonException and the
    /// other JsonElement errors by its type alone.
    /// </summary>
    public UnknownCommandException(string message) : base(message) { }
}

/// <summary>
/// Serializes <see cref="SimCommand"/>s to/from a small, engine-neutral JSON
/// schema: <c>{ "cmd": ..., ...sortable fields }</c>. This pins a versioned wire
/// schema, deliberately independent of the .NET-side binary MemoryPack format
/// (see docs/ReplayFormat.md) — a Godot/GDScript peer can hand-code the exact
/// same shape (<c>scripts/godot_transport.gd</c>) without hitting .NET's binary
/// serializer, so a replay authored by one side loads and plays identically on
/// the other. Lives in CyvaNia.Net rather than CyvaNia.Sim because the
/// schema is a wire format; sim itself only ships the MemoryPack layout.
/// </summary>
public static class CommandSerializer
{
    /// <summary>
    /// The JSON field dictionary for a command, or null when this overload knows
    /// no schema for the concrete type (a newer-schema command, or a mod type),
    /// which is forward-compatibility — <see cref="SerializeToJson"/> turns that
    /// into <see cref="UnknownCommandException"/> for the caller; the replay
    /// writer uses this overload directly and skips the record per
    /// docs/ReplayFormat.md "Forward-compatibility".
    /// </summary>
    public static Dictionary<string, object>? Serialize(SimCommand command) => command switch
    {
        SetHeadingCommand c => new Dictionary<string, object>
        {
            ["cmd"] = "set_heading",
            ["vessel"] = c.VesselId,
            ["heading"] = c.Heading,
        },
        SetTelegraphCommand c => new Dictionary<string, object>
        {
            ["cmd"] = "set_telegraph",
            ["vessel"] = c.VesselId,
            ["fraction"] = c.Fraction,
        },
        SetDepthOrderCommand c => new Dictionary<string, object>
        {
            ["cmd"] = "set_depth_order",
            ["vessel"] = c.VesselId,
            ["order"] = c.Order.ToString().ToLowerInvariant(),
            ["depth"] = c.Depth,
        },
        FireTorpedoCommand c => FireTorpedoFields(c),
        FireGunCommand c => new Dictionary<string, object>
        {
            ["cmd"] = "fire_gun",
            ["vessel"] = c.VesselId,
            ["hardpoint"] = c.HardpointId,
            ["bearing"] = c.Bearing,
            ["elevation"] = c.Elevation,
        },
        SetFireModeCommand c => new Dictionary<string, object>
        {
            ["cmd"] = "set_fire_mode",
            ["vessel"] = c.VesselId,
            ["hardpoint"] = c.HardpointId,
            ["mode"] = c.Mode.ToString().ToLowerInvariant(),
        },
        SelectAmmoCommand c => new Dictionary<string, object>
        {
            ["cmd"] = "select_ammo",
            ["vessel"] = c.VesselId,
            ["hardpoint"] = c.HardpointId,
            ["ammo"] = c.Ammo.ToString().ToLowerInvariant(),
        },
        DesignateTargetCommand c => new Dictionary<string, object>
        {
            ["cmd"] = "designate_target",
            ["vessel"] = c.VesselId,
            ["hardpoint"] = c.HardpointId,
            ["target"] = c.TargetVesselId,
        },
        DropDepthChargeCommand c => new Dictionary<string, object>
        {
            ["cmd"] = "drop_depth_charge",
            ["vessel"] = c.VesselId,
            ["hardpoint"] = c.HardpointId,
            ["fuse_depth"] = c.FuseDepth,
        },
        ThrowDepthChargeCommand c => new Dictionary<string, object>
        {
            ["cmd"] = "throw_depth_charge",
            ["vessel"] = c.VesselId,
            ["hardpoint"] = c.HardpointId,
            ["bearing"] = c.Bearing,
            ["elevation"] = c.Elevation,
            ["fuse_depth"] = c.FuseDepth,
        },
        LayMineCommand c => new Dictionary<string, object>
        {
            ["cmd"] = "lay_mine",
            ["vessel"] = c.VesselId,
            ["hardpoint"] = c.HardpointId,
        },
        SetMoveOrderCommand c => new Dictionary<string, object>
        {
            ["cmd"] = "set_move_order",
            ["vessel"] = c.VesselId,
            ["waypoints"] = c.Waypoints.Select(w => new[] { w.X, w.Y }).ToArray(),
            ["telegraph"] = c.Telegraph,
            ["append"] = c.Append,
        },
        SetDefendOrderCommand c => new Dictionary<string, object>
        {
            ["cmd"] = "set_defend_order",
            ["vessel"] = c.VesselId,
        },
        LaunchWingCommand c => new Dictionary<string, object>
        {
            ["cmd"] = "launch_wing",
            ["carrier"] = c.CarrierVesselId,
            ["aircraft"] = c.AircraftId,
            ["count"] = c.Count,
            ["side"] = c.Side,
            ["order_kind"] = c.Order.Kind.ToString().ToLowerInvariant(),
            ["x"] = c.Order.X,
            ["y"] = c.Order.Y,
        },
        RecallWingCommand c => new Dictionary<string, object>
        {
            ["cmd"] = "recall_wing",
            ["wing"] = c.WingId,
        },
        SetWingRouteCommand c => new Dictionary<string, object>
        {
            ["cmd"] = "set_wing_route",
            ["wing"] = c.WingId,
            ["waypoints"] = c.Waypoints.Select(w => new[] { w.X, w.Y }).ToArray(),
        },
        TeleportCommand c => new Dictionary<string, object>
        {
            ["cmd"] = "teleport",
            ["vessel"] = c.VesselId,
            ["x"] = c.X,
            ["y"] = c.Y,
        },
        DamageCommand c => new Dictionary<string, object>
        {
            ["cmd"] = "damage",
            ["vessel"] = c.VesselId,
            ["amount"] = c.Amount,
        },
        SinkCommand c => new Dictionary<string, object>
        {
            ["cmd"] = "sink",
            ["vessel"] = c.VesselId,
        },
        RepairCommand c => new Dictionary<string, object>
        {
            ["cmd"] = "repair",
            ["vessel"] = c.VesselId,
        },
        SetInvulnerableCommand c => new Dictionary<string, object>
        {
            ["cmd"] = "set_invulnerable",
            ["vessel"] = c.VesselId,
            ["on"] = c.On,
        },
        ReloadSpecOverlayCommand c => new Dictionary<string, object>
        {
            ["cmd"] = "reload_spec_overlay",
            ["domain"] = c.Domain,
            ["version"] = c.Version,
            ["overrides"] = c.Overrides.Select(o => new Dictionary<string, object>
            {
                ["kind"] = o.Kind.ToString().ToLowerInvariant(),
                ["spec"] = o.SpecId,
                ["path"] = o.Path,
                ["value"] = o.Value,
            }).ToArray(),
        },
        _ => null,
    };

    /// <inheritdoc cref="Serialize(SimCommand)"/>
    /// <exception cref="UnknownCommandException">No schema for this command type.</exception>
    public static string SerializeToJson(SimCommand command) =>
        JsonSerializer.Serialize(Serialize(command) ?? throw new UnknownCommandException(
            "no wire schema for command type " + command.GetType().Name + " — extend CommandSerializer"));

    /// <summary>
    /// Deserializes JSON produced by <see cref="SerializeToJson"/> back into the
    /// matching command instance — exact round trip, including enum members and
    /// doubles (the simulation's determinism takes doubles only, never
    /// floats). Throws <see cref="UnknownCommandException"/> for an unrecognized
    /// <c>cmd</c>.
    /// </summary>
    public static SimCommand Deserialize(string json)
    {
        // The document is disposed when the method returns. That is fine because every field is
        // copied into the new command first; a JsonElement read after disposal throws
        // ObjectDisposedException.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        // This check runs first so that a top-level array, a bare number, or a missing or
        // non-string "cmd" all raise UnknownCommandException. Without it they would surface as
        // InvalidOperationException or KeyNotFoundException from the JsonElement calls.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("cmd", out var cmdProperty)
            || cmdProperty.ValueKind != JsonValueKind.String)
        {
            throw new UnknownCommandException("command JSON has no string \"cmd\" field");
        }

        // GetString cannot return null here, because the value kind was just checked to be String.
        var cmd = cmdProperty.GetString()!;
        // The match on cmd is ordinal and case-sensitive, so "Set_Heading" counts as unknown. Each
        // arm reads the same keys that Serialize writes for that type and passes them in
        // constructor order. A missing key throws KeyNotFoundException, not
        // UnknownCommandException; only a bad cmd, a null string or an unknown enum name produce
        // the latter.
        return cmd switch
        {
            "set_heading" => new SetHeadingCommand(Int(root, "vessel"), Dbl(root, "heading")),
            "set_telegraph" => new SetTelegraphCommand(Int(root, "vessel"), Dbl(root, "fraction")),
            "set_depth_order" => new SetDepthOrderCommand(Int(root, "vessel"),
                Enum<DepthOrder>(root, "order"), Dbl(root, "depth")),
            "fire_torpedo" => new FireTorpedoCommand(Int(root, "vessel"), Str(root, "hardpoint"),
                Dbl(root, "heading"), OptionalWaypoints(root)),
            "fire_gun" => new FireGunCommand(Int(root, "vessel"), Str(root, "hardpoint"),
                Dbl(root, "bearing"), Dbl(root, "elevation")),
            "set_fire_mode" => new SetFireModeCommand(Int(root, "vessel"), Str(root, "hardpoint"),
                Enum<FireMode>(root, "mode")),
            "select_ammo" => new SelectAmmoCommand(Int(root, "vessel"), Str(root, "hardpoint"),
                Enum<AmmoKind>(root, "ammo")),
            "designate_target" => new DesignateTargetCommand(Int(root, "vessel"), Str(root, "hardpoint"),
                Int(root, "target")),
            "drop_depth_charge" => new DropDepthChargeCommand(Int(root, "vessel"), Str(root, "hardpoint"),
                Dbl(root, "fuse_depth")),
            "throw_depth_charge" => new ThrowDepthChargeCommand(Int(root, "vessel"), Str(root, "hardpoint"),
                Dbl(root, "bearing"), Dbl(root, "elevation"), Dbl(root, "fuse_depth")),
            "lay_mine" => new LayMineCommand(Int(root, "vessel"), Str(root, "hardpoint")),
            "set_move_order" => new SetMoveOrderCommand(Int(root, "vessel"), Waypoints(root),
                Dbl(root, "telegraph"), root.GetProperty("append").GetBoolean()),
            "set_defend_order" => new SetDefendOrderCommand(Int(root, "vessel")),
            "launch_wing" => new LaunchWingCommand(Int(root, "carrier"), Str(root, "aircraft"),
                Int(root, "count"), Int(root, "side"),
                new WingOrder(Enum<WingOrderKind>(root, "order_kind"), Dbl(root, "x"), Dbl(root, "y"))),
            "recall_wing" => new RecallWingCommand(Int(root, "wing")),
            "set_wing_route" => new SetWingRouteCommand(Int(root, "wing"), Waypoints(root)),
            "teleport" => new TeleportCommand(Int(root, "vessel"), Dbl(root, "x"), Dbl(root, "y")),
            "damage" => new DamageCommand(Int(root, "vessel"), Dbl(root, "amount")),
            "sink" => new SinkCommand(Int(root, "vessel")),
            "repair" => new RepairCommand(Int(root, "vessel")),
            "set_invulnerable" => new SetInvulnerableCommand(Int(root, "vessel"),
                root.GetProperty("on").GetBoolean()),
            "reload_spec_overlay" => new ReloadSpecOverlayCommand(Str(root, "domain"), Str(root, "version"),
                Overrides(root)),
            _ => throw new UnknownCommandException($"unknown cmd \"{cmd}\" — newer peer/replay or schema hole (see docs/ReplayFormat.md)"),
        };
    }

    /// <summary>
    /// GetInt32 throws FormatException for a fractional or out-of-range number such as 1.5 or
    /// 3000000000, and InvalidOperationException for a non-number.
    /// </summary>
    private static int Int(JsonElement root, string name) => root.GetProperty(name).GetInt32();

    /// <summary>
    /// Any JSON number is accepted, so a peer that writes 90 for a heading gets 90.0, the same
    /// value as writing 90.0.
    /// </summary>
    private static double Dbl(JsonElement root, string name) => root.GetProperty(name).GetDouble();

    /// <summary>
    /// A JSON null yields a null string and is rejected here. A non-string value such as 5 throws
    /// InvalidOperationException from GetString instead.
    /// </summary>
    private static string Str(JsonElement root, string name) =>
        root.GetProperty(name).GetString()
        ?? throw new UnknownCommandException($"command field \"{name}\" is null, expected a string");

    /// <summary>
    /// The helper is named Enum, which hides System.Enum inside this class, so the constraint and
    /// the parse call must spell out System.Enum in full.
    /// </summary>
    private static TEnum Enum<TEnum>(JsonElement root, string name) where TEnum : struct, System.Enum
    {
        // The value goes through Str first, so a null enum field gives the null-string message and
        // not a parse failure.
        var raw = Str(root, name);
        // ignoreCase matches the lowercase names Serialize writes; for example, a member named
        // FooBar goes out as "foobar" and parses back to FooBar.
        if (!System.Enum.TryParse<TEnum>(raw, ignoreCase: true, out var value))
        {
            // A name the local enum lacks, such as one added by a newer peer, is reported as an
            // unknown command. The caller can then treat it like an unrecognized cmd.
            throw new UnknownCommandException(
                $"command field \"{name}\" has unknown {typeof(TEnum).Name} value \"{raw}\"");
        }

        // The value is returned exactly as TryParse produced it.
        return value;
    }

    /// <summary>
    /// Each waypoint element must be an array whose first two entries are numbers. Any entries past
    /// index 1 are ignored, and a shorter array or a non-array element throws from the indexer.
    /// </summary>
    private static List<(double X, double Y)> Waypoints(JsonElement root)
    {
        // An empty "waypoints" array yields an empty list and not null.
        var list = new List<(double X, double Y)>();
        // A missing "waypoints" key throws KeyNotFoundException here; only OptionalWaypoints
        // treats absence as valid.
        foreach (var waypoint in root.GetProperty("waypoints").EnumerateArray())
        {
            // Index 0 is X and index 1 is Y, the same order Serialize uses when it builds each
            // pair.
            list.Add((waypoint[0].GetDouble(), waypoint[1].GetDouble()));
        }

        // The points keep the order of the JSON array, which is the route order.
        return list;
    }

    /// <summary>
    /// Absence of the key maps to null. Because FireTorpedoFields omits the key for both a null
    /// route and an empty one, either kind of route comes back as null after a round trip.
    /// </summary>
    private static List<(double X, double Y)>? OptionalWaypoints(JsonElement root) =>
        root.TryGetProperty("waypoints", out _) ? Waypoints(root) : null;

    /// <summary>
    /// Each override element needs "kind", "spec", "path" and "value". The value is always read as
    /// a double, whatever type was written.
    /// </summary>
    private static List<SpecOverride> Overrides(JsonElement root)
    {
        // An empty "overrides" array gives an empty list, so the command is still built with no
        // overrides.
        var list = new List<SpecOverride>();
        // A missing "overrides" key throws KeyNotFoundException, as with the other required
        // fields.
        foreach (var element in root.GetProperty("overrides").EnumerateArray())
        {
            // The kind is read as a string first, so a null kind is reported by Str before any
            // parse is attempted.
            var rawKind = Str(element, "kind");
            // This parse is inline instead of going through Enum<TEnum>, so that the error message
            // names the override list and not a top-level field.
            if (!System.Enum.TryParse<OverlayTargetKind>(rawKind, ignoreCase: true, out var kind))
            {
                // An unknown override kind aborts the whole command, and no partial override list
                // is returned.
                throw new UnknownCommandException(
                    $"reload_spec_overlay override has unknown kind \"{rawKind}\"");
            }

            // The constructor arguments follow the key order kind, spec, path, value, the same
            // order Serialize writes for each override.
            list.Add(new SpecOverride(kind, Str(element, "spec"), Str(element, "path"), Dbl(element, "value")));
        }

        // The list keeps the overrides in their JSON order.
        return list;
    }

    /// <summary>
    /// The torpedo has its own builder because its "waypoints" key is conditional, which a single
    /// dictionary initializer in the switch cannot express.
    /// </summary>
    private static Dictionary<string, object> FireTorpedoFields(FireTorpedoCommand c)
    {
        // These four keys are always present, and Deserialize reads each of them as required.
        var fields = new Dictionary<string, object>
        {
            ["cmd"] = "fire_torpedo",
            ["vessel"] = c.VesselId,
            ["hardpoint"] = c.HardpointId,
            ["heading"] = c.Heading,
        };

        // The stored `waypoints` tag is the *optional* per-round steering route, only
        // present when there is one — a route-less round's record carries no
        // `waypoints` key, so an older reference/Godot decoder reads it unchanged
        // (docs/ReplayFormat.md).
        if (c.Route is { Count: > 0 } route)
        {
            // Each point becomes a two-element array [X, Y], which Waypoints reads back by index.
            fields["waypoints"] = route.Select(w => new[] { w.X, w.Y }).ToArray();
        }

        // The dictionary holds either four or five keys, depending on whether the torpedo has a
        // route.
        return fields;
    }
}
