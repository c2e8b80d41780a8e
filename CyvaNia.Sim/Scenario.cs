namespace CyvaNia.Sim;

/// <summary>Fixed rates every scenario runs at.</summary>
public static class Scenario
{
    /// <summary>Simulation ticks per simulated second.</summary>
    public const int TicksPerSecond = 30;
}
