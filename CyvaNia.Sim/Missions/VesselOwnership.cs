namespace CyvaNia.Sim.Missions;

/// <summary>
/// Which hull a player slot drives, over <see cref="SlotEntityMap"/>. A negative slot (no seat:
/// single player) is slot 0, the commander.
/// </summary>
public static class VesselOwnership
{
    /// <summary>The hull <paramref name="slot"/> drives; <see cref="SlotEntityMap.NoHull"/> if none.</summary>
    public static int OwnVesselId(int slot, SlotEntityMap map) => map.EntityIdFor(Math.Max(0, slot));

    /// <summary>The room's reference hull: slot 0's, the commander's.</summary>
    public static int ReferenceVesselId(SlotEntityMap map) => map.EntityIdFor(0);

    /// <summary>True when <paramref name="vesselId"/> is the hull <paramref name="slot"/> drives.</summary>
    public static bool IsOwnVessel(int slot, SlotEntityMap map, int vesselId) =>
        map.SlotOf(vesselId) == Math.Max(0, slot);
}
