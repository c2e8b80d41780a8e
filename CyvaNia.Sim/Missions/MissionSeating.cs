using CyvaNia.Sim.Data;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CyvaNia.Sim.Missions;

/// <summary>A joining player's requested seat — a row of the mission's
/// <see cref="MissionSpec.PlayerSlots"/>.</summary>
public readonly record struct SeatClaim(int Slot, string Name);

/// <summary>
/// What a set of seat claims would actually produce. <see cref="Seated"/> are
/// the claims that land on a player boat of the mission; <see cref="Unseated"/>
/// claimed a row past <see cref="Capacity"/>, or one already claimed, and need a different pick.
/// <see cref="Overbooked"/> tells when no pick can seat everyone.
/// </summary>
public sealed class SeatingPlan
{
    internal SeatingPlan(
        string missionId,
        string missionName,
        int capacity,
        IReadOnlyList<SeatClaim> seated,
        IReadOnlyList<SeatClaim> unseated)
    {
        MissionId = missionId;
        MissionName = missionName;
        Capacity = capacity;
        Seated = seated;
        Unseated = unseated;
    }

    public string MissionId { get; }
    public string MissionName { get; }
    public int Capacity { get; }
    public IReadOnlyList<SeatClaim> Seated { get; }
    public IReadOnlyList<SeatClaim> Unseated { get; }

    public int JoinedPlayers => Seated.Count + Unseated.Count;
    public bool EveryoneSeated => Unseated.Count == 0;

    /// <summary>More claims than boats: no pick for the loser is an answer,
    /// and the right one is a bigger mission or a smaller group.</summary>
    public bool Overbooked => JoinedPlayers > Capacity;

    /// <summary>
    /// One sentence either way: that everyone has a boat, or who claimed a row
    /// that is taken or no player boat here and what to do about it.
    /// </summary>
    public string Explain()
    {
        if (EveryoneSeated)
        {
            return $"{MissionName} has {Boats(Capacity)}; {JoinedPlayers} joined. Everyone has a boat.";
        }

        // Rows left for the unseated. With capacity 4 and 2 seated, 2 are open.
        var openRows = Capacity - Seated.Count;
        var sentence = new StringBuilder()
            .Append(MissionName).Append(" has ").Append(Boats(Capacity))
            .Append(", but ").Append(JoinedPlayers).Append(" players have joined. ")
            .Append(Names(Unseated))
            .Append(Unseated.Count == 1 ? " has no boat here" : " have no boat here")
            .Append(Unseated.Count == 1
                ? " — that slot is taken or is not a player hull in this mission, so it would attach to a vessel that is not theirs. "
                : " — those slots are taken or are not player hulls in this mission, so they would attach to vessels that are not theirs. ")
            .Append(Overbooked
                ? $"Start again on a mission with at least {JoinedPlayers} boats, or one of you sits this one out."
                : $"Claim BOAT 1–{Capacity} instead — {openRows} of them {(openRows == 1 ? "is" : "are")} still open.");
        return sentence.ToString();
    }

    private static string Boats(int count) =>
        count == 1 ? "1 crewable boat" : $"{count} crewable boats";

    private static string Names(IReadOnlyList<SeatClaim> claims)
    {
        // Slot 0 is shown as BOAT 1.
        var people = claims.Select(c => $"{c.Name} (BOAT {c.Slot + 1})").ToList();
        // Three names read "A, B and C"; an empty list reads "nobody".
        return people.Count switch
        {
            0 => "nobody",
            1 => people[0],
            _ => string.Join(", ", people.Take(people.Count - 1)) + " and " + people[^1],
        };
    }
}

/// <summary>
/// The host's share of seat assignment: what the players' BOAT claims mean
/// for a given mission — who gets the boat they picked, and who needs an
/// explanation. Slot <c>0</c> is BOAT 1.
/// </summary>
public static class MissionSeating
{
    /// <summary>Mission capacity == its joinable boat rows.</summary>
    public static int Capacity(MissionSpec mission) => mission.PlayerSlots.Count;

    /// <summary>Whether a BOAT row is real in this mission; claims for rows
    /// past the end are unseatable.</summary>
    public static bool IsSeatable(MissionSpec mission, int slot) =>
        slot >= 0 && slot < Capacity(mission);

    /// <summary>
    /// Sort claims by slot and split them between the rows the mission has
    /// and the rest.
    /// </summary>
    public static SeatingPlan Plan(MissionSpec mission, IEnumerable<SeatClaim> claims)
    {
        var capacity = Capacity(mission);
        // OrderBy is stable, so claims for the same slot keep their input order; none are dropped,
        // and only the first claim of a row is seated on it.
        var ordered = claims.OrderBy(c => c.Slot).ToList();
        List<SeatClaim> seated = [], unseated = [];
        foreach (var claim in ordered)
            (claim.Slot < capacity && !seated.Exists(c => c.Slot == claim.Slot) ? seated : unseated).Add(claim);
        return new SeatingPlan(
            mission.Id,
            mission.DisplayName.Length > 0 ? mission.DisplayName : mission.Id,
            capacity,
            seated,
            unseated);
    }
}
