using System;

namespace CyvaNia;

/// <summary>
/// Deck-local position with X, Y and Z components.
/// </summary>
public readonly record struct DeckVec(double X, double Y, double Z)
{
    public static DeckVec operator +(DeckVec a, DeckVec b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static DeckVec operator -(DeckVec a, DeckVec b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    /// <summary>
    /// Only vector * scalar is defined; scalar * vector does not compile.
    /// </summary>
    public static DeckVec operator *(DeckVec a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    /// <summary>
    /// Y is ignored, so (3, 7, 4) has length 5.
    /// </summary>
    public double LengthXZ => Math.Sqrt(X * X + Z * Z);
    /// <summary>
    /// t is not clamped. For a = (0,0,0), b = (10,0,4) and t = 0.25 the result is (2.5,0,1). A t
    /// outside 0..1 extrapolates past a or b.
    /// </summary>
    public static DeckVec Lerp(DeckVec a, DeckVec b, double t) => a + (b - a) * t;
}

/// <summary>
/// A located posture in deck coordinates: where it is (Position) and how it sits (Yaw, Pitch, Roll).
/// </summary>
public readonly record struct DeckPose(DeckVec Position, double Yaw, double Pitch, double Roll);

/// <summary>
/// One entry of the rearm column as the sim hands it to a deck view: the aircraft's spec id and the
/// seconds left on its rearm.
/// </summary>
public readonly record struct DeckRearmEntry(string AircraftSpecId, double SecondsLeft);

/// <summary>
/// One parked aircraft as the sim hands it to a deck view: the entry index, the aircraft's spec id,
/// its park index and its posture on deck.
/// </summary>
public readonly record struct DeckParkSeat(int EntryIndex, string AircraftSpecId, int ParkIndex,
    DeckPose Pose);
