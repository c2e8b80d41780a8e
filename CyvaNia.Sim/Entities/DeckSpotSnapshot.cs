/*
 * Immutable records reporting each deck spot's launch progress and each aircraft type's remaining
 * stock.
 */
namespace CyvaNia.Sim.Entities;

public sealed record DeckSpotSnapshot(int Index, bool Occupied, string? AircraftSpecId, int WingId,
    double LaunchProgress);

public sealed record AirStockSnapshot(string AircraftSpecId, int Remaining);
