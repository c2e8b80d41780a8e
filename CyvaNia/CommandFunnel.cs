namespace CyvaNia;

/// <summary>
/// Which of the player's three commands are the same command, and what each route guarantees.
///
/// This is the whole design of the networking in one seam, and keeping it a pure function is what
/// lets <c>test_mp_command_funnel</c> hold it: there's no node tree, no multiplayer peer, no
/// scene. The three routes a controller has — right-click a sea, right-click land, press a
/// toolbar button — all reduce to the same triple, and this is where that reducing happens.
///
/// Anything that *changes the sim* goes through exactly one of these. Read-only queries —
/// <c>can_build_here</c>, a ship's status lines — call match state directly on the machine that
/// asked. Routing those through the relay would be wrong twice over: a lockstep client can't
/// answer "would this be legal" until the tick happens, and a reconnecting one can't replay its
/// way to present-tense state. Validation itself still lives with the subsystem that owns the
/// rule; the funnel only decides *how* the command reaches every machine in agreement.
/// </summary>
public static class CommandFunnel
{
	/// <remarks>
	/// An observer gets <b>no</b> route. That's not a fourth way to issue a command — it is the
	/// refusal, and it has to be decided *here* rather than at each call site. The alternative is
	/// N scattered <c>is_remote || is_watching</c> checks, and
	/// a test that drives a controller has no way to state that it must stay out of the sim.
	///
	/// Doing it up here also keeps the observer traffic-free: nothing is queued, nothing rides the
	/// stream, and the journal stays one-per-ship for the whole match rather than growing with
	/// whoever happens to be watching.
	/// </remarks>
	public static CommandRoute Route(bool observing, bool lockstep)
	{
		// Checked before lockstep, so an observer in a lockstep match is refused rather than
		// relayed; the order of these two tests is the rule.
		if (observing)
		{
			return CommandRoute.RefusedObserving;
		}
		if (lockstep)
		{
			// Under lockstep the command is handed to the relay instead of being applied here.
			return CommandRoute.SentToRelay;
		}
		// Without lockstep and not observing, the command is recorded and applied on this machine.
		return CommandRoute.RecordedAndApplied;
	}
}

/// <summary>How a player command reaches the sim; see <see cref="CommandFunnel.Route"/>.</summary>
public enum CommandRoute
{
	RecordedAndApplied,
	SentToRelay,
	RefusedObserving,
}
