namespace CyvaNia.Sim.Ai;

/// <summary>
/// Closed-form aim for a straight-running torpedo against a target holding its
/// course and speed. Without the lead the torpedo runs to where the hull
/// <i>was</i> rather than where it will be.
/// </summary>
internal static class FireSolution
{
    /// <summary>
    /// Heading to launch on so a constant-velocity target is met by a straight-running
    /// weapon of the given speed. Falls back to the bearing on the hull itself when
    /// the intercept equation has no positive root.
    /// </summary>
    public static double LeadHeading(
        double selfX, double selfY,
        double targetX, double targetY, double targetSpeed, double targetHeading,
        double torpedoSpeed)
    {
        var relativeX = targetX - selfX;
        var relativeY = targetY - selfY;
        var velocityX = targetSpeed * SimMath.Cos(targetHeading);
        var velocityY = targetSpeed * SimMath.Sin(targetHeading);

        // Solve |d + v t| = w t for the smallest positive t.
        var a = velocityX * velocityX + velocityY * velocityY - torpedoSpeed * torpedoSpeed;
        // Squaring gives (v·v − w²)t² + 2(d·v)t + d·d = 0.
        var b = 2 * (relativeX * velocityX + relativeY * velocityY);
        var c = relativeX * relativeX + relativeY * relativeY;

        double? time = null;
        // With equal speeds the equation is linear. Then t = −c/b, which is positive only when the
        // target is closing.
        if (Math.Abs(a) < 1e-9)
        {
            time = Math.Abs(b) > 1e-9 ? -c / b : null;
            if (time is <= 0)
            {
                time = null;
            }
        }
        else
        {
            // A negative discriminant means the target outruns the torpedo, so the bearing
            // fallback is used.
            var discriminant = b * b - 4 * a * c;
            if (discriminant >= 0)
            {
                var root = Math.Sqrt(discriminant);
                var first = (-b - root) / (2 * a);
                var second = (-b + root) / (2 * a);
                var smallest = double.MaxValue;
                // The smallest positive root is the earliest meeting. For a stationary target at
                // (1000, 0) and torpedo speed 10, the roots are ±100, so t = 100.
                if (first > 0 && first < smallest)
                {
                    smallest = first;
                }

                if (second > 0 && second < smallest)
                {
                    smallest = second;
                }

                time = smallest < double.MaxValue ? smallest : null;
            }
        }

        if (time is not { } t)
        {
            return SimMath.Atan2(relativeY, relativeX);
        }

        // Aims at where the target will be after t.
        return SimMath.Atan2(relativeY + velocityY * t, relativeX + velocityX * t);
    }
}
