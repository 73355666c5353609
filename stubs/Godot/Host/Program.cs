// Stands in for the Godot engine's host program: `dotnet run --project stubs/Godot/Host -- <user arguments>` is
// `godot --path src -- <user arguments>`. It opens res://scenes/Menu.tscn, runs frames in real time (60 a second)
// until GetTree().Quit(), and ends with its exit code. Standard input stands in for the mouse, the keyboard and the
// screen (see Commands); an exception in a frame is printed and the frames go on, as in the engine.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace Godot.Host;

public static class Program
{
    private const double FrameTime = 1.0 / 60;

    public static int Main(string[] args)
    {
        var tree = Start(args);
        var lines = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            while (Console.In.ReadLine() is { } line) lines.Enqueue(line);
        }) { IsBackground = true, Name = "stdin" }.Start();

        var clock = Stopwatch.StartNew();
        double last = 0, nextCommand = 0;
        while (!tree.QuitRequested)
        {
            double now = clock.Elapsed.TotalSeconds;
            if (now >= nextCommand && lines.TryDequeue(out string command))
                nextCommand = now + Commands.Run(tree, command, Console.Out);
            Frame(tree, now - last);
            last = now;
            double rest = last + FrameTime - clock.Elapsed.TotalSeconds;
            if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
        }
        tree.Finish();
        return tree.ExitCode;
    }

    /// <summary>The engine's start: the user arguments, the scenes known, a new tree with Menu.tscn as its current scene.</summary>
    public static SceneTree Start(string[] userArgs)
    {
        OS.CmdlineUserArgs = userArgs;
        Input.Reset();
        Scenes.Register();
        var tree = new SceneTree();
        tree.StartScene(Scenes.MenuPath);
        return tree;
    }

    /// <summary>One frame of the main loop.</summary>
    public static void Frame(SceneTree tree, double delta)
    {
        tree.Step(delta);
        Engine.FrameDrawn();
    }
}
