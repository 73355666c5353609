using System.Collections.Generic;

namespace Godot;

public partial class Window : Viewport
{
    private bool _visible = true;
    private float _contentScale = 1f;
    private readonly List<Window> _popups = new();

    /// <summary>The scale of what the window shows; the controls anchored to the window follow its new visible size.</summary>
    public float ContentScaleFactor
    {
        get => _contentScale;
        set
        {
            if (_contentScale == value) return;
            _contentScale = value;
            FitCanvasRoots(this);
        }
    }
    public Vector2I Position { get; set; }
    public string Title { get; set; } = "";
    public void Popup(Rect2I? rect = default)
    {
        if (rect is { } r)
        {
            Position = r.Position;
            if (r.Size.X > 0 && r.Size.Y > 0) WindowSize = r.Size;
        }
        Show();
    }
    public void PopupCentered(Vector2I? minsize = default)
    {
        if (minsize is { } min) WindowSize = Vec.V2I(System.Math.Max(WindowSize.X, min.X), System.Math.Max(WindowSize.Y, min.Y));
        var screen = GetTree()?.Root.VisibleSize ?? default;
        Position = Vec.V2I((int)((screen.X - WindowSize.X) / 2), (int)((screen.Y - WindowSize.Y) / 2));
        Show();
    }

    // ---- engine side ----

    /// <summary>The window's size in pixels (the root window is 1280×720).</summary>
    internal Vector2I WindowSize { get; set; } = Vec.V2I(100, 100);

    /// <summary>Whether the window is shown; hiding a popup raises its PopupHide.</summary>
    internal bool WindowVisible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (!value) GetTree()?.Root._popups.Remove(this);
            if (IsInsideTree()) CanvasItem.PropagateVisibility(this);
            if (!value) Hidden();
        }
    }

    /// <summary>
    /// Only a window with no parent is scaled here; Godot applies ContentScaleFactor to any window.
    /// </summary>
    internal override Vector2 VisibleSize =>
        GetParent() == null && ContentScaleFactor > 0 && ContentScaleFactor != 1
            ? Vec.V2(WindowSize.X / ContentScaleFactor, WindowSize.Y / ContentScaleFactor)
            : Vec.V2(WindowSize.X, WindowSize.Y);

    internal virtual void Hidden() { }

    private static void FitCanvasRoots(Node node)
    {
        foreach (var child in node.Children.ToArray())
        {
            if (child is Viewport) continue;
            if (child is Control control) control.FitAnchors();
            FitCanvasRoots(child);
        }
    }

    /// <summary>The popup or dialog shown last that is still shown (it takes the keyboard).</summary>
    internal Window TopPopup()
    {
        _popups.RemoveAll(w => !IsInstanceValid(w) || !w.IsInsideTree() || !w._visible);
        return _popups.Count > 0 ? _popups[^1] : null;
    }

    /// <summary>An event from the window system: mouse positions (and motions) scaled into the root's coordinates; keys to the top popup.</summary>
    internal void PushWindowInput(InputEvent @event)
    {
        if (@event is InputEventMouse) Control.FlushLayout(); // the mouse finds the controls where they are now
        if (@event is InputEventMouse mouse && ContentScaleFactor > 0 && ContentScaleFactor != 1)
        {
            var scaled = (InputEventMouse)mouse.CloneObject();
            scaled.Position = Vec.V2(mouse.Position.X / ContentScaleFactor, mouse.Position.Y / ContentScaleFactor);
            scaled.GlobalPosition = Vec.V2(mouse.GlobalPosition.X / ContentScaleFactor, mouse.GlobalPosition.Y / ContentScaleFactor);
            if (scaled is InputEventMouseMotion motion) motion.Relative = Vec.V2(motion.Relative.X / ContentScaleFactor, motion.Relative.Y / ContentScaleFactor);
            @event = scaled;
        }
        if (@event is InputEventKey && TopPopup() is { } popup) popup.WindowInput(@event);
        else PushInput(@event);
    }

    /// <summary>A key event for a shown popup: Escape closes it (dialogs cancel), else through its viewport.</summary>
    internal virtual void WindowInput(InputEvent @event)
    {
        // Here any shown window closes on a pressed Escape key; in Godot only popups and dialogs
        // close, on the ui_cancel action.
        if (@event is InputEventKey { Pressed: true, Keycode: Key.Escape }) { WindowVisible = false; return; }
        PushInput(@event);
    }

    private void Show()
    {
        WindowVisible = true;
        var root = GetTree()?.Root;
        if (root == null || root == this) return;
        root._popups.Remove(this);
        root._popups.Add(this);
    }
}
