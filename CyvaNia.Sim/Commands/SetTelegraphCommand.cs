namespace CyvaNia.Sim.Commands;

/// <summary>
/// Set a ship's effective drive throttle. Clamped to [-1, 1], where negative values run astern.
/// </summary>
public sealed class SetTelegraphCommand(int vesselId, double fraction) : SimCommand
{
    public int VesselId { get; } = vesselId;
    public double Fraction { get; } = fraction;

    internal override void Apply(SimState state)
    {
        // Clamped at apply time, e.g. -1.5 runs full astern at -1.0; an unknown vessel is ignored.
        if (state.FindVessel(VesselId) is { } vessel)
            vessel.Telegraph = Math.Clamp(Fraction, -1.0, 1.0);
    }
}
