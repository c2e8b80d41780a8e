using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim.Commands;

/// <summary>Scriptable spawn of a heightfield terrain block.</summary>
public sealed class SpawnTerrainCommand(double x, double y, double radius, double height) : SimCommand
{
    /// <summary>
    /// Terrain blocks take no entity ID from NextEntityId.
    /// </summary>
    internal override void Apply(SimState state)
        => state.Terrain.Add(new TerrainBlock(x, y, radius, height));
}
