namespace CyvaNia.Sim;

/// <summary>
/// The simulation's seeded random source: SplitMix64, integer-only, so the same seed draws the same
/// sequence on every machine. Its state is folded into the state hash.
/// </summary>
public sealed class SimRng(ulong seed)
{
    private ulong _state = seed;

    /// <summary>Next draw in [0, 1), from the top 53 bits.</summary>
    public double NextDouble() => (NextUInt64() >> 11) * (1.0 / (1UL << 53));

    private ulong NextUInt64()
    {
        ulong z = _state += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    public void AddToHash(ref StateHash hash) => hash.Add(_state);
}
