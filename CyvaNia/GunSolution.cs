namespace CyvaNia;

/// <summary>
/// The barrel travel every gun turret and the gun sight are held to, in degrees above the horizon.
/// </summary>
public static class GunSolution
{
    /// <summary>45°: the highest lead the ballistic solution ever asks for (at its maximum range).</summary>
    public const double MaxElevationDeg = 45.0;

    /// <summary>Below the horizon, so negative.</summary>
    public const double MaxDepressionDeg = -5.0;
}
