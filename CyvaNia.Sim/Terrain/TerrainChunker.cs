/*
 * Cuts a terrain height-field snapshot into square blocks of cells and turns each block into a
 * mesh for the renderer, with vertices, per-vertex normals, triangle indices and a bounding box.
 * GridFor works out how many cells go in a chunk from the cell size, and how many chunks cover the
 * grid. Build walks that grid row by row, and BuildChunk works the grid out again before meshing
 * one chunk. Neighbouring chunks share their edge row of samples, so the meshes meet without gaps.
 * Height becomes the Y coordinate, and world Y becomes negated Z.
 */
using System.Collections.Immutable;

namespace CyvaNia.Sim.Terrain;

public static class TerrainChunker
{
    // Renderer-facing chunk target. Sample resolution stays independent so
    // beach detail can evolve without changing chunk count.
    public const double TargetChunkSize = 256;

    /// <summary>
    /// Chunk counts round up, so a partial last chunk still counts: 100 cells with 10 cells per
    /// chunk give 10 chunks, and 101 cells give 11. An axis with fewer than two samples has no
    /// cells, which gives zero chunks.
    /// </summary>
    public static ChunkGrid GridFor(TerrainFieldSnapshot field)
    {
        ArgumentNullException.ThrowIfNull(field);

        var cellsPerChunk = CellsPerChunk(field.CellSize);
        var cellsX = field.CountX - 1;
        var cellsY = field.CountY - 1;
        if (cellsX < 1 || cellsY < 1)
            return new ChunkGrid(0, 0, cellsPerChunk);
        return new ChunkGrid(
            DivideRoundingUp(cellsX, cellsPerChunk),
            DivideRoundingUp(cellsY, cellsPerChunk),
            cellsPerChunk);
    }

    public static IReadOnlyList<TerrainChunk> Build(TerrainFieldSnapshot field)
    {
        var grid = GridFor(field);
        // Every index this loop passes is in range, so BuildChunk never returns null here and the
        // capacity is exact.
        var chunks = new List<TerrainChunk>(grid.ChunksX * grid.ChunksY);
        for (var chunkY = 0; chunkY < grid.ChunksY; chunkY++)
        {
            for (var chunkX = 0; chunkX < grid.ChunksX; chunkX++)
            {
                var chunk = BuildChunk(field, chunkX, chunkY);
                if (chunk is not null)
                    chunks.Add(chunk);
            }
        }
        return chunks;
    }

    /// <summary>
    /// Returns null for chunk indices outside the grid. A chunk spans cellsPerChunk cells plus one
    /// sample, clipped at the last cell. For example, with 10 cells per chunk and 25 cells, chunk 2
    /// covers cells 20 to 25, which is 6 samples.
    /// </summary>
    public static TerrainChunk? BuildChunk(TerrainFieldSnapshot field, int chunkX, int chunkY)
    {
        var grid = GridFor(field);
        if (chunkX < 0 || chunkY < 0 || chunkX >= grid.ChunksX || chunkY >= grid.ChunksY)
            return null;

        var cellsPerChunk = grid.CellsPerChunk;
        var cellsX = field.CountX - 1;
        var cellsY = field.CountY - 1;
        var firstIx = chunkX * cellsPerChunk;
        var firstIy = chunkY * cellsPerChunk;
        var lastIx = Math.Min(firstIx + cellsPerChunk, cellsX);
        var lastIy = Math.Min(firstIy + cellsPerChunk, cellsY);
        var samplesX = lastIx - firstIx + 1;
        var samplesY = lastIy - firstIy + 1;

        // Entries are added row by row with x changing fastest, so sample (x, y) sits at
        // y*samplesX+x, which the index loop relies on. MoveToImmutable needs the count to equal
        // the capacity, and the loops add exactly samplesX*samplesY.
        var vertices = ImmutableArray.CreateBuilder<TerrainVertex>(samplesX * samplesY);
        var normals = ImmutableArray.CreateBuilder<TerrainVertex>(samplesX * samplesY);
        // Every chunk has at least 2x2 samples, so the first vertex always replaces these
        // extremes.
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var minZ = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        var maxZ = double.MinValue;
        for (var iy = firstIy; iy <= lastIy; iy++)
        {
            for (var ix = firstIx; ix <= lastIx; ix++)
            {
                var vertex = VertexAt(field, ix, iy);
                vertices.Add(vertex);
                normals.Add(NormalAt(field, ix, iy));
                minX = Math.Min(minX, vertex.X);
                minY = Math.Min(minY, vertex.Y);
                minZ = Math.Min(minZ, vertex.Z);
                maxX = Math.Max(maxX, vertex.X);
                maxY = Math.Max(maxY, vertex.Y);
                maxZ = Math.Max(maxZ, vertex.Z);
            }
        }

        var indices = ImmutableArray.CreateBuilder<int>((samplesX - 1) * (samplesY - 1) * 6);
        for (var y = 0; y < samplesY - 1; y++)
        {
            for (var x = 0; x < samplesX - 1; x++)
            {
                // Each cell becomes two triangles that share the diagonal from i to upRight. Here
                // "up" means the next sample row.
                var i = y * samplesX + x;
                var right = i + 1;
                var up = i + samplesX;
                var upRight = up + 1;
                indices.Add(i); indices.Add(upRight); indices.Add(right);
                indices.Add(i); indices.Add(up);      indices.Add(upRight);
            }
        }

        return new TerrainChunk(
            chunkX,
            chunkY,
            samplesX,
            samplesY,
            vertices.MoveToImmutable(),
            normals.MoveToImmutable(),
            indices.MoveToImmutable(),
            new TerrainAabb(new TerrainVertex(minX, minY, minZ), new TerrainVertex(maxX, maxY, maxZ)));
    }

