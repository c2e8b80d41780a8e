using System.Collections.Generic;

namespace CyvaNia.Net;

public sealed record HashMessage(long Tick, string Hash);

/// <summary>
/// Hashes holds one reported hash per key, all for the same Tick.
/// </summary>
public sealed record DesyncMessage(long Tick, IReadOnlyDictionary<string, string> Hashes);

public sealed record LeaveMessage(string Reason);

public sealed record ErrorMessage(string Reason);
