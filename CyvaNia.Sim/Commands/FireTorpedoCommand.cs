/*
 * Launches a torpedo from a vessel's torpedo mount: once the mount gives up a round, a new torpedo
 * starts at the vessel's position with the ordered heading, optional waypoints and the vessel's
 * side.
 */
using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim.Commands;

public sealed class FireTorpedoCommand : SimCommand
{
    public FireTorpedoCommand(int vesselId, string hardpointId, double heading,
        IReadOnlyList<(double X, double Y)>? route = null)
    {
        VesselId = vesselId;
        HardpointId = hardpointId;
        Heading = heading;
        Route = route;
    }

    public int VesselId { get; }
    public string HardpointId { get; }
    public double Heading { get; }
    /// <summary>
    /// Optional waypoints for the torpedo; an empty route is passed on as none.
    /// </summary>
    public IReadOnlyList<(double X, double Y)>? Route { get; }

    internal override void Apply(SimState state)
    {
        var vessel = state.FindVessel(VesselId);
        var mount = vessel?.Mounts.Find(m => m.HardpointId == HardpointId);
        // A wrong weapon type or an exhausted mount returns before any id is taken, so a failed
        // launch uses no entity id.
        if (mount == null || mount.Weapon.Type != "torpedo") return;
        if (!mount.TryConsumeRound()) return;

        state.Torpedoes.Add(new Torpedo(
            state.NextEntityId++, mount.Weapon, VesselId,
            vessel!.X, vessel.Y, Heading, Route is { Count: > 0 } ? Route : null, vessel.Side));
    }
}
