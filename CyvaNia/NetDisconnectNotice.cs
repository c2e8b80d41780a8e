using CyvaNia.Net;

namespace CyvaNia;

/// <summary>
/// A dropped or frozen session must never look like a live
/// one. The relay signals trouble two ways and the old
/// presenter read only one: the WebSocket closing sets the transport to
/// Error, but a committed hash DIVERGENCE sets the session to Frozen and
/// leaves the transport Open — so after a freeze neither the title
/// bar nor the external log mentioned a disconnect, and a watching player
/// could not tell the world had stopped.
///
/// This is the pure half of that fix, testable without Godot: which states
/// mean "you are cut off", what those ground operators are told, and the
/// external (CYVANIA_LOG) sentence. The scene owns firing it — see
/// SimHost.AdvanceLockstep.
/// </summary>
public sealed class NetDisconnectNotice
{
    /// <summary>Longest disconnect reason shown to a player / guest, sanitised.</summary>
    public const int MaxReasonLength = 120;

    /// <summary>
    /// The fallback texts are constants and never go through the sanitiser.
    /// </summary>
    public const string FallbackReason = "the relay closed the connection";
    public const string FrozenFallbackReason = "hash divergence";
    public const string Title = "DISCONNECTED FROM THE SESSION";
    public const string FrozenTitle = "SESSION OUT OF STEP";
    public const string Hint = "ESC to leave";

    /// <summary>True once this notice has fired for the run — one per client.</summary>
    public bool Fired { get; private set; }

    /// <summary>The sanitised reason the operators are shown.</summary>
    public string Reason { get; private set; } = "";

    /// <summary>The title-bar sentence, reason and recourse included.</summary>
    public string Text { get; private set; } = "";

    /// <summary>True when the cut was a freeze and not a closed socket.</summary>
    public bool Frozen { get; private set; }

    /// <summary>
    /// Observe the link state each frame and latch the notice once it has
    /// gone bad. <paramref name="rawReason"/> is NetSession.Error's raw
    /// server text: it has already travelled over the wire behind an
    /// authenticated SESSION — and behind the relay's own buffered
    /// handshake answer when the close happens before the engine's
    /// handshake completes (run endings, match full) — but it is still
    /// remote text and gets the shared auth/hash sanitisation here, once,
    /// before any screen or log shows it. Returns true on the frame the
    /// notice latched, so the caller fires its one external log line.
    /// 
    /// Latch until the driver REPLACES the socket; never re-arm in place.
    /// The transport is a long-lived node and its state only ever moves
    /// forward — nothing resets it to Init. Dropping Fired on a connectable
    /// link state while this scene still lives would re-fire the one external
    /// log line on every dropped beat, and a driving test watches that line
    /// to fail out of a link it should have lost. A per-run scene gets a
    /// fresh notice; only that constructor may clear Fired.
    /// </summary>
    public bool Observe(NetState state, string? rawReason)
    {
        // Only Error and Frozen latch. Any other state, or any state after the first latch,
        // returns false, so the caller's log line fires at most once per notice.
        if (Fired || (state != NetState.Error && state != NetState.Frozen))
        {
            return false;
        }

        // Nothing in this class clears Fired again; only a new instance starts unlatched.
        Fired = true;
        Frozen = state == NetState.Frozen;
        // A freeze with no printable reason reads "hash divergence", and a closed socket reads
        // "the relay closed the connection".
        Reason = Frozen
            ? Describe(rawReason, FrozenFallbackReason)
            : Describe(rawReason);
        // With a frozen state and no reason, this gives "SESSION OUT OF STEP — hash divergence   ·
        // ESC to leave".
        Text = $"{(Frozen ? FrozenTitle : Title)} — {Reason}   ·   {Hint}";
        return true;
    }

    /// <summary>
    /// The one external (CYVANIA_LOG) line for an in-run disconnect.
    /// </summary>
    public string LogLine(long tick, int slot) =>
        $"B-040 NET.5 DISCONNECTED @tick {tick} (slot {slot}) — {Reason}. " +
        "The sim has stopped; every hull will sit still. ESC leaves the session.";

    /// <summary>
    /// Sanitise a raw disconnect reason for a player / guest screen or the
    /// external log: strip control and format characters, bound the length,
    /// collapse to the supplied fallback when nothing printable survives. The
    /// rule is the shared wire-text contract, not a local copy.
    /// </summary>
    public static string Describe(string? rawReason) => Describe(rawReason, FallbackReason);

    /// <summary>
    /// A null from WireText.Clean picks the caller's fallback, so Reason is never left empty.
    /// </summary>
    private static string Describe(string? rawReason, string fallback) =>
        WireText.Clean(rawReason, MaxReasonLength) ?? fallback;
}
