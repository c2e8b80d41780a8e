using System;

namespace CyvaNia;

/// <summary>
/// When a DRIVEN run is over — the one question the observer asks every tick. Pure
/// logic, no Godot node: the caller passes tick and mission-resolved and acts on the
/// answer, which is what keeps it testable without a scene tree.
///
/// The run ends on whichever of two things lands FIRST, and which one landed is part of
/// the end result (Reason), so the two runs can be compared knowing they ended the same
/// way:
///   "mission" — both sides resolved the mission.
///   "budget"  — the sim reached the agreed tick budget, success or failure. This is how
///               a run ENDS, not merely how it stops waiting: a driven run that ran
///               until mission-resolved would hang on a failed mission whose
///               bring_it_back window stays open to the DEADLINE (the sim's own
///               horizon), so the observer would crawl toward the deadline in real time
///               while producing nothing.
///
/// The budget is applied from the start, not at the moment it lands
/// (<see cref="MayAdvanceTo"/>): the operator's x2/x5 can carry a driven sim past the
/// agreed tick within one frame, and the observer must refuse that tick rather than
/// produce past the edge of what the pair agreed to compare. The end is recorded at the
/// first DRIVEN tick at-or-past the budget (<see cref="Observe"/>), and a disconnect
/// while the run is standing ended at that tick (<see cref="ObserveStandingTick"/>) —
/// which is why <see cref="EndTick"/> is the observer's truth, never the shouted hash's
/// tick. The budget is only ever 0 for real, or with the driven run fully severed on an
/// outage; <see cref="Driven"/> says whether this instance applies it, so an ADVISORY
/// observer never ends at the budget (it sheds the stream and follows the relay's story
/// instead).
///
/// Every failure shape has been seen live — a hang on a failed mission, and a race that
/// pushed the sim past the budget — so the stop and the guards around it are code and
/// tests, not standing behaviour.
/// </summary>
public sealed class NetRunStop
{
    // Which of the two ways a driven run can end, plus "disconnected": the stream was
    // lost while the run was STANDING (Reason = "budget", EndTick pinned at the budget
    // tick). The OBSERVER decides each state — "disconnected" is not trusted from the
    // control message, because a relay's read deadline firing wherever its clock
    // happens to be marks an on-time "end" disconnected.
    private readonly long _budget;

    // The one place a result line is shaped, so the wire format lives in a single
    // place and the parse can be tested against whatever this actually wrote. A field
    // appears only when it must: a clean sim-end run reports exactly
    //   `ended tick=T hash=… slot=S dropped=D held=H outcome=win mission=M seed=N`
    // Status is a parameter because the TRUTH words differ by host: the relay only
    // ever calls a run "ended", but an observer's honest end is "stopped" — it is
    // not a driven run, its sim ran free past the end the pair agreed on. A
    // disconnect is an observer-only status carrying reason="disconnected", and it is
    // never a completed run — the parser rejects it on every sub-field — so on the
    // wire it can only come from an observer, which is the one that knows.
    public const string DisconnectedStatus = "disconnected";

    /// <summary>
    /// Hash is written as 16 lowercase hex digits (255 prints as 00000000000000ff), and the line
    /// always ends in "\n". Status is written exactly as given.
    /// </summary>
    public static string ResultLine(
        string status,
        long tick,
        ulong hash,
        int slot,
        int dropped,
        int held,
        string outcome,
        string mission,
        ulong seed,
        string? reason = null)
    {
        // Sanitise first, so a whitespace-only reason counts as no reason and the check below
        // judges exactly what would be written.
        var reasonField = ReasonField(reason);
        // A reason on a line that does not claim a loss of the pair is the forgery
        // this wire exists to rule out: relay-supplied text on a `status=ended` line
        // is genetically a completed run, and the hash ledger would count it against
        // the partner. Refuse to write one — the parser refuses to read one back, so
        // a builder bug must fail here, at write time, not on the air.
        if (reasonField.Length > 0 && !string.Equals(status, DisconnectedStatus, StringComparison.Ordinal))
        {
            // Status comparison is ordinal: "Disconnected" with a capital letter is refused like
            // any other status.
            throw new ArgumentException(
                $"a result line with status '{status}' must carry no reason= field " +
                $"(only '{DisconnectedStatus}' may): a reason on any other status is relay-supplied " +
                "text on a line that claims the run succeeded, which forges hash agreement",
                nameof(reason));
        }

        // reason= is the last field and is preceded by a space; with no reason the line ends right
        // after seed.
        return
            $"{status} tick={tick} hash={hash:x16} slot={slot} " +
            $"dropped={dropped} held={held} outcome={outcome} mission={mission} seed={seed}" +
            // `reason=` lives ONLY here: if reasons were echoed everywhere, the result
            // would read back as an ERROR result. An "ended" line keeps the exact shape
            // every observer already parses; "disconnected" is its own status.
            (reasonField.Length == 0 ? "" : $" reason={reasonField}") +
            "\n";
    }

    // Text reaching the wire — a relay ERROR line — in the shape an ERROR result
    // parses from: trimmed, with `=` rewritten to ':' and tabs and line breaks
    // rewritten to spaces, so the text cannot break the line or add fields.
    public static string ReasonField(string? reason)
    {
        // Null, empty and whitespace-only reasons all give "", which ResultLine treats as no
        // reason= field.
        var text = (reason ?? "").Trim();
        if (text.Length == 0) return "";
        var sb = new System.Text.StringBuilder(text.Length);
        // Interior spaces are kept, so the text may be several words. " read deadline=5s\n"
        // becomes "read deadline:5s".
        foreach (var ch in text)
            sb.Append(ch is '\t' or '\n' or '\r' ? ' ' : ch == '=' ? ':' : ch);
        return sb.ToString().Trim();
    }

