/*
 * Judges one snapshot against the mission's win rule: a missing player vessel means Lost;
 * otherwise the named objective, or sinking every listed target when none is named, gives Won when
 * met and InProgress when not.
 */
using System.Collections.Generic;
using System.Linq;
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim.Missions;

public static class MissionTracker
{
    /// <summary>
    /// Reach radius in the same units as vessel positions, compared squared so no square root is
    /// needed.
    /// </summary>
    public const double ReachRadius = 150;

    public static MissionOutcome Evaluate(
        SimSnapshot snapshot,
        int playerId,
        IReadOnlyList<int> targetIds,
        MissionSpec? mission = null)
    {
        var player = snapshot.Vessels.FirstOrDefault(v => v.Id == playerId);
        if (player is null)
        {
            return MissionOutcome.Lost;
        }

        // A null mission selects the default arm, so the arms that dereference mission run only
        // when one is given; an empty target list never wins.
        return (mission?.Objectives.Win ?? "sink_all_targets") switch
        {
            "reach_nav_point" => ReachedNavPoint(player, mission!),
            "survive_time" => snapshot.TimeSeconds >= mission!.Objectives.WinSeconds,
            "last_side_standing" => LastSideStanding(snapshot, player),
            // No win objective: every listed target must be gone.
            _ => targetIds.Count > 0
                && targetIds.All(id => snapshot.Vessels.All(v => v.Id != id)),
        } ? MissionOutcome.Won : MissionOutcome.InProgress;
    }

    private static bool ReachedNavPoint(VesselSnapshot player, MissionSpec mission)
    {
        // Reaching a nav point is a horizontal fix; altitude plays no part.
        var point = mission.Map.NavPoints[0];
        var distanceSquared = (player.X - point.X) * (player.X - point.X)
            + (player.Y - point.Y) * (player.Y - point.Y);
        // Only the first nav point counts; a player offset by (90, 120) gives 8100 + 14400 =
        // 22500, exactly on the rim, and counts as reached.
        return distanceSquared <= ReachRadius * ReachRadius;
    }

    /// <summary>True once no vessel hostile to the player's side is afloat.</summary>
    private static bool LastSideStanding(SimSnapshot snapshot, VesselSnapshot player) =>
        snapshot.Vessels.All(v => v.Id == player.Id || !Iff.Hostile(player.Side, v.Side));
}
