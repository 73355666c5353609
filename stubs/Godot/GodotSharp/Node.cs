// Stand-in for the Godot 4 engine: the node tree as the engine keeps it (children, names, paths, groups, enter/ready/exit order, processing), headless.
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Node : GodotObject
{
    private Node _parent;
    private readonly List<Node> _children = new();
    private Dictionary<string, Node> _byName;
    private Dictionary<string, int> _nextSuffix;
    private string _name = "";
    private StringName _nameValue = "";
    private InternalMode _internalMode;
    private int _frontCount, _backCount; // internal children kept before and after the others
    private SceneTree _tree;
    private bool _readyFirst = true, _readyNotified, _exiting;
    private HashSet<string> _groups;

    public StringName Name
    {
        get => _nameValue;
        set
        {
            string name = ValidName(value);
            if (name == _name) return;
            if (name.Length == 0) { Runtime.PrintError("Node name cannot be empty."); return; }
            if (_parent == null) SetNameInternal(name);
            else _parent.RenameChild(this, name);
        }
    }
    /// <summary>
    /// Any node is accepted as the owner here, with no check that it is an ancestor, whereas Godot
    /// refuses an owner that is not one.
    /// </summary>
    public Node Owner { get; set; }
    public Node.ProcessModeEnum ProcessMode { get; set; }
    public event System.Action Ready;
    public event System.Action TreeEntered;
    public event System.Action TreeExiting;

    public void AddChild(Node node, bool forceReadableName = false, Node.InternalMode @internal = Node.InternalMode.Disabled)
    {
        if (node == null) { Runtime.PrintError("Can't add a null child."); return; }
        if (node == this) { Runtime.PrintError($"Can't add child '{node._name}' to itself."); return; }
        if (node._parent != null) { Runtime.PrintError($"Can't add child '{node._name}' to '{_name}', already has a parent '{node._parent._name}'."); return; }
        if (!IsInstanceValid(node) || !IsInstanceValid(this)) { Runtime.PrintError("Can't add a freed node."); return; }
        node._internalMode = @internal;
        // forceReadableName is ignored, so a clashing name always gets a plain numeric suffix such
        // as "Button2", whereas Godot, without that flag, gives a generated name marked with '@'.
        node.SetNameInternal(UniqueName(node, node._name.Length > 0 ? node._name : node.GetClass()));
        int at = _children.Count - _backCount; // internal children stay before (front) and after (back) the others
        if (@internal == (InternalMode)1) at = _frontCount++;
        else if (@internal != InternalMode.Disabled) { at = _children.Count; _backCount++; }
        _children.Insert(at, node);
        (_byName ??= new())[node._name] = node;
        node._parent = this;
        ChildOrderChanged();
        if (_tree != null)
        {
            node.PropagateEnter(_tree);
            if (_readyNotified) node.PropagateReady();
        }
    }
    /// <summary>
    /// persistent is ignored; only membership is recorded, whereas Godot keeps the flag so that the
    /// group is saved with the scene.
    /// </summary>
    public void AddToGroup(StringName group, bool persistent = false)
    {
        if (!(_groups ??= new()).Add(group)) return;
        _tree?.GroupAdd(group, this);
    }
    public Tween CreateTween()
    {
        var tree = _tree ?? SceneTree.Current;
        if (tree == null) { Runtime.PrintError("No available SceneTree to create the Tween."); return null; }
        var tween = tree.CreateTweenInternal();
        tween.Bind(this);
        return tween;
    }
    public Node FindChild(string pattern, bool recursive = true, bool owned = true)
    {
        foreach (var child in _children.ToArray())
        {
            if (owned && child.Owner == null) continue;
            if (Runtime.Match(child._name, pattern)) return child;
            if (recursive && child.FindChild(pattern, true, owned) is { } found) return found;
        }
        return null;
    }
    public Godot.Collections.Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
    {
        var found = new Godot.Collections.Array<Node>();
        CollectChildren(pattern, type ?? "", recursive, owned, found);
        return found;
    }
    public Node FindParent(string pattern)
    {
        for (var p = _parent; p != null; p = p._parent)
            if (Runtime.Match(p._name, pattern)) return p;
        return null;
    }
    public Node GetChild(int idx, bool includeInternal = false)
    {
        var list = ChildList(includeInternal);
        if (idx < 0) idx += list.Count;
        if (idx < 0 || idx >= list.Count) { Runtime.PrintError($"Index {idx} is out of bounds (child count {list.Count})."); return null; }
        return list[idx];
    }
    public int GetChildCount(bool includeInternal = false) => includeInternal ? _children.Count : _children.Count - _frontCount - _backCount;
    public Godot.Collections.Array<Node> GetChildren(bool includeInternal = false) => new(ChildList(includeInternal));
    public int GetIndex(bool includeInternal = false) =>
        _parent == null ? -1 : _parent.ChildList(includeInternal).IndexOf(this);
    public T GetNode<T>(NodePath path) where T : class
    {
        var node = Resolve(path);
        if (node == null) Runtime.PrintError($"Node not found: \"{path}\" (relative to \"{PathText()}\").");
        return (T)(object)node;
    }
    public Node GetParent() => _parent;
    public T GetParent<T>() where T : class => (T)(object)_parent;
    public double GetProcessDeltaTime() => (_tree ?? SceneTree.Current)?.Delta ?? 0;
    public SceneTree GetTree() => _tree;
    public Viewport GetViewport()
    {
        if (_tree == null) return null;
        for (var n = this; n != null; n = n._parent)
            if (n is Viewport viewport) return viewport;
        return null;
    }
    public bool IsAncestorOf(Node node)
    {
        for (var p = node?._parent; p != null; p = p._parent)
            if (p == this) return true;
        return false;
    }
    public bool IsInsideTree() => _tree != null;
    public bool IsNodeReady() => !_readyFirst;
    public void MoveChild(Node childNode, int toIndex)
    {
        if (childNode?._parent != this) { Runtime.PrintError("Can't move a node that is not a child."); return; }
        var list = _children.Where(c => c._internalMode == childNode._internalMode).ToList();
        if (toIndex < 0) toIndex += list.Count;
        toIndex = System.Math.Clamp(toIndex, 0, list.Count - 1);
        int start = _children.IndexOf(list[0]);
        _children.Remove(childNode);
        _children.Insert(start + toIndex, childNode);
        ChildOrderChanged();
    }
    public void QueueFree() => SceneTree.QueueDelete(this);
    public void RemoveChild(Node node)
    {
        if (node == null || node._parent != this) { Runtime.PrintError($"Cannot remove child '{node?._name}' as it is not a child of '{_name}'."); return; }
        if (node._tree != null) node.PropagateExit();
        if (node._parent != this) return; // it was moved or freed while leaving
        _children.RemoveAt(_children.LastIndexOf(node));
        if (node._internalMode == (InternalMode)1) _frontCount--;
        else if (node._internalMode != InternalMode.Disabled) _backCount--;
        _byName?.Remove(node._name);
        node._parent = null;
        node.ValidateOwners();
        ChildOrderChanged();
    }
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

    // ---- engine side ----

    /// <summary>Called after the children or their order changed (NOTIFICATION_CHILD_ORDER_CHANGED).</summary>
    internal virtual void ChildOrderChanged() { }

    /// <summary>The engine's own handling of an input event after _Input (a SubViewportContainer passes it on).</summary>
    internal virtual void EngineInput(InputEvent @event) { }

    /// <summary>The engine's own per-frame work of the node (NOTIFICATION_INTERNAL_PROCESS).</summary>
    internal virtual void InternalProcess(double delta) { }

    internal List<Node> Children => _children;

    internal IEnumerable<string> Groups => _groups ?? Enumerable.Empty<string>();

    internal bool IsInGroupInternal(string group) => _groups != null && _groups.Contains(group);

    /// <summary>Whether the node processes: its ProcessMode, or its parent's when Inherit (no pause here).</summary>
    internal bool CanProcess()
    {
        for (var n = this; n != null; n = n._parent)
        {
            switch (n.ProcessMode)
            {
                case ProcessModeEnum.Inherit: continue;
                case ProcessModeEnum.Disabled: case (ProcessModeEnum)2: return false; // WhenPaused: never paused here
                default: return true;
            }
        }
        return true;
    }

    /// <summary>Nodes of the subtree in tree order, with whether each processes.</summary>
    internal void CollectProcessing(List<Node> list, bool parentCanProcess)
    {
        bool can = ProcessMode switch
        {
            ProcessModeEnum.Inherit => parentCanProcess,
            ProcessModeEnum.Disabled or (ProcessModeEnum)2 => false,
            _ => true,
        };
        if (can) list.Add(this);
        foreach (var child in _children) child.CollectProcessing(list, can);
    }

    internal void PropagateEnter(SceneTree tree)
    {
        _tree = tree;
        tree.NodeAdded(this);
        Runtime.Guard(_EnterTree);
        Runtime.Guard(() => _Notification(10)); // NOTIFICATION_ENTER_TREE
        EnteredTree();
        Runtime.Guard(() => TreeEntered?.Invoke());
        foreach (var child in _children.ToArray())
            if (child._parent == this && child._tree == null && _tree != null) child.PropagateEnter(tree); // may have entered in _EnterTree
    }

    internal void PropagateReady()
    {
        _readyNotified = true;
        foreach (var child in _children.ToArray())
            if (child._parent == this && child._tree != null) child.PropagateReady();
        if (!_readyFirst || _tree == null) return;
        _readyFirst = false;
        Runtime.Guard(_Ready);
        Runtime.Guard(() => _Notification(13)); // NOTIFICATION_READY
        Runtime.Guard(() => Ready?.Invoke());
    }

    internal void PropagateExit()
    {
        if (_exiting) return; // freed from its own _ExitTree: it is leaving already
        _exiting = true;
        for (int i = _children.Count - 1; i >= 0; i--)
        {
            if (i >= _children.Count) continue;
            var child = _children[i];
            if (child._tree != null) child.PropagateExit();
        }
        Runtime.Guard(_ExitTree);
        Runtime.Guard(() => TreeExiting?.Invoke());
        Runtime.Guard(() => _Notification(11)); // NOTIFICATION_EXIT_TREE
        ExitingTree();
        _tree?.NodeRemoved(this);
        _readyNotified = false;
        _tree = null;
        _exiting = false;
    }

    /// <summary>Hooks of the engine classes for entering and leaving the tree (focus, cameras…).</summary>
    internal virtual void EnteredTree() { }
    internal virtual void ExitingTree() { }

    internal override void Predelete()
    {
        base.Predelete();
        if (_parent != null) _parent.RemoveChild(this);
        else if (_tree != null) PropagateExit();
        for (int i = _children.Count - 1; i >= 0; i--)
            if (i < _children.Count) _children[i].Free();
    }

    /// <summary>The node at the path (relative, "..", ".", or absolute from "/root"), or null.</summary>
    internal Node Resolve(NodePath path)
    {
        if (path == null || path.IsEmpty) return null;
        var names = path.Names;
        Node current = this;
        int start = 0;
        if (path.IsAbsolute)
        {
            if (_tree == null || names.Length == 0 || names[0] != _tree.Root._name) return null;
            current = _tree.Root;
            start = 1;
        }
        for (int i = start; i < names.Length && current != null; i++)
        {
            // A "%Name" step finds nothing here, because names are looked up only among direct
            // children and '%' never survives ValidName, unlike Godot, where it finds a
            // scene-unique node.
            current = names[i] switch
            {
                "." => current,
                ".." => current._parent,
                _ => current._byName != null && current._byName.TryGetValue(names[i], out var child) ? child : null,
            };
        }
        return current;
    }

    internal string PathText()
    {
        if (_tree == null) return _name;
        var names = new List<string>();
        for (var n = this; n != null; n = n._parent) names.Add(n._name);
        names.Reverse();
        return "/" + string.Join("/", names);
    }

    private List<Node> ChildList(bool includeInternal) =>
        includeInternal ? _children.ToList() : _children.Where(c => c._internalMode == InternalMode.Disabled).ToList();

    private void CollectChildren(string pattern, string type, bool recursive, bool owned, Godot.Collections.Array<Node> found)
    {
        foreach (var child in _children.ToArray())
        {
            if (owned && child.Owner == null) continue;
            if ((pattern.Length == 0 || Runtime.Match(child._name, pattern)) && (type.Length == 0 || Runtime.IsClass(child.GetType(), type)))
                found.Add(child);
            if (recursive) child.CollectChildren(pattern, type, true, owned, found);
        }
    }

    private void SetNameInternal(string name)
    {
        _name = name;
        _nameValue = name;
    }

    private void RenameChild(Node child, string name)
    {
        _byName?.Remove(child._name);
        child.SetNameInternal(UniqueName(child, name));
        (_byName ??= new())[child._name] = child;
    }

    /// <summary>The name, or a readable variant of it ("Button2", "Button3"…) free among the siblings.</summary>
    private string UniqueName(Node child, string name)
    {
        if (_byName == null || !_byName.TryGetValue(name, out var other) || other == child) return name;
        string stem = name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
        if (stem.Length == 0) stem = name;
        int n = stem.Length < name.Length && int.TryParse(name[stem.Length..], out int given) ? given + 1 : 2;
        _nextSuffix ??= new();
        n = System.Math.Max(n, _nextSuffix.GetValueOrDefault(stem, 2));
        while (_byName.TryGetValue(stem + n, out other) && other != child) n++;
        _nextSuffix[stem] = n + 1;
        return stem + n;
    }

    private static string ValidName(string name)
    {
        name ??= "";
        foreach (char c in ".:@/\"%") name = name.Replace(c, '_');
        return name;
    }

    /// <summary>After a removal: owners that are no longer ancestors are cleared, as the engine does.</summary>
    private void ValidateOwners()
    {
        if (Owner != null && !Owner.IsAncestorOf(this)) Owner = null;
        foreach (var child in _children) child.ValidateOwners();
    }
}
