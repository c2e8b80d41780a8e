using Godot;

namespace CyvaNia;

/// <summary>
/// Input routing for a net observer. The replay viewer had all of this; the observer
/// is a second playback host, and an observer who cannot pause the battle or cycle its
/// tick rate on their own machine will find out about it at the worst possible moment —
/// when they need to look closer. (The rate they asked for is a no-op on a driven
/// pair — that is why both players must agree on one before the match starts.)
///
/// This node never SENDS anything. An observer's commands would be frames on
/// somebody else's input log, which the simulation rightly ignores (see SimHost'
/// net input path) — the binary, the viewer, and now the world say the same thing,
/// loudly (remote_order_ignored / remote_input_ignored).
/// </summary>
public partial class ObserverInput : Node
{
    private SimHost _host;


    public override void _Ready()
    {
        // This node must be a direct child of a SimHost; both key handlers call into it.
        _host = GetParent<SimHost>();
        // The order-input nodes are inert on an observer (no local writes, matching
        // the binary and the viewer), so their processing is disabled fully.
        // No-op off this sim (nodes absent).
        foreach (var path in OrderInputNodes)
        {
            // Paths are relative to this node, so they name siblings under the same SimHost. A
            // sibling that is absent is skipped.
            var n = GetNodeOrNull(path);
            if (n != null) n.ProcessMode = ProcessModeEnum.Disabled;
        }
    }

    private static readonly string[] OrderInputNodes = { "../Helm", "../Gunnery", "../Command", "../Periscope" };

    public override void _UnhandledInput(InputEvent @event)
    {
        // _UnhandledInput only sees events that the GUI and _Input handlers left unconsumed.
        if (@event.IsActionPressed("replay_pause"))
        {
            _host.ToggleObserverPause();
            // Marking the event handled stops the same keypress reaching any other unhandled-input
            // handler. Because of the else-if, one event triggers at most one action.
            GetViewport().SetInputAsHandled();
        }
        else if (@event.IsActionPressed("time_scale_cycle"))
        {
            _host.CycleTimeScale();
            GetViewport().SetInputAsHandled();
        }
    }
}
