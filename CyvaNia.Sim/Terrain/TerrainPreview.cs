using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CyvaNia.Sim.Data;
using static CyvaNia.Sim.Data.MissionSpec;

namespace CyvaNia.Sim.Terrain;

/// <summary>
/// Pure access to the procedural terrain generation path: the same
/// <c>TerrainGenerator.Generate</c> + heightfield, exposed with no I/O so an editor
/// can preview a <see cref="TerrainGenSpec"/> without running the sim.
/// </summary>
public static class TerrainPreview
{
    /// <summary>A generated rock cluster as a static preview volume.</summary>
    public readonly record struct RockPreview(double X, double Y, double Radius, double Height);

    /// <summary>
    /// Validate and generate <paramref name="spec"/> through the same deterministic
    /// path the sim uses.  Returns a read-only heightfield snapshot (contiguous
    /// samples + flora) and the rock placements.
    /// </summary>
    public static (TerrainFieldSnapshot field, IReadOnlyList<RockPreview> rocks) Generate(TerrainGenSpec spec)
    {
        // Validation runs before generation, so an invalid spec never reaches the generator.
        MissionLoader.ValidateTerrainGen("terrain_preview", spec);

        // TerrainGenerator and TerrainField are internal, so the result is copied
        // into read-only public preview types.
        var result = TerrainGenerator.Generate(spec);
        var field = result.Field;

        // A fresh copy, because AsImmutableArray wraps the array without copying; nothing may
        // write to it afterwards.
        var samples = new double[field.Samples.Count];
        int i = 0;
        foreach (double s in field.Samples)
            samples[i++] = s;

        // CellSize must equal the generator's 25-unit spacing, or HeightAt reads the wrong
        // samples.
        var snapshot = new TerrainFieldSnapshot(
            CellSize: TerrainField.CellSize,
            OriginX: field.OriginX,
            OriginY: field.OriginY,
            CountX: field.CountX,
            CountY: field.CountY,
            OutsideDepth: field.OutsideDepth,
            Heights: ImmutableCollectionsMarshal.AsImmutableArray(samples),
            Flora: ImmutableCollectionsMarshal.AsImmutableArray(result.Flora.ToArray()));

        var rocks = new List<RockPreview>(result.Rocks.Count);
        foreach (var r in result.Rocks)
            rocks.Add(new RockPreview(r.X, r.Y, r.Radius, r.Height));

        return (snapshot, rocks);
    }
}

/// <summary>
/// A read-only heightfield snapshot: the samples plus the depth outside the grid
/// and the flora, mirroring <see cref="TerrainField"/> for editor tools.
/// </summary>
public sealed record TerrainFieldSnapshot(
    double CellSize,
    double OriginX,
    double OriginY,
    int CountX,
    int CountY,
    double OutsideDepth,
    System.Collections.Immutable.ImmutableArray<double> Heights,
    System.Collections.Immutable.ImmutableArray<FloraInstance> Flora)
{
    /// <summary>Bilinearly interpolated heightfield height at a world point.</summary>
    public double HeightAt(double x, double y)
    {
        double fx = (x - OriginX) / CellSize;
        double fy = (y - OriginY) / CellSize;
        // Floor before the cast so points below or left of the origin land in a negative cell and
        // are rejected.
        double ix = Math.Floor(fx);
        double iy = Math.Floor(fy);
        int cellX = (int)ix;
        int cellY = (int)iy;
        // The last row and column are excluded because interpolation reads the next sample; with
        // CountX 129, cellX runs 0 to 127, and points on the far edge get OutsideDepth.
        if (cellX < 0 || cellY < 0 || cellX >= CountX - 1 || cellY >= CountY - 1)
            return OutsideDepth;
        double sx = fx - ix;
        double sy = fy - iy;
        int i = cellY * CountX + cellX;
        // Row-major layout: r is the same column one row up.
        int r = i + CountX;
        double hLeftLow = Heights[i];
        double hRightLow = Heights[i + 1];
        double hLeftHigh = Heights[r];
        double hRightHigh = Heights[r + 1];
        double low = hLeftLow + (hRightLow - hLeftLow) * sx;
        double high = hLeftHigh + (hRightHigh - hLeftHigh) * sx;
        return low + (high - low) * sy;
    }
}
