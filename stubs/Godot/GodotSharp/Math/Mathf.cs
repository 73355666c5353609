// Stand-in for the Godot 4 engine: math types with the engine's arithmetic.
using System;

namespace Godot;

public static class Mathf
{
    public const float Pi = 3.1415927f;
    public const float Tau = 6.2831855f;
    /// <summary>
    /// Epsilon and IsZeroApprox are internal in this stub, while Godot's Mathf makes both public.
    /// </summary>
    internal const float Epsilon = 1e-06f;
    private const float DegToRadF = 0.0174532925199432957692369077f;
    private const double DegToRadD = 0.0174532925199432957692369077;
    private const float RadToDegF = 57.295779513082320876798154814f;

    public static double Abs(double s) => Math.Abs(s);
    public static float Abs(float s) => Math.Abs(s);
    public static int Abs(int s) => Math.Abs(s);

    public static float AngleDifference(float from, float to)
    {
        float difference = (to - from) % Tau;
        return ((2.0f * difference) % Tau) - difference;
    }

    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Ceil(float s) => MathF.Ceiling(s);
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);

    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

    public static float Cos(float s) => MathF.Cos(s);
    public static double DegToRad(double deg) => deg * DegToRadD;
    public static float DegToRad(float deg) => deg * DegToRadF;
    public static float Exp(float s) => MathF.Exp(s);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);

    public static bool IsEqualApprox(float a, float b)
    {
        if (a == b) return true; // also covers infinities
        float tolerance = Epsilon * Math.Abs(a);
        if (tolerance < Epsilon) tolerance = Epsilon;
        return Math.Abs(a - b) < tolerance;
    }

    internal static bool IsZeroApprox(float s) => Math.Abs(s) < Epsilon;

    public static float Lerp(float from, float to, float weight) => from + ((to - from) * weight);
    public static float LerpAngle(float from, float to, float weight) => from + (AngleDifference(from, to) * weight);
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.6858896380650365530225783783321f;

    public static double Max(double a, double b) => a > b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static double Min(double a, double b) => a < b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;

    public static float MoveToward(float from, float to, float delta)
        => Math.Abs(to - from) <= delta ? to : from + (Math.Sign(to - from) * delta);

    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static float RadToDeg(float rad) => rad * RadToDegF;
    public static int RoundToInt(double s) => (int)Math.Round(s);
    public static int RoundToInt(float s) => (int)MathF.Round(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static double Sin(double s) => Math.Sin(s);

    public static float SmoothStep(float from, float to, float weight)
    {
        if (IsEqualApprox(from, to)) return from;
        float x = Math.Clamp((weight - from) / (to - from), 0.0f, 1.0f);
        return x * x * (3 - (2 * x));
    }

    public static float Sqrt(float s) => MathF.Sqrt(s);
}
