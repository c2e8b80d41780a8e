namespace CyvaNia.Sim;

/// <summary>
/// Who is in a session: how many humans crew it.
/// </summary>
public sealed class SessionCrew
{
    internal SessionCrew(int humanPlayers) => HumanPlayers = humanPlayers;

    public int HumanPlayers { get; }

    /// <summary>
    /// Any count of one or fewer reads as single player.
    /// </summary>
    public bool IsMultiplayer => HumanPlayers > 1;

    public override string ToString() => IsMultiplayer
        ? $"{HumanPlayers} humans (multiplayer)"
        : "1 human (single player)";

    /// <summary>
    /// Shared single-human instance.
    /// </summary>
    public static readonly SessionCrew Solo = new(1);
}
