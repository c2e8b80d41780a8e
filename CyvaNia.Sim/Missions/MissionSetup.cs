using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyvaNia.Sim.Commands;
using CyvaNia.Sim.Data;

namespace CyvaNia.Sim.Missions;

/// <summary>
/// Turns a mission spec into an initial world: environment tweaks and
/// vessel spawns. Everything goes through the command queue, so spawn
/// order (and hence entity ids) is deterministic.
/// </summary>
public static class MissionSetup
{
    /// <summary>Entity id of the player's boat in a single-boat mission.</summary>
    public const int PlayerVesselId = 1;

    public static SlotEntityMap Apply(
        Simulation sim,
        MissionSpec mission,
        IReadOnlyDictionary<string, VesselSpec> vessels,
        IReadOnlyDictionary<string, WeaponSpec> weapons,
        IReadOnlyDictionary<string, AircraftSpec>? aircraft = null,
        int humanPlayers = 1,
        IReadOnlyCollection<int>? humanSlots = null,
        IReadOnlyDictionary<int, string>? vesselPicks = null)
    {
        // Only sessions with more than one human enqueue a crew size.
        if (humanPlayers > 1)
        {
            sim.Enqueue(new SetSessionCrewCommand(humanPlayers));
        }

        if (mission.Map.WindFrom is { } windFrom)
        {
            sim.Enqueue(new SetWindCommand(windFrom));
        }

        // Terrain and wind go into the queue ahead of every spawn.
        foreach (var fixedBlock in mission.Map.Terrain ?? new List<MissionSpec.TerrainSpec>())
        {
            sim.Enqueue(new SpawnTerrainCommand(
                fixedBlock.X,
                fixedBlock.Y,
                fixedBlock.Radius,
                fixedBlock.Height));
        }

        if (mission.Map.TerrainGen is { } gen)
        {
            sim.Enqueue(new GenerateTerrainCommand(gen));
        }

        var playerSlots = mission.PlayerSlots;
        var entityMap = SlotEntityMap.Build(mission, humanSlots);
        for (var slot = 0; slot < playerSlots.Count; slot++)
        {
            // Slots without a hull spawn nothing.
            if (!entityMap.HasHull(slot))
            {
                continue;
            }

            var row = playerSlots[slot];
            var (x, y) = AnchoredPosition(mission, row.At, row.X, row.Y);
            var human = SlotEntityMap.CrewedByHuman(slot, humanSlots);
            // A lobby pick applies only to human-crewed slots; AI-filled slots always get the
            // declared vessel.
            var pick = human && vesselPicks != null && vesselPicks.TryGetValue(slot, out var chosen)
                ? chosen
                : null;

            sim.Enqueue(new SpawnVesselCommand(
                Resolve(mission, vessels, SlotVessel(row, pick)),
                x,
                y,
                row.Heading,
                weapons,
                !human && row.Unfilled == "ai" ? "crew" : null,
                null,
                aircraft,
                side: row.Side));
        }

        // ObjectiveTargetIds numbers these rows from FirstSpawnId in this same order and under the
        // same filter. Spawning anything before them here shifts every objective id.
        foreach (var spawn in ActiveSpawns(mission, humanPlayers))
        {
            var (x, y) = SpawnPosition(mission, spawn);
            sim.Enqueue(new SpawnVesselCommand(
                Resolve(mission, vessels, spawn.Vessel),
                x,
                y,
                spawn.Heading,
                weapons,
                spawn.Ai == "none" ? null : spawn.Ai,
                spawn.Waypoints?.Select(w => (w.X, w.Y)).ToList(),
                aircraft,
                side: spawn.Side));
        }

        foreach (var mine in mission.Mines ?? new List<MissionSpec.MineSpawnSpec>())
        {
            // An unknown weapon id fails the whole setup with a DataException naming the mission.
            // Commands already enqueued stay queued.
            if (!weapons.TryGetValue(mine.Weapon, out var weapon))
            {
                throw new DataException(mission.Id, $"mission references unknown mine weapon '{mine.Weapon}'");
            }

            sim.Enqueue(new SpawnMineCommand(weapon, mine.X, mine.Y, mine.Side));
        }

        foreach (var spawn in mission.Aircraft ?? new List<MissionSpec.AircraftSpawnSpec>())
        {
            // A null aircraft table is treated the same as an unknown type.
            if (aircraft is null || !aircraft.TryGetValue(spawn.Type, out var airframe))
            {
                throw new DataException(mission.Id, $"mission references unknown aircraft '{spawn.Type}'");
            }

            sim.Enqueue(new SpawnAircraftCommand(
                airframe,
                spawn.X,
                spawn.Y,
                spawn.Heading,
                [.. spawn.Waypoints.Select(w => (w.X, w.Y))],
                spawn.Side));
        }

        return entityMap;
    }

