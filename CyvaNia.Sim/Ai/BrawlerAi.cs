using CyvaNia.Sim.Data;
using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim.Ai;

/// <summary>
/// The gunfight mission's AI: every gun on the vessel is set to automatic fire, and
/// the vessel steers toward the nearest hostile surface ship at 30% telegraph while it is
/// beyond standoff range, stopping once it is within it (or when there is no target).
/// </summary>
internal sealed class BrawlerAi : VesselAi
{
    /// <summary>
    /// Vessels deeper than 1 m are skipped, so submerged boats are never chased.
    /// </summary>
    private const double SurfaceDepthThreshold = 1.0;
    private const double StandoffRange = 2000.0;
    private const double CreepTelegraph = 0.3;

    public override string ModeName => "Brawl";

    public override void Update(Vessel self, SimState state, AiSpec ai, DetectionSpec detection)
    {
        // Keep every gun automatic — a player-assigned group/single mode reverts.
        foreach (var mount in self.Mounts)
        {
            if (mount.Weapon.Gun is not null)
                mount.Mode = FireMode.Auto;
        }

        Vessel? nearestHostile = null;
        var nearestDistance = double.MaxValue;
        foreach (var other in state.Vessels)
        {
            if (other.Id == self.Id || other.Depth > SurfaceDepthThreshold || !Iff.Hostile(self.Side, other.Side))
            {
                continue;
            }

            var dx = other.X - self.X;
            var dy = other.Y - self.Y;
            var distance = Math.Sqrt((dx * dx) + (dy * dy));
            // Strict less-than keeps the first of equally distant hostiles in state.Vessels order,
            // which keeps the choice identical across clients.
            if (distance < nearestDistance)
            {
                nearestHostile = other;
                nearestDistance = distance;
            }
        }

        // Exactly 2000 m counts as within standoff, so the vessel stops there.
        if (nearestHostile is not null && nearestDistance > StandoffRange)
        {
            self.OrderedHeading = SimMath.Atan2(nearestHostile.Y - self.Y, nearestHostile.X - self.X);
            self.Telegraph = CreepTelegraph;
        }
        else
        {
            // OrderedHeading is left unchanged when stopping, so the vessel keeps its last ordered
            // heading.
            self.Telegraph = 0.0;
        }
    }

    /// <summary>
    /// Left empty because this AI holds no state of its own.
    /// </summary>
    public override void AddToHash(ref StateHash hash)
    {
    }
}
