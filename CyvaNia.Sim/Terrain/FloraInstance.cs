namespace CyvaNia.Sim.Terrain;

/// <summary>
/// One resolved flora billboard placed on the terrain surface. The Z is the
/// terrain height at this X/Y, pre-computed once; the presentation layer uses
/// it directly rather than re-querying the field per frame.
/// </summary>
/// <remarks>
/// Presentation data, not simulation state -- flora never enters terrain
/// queries or hit detection.
/// </remarks>
public readonly record struct FloraInstance(
    double X,
    double Y,
    double Z,
    double Scale);
