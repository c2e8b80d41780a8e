/*
 * Scripted spawn of one aircraft under a freshly allocated entity ID.
 */
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim.Commands;

public sealed class SpawnAircraftCommand(AircraftSpec spec, double x, double y, double heading, IReadOnlyList<(double X, double Y)> waypoints, int side = 0)
    : SimCommand
{
    /// <summary>
    /// Post-increment takes the current ID, then advances it.
    /// </summary>
    internal override void Apply(SimState state)
        => state.Aircraft.Add(new Aircraft(state.NextEntityId++, spec, side, x, y, heading, waypoints, 0, 0, false));
}
