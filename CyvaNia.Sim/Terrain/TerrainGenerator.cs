using System;
using System.Collections.Generic;
using static CyvaNia.Sim.Data.MissionSpec;
using CyvaNia.Sim.Entities;

namespace CyvaNia.Sim.Terrain;

/// <summary>
/// Procedurally generates an island's heightfield, rock clusters, and flora nodes from a
/// terrain_gen spec + seed, via SimRng and smooth (non-discontinuous) routines only.
/// </summary>
internal static class TerrainGenerator
{
    private const ulong FeatureRngSalt = 9098574940744778263UL;
    private const double CalderaRimFraction = 0.6;
    private const double CalderaFloorFraction = 0.5;
    private const double FloraPhoticShelfFactor = 2.0;

    /// <summary>Generate the heightfield + feature placements for a terrain_gen mission.</summary>
    public static Result Generate(TerrainGenSpec spec)
    {
        var p = spec.Params;
        // The grid runs 200 units past the shelf edge on every side, so the outer samples have
        // blended to full sea depth. Radius 1000 and ShelfWidth 400 give half 1600.
        double half = p.Radius + p.ShelfWidth + 200.0;
        double originX = p.CenterX - half;
        double originY = p.CenterY - half;
        // Must match CellSize in TerrainPreview, which rebuilds the snapshot with this spacing.
        double cell = TerrainField.CellSize;
        // Samples per side: 3200 / 25 + 1 = 129. Truncation can leave the far edge short of origin
        // + 2 * half.
        int count = (int)(half * 2.0 / cell) + 1;

        var heights = new double[count * count];
        for (int iy = 0; iy < count; iy++)
        {
            double wy = originY + iy * cell;
            for (int ix = 0; ix < count; ix++)
            {
                double wx = originX + ix * cell;
                heights[iy * count + ix] = SampleHeight(spec, wx, wy);
            }
        }

        var field = new TerrainField(originX, originY, count, count, heights, -p.SeaDepth);
        // Rocks draw before flora from this one stream, so changing the rock count or attempt
        // limit moves every flora position.
        var rng = new SimRng(spec.Seed ^ FeatureRngSalt);
        var rocks = PlaceRocks(field, p, rng);
        var flora = PlaceFlora(field, p, rng);
        return new Result(field, rocks, flora);
    }

    /// <summary>
    /// Procedural height at a world point: detail noise faded in by island proximity, the
    /// signed distance to the outer radius blended into the shelf then sea depth, and
    /// landing-pad floors stamped last.
    /// </summary>
    private static double SampleHeight(TerrainGenSpec spec, double x, double y)
    {
        var p = spec.Params;
        double dx = x - p.CenterX;
        double dy = y - p.CenterY;
        double dist = Math.Sqrt(dx * dx + dy * dy);
        int octaves = (int)p.Octaves;

        // k: 1 at the centre, 0 from the outer radius outward - smoothstep here so the
        // cone tapers gently instead of saturating across a wide flat rim.
        double k = SmoothStep01(1.0 - dist / p.Radius);

        // Signed distance past the outer radius: 0 inside, rising smoothly into the shelf.
        double m = SmoothStep01((dist - p.Radius) / p.ShelfWidth);
        // -ShelfDepth inside the radius; with ShelfDepth 30 and SeaDepth 200 it is -115 halfway
        // across the shelf and -200 beyond.
        double baseDepth = -(p.ShelfDepth + (p.SeaDepth - p.ShelfDepth) * m);

        double n1 = Fbm(x / p.NoiseScale, y / p.NoiseScale, spec.Seed, octaves);
        // The ShelfDepth term cancels baseDepth at the centre, leaving a peak of 0.45 to 1.0 times
        // Peak.
        double cone = k * (p.ShelfDepth + p.Peak * (0.45 + 0.55 * n1));
        double detailScale = p.NoiseScale * 0.25;
        double n2 = Fbm(x / detailScale, y / detailScale, spec.Seed + 1UL, octaves);
        // Detail is centred on zero, at 35% strength on the shelf and full strength at the centre.
        double w = baseDepth + cone + p.Detail * (n2 - 0.5) * (0.35 + 0.65 * k);

        // Caldera: a calm crater pocket at the island's heart - full depth inboard of
        // the crater floor, fading to zero at the caldera rim.
        if (p.CalderaDepth > 0)
        {
            // With Radius 1000 the caldera is full depth within 300 and gone at 600; removing the
            // cone too drops its floor to the base depth minus CalderaDepth.
            double t = dist / (p.Radius * CalderaRimFraction);
            double w01 = 1.0 - SmoothStep01((t - CalderaFloorFraction) / (1.0 - CalderaFloorFraction));
            w -= (cone + p.CalderaDepth) * w01;
        }

        // Pads apply in list order, so where they overlap the later pad wins; a null list means no
        // pads.
        foreach (var pad in spec.Pads ?? new List<PadSpec>())
        {
            double pdx = x - pad.X;
            double pdy = y - pad.Y;
            double pd = Math.Sqrt(pdx * pdx + pdy * pdy);
            if (pd <= pad.Radius)
                w = pad.Height;
            else if (pd <= pad.Radius * 1.5)
            {
                // t is 1 at the pad edge and 0 at 1.5 times its radius.
                double t = SmoothStep01((pad.Radius * 1.5 - pd) / (pad.Radius * 0.5));
                w = w + (pad.Height - w) * t;
            }
        }

        return w;
    }

