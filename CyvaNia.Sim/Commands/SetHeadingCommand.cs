/*
 * Sets the heading a vessel is ordered to take, passing it through SimMath.NormalizeAngle first;
 * an unknown vessel id is ignored.
 */
namespace CyvaNia.Sim.Commands;

public sealed class SetHeadingCommand : SimCommand
{
    public SetHeadingCommand(int vesselId, double heading)
    {
        VesselId = vesselId;
        Heading = heading;
    }

    public int VesselId { get; }
    public double Heading { get; }

    internal override void Apply(SimState state)
    {
        var vessel = state.FindVessel(VesselId);
        if (vessel != null)
        {
            vessel.OrderedHeading = SimMath.NormalizeAngle(Heading);
        }
    }
}
