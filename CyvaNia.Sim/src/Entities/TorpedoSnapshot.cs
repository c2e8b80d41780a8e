namespace CyvaNia.Sim.Entities;

/// <summary>Immutable projection of a torpedo for the renderer (spec.md §2.1).</summary>
public sealed record TorpedoSnapshot(int Id, double X, double Y, double Heading);
