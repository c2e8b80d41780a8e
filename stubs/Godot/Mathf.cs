// Part of the Godot engine stand-in for CyvaNia (not the real engine): Mathf and the math enums.
namespace Godot;

public enum Side { Left, Top, Right, Bottom }

public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = 2f * MathF.PI;
    public const float Epsilon = 1e-6f;

    public static int Abs(int s) => Math.Abs(s);
    public static float Abs(float s) => MathF.Abs(s);
    public static double Abs(double s) => Math.Abs(s);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static double Atan2(double y, double x) => Math.Atan2(y, x);
    public static float Cos(float s) => MathF.Cos(s);
    public static double Cos(double s) => Math.Cos(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static double Sin(double s) => Math.Sin(s);
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static double Sqrt(double s) => Math.Sqrt(s);
    public static float Floor(float s) => MathF.Floor(s);
    public static double Floor(double s) => Math.Floor(s);
    public static int Sign(float s) => Math.Sign(s);
    public static int Sign(double s) => Math.Sign(s);
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static double Max(double a, double b) => a > b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static double Min(double a, double b) => a < b ? a : b;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    public static float DegToRad(float deg) => deg * (Pi / 180f);
    public static double DegToRad(double deg) => deg * (Math.PI / 180.0);
    public static float RadToDeg(float rad) => rad * (180f / Pi);
    public static double RadToDeg(double rad) => rad * (180.0 / Math.PI);
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static double Lerp(double from, double to, double weight) => from + (to - from) * weight;

    /// <summary>The linear gain as decibels: 20·log10.</summary>
    public static float LinearToDb(float linear) => 20f * MathF.Log10(linear);

    public static bool IsZeroApprox(float s) => MathF.Abs(s) < Epsilon;

    /// <summary>Equal within a relative tolerance of 1e-6 (absolute near zero); NaN is never equal.</summary>
    public static bool IsEqualApprox(float a, float b) =>
        a == b || MathF.Abs(a - b) < MathF.Max(Epsilon, Epsilon * MathF.Abs(a));

    /// <summary>The remainder with the sign of <paramref name="b"/>.</summary>
    public static double PosMod(double a, double b)
    {
        double r = a % b;
        return r != 0 && (r < 0) != (b < 0) ? r + b : r;
    }

    /// <summary>The shortest signed turn from <paramref name="from"/> to <paramref name="to"/>, in [−π, π).</summary>
    public static float AngleDifference(float from, float to) => (float)PosMod(to - from + Pi, Tau) - Pi;

    public static float LerpAngle(float from, float to, float weight) => from + AngleDifference(from, to) * weight;

    public static float MoveToward(float from, float to, float delta) =>
        MathF.Abs(to - from) <= delta ? to : from + MathF.Sign(to - from) * delta;

    /// <summary>Hermite ease of <paramref name="s"/> between the edges, clamped to [0, 1].</summary>
    public static float SmoothStep(float from, float to, float s)
    {
        if (IsEqualApprox(from, to)) return from;
        float t = Clamp((s - from) / (to - from), 0f, 1f);
        return t * t * (3f - 2f * t);
    }
}
