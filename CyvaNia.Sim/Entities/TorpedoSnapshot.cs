namespace CyvaNia.Sim.Entities;

/// <summary>Immutable projection of a torpedo for the renderer.</summary>
public sealed record TorpedoSnapshot(int Id, double X, double Y, double Heading);
