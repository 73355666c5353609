namespace Godot;

public static partial class GD
{
    public static T Load<T>(string path) where T : class => default;
    public static void Print(params object[] what) { }
    public static void Print(string what) { }
    public static void PushWarning(string message) { }
    public static double RandRange(double from, double to) => default;
    public static int RandRange(int from, int to) => default;
    public static float Randf() => default;
}
