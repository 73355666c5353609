namespace Godot;

public static partial class Mathf
{
    public const float Pi = 3.1415927f;
    public const float Tau = 6.2831855f;
    public static double Abs(double s) => default;
    public static float Abs(float s) => default;
    public static int Abs(int s) => default;
    public static float AngleDifference(float from, float to) => default;
    public static float Atan2(float y, float x) => default;
    public static float Ceil(float s) => default;
    public static int CeilToInt(float s) => default;
    public static double Clamp(double value, double min, double max) => default;
    public static float Clamp(float value, float min, float max) => default;
    public static int Clamp(int value, int min, int max) => default;
    public static float Cos(float s) => default;
    public static double DegToRad(double deg) => default;
    public static float DegToRad(float deg) => default;
    public static float Exp(float s) => default;
    public static int FloorToInt(float s) => default;
    public static bool IsEqualApprox(float a, float b) => default;
    public static float Lerp(float from, float to, float weight) => default;
    public static float LerpAngle(float from, float to, float weight) => default;
    public static float LinearToDb(float linear) => default;
    public static double Max(double a, double b) => default;
    public static float Max(float a, float b) => default;
    public static int Max(int a, int b) => default;
    public static double Min(double a, double b) => default;
    public static float Min(float a, float b) => default;
    public static int Min(int a, int b) => default;
    public static float MoveToward(float from, float to, float delta) => default;
    public static float Pow(float x, float y) => default;
    public static float RadToDeg(float rad) => default;
    public static int RoundToInt(double s) => default;
    public static int RoundToInt(float s) => default;
    public static float Sin(float s) => default;
    public static float SmoothStep(float from, float to, float weight) => default;
    public static float Sqrt(float s) => default;
}
