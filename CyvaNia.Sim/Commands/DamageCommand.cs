/*
 * Deals a raw damage amount to one vessel by id; an unknown id makes the command do nothing.
 */
namespace CyvaNia.Sim.Commands;

public sealed class DamageCommand : SimCommand
{
    public DamageCommand(int vesselId, double amount) { VesselId = vesselId; Amount = amount; }

    public int VesselId { get; }
    public double Amount { get; }

    internal override void Apply(SimState state)
    {
        state.FindVessel(VesselId)?.ApplyRawDamage(Amount);
    }
}
