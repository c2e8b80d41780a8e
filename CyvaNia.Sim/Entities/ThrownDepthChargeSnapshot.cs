namespace CyvaNia.Sim.Entities;

/// <summary>Immutable projection of a depth charge in flight after a mortar
/// throw, for the renderer.</summary>
public sealed record ThrownDepthChargeSnapshot(int Id, double X, double Y, double Z);
