using CyvaNia.Sim.Entities;
using System;
using System.Collections.Generic;

namespace CyvaNia.Sim.Terrain;

/// <summary>
/// Spatial queries over the sim's terrain.
///
/// Two kinds of terrain, consulted together. <see cref="TerrainBlock"/>s are
/// explicit solids. A <see cref="TerrainField"/> is the generated height
/// function.
///
/// <para>Blocks live in a 256m uniform grid for the height and volume lookups.
/// The segment cast behind line of sight samples the field at 12.5m steps and
/// tests the blocks whose cells the segment's bounding box touches.</para>
///
/// <para>Deterministic: a pure function of blocks and field.</para>
/// </summary>
internal sealed class TerrainQuery
{
    internal const double CellSize = 256.0;

    private readonly List<TerrainBlock> _blocks;
    /// <summary>
    /// Grid cell to indices into _blocks. A block is listed in every cell its bounding square
    /// overlaps, so one cell lookup finds every block whose rim can reach a point in it.
    /// </summary>
    private readonly Dictionary<(int X, int Y), List<int>> _cells;
    /// <summary>
    /// -1 matches no block count, so the first query builds the grid even when there are no blocks.
    /// </summary>
    private int _builtCount;

    public TerrainQuery(List<TerrainBlock> blocks)
    {
        // The owner's list is held by reference, so blocks it appends later are picked up by
        // EnsureBuilt on the next query.
        _blocks = blocks;
        _cells = new Dictionary<(int X, int Y), List<int>>();
        _builtCount = -1;
    }

    public TerrainField? Field { get; set; }

    public bool HasTerrain => Field is not null || _blocks.Count > 0;

    /// <summary>Ground height at a point; negative infinity where there is
    /// nothing to stand on. Points inside a block's rim report its crown when
    /// that is higher.</summary>
    public double HeightAt(double x, double y)
    {
        EnsureBuilt();

        // With no field the height starts at negative infinity, so only a block's crown can raise
        // it.
        var height = Field?.HeightAt(x, y) ?? double.NegativeInfinity;

        if (_cells.TryGetValue(CellOf(x, y), out var indices))
        {
            foreach (var i in indices)
            {
                var block = _blocks[i];
                var dx = x - block.X;
                var dy = y - block.Y;
                if (dx * dx + dy * dy <= block.Radius * block.Radius)
                {
                    height = Math.Max(height, block.Height);
                }
            }
        }

        return height;
    }

    /// <summary>True when a point lies at or under solid ground.</summary>
    public bool Contains(double x, double y, double z)
    {
        EnsureBuilt();

        if (Field is { } field && z <= field.HeightAt(x, y))
        {
            return true;
        }

        return _cells.TryGetValue(CellOf(x, y), out var indices)
            && indices.Exists(i => _blocks[i].Contains(x, y, z));
    }