    /// <summary>
    /// -1 means the run has not ended; Ended tests for zero or more.
    /// </summary>
    public long EndTick { get; private set; } = -1;
    public string Reason { get; private set; } = "";

    /// <summary>
    /// A budget of zero or less makes this instance advisory: it never records an end and never
    /// refuses a tick.
    /// </summary>
    public NetRunStop(long budgetTicks)
    {
        _budget = budgetTicks;
    }

    /// <summary>Whether this observer applies the run budget. A driven observer does —
    /// the budget is the agreed way a driven run ends, and that is what makes the two
    /// runs comparable at all. An ADVISORY observer never ends at the budget: it sheds
    /// the sim stream before it reaches a frame, so it cannot count ticks honestly, and
    /// its "ended" is the relay's story shared.</summary>
    public bool Driven => _budget > 0;

    /// <summary>
    /// Once set, EndTick and Reason never change; every recording path returns early after the
    /// first end.
    /// </summary>
    public bool Ended => EndTick >= 0;

    /// <summary>Must hold before driving the sim to <paramref name="nextTick"/>, every
    /// frame. The run budget itself is enforced here, not only at the moment it lands:
    /// when the operator's 2x/5x makes the driven sim's per-frame tick count a
    /// frame-rate race, the sim can otherwise be driven PAST the agreed tick — producing
    /// ticks neither side agreed to compare, and a final "draw" over a torn readback of a
    /// sim torn down mid-step. An advisory observer is never driven, so never refused.</summary>
    public bool MayAdvanceTo(long nextTick)
        => !Driven || (!Ended && nextTick <= _budget);

    /// <summary>Called from the OBSERVER's own frame loop, every frame the stream is
    /// dead. Returns true when this call means the stream is gone for good: it ends a
    /// standing driven run at the budget — under the operator's 2x/5x the sim reaches
    /// the tick punctually between the 200ms hashes, so the last hash alone can sit
    /// behind by up to four ticks and a disconnect judged from it can cut a run the
    /// budget had completed. The caller must publish the run as soon as this returns
    /// true, from this frame (never from the sim tick, which would freeze when the
    /// relay does): `ended ... reason=budget`, not `disconnected`. An advisory observer
    /// never fires this — it is never the driver, and a dead stream tells it nothing
    /// about where the sim stands.</summary>
    public bool ObserveStandingTick(long currentTick)
    {
        // A dead stream before the budget ends nothing. The end is recorded at currentTick, not at
        // _budget, so the tick is the one the sim actually stands at.
        if (!Driven || Ended || currentTick < _budget) return false;
        EndTick = currentTick;
        Reason = "budget";
        return true;
    }

    /// <param name="tick">the tick the sim stands at after the step.</param>
    /// <param name="missionResolved">the DRIVEN sim's <c>MissionResolved</c> after
    /// that tick — which is the mission, not the whole three-mission battle (see
    /// MissionResolved).</param>
    public void Observe(long tick, bool missionResolved)
    {
        // The first recorded end wins, so a mission resolving after a budget end never rewrites
        // Reason.
        if (!Driven || Ended) return;
        // Mission is tested before budget, so both landing on one tick reports "mission". With
        // budget 600 and resolution at tick 600, Reason is "mission".
        if (missionResolved)
        {
            EndTick = tick;
            Reason = "mission";
        }
        else if (tick >= _budget)
        {
            EndTick = tick;
            Reason = "budget";
        }
    }
}

/// <summary>
/// The speeds an observer will obey. Pure logic — the observer's host applies them
/// through <c>_host.TimeScale</c>.
///
/// Clamped rather than followed raw because the announced rate is RELAY-SUPPLIED, and
/// this one reaches beyond the observer itself: a driven client takes it as THE match's
/// clock, so an unclamped <c>ffwd inf</c> or NaN would stall or stop the whole pair. The
/// ceiling matches the next rate the RUNNING LOCAL player's own 2x/5x key cycle can
/// reach (8), rather than the wider range the simulation itself would accept (5^7 ≈ 78k
/// in one frame) — a spectator gets the same headroom to catch a driven pair up, never
/// more than the commander was handed.
/// </summary>
public static class NetSpeed
{
    /// <summary>What a safety stamp runs at when no rate was announced.</summary>
    public const double Fallback = 1.0;

    /// <summary>The slowest rate an observer will obey.</summary>
    public const double Min = 0.25;

    /// <summary>The fastest rate an observer will obey — the running local player's own
    /// 2x/5x cycle ceiling, sampled to the exact value so a rate already at that ceiling
    /// never reads as "clamped" (see WouldClamp).</summary>
    public const double Max = 8.0;

    /// <summary>What this observer will actually run at, whatever was announced.</summary>
    public static double Clamp(double announced)
    {
        // NaN, zero and negative rates fall back to 1.0, not to Min. Infinity clamps to 8. 0.01
        // gives 0.25 and 9.9 gives 8.
        if (double.IsNaN(announced) || announced <= 0) return Fallback;
        return Math.Clamp(announced, Min, Max);
    }

    /// <summary>True when the announcement is not the rate this observer will run at —
    /// NaN included, which every ordinary comparison says is no difference between
    /// anything. Says so out loud: a stamp of 9.9 or 0.01 must not become a silent
    /// limit the operator believes they set.</summary>
    public static bool WouldClamp(double announced)
    {
        // Written as a negated equality because NaN == NaN is false, so a NaN announcement reports
        // as clamped. Exactly 8.0 or 0.25 reports as not clamped.
        return !(Clamp(announced) == announced);
    }
}
