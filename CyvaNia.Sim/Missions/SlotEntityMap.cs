using System;
using System.Collections.Generic;
using System.Linq;
using CyvaNia.Sim.Data;

namespace CyvaNia.Sim.Missions;

/// <summary>
/// The one place a mission resolves a PLAYER SLOT to an ENTITY ID.
///
/// Slots are authored in the mission and never change: <c>slot 0</c> is
/// ALWAYS the player/commander. The human-controlled slots then decide which
/// slots actually fight for a human and which stand down (unfilled policy
/// <c>none</c>), without a single renumbering.
///
/// LAYOUT. Hulls take the ids <c>[1, HullCount]</c> in slot order. An EMPTY slot
/// gets NO entity at all, so it can never shift a later id. Further entities
/// spawn from <see cref="FirstSpawnId"/> = HullCount + 1, after the reserved block.
/// </summary>
public sealed class SlotEntityMap
{
    /// <summary>The entity id recorded for a slot that does not spawn a hull.</summary>
    public const int NoHull = 0;

    /// <summary>One slot → one entity id (<see cref="NoHull"/> where the slot does
    /// not spawn a hull). Index = slot.</summary>
    private readonly int[] _ids;

    /// <summary>
    /// Builds a map from one entity id per slot. Ids must not be negative, and no
    /// two slots may share a nonzero id.
    /// </summary>
    public SlotEntityMap(IReadOnlyList<int> entityIds)
    {
        // ToArray copies the input, so later changes to the caller's list cannot alter the map or
        // get around the checks below.
        _ids = entityIds.ToArray();
        for (var i = 0; i < _ids.Length; i++)
        {
            if (_ids[i] < 0)
                throw new ArgumentOutOfRangeException(
                    nameof(entityIds), $"slot {i} has a negative entity id {_ids[i]}");
            // Each id is compared with every earlier slot. Zeros are skipped, so any number of
            // slots may have no hull.
            for (var j = 0; j < i; j++)
                // No two slots may share a nonzero id: a hull twice at one id is the
                // exact collision class this type exists to eliminate.
                if (_ids[i] != NoHull && _ids[i] == _ids[j])
                    throw new ArgumentException(
                        $"slots {j} and {i} both map to entity id {_ids[i]}",
                        nameof(entityIds));
        }
    }

    /// <summary>Entity id per slot; index == slot. 0 = no hull.</summary>
    public IReadOnlyList<int> EntityIds => _ids;

    /// <summary>The number of slots the map covers.</summary>
    public int SlotCount => _ids.Length;

    /// <summary>How many slots spawn a hull = the size of the reserved block.</summary>
    public int HullCount => _ids.Count(id => id != NoHull);

    /// <summary>The first entity id after the reserved hull block.</summary>
    public int FirstSpawnId => HullCount + 1;

    /// <summary>The entity id a slot's hull carries; <see cref="NoHull"/> if it
    /// has none. Slots the map does not cover also resolve to none.</summary>
    public int EntityIdFor(int slot) =>
        slot < 0 || slot >= _ids.Length ? NoHull : _ids[slot];

    /// <summary>True when <paramref name="slot"/> spawns a hull.</summary>
    public bool HasHull(int slot) => EntityIdFor(slot) != NoHull;

    /// <summary>The slot an entity id belongs to, or -1 if it is not a hull.</summary>
    public int SlotOf(int entityId)
    {
        // Every empty slot holds 0, so without this guard IndexOf would report the first empty
        // slot as the owner of id 0.
        if (entityId == NoHull) return -1;
        // Array.IndexOf returns -1 when no slot holds the id. Nonzero ids are unique, so at most
        // one slot can match.
        return Array.IndexOf(_ids, entityId);
    }

    /// <summary>
    /// Assign entity ids to slots: the first hull takes 1, each further hull the
    /// next id, and an empty slot shifts NOTHING.
    /// </summary>
    public static SlotEntityMap Build(
        MissionSpec mission, IReadOnlyCollection<int> humanSlots)
    {
        // Slot index is the position in mission.PlayerSlots. Entries in humanSlots beyond the
        // mission's slot count change nothing.
        var slots = mission.PlayerSlots;
        var ids = new int[slots.Count];
        // next advances only when a slot spawns, so hulls stay contiguous from 1. Example: slots
        // spawn, none, spawn give ids 1, 0, 2, with HullCount 2 and FirstSpawnId 3.
        var next = 1;
        for (var i = 0; i < slots.Count; i++)
            ids[i] = SlotSpawns(slots[i], i, humanSlots) ? next++ : NoHull;
        return new SlotEntityMap(ids);
    }

    /// <summary>
    /// True when this slot is crewed by a human: slot 0 always, any other slot
    /// when it is listed in <paramref name="humanSlots"/>.
    /// </summary>
    public static bool CrewedByHuman(int slot, IReadOnlyCollection<int> humanSlots) =>
        // Slot 0 is the player's own ship.
        slot == 0 || (humanSlots != null && humanSlots.Contains(slot));

    /// <summary>True when this slot spawns a hull: a slot crewed by a human always
    /// spawns; any other slot spawns unless its unfilled policy is none.</summary>
    public static bool SlotSpawns(
        MissionSpec.PlayerSpec slot, int index, IReadOnlyCollection<int> humanSlots) =>
        CrewedByHuman(index, humanSlots) || slot.Unfilled != "none";

    /// <summary>True when every slot's hull is exactly its own index plus one.</summary>
    public bool IsIdentity
    {
        get
        {
            // An empty map counts as identity. Any slot without a hull makes it false, because 0
            // never equals an index plus one.
            for (var i = 0; i < _ids.Length; i++)
                if (_ids[i] != i + 1) return false;
            return true;
        }
    }

    /// <summary>A compact human-readable rendering, e.g. <c>slot 0 → 1, slot 1 → none</c>.
    /// For diagnostics; not part of any contract.</summary>
    public override string ToString()
    {
        if (_ids.Length == 0) return "(no slots)";
        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < _ids.Length; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append("slot ").Append(i).Append(" → ");
            if (_ids[i] == NoHull) sb.Append("none"); else sb.Append(_ids[i]);
        }
        return sb.ToString();
    }

    /// <summary>Value equality over the slot→id array; a slot map is a value, and a
    /// determinism comparison needs it testable.</summary>
    public override bool Equals(object? obj) =>
        obj is SlotEntityMap other && _ids.AsSpan().SequenceEqual(other._ids);

    /// <summary>Hash matching <see cref="Equals"/>.</summary>
    public override int GetHashCode()
    {
        // System.HashCode is seeded per process, so this value differs between runs and cannot
        // serve as a cross-run determinism hash. Compare maps with Equals instead.
        var hash = new HashCode();
        foreach (var id in _ids) hash.Add(id);
        return hash.ToHashCode();
    }

    /// <summary>A map with no slots.</summary>
    public static readonly SlotEntityMap Empty = new(Array.Empty<int>());
}
