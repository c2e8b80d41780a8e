using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace CyvaNia
{
    /// <summary>
    /// Sim-owned deck cycle. It works out where a recovering airframe touches down and slides to a
    /// stop, and which row seat an off-wing airframe parks in while rearming. The renderer only
    /// draws these poses.
    ///
    /// The tuning values are the roll-out basis (<see cref="ApproachSeconds"/>,
    /// <see cref="RollOutSeconds"/>, <see cref="FlarePitch"/>,
    /// <see cref="StraightRollFraction"/>).
    /// </summary>
    public static class DeckCycle
    {
        /// <summary>How long an inbound recovering airframe glides from its entry point down to touchdown (sim seconds).</summary>
        public const double ApproachSeconds = 4.5;

        /// <summary>How long the roll-out from touchdown to the assigned park spot takes (sim seconds).</summary>
        public const double RollOutSeconds = 3.5;

        /// <summary>Nose-up pitch (rad) reached at touchdown; the pitch ramps up linearly over the approach.</summary>
        public const double FlarePitch = 0.12;

        /// <summary>Fraction of the roll-out (touchdown → flightline, before the pull into the assigned park spot) spent rolling dead ahead at launch heading.</summary>
        public const double StraightRollFraction = 0.65;

        /// <summary>
        /// Deck heading, radians, along the touchdown → launch-point line — <c>+X</c> at <c>yaw = 0</c>
        /// (the <c>atan2(-Z, X)</c> convention).
        /// </summary>
        public static double DeckYaw(DeckVec touchdown, DeckVec launchPoint)
        {
            // Coincident points give yaw 0, which is +X.
            return TrackYaw(touchdown, launchPoint, 0d);
        }

        /// <summary>
        /// The inbound airframe's pose at `progress` (0..1) down the approach: a straight glide from
        /// entry to touchdown in the deck plane, with the height eased (`1 − (1 − progress)²`) so most of
        /// the descent happens early; the pitch rises linearly to <see cref="FlarePitch"/> at touchdown,
        /// and roll stays wings-level.
        /// </summary>
        public static DeckPose ApproachPose(DeckVec entry, DeckVec touchdown, double progress)
        {
            double x = Clamp01(progress);
            // Ease-out height, so at x = 0.5 three quarters of the height drop is done.
            double eased = 1d - (1d - x) * (1d - x);
            DeckVec position = new DeckVec(
                entry.X + (touchdown.X - entry.X) * x,
                entry.Y + (touchdown.Y - entry.Y) * eased,
                entry.Z + (touchdown.Z - entry.Z) * x);

            return new DeckPose(position, TrackYaw(entry, touchdown, 0d), FlarePitch * x, 0d);
        }

        /// <summary>
        /// The outbound airframe's pose at `progress` (0..1) while rolling off the wing to its assigned
        /// park spot: first hold dead ahead from touchdown down the flight line at launch heading for
        /// <see cref="StraightRollFraction"/> of the roll, then pull into the assigned spot with a small heading
        /// overshoot that peaks mid-pull, so the airframe visibly coasts forward down the landing path
        /// before turning to taxi into its spot.
        /// </summary>
        public static DeckPose RollOutPose(DeckVec touchdown, DeckVec launchPoint, DeckVec park, double progress)
        {
            double launchYaw = DeckYaw(touchdown, launchPoint);
            DeckVec launchDir = NormalizeXZ(launchPoint - touchdown);
            // Projects the park offset onto the launch direction. For example, a direction of
            // (1,0,0) and an offset of (30,·,−10) give 30. The clamp at 0 keeps the declutter
            // point from landing behind touchdown.
            double declutterDistance = Math.Max(0d, (park - touchdown).X * launchDir.X + (park - touchdown).Z * launchDir.Z);
            DeckVec declutter = new DeckVec(
                touchdown.X + launchDir.X * declutterDistance,
                park.Y,
                touchdown.Z + launchDir.Z * declutterDistance);
            double p = Clamp01(progress);
            // Ease-out on progress. At p = 0.5, eased = 0.75, already past 0.65, so the straight
            // roll ends at p ≈ 0.41 and the pull takes the remaining 59% of the time.
            double eased = 1d - (1d - p) * (1d - p);
            if (eased <= StraightRollFraction)
            {
                double forwardT = eased / StraightRollFraction;
                return new DeckPose(DeckVec.Lerp(touchdown, declutter, forwardT), launchYaw, 0d, 0d);
            }

            // 0.35 is 1 − StraightRollFraction, so pullT runs 0..1 over the rest of the eased
            // range. If StraightRollFraction changes, this divisor must change with it.
            double pullT = (eased - StraightRollFraction) / 0.35;
            // If the park spot coincides with the declutter point in the deck plane, the heading
            // falls back to launchYaw.
            double desiredYaw = TrackYaw(declutter, park, launchYaw);
            DeckVec position = DeckVec.Lerp(declutter, park, pullT);
            // 4·t·(1−t) is 0 at both ends and 1 at t = 0.5. The heading is launchYaw at the start
            // and end of the pull, and equals desiredYaw at the midpoint.
            double overshoot = AngleDifference(launchYaw, desiredYaw) * 4d * pullT * (1d - pullT);
            return new DeckPose(position, launchYaw + overshoot, 0d, 0d);
        }

        /// <summary>
        /// The lowest-indexed park slot in a row of <c>parkSpotCount</c> not already in <paramref name="taken"/>;
        /// <c>-1</c> when the row is full.
        /// </summary>
        public static int FirstFreeParkSpot(int parkSpotCount, IReadOnlyCollection<int> taken)
        {
            // Entries in taken outside 0..parkSpotCount−1 have no effect. A parkSpotCount of zero
            // or less yields −1.
            for (int i = 0; i < parkSpotCount; i++)
            {
                if (!taken.Contains(i))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Where every rearming airframe parks: the row is assigned in ETA order (shortest remaining
        /// time first, then by aircraft spec id, then by index). Each airframe takes the next park spot
        /// not held in <paramref name="reserved"/>. The last <paramref name="rollingOut"/> airframes in
        /// that order, and any airframe left over once the spots run out, get no seat (slot <c>-1</c>,
        /// default pose).
        /// </summary>
        public static ImmutableArray<DeckParkSeat> ParkedLayout(
            IReadOnlyList<DeckRearmEntry> rearming,
            IReadOnlyList<DeckVec> parkSpots,
            double deckYaw,
            IReadOnlyCollection<int>? reserved = null,
            int rollingOut = 0)
        {
            int total = rearming.Count;
            if (total == 0)
            {
                return ImmutableArray<DeckParkSeat>.Empty;
            }

            List<int> order = new List<int>(total);
            for (int i = 0; i < total; i++)
            {
                order.Add(i);
            }

            // List.Sort is unstable, so the final index tiebreak makes the order deterministic for
            // equal ETAs and ids. The ordinal compare keeps id ordering independent of culture.
            order.Sort((a, b) => rearming[a].SecondsLeft.CompareTo(rearming[b].SecondsLeft) is int etaComparison && etaComparison != 0
                ? etaComparison
                : string.CompareOrdinal(rearming[a].AircraftSpecId, rearming[b].AircraftSpecId) is int idComparison && idComparison != 0
                    ? idComparison
                    : a.CompareTo(b));

            ImmutableArray<DeckParkSeat>.Builder builder = ImmutableArray.CreateBuilder<DeckParkSeat>(total);
            // The last rollingOut ranks get no seat. A negative rollingOut counts as 0, and a
            // rollingOut at or above the count leaves no seats.
            int rowCapacity = Math.Max(0, order.Count - Math.Max(0, rollingOut));
            int spot = 0;
            for (int rank = 0; rank < order.Count; rank++)
            {
                int index = order[rank];
                // Reserved spots are skipped here. The spot index only advances past a spot once it is
                // reserved or handed out, so no spot is given twice.
                while (spot < parkSpots.Count && (reserved?.Contains(spot) ?? false))
                {
                    spot++;
                }

                if (rank >= rowCapacity || spot >= parkSpots.Count)
                {
                    // Seatless airframes are still emitted, so the result has one entry per
                    // rearming airframe. Entries are in rank order, not input order, and index
                    // maps back to the input.
                    builder.Add(new DeckParkSeat(index, rearming[index].AircraftSpecId, -1, default));
                    continue;
                }

                builder.Add(new DeckParkSeat(index, rearming[index].AircraftSpecId, spot, new DeckPose(parkSpots[spot], deckYaw, 0d, 0d)));
                spot++;
            }

            return builder.ToImmutable();
        }

        private static double Clamp01(double t) => t < 0d ? 0d : t > 1d ? 1d : t;

        /// <summary>
        /// The deck heading that points from <paramref name="from"/> to <paramref name="to"/> — <c>fallback</c>
        /// when those two points coincide in the deck plane.
        /// </summary>
        private static double TrackYaw(DeckVec from, DeckVec to, double fallback)
        {
            double dx = to.X - from.X;
            double dz = to.Z - from.Z;
            // The squared threshold means points closer than 1e-6 in the deck plane count as
            // coincident.
            return dx * dx + dz * dz > 1e-12 ? Math.Atan2(-dz, dx) : fallback;
        }

        /// <summary>The unit direction of <paramref name="v"/> projected onto the deck plane (<c>y = 0</c>) — <c>+X</c> when <paramref name="v"/> has no planar magnitude.</summary>
        private static DeckVec NormalizeXZ(DeckVec v)
        {
            double length = v.LengthXZ;
            return length > 1e-9 ? new DeckVec(v.X / length, 0d, v.Z / length) : new DeckVec(1d, 0d, 0d);
        }

        /// <summary>Signed shortest-way angular difference (<c>to − from</c>) wrapped to <c>[−π, π]</c>, so a turn never spins the long way round the compass.</summary>
        private static double AngleDifference(double from, double to)
        {
            // C# % keeps the dividend's sign, so delta lies in (−2π, 2π) before wrapping.
            double delta = (to - from) % (Math.PI * 2d);
            if (delta > Math.PI)
            {
                delta -= Math.PI * 2d;
            }
            else if (delta < -Math.PI)
            {
                delta += Math.PI * 2d;
            }

            return delta;
        }

    }
}