    /// <summary>
    /// True when the straight segment crosses any solid — the field or a
    /// block. The field is sampled at 12.5m steps; blocks are tested against
    /// their columns.
    /// </summary>
    public bool SegmentCast(
        double x0,
        double y0,
        double z0,
        double x1,
        double y1,
        double z1)
    {
        if (!HasTerrain)
        {
            return false;
        }

        EnsureBuilt();

        if (Field is { } field)
        {
            var dx = x1 - x0;
            var dy = y1 - y0;
            var dz = z1 - z0;
            var horizontal = Math.Sqrt(dx * dx + dy * dy);
            // One sample per 12.5m of horizontal run, plus both ends. A 100m run gives 8 + 1 = 9
            // steps and 10 samples at t = 0, 1/9 … 1. A purely vertical segment still gets steps =
            // 1, so the division below never sees zero.
            var steps = (int)(horizontal / 12.5) + 1;
            for (var step = 0; step <= steps; step++)
            {
                var t = (double)step / steps;
                var sampleZ = z0 + dz * t;
                if (sampleZ <= field.HeightAt(x0 + dx * t, y0 + dy * t))
                {
                    return true;
                }
            }
        }

        // Only the blocks the segment's bounding box touches; a block spanning
        // two cells is in both lists.
        var minCellX = CellIndex(Math.Min(x0, x1));
        var maxCellX = CellIndex(Math.Max(x0, x1));
        var minCellY = CellIndex(Math.Min(y0, y1));
        var maxCellY = CellIndex(Math.Max(y0, y1));

        for (var cellX = minCellX; cellX <= maxCellX; cellX++)
        {
            for (var cellY = minCellY; cellY <= maxCellY; cellY++)
            {
                if (!_cells.TryGetValue((cellX, cellY), out var indices))
                {
                    continue;
                }

                foreach (var index in indices)
                {
                    if (SegmentHitsBlock(_blocks[index], x0, y0, z0, x1, y1, z1))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Whether the 3-D segment ever enters the block's column
    /// (x²+y² ≤ radius², z ≤ height). Height varies linearly along the
    /// segment, so its lowest point over the span inside the rim lies at one
    /// end of that span.
    /// </summary>
    private static bool SegmentHitsBlock(
        TerrainBlock block,
        double x0,
        double y0,
        double z0,
        double x1,
        double y1,
        double z1)
    {
        var dx = x1 - x0;
        var dy = y1 - y0;

        var fx = x0 - block.X;
        var fy = y0 - block.Y;

        var a = dx * dx + dy * dy;
        // c ≤ 0 means the segment's start already lies inside the rim.
        var c = fx * fx + fy * fy - block.Radius * block.Radius;

        if (a == 0)
        {
            // Vertical segments: inside the rim and either end under the
            // crown (they may arrive in either order).
            return c <= 0 && Math.Min(z0, z1) <= block.Height;
        }

        var b = fx * dx + fy * dy;
        // b is half the linear coefficient, so the roots are t = (-b ± √(b² − ac)) / a and this is
        // the quarter discriminant. Below zero, the line never meets the circle.
        var discriminant = b * b - a * c;
        if (discriminant < 0)
        {
            return false;
        }

        var spread = Math.Sqrt(discriminant);
        // Clamping to [0, 1] keeps the span on the segment itself. Entry after exit means the
        // crossing lies wholly before the start or after the end.
        var tEntry = Math.Max((-b - spread) / a, 0);
        var tExit = Math.Min((-b + spread) / a, 1);
        if (tEntry > tExit)
        {
            return false;
        }

        // Lowest point over the span inside the rim, against the crown.
        var zEntry = z0 + (z1 - z0) * tEntry;
        var zExit = z0 + (z1 - z0) * tExit;
        return Math.Min(zEntry, zExit) <= block.Height;
    }

    /// <summary>
    /// Floor rather than a cast, so negative coordinates fall in negative cells: -10 / 256 floors
    /// to cell -1, not 0.
    /// </summary>
    private static int CellIndex(double v) => (int)Math.Floor(v / CellSize);

    private static (int X, int Y) CellOf(double x, double y) => (CellIndex(x), CellIndex(y));

    private void EnsureBuilt()
    {
        // Blocks are only appended, so the count is the version.
        if (_builtCount == _blocks.Count)
        {
            return;
        }

        // A full rebuild: indices are positions in _blocks, which are stable only because blocks
        // are appended.
        _cells.Clear();
        for (var i = 0; i < _blocks.Count; i++)
        {
            var block = _blocks[i];
            var minCellX = CellIndex(block.X - block.Radius);
            var maxCellX = CellIndex(block.X + block.Radius);
            var minCellY = CellIndex(block.Y - block.Radius);
            var maxCellY = CellIndex(block.Y + block.Radius);

            for (var x = minCellX; x <= maxCellX; x++)
            {
                for (var y = minCellY; y <= maxCellY; y++)
                {
                    if (!_cells.TryGetValue((x, y), out var bucket))
                    {
                        bucket = new List<int>();
                        _cells[(x, y)] = bucket;
                    }

                    bucket.Add(i);
                }
            }
        }

        _builtCount = _blocks.Count;
    }
}
