using CyvaNia.Sim.Data;
using CyvaNia.Sim.Missions;

namespace CyvaNia.Sim.Commands;

/// <summary>
/// Open a session-level crew — the number of human players in the session. It is
/// deliberately NOT known from the mission alone: attendance arrives through this command,
/// never through lobby capacity.
/// </summary>
public sealed class SetSessionCrewCommand : SimCommand
{
    /// <summary>
    /// Used as the DataException source because no mission ID is available here.
    /// </summary>
    private const string Source = "session";

    public SetSessionCrewCommand(int humanPlayers)
    {
        // Anything outside 1..4 is refused at construction, so Apply never sees an out-of-range
        // crew.
        if (humanPlayers is < 1 or > MissionLoader.MaxPlayerSlots)
            throw new DataException(Source,
                $"session crew must be 1..4 humans, got {humanPlayers} " +
                "(this is attendance off the relay start payload, never lobby capacity)");
        HumanPlayers = humanPlayers;
    }

    public int HumanPlayers { get; }

    /// <summary>
    /// Replaces the whole crew rather than adjusting it.
    /// </summary>
    internal override void Apply(SimState state) => state.Crew = new SessionCrew(HumanPlayers);
}