    /// <summary>The vessel a player boat actually receives: the lobby's pick
    /// where the slot offers it among its choices, else the slot's declared
    /// vessel.</summary>
    public static string SlotVessel(MissionSpec.PlayerSpec slot, string? pick)
    {
        var choices = slot.Choices;
        // Matching is ordinal. A pick outside Choices, or any pick on a slot without choices,
        // silently yields the declared vessel.
        return pick is not null && choices is not null && choices.Contains(pick, StringComparer.Ordinal)
            ? pick
            : slot.Vessel;
    }

    /// <summary>Entity ids of the mission's objective targets, in a stable
    /// order, under the same multiplayer filter Apply uses.</summary>
    public static IReadOnlyList<int> ObjectiveTargetIds(
        MissionSpec mission,
        int humanPlayers = 1,
        IReadOnlyCollection<int>? humanSlots = null)
    {
        // Ids are positions in the filtered sequence: rows a session does not bring take no id.
        // With FirstSpawnId 3 and active rows [A, B], B is entity 4.
        var firstSpawnId = SlotEntityMap.Build(mission, humanSlots).FirstSpawnId;
        return
        [
            .. ActiveSpawns(mission, humanPlayers)
                .Select((spawn, index) => (spawn, id: index + firstSpawnId))
                .Where(pair => pair.spawn.ObjectiveTarget)
                .Select(pair => pair.id),
        ];
    }

    /// <summary>
    /// The spawn rows one session brings: a row belongs only to sessions with
    /// at least <see cref="MissionSpec.SpawnSpec.MinPlayers"/> humans.
    /// </summary>
    public static IEnumerable<MissionSpec.SpawnSpec> ActiveSpawns(
        MissionSpec mission,
        int humanPlayers = 1)
    {
        // Zero or negative counts are treated as one human, so rows with MinPlayers ≤ 1 always
        // appear.
        var humans = Math.Max(1, humanPlayers);
        return mission.Spawns.Where(spawn => spawn.MinPlayers <= humans);
    }

    private static (double X, double Y) SpawnPosition(
        MissionSpec mission,
        MissionSpec.SpawnSpec spawn) =>
        AnchoredPosition(mission, spawn.At, spawn.X, spawn.Y);

    /// <summary>An authored pad plus the row's offset, or the absolute
    /// placement where none is named. The pad index follows a four-character
    /// prefix in the id.</summary>
    private static (double X, double Y) AnchoredPosition(
        MissionSpec mission,
        string? at,
        double x,
        double y)
    {
        if (at is null)
        {
            return (x, y);
        }

        // Needs a generated map with pads. The text after the fourth character must parse as an
        // index into Pads, or Parse or the indexer throws.
        var pad = mission.Map.TerrainGen!.Pads[
            int.Parse(at.AsSpan(4), NumberStyles.Integer, null)];
        // x and y are offsets from the pad, not absolute coordinates.
        return (pad.X + x, pad.Y + y);
    }

    private static VesselSpec Resolve(
        MissionSpec mission,
        IReadOnlyDictionary<string, VesselSpec> vessels,
        string id)
    {
        if (!vessels.TryGetValue(id, out var vessel))
        {
            throw new DataException(mission.Id, $"mission references unknown vessel '{id}'");
        }

        return vessel;
    }
}
