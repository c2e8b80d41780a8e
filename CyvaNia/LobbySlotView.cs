using System.Collections.Generic;
using System.Text.Json;

using CyvaNia.Sim;

namespace CyvaNia;

/// A lobby slot as the UI sees it: immutable.
public readonly record struct LobbySlotView(int Slot, string? Name, bool Ready, string? Vessel = null);

/// Match parameters for starting a lobby match.
public readonly record struct StartInfo(
    string MissionId,
    ulong Seed,
    int TickWindow,
    double Speed,
    IReadOnlyList<LobbySlotView> Slots)
{
    public IReadOnlyDictionary<int, string>? VesselPicks()
    {
        // Sorted so picks enumerate by slot.
        var picks = new SortedDictionary<int, string>();
        foreach (var s in Slots)
        {
            if (s.Name is not null && !string.IsNullOrEmpty(s.Vessel))
            {
                // A repeated slot number keeps its first pick.
                picks.TryAdd(s.Slot, s.Vessel);
            }
        }

        // Null, not an empty map, when no seated slot picked a vessel.
        return picks.Count > 0 ? picks : null;
    }
}
