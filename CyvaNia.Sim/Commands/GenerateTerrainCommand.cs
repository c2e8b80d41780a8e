using CyvaNia.Sim.Data;
using CyvaNia.Sim.Terrain;

namespace CyvaNia.Sim.Commands;

/// <summary>
/// Build the mission's submerged terrain from a generator spec and add it to the sim state.
/// </summary>
public sealed class GenerateTerrainCommand : SimCommand
{
    public GenerateTerrainCommand(MissionSpec.TerrainGenSpec spec) => Spec = spec;

    private MissionSpec.TerrainGenSpec Spec { get; }

    internal override void Apply(SimState state)
    {
        // Generating before touching state means a throw leaves state unchanged.
        var result = TerrainGenerator.Generate(Spec);
        state.TerrainGen = Spec;

        state.TerrainQuery.Field = result.Field;
        // Rocks and flora are appended while the field is replaced, so applying twice duplicates
        // them.
        state.Terrain.AddRange(result.Rocks);
        state.Flora.AddRange(result.Flora);
    }
}