    private static List<TerrainBlock> PlaceRocks(TerrainField field, TerrainGenParamsSpec p, SimRng rng)
    {
        var rocks = new List<TerrainBlock>();
        double span = p.Radius + p.ShelfWidth * 0.5;
        // After 20 rejected attempts the rock is skipped, so fewer than Rocks may be placed.
        for (int i = 0; i < (int)p.Rocks; i++)
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                double x = p.CenterX + (rng.NextDouble() * 2.0 - 1.0) * span;
                double y = p.CenterY + (rng.NextDouble() * 2.0 - 1.0) * span;
                double h = field.HeightAt(x, y);
                // Only shelf-depth spots: not too deep, not well above the water.
                if (h < -(p.ShelfDepth + 2.0) || h > 2.0)
                    continue;
                double r = 6.0 + rng.NextDouble() * 10.0;
                double height = 2.0 + rng.NextDouble() * 6.0;
                rocks.Add(new TerrainBlock(x, y, r, height));
                break;
            }
        }
        return rocks;
    }

    private static List<FloraInstance> PlaceFlora(TerrainField field, TerrainGenParamsSpec p, SimRng rng)
    {
        var flora = new List<FloraInstance>();
        double floor = FloraFloor(p);
        // Same 20-attempt limit as rocks, sampled only within the square of half-width Radius.
        for (int i = 0; i < (int)p.Flora; i++)
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                double x = p.CenterX + (rng.NextDouble() * 2.0 - 1.0) * p.Radius;
                double y = p.CenterY + (rng.NextDouble() * 2.0 - 1.0) * p.Radius;
                double h = field.HeightAt(x, y);
                if (h < floor)
                    continue;
                flora.Add(new FloraInstance(x, y, h, 0.7 + rng.NextDouble() * 0.6));
                break;
            }
        }
        return flora;
    }

    /// <summary>
    /// The deepest seabed (world z) at which flora may hang: twice the shelf depth
    /// below the surface.
    /// </summary>
    internal static double FloraFloor(TerrainGenParamsSpec p)
        => -(p.ShelfDepth * FloraPhoticShelfFactor);

    /// <summary>Smoothstep clamped to [0, 1].</summary>
    private static double SmoothStep01(double t)
    {
        // The clamp keeps fades flat at 0 and 1 beyond their ends.
        if (t <= 0.0) return 0.0;
        if (t >= 1.0) return 1.0;
        return t * t * (3.0 - 2.0 * t);
    }

    /// <summary>Fractal value noise in [0, 1] over octaves of increasing frequency/decreasing amplitude.</summary>
    internal static double Fbm(double x, double y, ulong seed, int octaves)
    {
        double sum = 0, amp = 1, freq = 1, max = 0;
        for (int o = 0; o < octaves; o++)
        {
            // A per-octave seed keeps octaves from being the same lattice rescaled.
            sum += amp * ValueNoise(x * freq, y * freq, seed + (ulong)o * 0x9E3779B97F4A7C15UL);
            max += amp;
            amp *= 0.5;
            freq *= 2.0;
        }
        // Dividing by the summed amplitudes keeps the result in [0, 1]; three octaves give max
        // 1.75.
        return sum / max;
    }

    /// <summary>2D value noise in [0, 1] from integer-lattice hashes with smoothstep interpolation.</summary>
    internal static double ValueNoise(double x, double y, ulong seed)
    {
        // Floor before the cast so negative coordinates round down; a plain cast would put -0.5 in
        // cell 0.
        double flx = Math.Floor(x), fly = Math.Floor(y);
        long ix = (long)flx, iy = (long)fly;
        double fx = SmoothStep01(x - flx), fy = SmoothStep01(y - fly);
        double v00 = Lattice(ix, iy, seed);
        double v10 = Lattice(ix + 1, iy, seed);
        double v01 = Lattice(ix, iy + 1, seed);
        double v11 = Lattice(ix + 1, iy + 1, seed);
        double a = v00 + (v10 - v00) * fx;
        double b = v01 + (v11 - v01) * fx;
        return a + (b - a) * fy;
    }

    private static double Lattice(long ix, long iy, ulong seed)
    {
        ulong h = seed ^ (ulong)(ix * unchecked((long)0x9E3779B97F4A7C15));
        h = Mix(h);
        h ^= (ulong)(iy * unchecked((long)0xC2B2AE3D27D4EB4F));
        h = Mix(h);
        // The top 53 bits fill a double's mantissa exactly, giving values in [0, 1).
        return (h >> 11) * (1.0 / (1UL << 53));
    }

    private static ulong Mix(ulong z)
    {
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>The built field, rock volumes, and flora for one generated mission.</summary>
    internal sealed record Result(TerrainField Field, List<TerrainBlock> Rocks, List<FloraInstance> Flora);
}
