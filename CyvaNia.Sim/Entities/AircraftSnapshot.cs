namespace CyvaNia.Sim.Entities;

using System.Collections.Immutable;

/// <summary>Per-tick aircraft snapshot included in <c>EventsOut.aircraft</c>.</summary>
public sealed record AircraftSnapshot(
    int Id,
    string SpecId,
    int Side,
    double X,
    double Y,
    double Heading,
    double Hp,
    string Mode,
    int TailGunFiringAtId = 0,
    int WingId = 0,
    double FuelSeconds = 0d,
    int FormationSlot = 0,
    double Altitude = 120d);

/// <summary>Lethal-hit marker included in <c>EventsOut.aircraft_down</c>.</summary>
public sealed record AircraftDownSnapshot(int Id, double X, double Y);
