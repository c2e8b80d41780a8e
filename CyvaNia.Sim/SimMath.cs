namespace CyvaNia.Sim;

/// <summary>
/// Trigonometry and stepping for the simulation, in radians (map frame: 0 = +X, π/2 = +Y).
/// Built from IEEE +, −, ×, ÷ and floor only, never the platform's libm, so the state hash stays
/// equal across machines.
/// </summary>
public static class SimMath
{
    private const double HalfPiHi = 1.5707963267341256;      // π/2 split in two parts so the
    private const double HalfPiLo = 6.077100506506192e-11;   // reduction below loses no bits
    private const double Tau = 2.0 * Math.PI;

    public static double Sin(double a) => SinCos(a, 0);

    public static double Cos(double a) => SinCos(a, 1);

    /// <summary>Quadrant reduction to [−π/4, π/4]; <paramref name="shift"/> 1 turns sine into cosine.</summary>
    private static double SinCos(double a, int shift)
    {
        double k = Math.Floor(a / (Math.PI / 2) + 0.5);
        double r = (a - k * HalfPiHi) - k * HalfPiLo;
        int quadrant = (int)(((long)k + shift) & 3);
        double r2 = r * r;
        double sin = r * (1 + r2 * (-1.0 / 6 + r2 * (1.0 / 120 + r2 * (-1.0 / 5040 + r2 * (1.0 / 362880
            + r2 * (-1.0 / 39916800 + r2 * (1.0 / 6227020800 + r2 * (-1.0 / 1307674368000))))))));
        double cos = 1 + r2 * (-0.5 + r2 * (1.0 / 24 + r2 * (-1.0 / 720 + r2 * (1.0 / 40320
            + r2 * (-1.0 / 3628800 + r2 * (1.0 / 479001600 + r2 * (-1.0 / 87178291200 + r2 / 20922789888000)))))));
        return quadrant switch { 0 => sin, 1 => cos, 2 => -sin, _ => -cos };
    }

    public static double Atan2(double y, double x)
    {
        if (x == 0 && y == 0) return 0;
        double ax = Math.Abs(x), ay = Math.Abs(y);
        double a = ay <= ax ? Atan(ay / ax) : Math.PI / 2 - Atan(ax / ay);
        if (x < 0) a = Math.PI - a;
        return y < 0 ? -a : a;
    }

    /// <summary>atan on [0, 1]: shifted by π/6 above tan(π/12), then its series.</summary>
    private static double Atan(double t)
    {
        const double Sqrt3 = 1.7320508075688772;
        double offset = 0;
        if (t > 0.2679491924311227)
        {
            t = (t * Sqrt3 - 1) / (t + Sqrt3);
            offset = Math.PI / 6;
        }
        double t2 = t * t, term = t, sum = 0;
        for (int n = 1; n < 32; n += 2)
        {
            sum += term / n;
            term *= -t2;
        }
        return offset + sum;
    }

    /// <summary>Wraps an angle into (−π, π].</summary>
    public static double NormalizeAngle(double a)
    {
        double r = a - Tau * Math.Floor((a + Math.PI) / Tau);
        return r <= -Math.PI ? r + Tau : r;
    }

    /// <summary>Steps <paramref name="current"/> toward <paramref name="target"/> by at most <paramref name="maxDelta"/>.</summary>
    public static double MoveToward(double current, double target, double maxDelta) =>
        Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;

    /// <summary>Turns along the shorter arc by at most <paramref name="maxDelta"/>; the result is normalised.</summary>
    public static double RotateToward(double current, double target, double maxDelta)
    {
        double diff = NormalizeAngle(target - current);
        return NormalizeAngle(current + Math.Clamp(diff, -maxDelta, maxDelta));
    }
}
