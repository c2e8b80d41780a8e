namespace CyvaNia.Sim.Entities;

/// <summary>Immutable projection of a shell for the renderer.</summary>
public sealed record ShellSnapshot(int Id, double X, double Y, double Z,
                                   AmmoKind Ammo = AmmoKind.Default);
