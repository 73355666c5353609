namespace Godot;

public partial class Node : GodotObject
{
    public StringName Name { get; set; }
    public Node Owner { get; set; }
    public Node.ProcessModeEnum ProcessMode { get; set; }
    public event System.Action Ready;
    public event System.Action TreeEntered;
    public event System.Action TreeExiting;
    public void AddChild(Node node, bool forceReadableName = false, Node.InternalMode @internal = Node.InternalMode.Disabled) { }
    public void AddToGroup(StringName group, bool persistent = false) { }
    public Tween CreateTween() => default;
    public Node FindChild(string pattern, bool recursive = true, bool owned = true) => default;
    public Godot.Collections.Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true) => default;
    public Node FindParent(string pattern) => default;
    public Node GetChild(int idx, bool includeInternal = false) => default;
    public int GetChildCount(bool includeInternal = false) => default;
    public Godot.Collections.Array<Node> GetChildren(bool includeInternal = false) => default;
    public int GetIndex(bool includeInternal = false) => default;
    public T GetNode<T>(NodePath path) where T : class => default;
    public Node GetParent() => default;
    public T GetParent<T>() where T : class => default;
    public double GetProcessDeltaTime() => default;
    public SceneTree GetTree() => default;
    public Viewport GetViewport() => default;
    public bool IsAncestorOf(Node node) => default;
    public bool IsInsideTree() => default;
    public bool IsNodeReady() => default;
    public void MoveChild(Node childNode, int toIndex) { }
    public void QueueFree() { }
    public void RemoveChild(Node node) { }
    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _Process(double delta) { }
    public virtual void _Ready() { }
    public virtual void _UnhandledInput(InputEvent @event) { }
    public virtual void _UnhandledKeyInput(InputEvent @event) { }

    public enum InternalMode : long
    {
        Disabled = 0
    }

    public new partial class MethodName : GodotObject.MethodName
    {
        public static readonly StringName AddChild = "AddChild";
    }

    public enum ProcessModeEnum : long
    {
        Disabled = 4,
        Inherit = 0
    }

    public new partial class SignalName : GodotObject.SignalName
    {
    }
}
