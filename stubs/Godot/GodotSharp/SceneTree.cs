/*
 * Step runs one frame under the main-thread context, and one node throwing in its processing does
 * not stop the others. ChangeSceneToFile takes the current scene out of the root at once and holds
 * the new one as pending. FlushSceneChange, run by Step or at once by StartScene, then frees the
 * old scene and adds the new one. Groups are plain lists, sorted into tree order only when read.
 * The queue of nodes to free is static and locked, so it is shared by every tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class SceneTree : MainLoop
{
    private static readonly List<Node> DeleteQueue = new();
    private readonly Dictionary<string, List<Node>> _groups = new();
    private readonly List<SceneTreeTimer> _timers = new();
    private readonly List<Tween> _tweens = new();
    private Node _currentScene, _pendingScene, _previousScene;
    private string _currentScenePath, _pendingScenePath;

    /// <summary>A tree with its root window (the 1280×720 window), already inside the tree; it becomes the main loop.</summary>
    public SceneTree()
    {
        Root = new Window { Name = "root" };
        Root.WindowSize = Vec.V2I(DisplayServer.WindowWidth, DisplayServer.WindowHeight);
        Engine.CurrentMainLoop = this;
        Runtime.OnMainThread(() =>
        {
            Root.PropagateEnter(this);
            Root.PropagateReady();
        });
    }

    public Window Root { get; }
    public Error ChangeSceneToFile(string path)
    {
        Node scene = null;
        try { scene = SceneFactory?.Invoke(path); }
        catch (Exception e) { Runtime.Report(e); }
        if (scene == null) { Runtime.PrintError($"Cannot open the scene '{path}'."); return Errors.CantOpen; }
        if (_pendingScene != null) QueueDelete(_pendingScene);
        if (_currentScene != null)
        {
            _previousScene = _currentScene;
            Runtime.OnMainThread(() => Root.RemoveChild(_previousScene));
            _currentScene = null;
        }
        _pendingScene = scene;
        _pendingScenePath = path;
        return Error.Ok;
    }
    /// <summary>
    /// processAlways, processInPhysics and ignoreTimeScale are ignored in this stub, and the timer
    /// only counts down by each Step's delta. In Godot these decide whether the timer runs while
    /// the tree is paused, on physics frames, and under Engine.time_scale.
    /// </summary>
    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var timer = new SceneTreeTimer { TimeLeft = timeSec };
        _timers.Add(timer);
        return timer;
    }
    public Node GetFirstNodeInGroup(StringName group) =>
        _groups.TryGetValue(group, out var list) && list.Count > 0 ? (list.Count == 1 ? list[0] : InTreeOrder(list)[0]) : null;
    public Godot.Collections.Array<Node> GetNodesInGroup(StringName group) =>
        new(_groups.TryGetValue(group, out var list) ? InTreeOrder(list) : []);
    public void Quit(int exitCode = 0)
    {
        QuitRequested = true;
        ExitCode = exitCode;
    }
    public Error ReloadCurrentScene() =>
        _currentScenePath == null ? (Error)3 : ChangeSceneToFile(_currentScenePath); // Unconfigured: no current scene

    public new partial class SignalName : MainLoop.SignalName
    {
        public static readonly StringName ProcessFrame = "ProcessFrame";
    }

    // ---- for the host ----

    /// <summary>The tree being run: the last one made (what <c>Engine.GetMainLoop()</c> answers).</summary>
    internal static SceneTree Current => Engine.CurrentMainLoop as SceneTree;

    /// <summary>Builds the node tree of a scene path ("res://scenes/Menu.tscn"); set by the host.</summary>
    internal static Func<string, Node> SceneFactory { get; set; }

    /// <summary>The process_frame signal: emitted at the start of every frame.</summary>
    internal event Action ProcessFrame;

    internal Node CurrentScene => _currentScene;
    internal string CurrentScenePath => _currentScenePath;
    internal bool QuitRequested { get; private set; }
    internal int ExitCode { get; private set; }
    internal double Delta { get; private set; }
    internal double Time { get; private set; }
    internal ulong Frames { get; private set; }
    internal double ProcessSeconds { get; private set; }

    /// <summary>Opens the main scene: changes to it and adds it to the root at once, as the engine does at start.</summary>
    internal Error StartScene(string path)
    {
        var error = ChangeSceneToFile(path);
        if (error == Error.Ok) Runtime.OnMainThread(FlushSceneChange);
        return error;
    }

    /// <summary>One frame: input events, process_frame, deferred calls, _Process, queued frees, scene change, timers, tweens, the layout, the draws asked for.</summary>
    internal void Step(double delta) => Runtime.OnMainThread(() =>
    {
        Delta = delta;
        Time += delta;
        Frames++;
        Input.Flush(Root);
        if (ProcessFrame != null)
            foreach (Action handler in ProcessFrame.GetInvocationList()) Runtime.Guard(handler);
        Runtime.FlushDeferred();
        long start = System.Diagnostics.Stopwatch.GetTimestamp();
        ProcessNodes(delta);
        ProcessSeconds = System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalSeconds;
        Runtime.FlushDeferred();
        FlushDeletes();
        FlushSceneChange();
        ProcessTimers(delta);
        ProcessTweens(delta);
        Control.FlushLayout();
        CanvasItem.DrawPending();
    });

    /// <summary>The end of the run: every node leaves the tree (their _ExitTree) and is freed.</summary>
    internal void Finish() => Runtime.OnMainThread(() =>
    {
        FlushDeletes();
        Runtime.FlushDeferred();
        if (Root.IsInsideTree()) Root.PropagateExit();
        Root.Free();
        if (_pendingScene != null) _pendingScene.Free();
        if (_previousScene != null) _previousScene.Free();
        FlushDeletes();
        _timers.Clear();
        _tweens.Clear();
        if (Engine.CurrentMainLoop == this) Engine.CurrentMainLoop = null;
    });

    internal Tween CreateTweenInternal()
    {
        var tween = new Tween();
        _tweens.Add(tween);
        return tween;
    }

    internal static void QueueDelete(Node node)
    {
        lock (DeleteQueue) DeleteQueue.Add(node);
    }

    internal void NodeAdded(Node node)
    {
        foreach (var group in node.Groups) GroupAdd(group, node);
    }

    internal void NodeRemoved(Node node)
    {
        foreach (var group in node.Groups)
            if (_groups.TryGetValue(group, out var list)) list.Remove(node);
        if (node == _currentScene) _currentScene = null;
    }

    internal void GroupAdd(string group, Node node)
    {
        if (!_groups.TryGetValue(group, out var list)) _groups[group] = list = new();
        if (!list.Contains(node)) list.Add(node);
    }

    private static List<Node> InTreeOrder(List<Node> nodes)
    {
        return nodes.Select(n => (node: n, key: TreeKey(n))).OrderBy(x => x.key, KeyOrder.Instance).Select(x => x.node).ToList();

        static List<int> TreeKey(Node node)
        {
            var key = new List<int>();
            for (var n = node; n.GetParent() is { } parent; n = parent) key.Add(parent.Children.IndexOf(n));
            key.Reverse();
            return key;
        }
    }

    private sealed class KeyOrder : IComparer<List<int>>
    {
        internal static readonly KeyOrder Instance = new();
        public int Compare(List<int> a, List<int> b)
        {
            for (int i = 0; i < Math.Min(a.Count, b.Count); i++)
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            return a.Count.CompareTo(b.Count);
        }
    }

    private void ProcessNodes(double delta)
    {
        var nodes = new List<Node>();
        Root.CollectProcessing(nodes, true);
        foreach (var node in nodes)
        {
            if (!GodotObject.IsInstanceValid(node) || !node.IsInsideTree()) continue;
            try
            {
                node.InternalProcess(delta);
                node._Process(delta);
            }
            catch (Exception e) { Runtime.Report(e); }
        }
    }

    private static void FlushDeletes()
    {
        while (true)
        {
            Node[] batch;
            lock (DeleteQueue)
            {
                if (DeleteQueue.Count == 0) return;
                batch = DeleteQueue.ToArray();
                DeleteQueue.Clear();
            }
            foreach (var node in batch)
                if (GodotObject.IsInstanceValid(node)) Runtime.Guard(node.Free);
        }
    }

    private void FlushSceneChange()
    {
        if (_pendingScene == null) return;
        if (_previousScene != null && GodotObject.IsInstanceValid(_previousScene)) _previousScene.Free();
        _previousScene = null;
        _currentScene = _pendingScene;
        _currentScenePath = _pendingScenePath;
        _pendingScene = null;
        Root.AddChild(_currentScene);
    }

    private void ProcessTimers(double delta)
    {
        foreach (var timer in _timers.ToArray())
        {
            timer.TimeLeft -= delta;
            if (timer.TimeLeft > 0) continue;
            _timers.Remove(timer);
            timer.Fire();
        }
    }

    private void ProcessTweens(double delta)
    {
        foreach (var tween in _tweens.ToArray())
            if (!tween.Step(delta)) _tweens.Remove(tween);
    }
}
