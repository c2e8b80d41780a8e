/*
 * Recalls each aircraft whose recorded wing matches the given id.
 */
namespace CyvaNia.Sim.Commands;

public sealed class RecallWingCommand : SimCommand
{
    public RecallWingCommand(int wingId) => WingId = wingId;

    public int WingId { get; }

    internal override void Apply(SimState state)
    {
        foreach (var a in state.Aircraft)
        {
            // Unlisted aircraft read as wing 0, so an id of 0 recalls none.
            if (state.WingMembership.GetValueOrDefault(a.Id, 0) == WingId && WingId != 0)
                a.Recall();
        }
    }
}
