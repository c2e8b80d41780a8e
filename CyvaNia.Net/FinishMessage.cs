namespace CyvaNia.Net;

/// <summary>Local game outcome, reported after the fact.</summary>
public sealed record FinishMessage(string Outcome);