    private static int CellsPerChunk(double cellSize)
    {
        if (!(cellSize > 0))
            throw new ArgumentOutOfRangeException(nameof(cellSize), cellSize, "cell size must be positive");
        // A cell size of 25 gives floor(256/25) = 10 cells per chunk, and cells larger than 256
        // still give 1. The negated test also rejects NaN.
        return Math.Max(1, (int)Math.Floor(TargetChunkSize / cellSize));
    }

    private static int DivideRoundingUp(int value, int divisor)
    {
        // Integer ceiling division, which needs a positive divisor.
        return (value + divisor - 1) / divisor;
    }

    private static TerrainVertex VertexAt(TerrainFieldSnapshot field, int ix, int iy)
    {
        return new TerrainVertex(
            field.OriginX + ix * field.CellSize,
            field.Heights[iy * field.CountX + ix],
            -(field.OriginY + iy * field.CellSize));
    }

    private static TerrainVertex NormalAt(TerrainFieldSnapshot field, int ix, int iy)
    {
        var left = Height(field, ix - 1, iy);
        var right = Height(field, ix + 1, iy);
        var south = Height(field, ix, iy - 1);
        var north = Height(field, ix, iy + 1);
        // The step between the clamped neighbours is two cells inside the grid and one cell at an
        // edge, so edge normals use a one-sided difference. It is zero only when the axis has a
        // single sample.
        var dx = (Math.Min(ix + 1, field.CountX - 1) - Math.Max(ix - 1, 0)) * field.CellSize;
        var dz = (Math.Min(iy + 1, field.CountY - 1) - Math.Max(iy - 1, 0)) * field.CellSize;
        var slopeX = dx > 0 ? (right - left) / dx : 0.0;
        var slopeY = dz > 0 ? (north - south) / dz : 0.0;
        var nx = -slopeX;
        var ny = 1.0;
        // This is not negated because Z is negated world Y, so the slope along Z is minus
        // slopeY.
        var nz = slopeY;
        // ny is 1, so the length is at least 1 and the division is always defined.
        var length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        return new TerrainVertex(nx / length, ny / length, nz / length);
    }

    private static double Height(TerrainFieldSnapshot field, int ix, int iy)
    {
        // Clamping repeats the edge sample for neighbours outside the grid.
        var x = Math.Clamp(ix, 0, field.CountX - 1);
        var y = Math.Clamp(iy, 0, field.CountY - 1);
        return field.Heights[y * field.CountX + x];
    }

    public readonly record struct TerrainVertex(double X, double Y, double Z);
    public readonly record struct TerrainAabb(TerrainVertex Min, TerrainVertex Max);

    public sealed record TerrainChunk(
        int ChunkX,
        int ChunkY,
        int SamplesX,
        int SamplesY,
        ImmutableArray<TerrainVertex> Vertices,
        ImmutableArray<TerrainVertex> Normals,
        ImmutableArray<int> Indices,
        TerrainAabb Bounds)
    {
        /// <summary>
        /// Three indices per triangle, so a chunk of 2x2 samples has 6 indices and 2 triangles.
        /// </summary>
        public int TriangleCount => Indices.Length / 3;
    }

    public readonly record struct ChunkGrid(int ChunksX, int ChunksY, int CellsPerChunk);
}
