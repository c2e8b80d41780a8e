using CyvaNia.Sim.Data;
using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim.Commands;

public sealed class LayMineCommand : SimCommand
{
    public LayMineCommand(int vesselId, string hardpointId)
    {
        VesselId = vesselId;
        HardpointId = hardpointId;
    }

    public int VesselId { get; }
    public string HardpointId { get; }

    internal override void Apply(SimState state)
    {
        var vessel = state.FindVessel(VesselId);
        var mount = vessel?.Mounts.Find(m => m.HardpointId == HardpointId);
        // CanFire is checked up front because the round is only consumed after the depth is
        // accepted.
        if (mount == null || mount.Weapon.Type != "mine" || !mount.CanFire) return;
        var spec = mount.Weapon.Mine!;

        // A bottom mine settles onto the bottom and refuses water deeper than its rating;
        // any other mine is laid at its authored depth. No consume on refusal.
        double depth;
        if (spec.Kind == WeaponSpec.MineSpec.Bottom)
        {
            // Terrain height is negative below sea level, so a height of -40 gives 40 m of water.
            double water = -state.TerrainQuery.HeightAt(vessel!.X, vessel.Y);
            // Written as a negated <=, so a NaN depth also refuses.
            if (!(water <= spec.MaxLayDepth)) return;
            depth = water;
        }
        else
        {
            depth = spec.Depth;
        }

        if (!mount.TryConsumeRound()) return;
        state.Mines.Add(new Mine(state.NextEntityId++, mount.Weapon,
            vessel!.Side, vessel.X, vessel.Y, depth));
    }
}
