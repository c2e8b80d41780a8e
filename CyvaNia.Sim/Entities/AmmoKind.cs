namespace CyvaNia.Sim.Entities;

/// <summary>A gun's shell type; Default is the weapon's own damage row.</summary>
public enum AmmoKind { Default, Ap, He }

/// <summary>How a mount picks its targets (weapon YAML default_mode: auto, targeted, direct).</summary>
public enum FireMode { Auto, Targeted, Direct }
