namespace CyvaNia.Sim.Commands;

/// <summary>
/// The pilot's depth helm. The ordered depth survives until changed — the sim holds it.
/// </summary>
public sealed class SetDepthOrderCommand : SimCommand
{
    public SetDepthOrderCommand(int vesselId, DepthOrder order, double depth = 0)
    { VesselId = vesselId; Order = order; Depth = depth; }

    public int VesselId { get; }
    public DepthOrder Order { get; }
    public double Depth { get; }

    internal override void Apply(SimState state)
    {
        var vessel = state.FindVessel(VesselId);
        var dive = vessel?.Spec.Dive;
        if (dive == null) return;   // surface ships have no helm

        // Depth is read only for other orders and is clamped to [0, MaxDepth]. An order of 500
        // with MaxDepth 250 becomes 250.
        vessel!.OrderedDepth = Order switch
        {
            DepthOrder.Surface => 0,
            DepthOrder.Periscope => dive.PeriscopeDepth,
            _ => Math.Clamp(Depth, 0.0, dive.MaxDepth),
        };
    }
}
