/*
 * Computes a single 64-bit fingerprint of the world by feeding the tick, the id counter, the RNG,
 * every entity collection and the terrain into one StateHash accumulator in a fixed sequence.
 * Lists are walked in their stored order. Dictionaries are sorted by key first, so hash-table
 * enumeration order cannot affect the result. Optional values contribute only when present.
 */
using CyvaNia.Sim.Detection;
using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim;

internal partial class SimState
{
    public ulong ComputeHash()
    {
        var h = new StateHash();
        h.Add(Tick);
        h.Add((ulong)NextEntityId);
        // The RNG's internal state is folded in, so two worlds that differ only in the random
        // draws still to come hash differently.
        Rng.AddToHash(ref h);

        foreach (var v in Vessels)
            v.AddToHash(ref h);

        foreach (var t in Torpedoes)
            t.AddToHash(ref h);

        foreach (var s in Shells)
            s.AddToHash(ref h);

        foreach (var d in ThrownDepthCharges)
            d.AddToHash(ref h);

        foreach (var d in DepthCharges)
            d.AddToHash(ref h);

        foreach (var m in Mines)
            m.AddToHash(ref h);

        // SweepProgress, ordered by vessel id.
        foreach (var k in SweepProgress.Keys.OrderBy(k => k))
        {
            h.Add((ulong)k);
            h.Add((ulong)SweepProgress[k]);
        }

        foreach (var f in Aircraft)
            f.AddToHash(ref h);

        // DetectionTracks, ordered by (Observer, Target).
        foreach (var k in DetectionTracks.Keys.OrderBy(k => k.Observer).ThenBy(k => k.Target))
            DetectionTracks[k].AddToHash(ref h);

        // WingMembership, ordered by aircraft id.
        foreach (var k in WingMembership.Keys.OrderBy(k => k))
        {
            h.Add((ulong)k);
            h.Add((ulong)WingMembership[k]);
        }

        foreach (var t in Terrain)
        {
            // A blocker is center (X, Y), radius and height.
            h.Add(t.X);
            h.Add(t.Y);
            h.Add(t.Radius);
            h.Add(t.Height);
        }

        var g = TerrainGen;
        if (g != null)
        {
            h.Add(g.Seed);
            // The biome name is reduced to a number with FNV-1a before it is folded.
            h.Add(StateHash.Fnv1a(g.Biome));
            var p = g.Params;
            h.Add(p.CenterX);
            h.Add(p.CenterY);
            h.Add(p.Radius);
            h.Add(p.Peak);
            h.Add(p.Detail);
            h.Add(p.NoiseScale);
            h.Add(p.Octaves);
            h.Add(p.ShelfDepth);
            h.Add(p.ShelfWidth);
            h.Add(p.SeaDepth);
            h.Add(p.Rocks);
            h.Add(p.Flora);
            // The caldera depth folds only when used, keeping every
            // non-caldera mission's hash unchanged.
            if (p.CalderaDepth != 0) h.Add(p.CalderaDepth);
            // A null pad list is treated as empty, so it hashes the same as a mission with zero
            // pads.
            foreach (var pad in g.Pads ?? new List<Data.MissionSpec.PadSpec>())
            {
                h.Add(pad.X);
                h.Add(pad.Y);
                h.Add(pad.Radius);
                h.Add(pad.Height);
            }
        }

        // A calm day (null wind) adds nothing, so it is distinguished from a present wind only by
        // the missing value.
        if (WindFrom is { } wind) h.Add(wind);
        if (LastTorpedoHit is { } hit) { h.Add(hit.Tick); h.Add(hit.X); h.Add(hit.Y); }

        // The accumulated value is returned once every field has been added.
        return h.Value;
    }
}
