using System.Collections.Generic;
using System.Text.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace CyvaNia.Net;

/// <summary>Client → Server. Sent once; server replies with a Lobby snapshot.</summary>
public sealed record JoinMessage(string Code, string Name, string Build);

/// <summary>One row in the lobby (a player, ready, or an open slot).</summary>
public sealed record LobbySlot(int Slot, string Name, bool Ready);

/// <summary>Server → all. Full lobby snapshot. <paramref name="Mission"/> is
/// set once the host picks a mission file; ignore it in earlier phases.</summary>
public sealed record LobbyMessage(IReadOnlyList<LobbySlot> Slots, string? Mission = null);

/// <summary>Server → all. Informational: a per-ship lock was granted.</summary>
public sealed record ClaimMessage(int Slot);

/// <summary>Client → Server. Toggle own ready.</summary>
public sealed record ReadyMessage(bool Ready);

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
