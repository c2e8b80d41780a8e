namespace CyvaNia.Sim.Entities;

/// <summary>Immutable projection of a shell for the renderer (spec.md §2.1/§13).</summary>
public sealed record ShellSnapshot(int Id, double X, double Y, double Z,
                                   AmmoKind Ammo = AmmoKind.Default);
