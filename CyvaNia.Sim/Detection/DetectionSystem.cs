/*
 * Once per tick, checks every ordered pair of distinct vessels for contact and keeps a track for
 * each pair. A track's suspicion rises while contact holds and decays while it does not. Contact
 * comes from a visual check, which depends on observer depth and terrain line of sight, or
 * otherwise from passive hydrophone range. After the pass, tracks whose vessels no longer exist or
 * whose suspicion has reached zero are removed.
 */
using System;
using System.Linq;
using CyvaNia.Sim.Data;
using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim.Detection;

internal static class DetectionSystem
{
    /// <summary>
    /// Lower bound on the observer's eye elevation for line of sight, used when mast height minus
    /// depth falls below it.
    /// </summary>
    private const double PeriscopeHeadHeight = 0.5;

    public static void Update(SimState state, DetectionSpec spec, double seaState)
    {
        // Rates are per second and are scaled to one tick; for example, at 10 ticks per second dt
        // is 0.1.
        double dt = 1.0 / Scenario.TicksPerSecond;

        foreach (Vessel observer in state.Vessels)
        {
            foreach (Vessel target in state.Vessels)
            {
                if (observer.Id == target.Id) continue;

                bool contact = HasContact(state, observer, target, spec, seaState);
                var key = (observer.Id, target.Id);
                // A missing track is created only on contact, so pairs that have never made
                // contact stay out of the dictionary.
                if (!state.DetectionTracks.TryGetValue(key, out DetectionTrack? track))
                {
                    if (!contact) continue;
                    track = new DetectionTrack(observer.Id, target.Id);
                    state.DetectionTracks[key] = track;
                }

                // Suspicion stays within 0 to 1. With an accumulation rate of 0.2 and dt of 0.1, a
                // suspicion of 0.5 becomes 0.52.
                track.Suspicion = contact
                    ? Math.Min(1.0, track.Suspicion + spec.Tracking.AccumulationRate * dt)
                    : Math.Max(0.0, track.Suspicion - spec.Tracking.DecayRate * dt);

                // The position updates only during contact, so while suspicion decays it holds the
                // last sighting.
                if (contact)
                {
                    track.LastKnownX = target.X;
                    track.LastKnownY = target.Y;
                }
            }
        }

        // The keys are copied first so that removing entries does not break the enumeration.
        foreach ((int observerId, int targetId) in state.DetectionTracks.Keys.ToList())
        {
            DetectionTrack track = state.DetectionTracks[(observerId, targetId)];
            if (state.FindVessel(track.ObserverId) is null
                || state.FindVessel(track.TargetId) is null
                || track.Suspicion <= 0.0)
            {
                state.DetectionTracks.Remove((observerId, targetId));
            }
        }
    }

    private static bool HasContact(
        SimState state,
        Vessel observer,
        Vessel target,
        DetectionSpec spec,
        double seaState)
    {
        double dx = target.X - observer.X;
        double dy = target.Y - observer.Y;
        double range = Math.Sqrt(dx * dx + dy * dy);

        // Visual detection applies only at the surface (depth 0.1 or less), or within 2 below
        // periscope depth for vessels with a dive spec.
        bool visualApplies = observer.Depth <= 0.1
            || (observer.Spec.Dive is { } observerDive && observer.Depth <= observerDive.PeriscopeDepth + 2.0);
        if (visualApplies)
        {
            double signature = VisualDetection.Signature(
                target.Depth,
                target.Spec.Dive?.PeriscopeDepth,
                target.SpeedFraction,
                spec);
            double visualRange = VisualDetection.DetectionRange(
                observer.Spec.Sensors.Lookout,
                signature,
                spec,
                seaState);
            // Failing either the range test or line of sight falls through to the hydrophone
            // check.
            if (range <= visualRange && HasLineOfSight(state, observer, target))
            {
                return true;
            }
        }

        // The hydrophone is checked at any observer depth, using the observer's own speed fraction
        // and the target's current noise.
        double hydrophoneRange = PassiveHydrophone.ListeningRange(
            observer.Spec.Sensors.Hydrophone,
            observer.SpeedFraction,
            target.CurrentNoise,
            spec);
        return range <= hydrophoneRange;
    }

    private static bool HasLineOfSight(SimState state, Vessel observer, Vessel target)
    {
        var query = state.TerrainQuery;
        // With no terrain loaded, every pair has line of sight.
        if (!query.HasTerrain) return true;

        double fromElevation = Math.Max(PeriscopeHeadHeight, observer.Spec.MastHeight - observer.Depth);
        // The target's height above water is floored at zero; a profile height of 8 at depth 10
        // gives 0.
        double toElevation = Math.Max(0.0, target.Spec.ProfileHeight - target.Depth);
        // Line of sight holds when the segment cast between the two elevated points reports no
        // hit.
        return !query.SegmentCast(
            observer.X,
            observer.Y,
            fromElevation,
            target.X,
            target.Y,
            toElevation);
    }
}

internal sealed class DetectionTrack
{
    public DetectionTrack(int observerId, int targetId)
    {
        ObserverId = observerId;
        TargetId = targetId;
    }

    public int ObserverId { get; }

    public int TargetId { get; }

    public double Suspicion { get; set; }

    public double LastKnownX { get; set; }

    public double LastKnownY { get; set; }

    /// <summary>
    /// Small tolerances absorb floating-point error. Suspicion clamped at 1.0 counts as Confirmed,
    /// and with a threshold of 0.5, a suspicion of 0.4999999999 still counts as Suspected.
    /// </summary>
    public DetectionState StateFor(double suspectedThreshold)
    {
        if (Suspicion >= 0.999_999_999) return DetectionState.Confirmed;
        if (Suspicion >= suspectedThreshold - 1e-9) return DetectionState.Suspected;
        return DetectionState.Unknown;
    }

    /// <summary>
    /// Fields are added in a fixed order, so reordering them changes the resulting hash.
    /// </summary>
    public void AddToHash(ref StateHash hash)
    {
        hash.Add((ulong)ObserverId);
        hash.Add((ulong)TargetId);
        hash.Add(Suspicion);
        hash.Add(LastKnownX);
        hash.Add(LastKnownY);
    }
}
