namespace CyvaNia.Sim.Entities;

/// <summary>A piece of land terrain — a cylinder standing on the seafloor.</summary>
public readonly record struct TerrainBlock(double X, double Y, double Radius, double Height)
{
    /// <summary>True if a point is inside this cylinder: within the radius
    /// horizontally and at or below the top surface vertically.</summary>
    public bool Contains(double x, double y, double z)
    {
        // No lower bound is checked, so any depth at or below the top passes.
        if (z > Height)
            return false;
        double dx = x - X;
        double dy = y - Y;
        // Squared distances are compared, so a point exactly on the rim counts as inside.
        return dx * dx + dy * dy <= Radius * Radius;
    }
}
