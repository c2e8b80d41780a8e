/*
 * Immutable per-vessel record of position, motion, damage and weapon state. Its optional members
 * default to zero, false or null, so callers can omit them.
 */
using System.Collections.Immutable;

namespace CyvaNia.Sim.Entities;

/// <summary>
/// Mounts defaults to a default ImmutableArray rather than an empty one, and IsDefault tells the
/// two apart.
/// </summary>
public sealed record VesselSnapshot(
    int Id,
    string SpecId,
    double X,
    double Y,
    double Heading,
    double Speed,
    double Depth,
    double Hp,
    double Flooding,
    double Noise,
    string AiMode,
    bool DeckMountsManned = false,
    int AaFiringAtId = 0,
    int TubesLoaded = 0,
    int TubesTotal = 0,
    int TorpedoReserve = 0,
    double ReloadFraction = 0.0,
    ImmutableArray<MountSnapshot> Mounts = default,
    DeckSnapshot? Deck = null,
    int Side = 0,
    double MaxHp = 0.0,
    bool EngineDamaged = false,
    bool RudderDamaged = false,
    bool MagazineDetonation = false,
    bool Aground = false,
    bool Beached = false
);
