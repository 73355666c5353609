// Stand-in for the Godot 4 engine: files, resources and system services with their plain, headless behaviour (res:// is src/, user:// a folder the host chooses).
using System;
using System.Linq;

namespace Godot;

public static partial class GD
{
    /// <summary>The resource at <paramref name="path"/>; a missing or unreadable asset gives a blank placeholder of the asked type.</summary>
    public static T Load<T>(string path) where T : class => ResourceLoader.Load(path, typeof(T)) as T;

    public static void Print(params object[] what) => Console.Out.WriteLine(string.Concat((what ?? [null]).Select(o => o?.ToString() ?? "null")));
    public static void Print(string what) => Console.Out.WriteLine(what);
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
    public static double RandRange(double from, double to) => from + (to - from) * Random.Shared.NextDouble();
    public static int RandRange(int from, int to) => (int)Random.Shared.NextInt64(Math.Min(from, to), (long)Math.Max(from, to) + 1);
    public static float Randf() => Random.Shared.NextSingle();
}
