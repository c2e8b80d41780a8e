using CyvaNia.Sim.Data;
using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim.Commands;

/// <summary>
/// Scripted laying of a single mine. <paramref name="x"/>/<paramref name="y"/> is where the
/// mine lies; a bottom mine rests on the seafloor, any other mine at its configured depth.
/// </summary>
public sealed class SpawnMineCommand(WeaponSpec weapon, double x, double y, int side) : SimCommand
{
    internal override void Apply(SimState state)
    {
        // Validated at apply time, so a misauthored mission fails when the command runs.
        if (weapon.Type != "mine" || weapon.Mine is null)
        {
            throw new DataException(weapon.Id, "SpawnMineCommand requires a type: mine weapon");
        }

        var mine = weapon.Mine;
        double depth;
        if (mine.Kind == WeaponSpec.MineSpec.Bottom)
        {
            // Terrain height is negative under water, so negating gives depth: height -40 means 40
            // m of water.
            var seafloorDepth = -state.TerrainQuery.HeightAt(x, y);
            // Written as a negated <= so NaN also fails; open water at negative-infinity height
            // becomes +infinity depth and is refused.
            if (!(seafloorDepth <= mine.MaxLayDepth))
            {
                throw new DataException(weapon.Id,
                    $"bottom mine '{weapon.Id}' authored at ({x}, {y}) over {seafloorDepth:0.#} m of water, " +
                    $"beyond its max_lay_depth of {mine.MaxLayDepth} m — place it in shallower water");
            }

            // A bottom mine is laid exactly at the seafloor depth, never at mine.Depth.
            depth = seafloorDepth;
        }
        else
        {
            depth = mine.Depth;
        }

        state.Mines.Add(new Mine(state.NextEntityId++, weapon, side, x, y, depth));
    }
}
