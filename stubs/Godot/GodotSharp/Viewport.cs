using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Viewport : Node
{
    private bool _handled, _accepted;
    private Control _focus, _mouseFocus, _hover, _dragFrom;
    private Variant _dragData;
    private bool _dragging;
    private Vector2 _dragPress;
    private long _mouseFocusButtons;
    private Vector2 _mousePosition;
    private ViewportTexture _texture;

    public float FsrSharpness { get; set; }
    public Viewport.Msaa Msaa3D { get; set; }
    public bool OwnWorld3D { get; set; }
    public int PositionalShadowAtlasSize { get; set; }
    public Viewport.Scaling3DModeEnum Scaling3DMode { get; set; }
    public float Scaling3DScale { get; set; } = 1f;
    public Viewport.ScreenSpaceAAEnum ScreenSpaceAA { get; set; }
    public bool TransparentBg { get; set; }
    public bool UseTaa { get; set; }
    public Camera3D GetCamera3D()
    {
        var cameras = new List<Node>();
        CollectInViewport(this, cameras, n => n is Camera3D);
        return (Camera3D)(cameras.FirstOrDefault(c => ((Camera3D)c).Current) ?? cameras.FirstOrDefault());
    }
    public Transform2D GetFinalTransform() => MakeTransform(this is Window window && window.ContentScaleFactor > 0 ? window.ContentScaleFactor : 1, default);
    public Vector2 GetMousePosition() => _mousePosition;
    public ViewportTexture GetTexture() => _texture ??= new ViewportTexture { SourceViewport = this };
    public Rid GetViewportRid() => default;
    public Control GuiGetFocusOwner() => _focus;
    public void SetInputAsHandled() => HandlingViewport._handled = true;

    public enum Msaa : long
    {
        Disabled = 0,
        Msaa2X = 1,
        Msaa4X = 2
    }

    public enum Scaling3DModeEnum : long
    {
        Bilinear = 0,
        Fsr = 1
    }

    public enum ScreenSpaceAAEnum : long
    {
        Disabled = 0,
        Smaa = 2
    }

    // ---- engine side ----

    /// <summary>The size of what the viewport shows, in its own coordinates.</summary>
    internal virtual Vector2 VisibleSize => default;

    internal bool IsInputHandled => HandlingViewport._handled;

    /// <summary>False for a viewport whose events are marked handled in the viewport above it (a SubViewportContainer's).</summary>
    internal bool HandleInputLocally { get; set; } = true;

    private Viewport HandlingViewport => HandleInputLocally ? this : GetParent()?.GetViewport()?.HandlingViewport ?? this;

    internal void AcceptGuiEvent()
    {
        _accepted = true;
        SetInputAsHandled();
    }

    internal void SetFocus(Control control)
    {
        if (_focus == control) return;
        var old = _focus;
        _focus = control;
        if (old != null) Runtime.Guard(() => old._Notification(44)); // NOTIFICATION_FOCUS_EXIT
        if (old != null) Runtime.Guard(() => old.FocusChanged(false));
        if (control != null) Runtime.Guard(() => control._Notification(43)); // NOTIFICATION_FOCUS_ENTER
        if (control != null) Runtime.Guard(() => control.FocusChanged(true));
    }

    /// <summary>A control that is hidden or leaves the tree loses the focus, the mouse and the hover.</summary>
    internal void ControlHidden(Control control)
    {
        if (_focus == control) SetFocus(null);
        if (_mouseFocus == control) { _mouseFocus = null; _mouseFocusButtons = 0; }
        if (_hover == control) _hover = null;
        if (_dragFrom == control) _dragFrom = null;
    }

    /// <summary>Godot's Transform2D of a uniform scale and a translation (built through the math type's own constructor).</summary>
    internal static Transform2D MakeTransform(float scale, Vector2 origin)
    {
        var ctor = typeof(Transform2D).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
            [typeof(Vector2), typeof(Vector2), typeof(Vector2)]);
        return ctor == null ? default : (Transform2D)ctor.Invoke([Vec.V2(scale, 0), Vec.V2(0, scale), origin]);
    }

    /// <summary>
    /// An input event through this viewport, as the engine does: _Input of its nodes (last in tree order first),
    /// the GUI (the focused control for keys, the control under the mouse for mouse events), then
    /// _UnhandledKeyInput and _UnhandledInput — each stage only while the event is not handled.
    /// </summary>
    public void PushInput(InputEvent @event, bool inLocalCoords = false)
    {
        if (HandleInputLocally) _handled = false;
        if (@event is InputEventMouse mouse) _mousePosition = mouse.Position;
        var nodes = new List<Node>();
        if (CanProcess()) CollectInViewport(this, nodes, n => n.CanProcess());
        for (int i = nodes.Count - 1; i >= 0 && !IsInputHandled; i--)
        {
            var node = nodes[i];
            if (!IsInstanceValid(node) || !node.IsInsideTree()) continue;
            Runtime.Guard(() => node._Input(@event));
            if (!IsInputHandled && node.IsInsideTree()) Runtime.Guard(() => node.EngineInput(@event));
        }
        if (!IsInputHandled) GuiInput(@event);
        else if (@event is InputEventMouseButton { Pressed: false } release) // a release taken by _Input ends the GUI's press
        {
            _mouseFocusButtons &= ~(1L << ((int)release.ButtonIndex - 1));
            if (_mouseFocusButtons == 0) _mouseFocus = null;
        }
        if (@event is InputEventKey)
            for (int i = nodes.Count - 1; i >= 0 && !IsInputHandled; i--)
                if (IsInstanceValid(nodes[i]) && nodes[i].IsInsideTree()) Runtime.Guard(() => nodes[i]._UnhandledKeyInput(@event));
        for (int i = nodes.Count - 1; i >= 0 && !IsInputHandled; i--)
            if (IsInstanceValid(nodes[i]) && nodes[i].IsInsideTree()) Runtime.Guard(() => nodes[i]._UnhandledInput(@event));
    }

    private void GuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton button:
            {
                long bit = 1L << ((int)button.ButtonIndex - 1);
                Control target;
                if (_dragging && button.ButtonIndex == MouseButton.Left && !button.Pressed)
                {
                    Drop(button.Position);
                    SetInputAsHandled();
                    return;
                }
                if (button.Pressed && button.ButtonIndex == MouseButton.Left && _mouseFocusButtons == 0)
                {
                    _dragFrom = ControlAt(button.Position);
                    _dragPress = button.Position;
                }
                if (button.Pressed)
                {
                    target = _mouseFocusButtons == 0 ? ControlAt(button.Position) : _mouseFocus;
                    if (target == null) return;
                    _mouseFocus = target;
                    _mouseFocusButtons |= bit;
                    if (button.ButtonIndex == MouseButton.Left)
                        for (var c = target; c != null; c = c.ParentControl)
                        {
                            if (c.FocusMode != Control.FocusModeEnum.None) { if (c != _focus) c.GrabFocus(); break; }
                            if (c.MouseFilter == Control.MouseFilterEnum.Stop) break;
                        }
                }
                else
                {
                    target = _mouseFocus;
                    if (target == null) return;
                    _mouseFocusButtons &= ~bit;
                    if (_mouseFocusButtons == 0) _mouseFocus = null;
                }
                if (CallGui(target, button)) SetInputAsHandled();
                break;
            }
            case InputEventMouseMotion motion:
            {
                if (_dragFrom != null && (_mouseFocusButtons & 1) != 0 && motion.Position.DistanceTo(_dragPress) > DragThreshold) StartDrag();
                var over = ControlAt(motion.Position);
                if (over != _hover)
                {
                    var old = _hover;
                    _hover = over;
                    if (old != null) Runtime.Guard(() => old._Notification(42)); // NOTIFICATION_MOUSE_EXIT
                    if (over != null) Runtime.Guard(() => over._Notification(41)); // NOTIFICATION_MOUSE_ENTER
                }
                var target = _mouseFocus ?? over;
                if (target != null && CallGui(target, motion)) SetInputAsHandled();
                break;
            }
            case InputEventKey:
                if (_focus != null && !_focus.IsVisibleInTree()) SetFocus(null);
                if (_focus == null) return;
                _accepted = false;
                if (_focus.CanProcess()) _focus.CallGuiInput(@event);
                if (_accepted) SetInputAsHandled();
                break;
        }
    }

    /// <summary>How far (in pixels) the mouse moves with the left button held before a drag starts.</summary>
    private const float DragThreshold = 10;

    /// <summary>
    /// A drag attempt: _GetDragData of the control pressed (at the press), else of its parents up to one that stops the
    /// mouse; data (not nil) starts a drag, and the press no longer goes to the control.
    /// </summary>
    private void StartDrag()
    {
        var from = _dragFrom;
        _dragFrom = null;
        for (var control = from; control != null; control = control.ParentControl)
        {
            var at = Vec.V2(_dragPress.X - control.GlobalPosition.X, _dragPress.Y - control.GlobalPosition.Y);
            Variant data = default;
            Runtime.Guard(() => data = control._GetDragData(at));
            if (data.Obj != null)
            {
                _dragData = data;
                _dragging = true;
                _mouseFocus = null;
                _mouseFocusButtons = 0;
                return;
            }
            if (control.MouseFilter == Control.MouseFilterEnum.Stop) break;
        }
    }

    /// <summary>The left button let go while dragging: the control under the mouse (or a parent, up to one that stops the mouse) that can take the data drops it.</summary>
    private void Drop(Vector2 point)
    {
        var data = _dragData;
        _dragging = false;
        _dragData = default;
        for (var control = ControlAt(point); control != null; control = control.ParentControl)
        {
            var at = Vec.V2(point.X - control.GlobalPosition.X, point.Y - control.GlobalPosition.Y);
            bool can = false;
            Runtime.Guard(() => can = control._CanDropData(at, data));
            if (can)
            {
                Runtime.Guard(() => control._DropData(at, data));
                return;
            }
            if (control.MouseFilter == Control.MouseFilterEnum.Stop) return;
        }
    }

    /// <summary>Calls gui_input on the control and up its parents until accepted or stopped by a Stop mouse filter.</summary>
    private bool CallGui(Control target, InputEventMouse @event)
    {
        _accepted = false;
        for (var control = target; control != null; control = control.ParentControl)
        {
            if (control.MouseFilter != Control.MouseFilterEnum.Ignore && control.CanProcess())
            {
                var local = (InputEventMouse)@event.CloneObject();
                local.Position = Vec.V2(@event.Position.X - control.GlobalPosition.X, @event.Position.Y - control.GlobalPosition.Y);
                control.CallGuiInput(local);
            }
            if (!control.IsInsideTree()) break;
            if (_accepted) return true;
            if (control.MouseFilter == Control.MouseFilterEnum.Stop) return true;
            if (IsInputHandled) break;
        }
        return false;
    }

    /// <summary>The topmost visible control under the point that takes mouse input (canvas layers by layer, then tree order).</summary>
    internal Control ControlAt(Vector2 point)
    {
        var roots = new List<(int layer, int order, Control control)>();
        CollectCanvasRoots(this, 0, true, roots);
        foreach (var (_, _, root) in roots.OrderByDescending(r => r.layer).ThenByDescending(r => r.order))
            if (root.IsVisibleInTree() && FindAt(root, point) is { } found) return found;
        return null;
    }

    private static void CollectCanvasRoots(Node node, int layer, bool visible, List<(int, int, Control)> roots)
    {
        foreach (var child in node.Children)
        {
            if (child is Viewport) continue;
            if (child is Control control)
            {
                if (visible) roots.Add((layer, roots.Count, control));
                CollectCanvasRootsBelow(child, layer, visible, roots);
            }
            else if (child is CanvasLayer canvasLayer) CollectCanvasRoots(child, canvasLayer.Layer, visible && canvasLayer.Visible, roots);
            else CollectCanvasRoots(child, layer, visible, roots);
        }
    }

    // Below a control, only controls under a plain node (not a canvas item) start a canvas of their own.
    private static void CollectCanvasRootsBelow(Node node, int layer, bool visible, List<(int, int, Control)> roots)
    {
        foreach (var child in node.Children)
        {
            if (child is Viewport) continue;
            if (child is CanvasItem) CollectCanvasRootsBelow(child, layer, visible, roots);
            else if (child is CanvasLayer canvasLayer) CollectCanvasRoots(child, canvasLayer.Layer, visible && canvasLayer.Visible, roots);
            else CollectCanvasRoots(child, layer, visible, roots);
        }
    }

    private static Control FindAt(Control control, Vector2 point)
    {
        if (!control.Visible) return null;
        bool inside = control.HasPoint(point);
        if (control.ClipContents && !inside) return null;
        var children = control.Children;
        for (int i = children.Count - 1; i >= 0; i--)
            if (children[i] is Control child && FindAt(child, point) is { } found) return found;
        return inside && control.MouseFilter != Control.MouseFilterEnum.Ignore ? control : null;
    }

    /// <summary>The nodes of this viewport (not of viewports inside it) in tree order that pass the filter.</summary>
    internal static void CollectInViewport(Node node, List<Node> list, Func<Node, bool> filter)
    {
        if (filter(node)) list.Add(node);
        foreach (var child in node.Children)
            if (child is not Viewport) CollectInViewport(child, list, filter);
    }
}
