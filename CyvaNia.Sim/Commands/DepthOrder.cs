namespace CyvaNia.Sim.Commands;

/// <summary>A submarine's depth order; ToDepth uses the command's depth.</summary>
public enum DepthOrder { Surface, Periscope, ToDepth }
