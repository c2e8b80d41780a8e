namespace CyvaNia.Sim.Detection;

/// <summary>One observer's detection track on one target at a moment in time.</summary>
public sealed record DetectionTrackSnapshot(int ObserverId, int TargetId, double Suspicion, DetectionState State);
