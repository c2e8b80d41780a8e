namespace CyvaNia;

/// <summary>
/// A networked client's one-shot "I have loaded" signal.
/// </summary>
public sealed class NetLoadSignal
{
    /// Rendered frames the client must present before loaded=1.
    public const int RenderedFramesBefore = 1;

    int _frames = 0;

    /// The console-facing wording for a command held by the frame ingress.
    public const string HeldNotice = "waiting for players — order not sent (the match starts when every client has loaded)";

    public bool Fired { get; private set; }

    /// Called once per rendered frame. Returns true to report it, exactly once,
    /// after RenderedFramesBefore frames.
    public bool OnFrame()
    {
        if (Fired)
        {
            return false;
        }
        _frames++;
        // With RenderedFramesBefore = 1, the first call returns false and the second returns true;
        // every call after that returns false via Fired.
        if (_frames <= RenderedFramesBefore)
        {
            return false;
        }
        Fired = true;
        return true;
    }

    /// The console handler every command path uses. A command the frame ingress
    /// held surfaces HeldNotice; everything else prints the sim's own verdict
    /// unchanged.
    public static string ConsoleResult(string result, int heldBefore, int heldAfter)
    {
        // Only a rise in the held count marks this command as held; an equal or lower count prints
        // result unchanged.
        return heldAfter > heldBefore ? HeldNotice : result;
    }
}
