/*
 * Immutable record of one mine's position, depth, armed state and kind.
 */
namespace CyvaNia.Sim.Entities;

public sealed record MineSnapshot(int Id, double X, double Y, double Depth, bool Armed, string Kind);
