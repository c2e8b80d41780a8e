using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim.Commands;

/// <summary>
/// Launch `Count` aircraft of `AircraftId` off the carrier for `Side`, with `Order`.
/// This doesn't spawn the wing directly — it queues it on the carrier's air group.
/// </summary>
public sealed class LaunchWingCommand : SimCommand
{
    public LaunchWingCommand(int carrierVesselId, string aircraftId, int count,
        int side, WingOrder order)
    {
        CarrierVesselId = carrierVesselId;
        AircraftId = aircraftId;
        Count = count;
        Side = side;
        Order = order;
    }

    public int CarrierVesselId { get; }
    public string AircraftId { get; }
    public int Count { get; }
    public int Side { get; }
    public WingOrder Order { get; }

    internal override void Apply(SimState state)
    {
        var carrier = state.FindVessel(CarrierVesselId);
        var group = carrier?.AirGroup;
        // A count of zero or less, or an aircraft the group doesn't stock, is rejected.
        if (group == null || Count <= 0 || !group.Stocks(AircraftId)) return;  // nothing there to launch from

        // An entity id is reserved now, although the aircraft spawn later from the queue.
        group.Enqueue(AircraftId, Count, Side, Order, state.NextEntityId++);
    }
}
