namespace CyvaNia.Sim.Terrain;

/// <summary>
/// Immutable view of terrain heights. Coordinates are world metres;
/// <see cref="OriginX"/>/<see cref="OriginY"/> is the corner of the sample grid.
/// </summary>
internal sealed class TerrainField
{
    // Coarse source grid.
    public const double CellSize = 25.0;

    /// <summary>
    /// Samples are stored row-major at iy * CountX + ix. The array is held without copying, so the
    /// caller must not change it afterwards.
    /// </summary>
    private readonly double[] _samples;

    public TerrainField(
        double originX, double originY, int countX, int countY,
        double[] samples, double outsideDepth)
    {
        if (samples.Length != countX * countY)
            throw new ArgumentException(
                $"sample count {samples.Length} does not match grid {countX}x{countY}");
        OriginX = originX;
        OriginY = originY;
        CountX = countX;
        CountY = countY;
        OutsideDepth = outsideDepth;
        _samples = samples;
    }

    public double OriginX { get; }
    public double OriginY { get; }
    public int CountX { get; }
    public int CountY { get; }

    /// <summary>Height reported for any point outside the sample grid.</summary>
    public double OutsideDepth { get; }

    public IReadOnlyList<double> Samples => _samples;

    /// <summary>Bilinear height at world (x, y); OutsideDepth off-grid.</summary>
    public double HeightAt(double x, double y)
    {
        var fx = (x - OriginX) / CellSize;
        var fy = (y - OriginY) / CellSize;
        // Floor is used instead of truncation so that points just before the origin land in cell
        // -1 and read as off-grid.
        var ix = (int)Math.Floor(fx);
        var iy = (int)Math.Floor(fy);
        // A cell needs its far samples, so the last sample row and column report OutsideDepth. For
        // example, with CountX 5 and origin 0, x = 100 is off-grid.
        if (ix < 0 || iy < 0 || ix >= CountX - 1 || iy >= CountY - 1)
            return OutsideDepth;
        var tx = fx - ix;
        var ty = fy - iy;
        var i0 = iy * CountX + ix;
        var i1 = i0 + CountX;
        var h00 = _samples[i0];
        var h10 = _samples[i0 + 1];
        var h01 = _samples[i1];
        var h11 = _samples[i1 + 1];
        // Blend along x, then along y. For example, tx 0.5 between heights 2 and 4 gives 3.
        var near0 = h00 + (h10 - h00) * tx;
        var near1 = h01 + (h11 - h01) * tx;
        return near0 + (near1 - near0) * ty;
    }
}
