/*
 * Immutable view of a deck's spots, stock, pending wings and rearm timers. Rearm defaults to an
 * uninitialised ImmutableArray, so check IsDefault before enumerating it.
 */
namespace CyvaNia.Sim.Entities;

using CyvaNia.Sim.Data;

public sealed record AirRearmSnapshot(string AircraftSpecId, double SecondsLeft);

public sealed record DeckSnapshot(
    System.Collections.Immutable.ImmutableArray<DeckSpotSnapshot> Spots,
    System.Collections.Immutable.ImmutableArray<AirStockSnapshot> Stock,
    int PendingWings,
    System.Collections.Immutable.ImmutableArray<AirRearmSnapshot> Rearm = default,
    string State = "READY",
    int MarshalCount = 0,
    int WaveOffs = 0,
    string HoldReason = "");
