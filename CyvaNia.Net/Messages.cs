using System.Collections.Generic;
using System.Text.Json;

namespace CyvaNia.Net;

/// <summary>Client → Server. Sent once; server replies with a Lobby snapshot.</summary>
public sealed record JoinMessage(string Code, string Name, string Build);

/// <summary>One row in the lobby (a player, ready, or an open slot).</summary>
public sealed record LobbySlot(int Slot, string? Name, bool Ready, string? Vessel = null);

/// <summary>Server → all. Full lobby snapshot. <paramref name="Mission"/> is
/// set once the host picks a mission file; ignore it in earlier phases. <paramref name="Started"/>
/// false during a match means the room reopened for a rematch.</summary>
public sealed record LobbyMessage(IReadOnlyList<LobbySlot> Slots, string? Mission = null, bool? Started = null);

/// <summary>Client → Server. Take a slot; a null vessel asks for the mission's authored one.</summary>
public sealed record ClaimMessage(int Slot, string? Vessel = null);

/// <summary>Client → Server. Toggle own ready; <paramref name="Loaded"/> says the mission is loaded.</summary>
public sealed record ReadyMessage(bool Ready, bool Loaded = false);

/// <summary>Server → all. Begin the mission with this seed.</summary>
public sealed record StartMessage(string MissionId, ulong Seed, IReadOnlyList<LobbySlot> Slots,
                                  int TickWindow, double Speed);

/// <summary>Client → Server. Commands this client wants in window <paramref name="Window"/>.</summary>
public sealed record CmdMessage(long Window, JsonElement Payload);

/// <summary>One ship's commands for the window. Payload mirrors a CSV line's
/// non-meta tokens (no server-injected `t`/`ship`/`sel`).</summary>
public sealed record WindowCommand(int Slot, JsonElement Payload);

/// <summary>Server → all. The fully ordered, empty-filled batch for window
/// <paramref name="N"/> — the one thing a client applies to its local sim.</summary>
public sealed record WindowMessage(long N, IReadOnlyList<WindowCommand> Cmds);

public sealed record HashMessage(long Tick, string Hash);

/// <summary>
/// Hashes holds one reported hash per key, all for the same Tick.
/// </summary>
public sealed record DesyncMessage(long Tick, IReadOnlyDictionary<string, string> Hashes);

public sealed record LeaveMessage(string Reason);

public sealed record ErrorMessage(string Reason);
