using System;

namespace CyvaNia.Sim;

/// <summary>
/// A 64-bit fingerprint of a deterministic state, accumulated with
/// FNV-1a byte by byte, eight bytes per value -- frozen here, not .NET's
/// <see cref="HashCode"/>, which is randomized between processes, since
/// the hash is meant to be recorded in replays and compared across
/// machines.
/// </summary>
public struct StateHash
{
    private const ulong OffsetBasis = 14695981039346656037UL;
    private const ulong Prime = 1099511628211UL;

    private ulong _hash;

    /// <summary>
    /// Only this constructor seeds the offset basis; default(StateHash) starts at zero and yields a
    /// different value.
    /// </summary>
    public StateHash()
    {
        _hash = OffsetBasis;
    }

    public readonly ulong Value => _hash;

    public void Add(ulong value)
    {
        // Bytes are taken low byte first by shifting, so the result does not depend on machine
        // endianness.
        for (int i = 0; i < 8; i++)
        {
            _hash = (_hash ^ (byte)value) * Prime;
            value >>= 8;
        }
    }

    /// <summary>
    /// Reinterprets the bits, so -1 hashes as 0xFFFFFFFFFFFFFFFF.
    /// </summary>
    public void Add(long value) => Add((ulong)value);

    /// <summary>
    /// Raw bits are hashed. 0.0 and -0.0 therefore hash differently, and so do NaNs with different
    /// payloads.
    /// </summary>
    public void Add(double value) => Add(BitConverter.DoubleToUInt64Bits(value));

    public static ulong Fnv1a(string text)
    {
        ulong hash = OffsetBasis;
        // Folds one UTF-8 byte at a time, not eight-byte values, so it does not match Add on the
        // same data.
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(text))
        {
            hash = (hash ^ b) * Prime;
        }

        return hash;
    }
}
