using System.Collections.Generic;

namespace Godot;

public partial class Control : CanvasItem
{
    private Vector2 _size, _minimumSize, _lastSize;
    private Dictionary<(string, string), object> _themeOverrides;

    public const long NotificationMouseExit = 42;
    public float AnchorBottom { get; set; }
    public float AnchorLeft { get; set; }
    public float AnchorRight { get; set; }
    public float AnchorTop { get; set; }
    public bool ClipContents { get; set; }
    public Vector2 CustomMinimumSize
    {
        get => _minimumSize;
        set
        {
            if (value.X == _minimumSize.X && value.Y == _minimumSize.Y) return;
            _minimumSize = value;
            Runtime.Guard(() => MinimumSizeChanged?.Invoke());
            SizeMaybeChanged();
        }
    }
    public Control.FocusModeEnum FocusMode { get; set; }
    public Vector2 GlobalPosition
    {
        get => Add(Position, ParentCanvasPosition());
        set => Position = Vec.V2(value.X - ParentCanvasPosition().X, value.Y - ParentCanvasPosition().Y);
    }
    public Control.GrowDirection GrowHorizontal { get; set; }
    public Control.GrowDirection GrowVertical { get; set; }
    public Control.CursorShape MouseDefaultCursorShape { get; set; }
    public Control.MouseFilterEnum MouseFilter { get; set; }
    public float OffsetBottom { get; set; }
    public float OffsetLeft { get; set; }
    public float OffsetRight { get; set; }
    public float OffsetTop { get; set; }
    public Vector2 Position { get; set; }
    /// <summary>The size as set, never below the minimum size (there is no layout engine).</summary>
    public Vector2 Size
    {
        get => Vec.V2(System.Math.Max(_size.X, _minimumSize.X), System.Math.Max(_size.Y, _minimumSize.Y));
        set
        {
            _size = value;
            SizeMaybeChanged();
        }
    }
    public Control.SizeFlags SizeFlagsHorizontal { get; set; }
    public Control.SizeFlags SizeFlagsVertical { get; set; }
    public Theme Theme { get; set; }
    public string TooltipText { get; set; } = "";
    public event Control.GuiInputEventHandler GuiInput;
    public event System.Action MinimumSizeChanged;
    public event System.Action Resized;
    public void AcceptEvent() => GetViewport()?.AcceptGuiEvent();
    public void AddThemeColorOverride(StringName name, Color color) => SetOverride("color", name, color);
    public void AddThemeConstantOverride(StringName name, int constant) => SetOverride("constant", name, constant);
    public void AddThemeFontOverride(StringName name, Font font) => SetOverride("font", name, font);
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => SetOverride("font_size", name, fontSize);
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => SetOverride("stylebox", name, stylebox);
    public Vector2 GetCombinedMinimumSize() => _minimumSize;
    public Rect2 GetGlobalRect() => new(GlobalPosition, Size);
    public Rect2 GetRect() => new(Position, Size);
    /// <summary>The control's override, else the item of the nearest theme above it for the type (its engine classes by default).</summary>
    public StyleBox GetThemeStylebox(StringName name, StringName themeType = null)
    {
        if (string.IsNullOrEmpty(themeType) && ThemeOverride("stylebox", name) is StyleBox own) return own;
        var types = string.IsNullOrEmpty(themeType) ? Runtime.ClassNames(GetType()) : [(string)themeType];
        for (var node = (Node)this; node != null; node = node.GetParent())
            if (node is Control { Theme: { } theme })
                foreach (var type in types)
                    if (theme.TryGetItem("stylebox", name, type, out object item)) return item as StyleBox;
        return null;
    }
    public void GrabFocus()
    {
        if (!IsInsideTree()) { Runtime.PrintError("Control can't grab focus outside the tree."); return; }
        if (FocusMode == FocusModeEnum.None) { Runtime.PrintError("This control can't grab focus. Use set_focus_mode() to allow a control to get focus."); return; }
        GetViewport()?.SetFocus(this);
    }
    public bool HasFocus() => GetViewport()?.GuiGetFocusOwner() == this;
    public void ReleaseFocus()
    {
        if (HasFocus()) GetViewport().SetFocus(null);
    }
    public void ResetSize() => Size = default;
    public void SetAnchorsPreset(Control.LayoutPreset preset, bool keepOffsets = false)
    {
        int i = (int)preset;
        if (i < 0 || i > 15) return;
        AnchorLeft = new[] { 0, 1, 0, 1, 0, .5f, 1, .5f, .5f, 0, 0, 1, 0, .5f, 0, 0 }[i];
        AnchorTop = new[] { 0, 0, 1, 1, .5f, 0, .5f, 1, .5f, 0, 0, 0, 1, 0, .5f, 0 }[i];
        AnchorRight = new[] { 0, 1, 0, 1, 0, .5f, 1, .5f, .5f, 0, 1, 1, 1, .5f, 1, 1 }[i];
        AnchorBottom = new[] { 0, 0, 1, 1, .5f, 0, .5f, 1, .5f, 1, 0, 1, 1, 1, .5f, 1 }[i];
        FitAnchors();
    }
    public void SetDragPreview(Control control) { } // no drag and drop here
    public virtual bool _CanDropData(Vector2 atPosition, Variant data) => default;
    public virtual void _DropData(Vector2 atPosition, Variant data) { }
    public virtual Variant _GetDragData(Vector2 atPosition) => default;
    public virtual void _GuiInput(InputEvent @event) { }
    public virtual GodotObject _MakeCustomTooltip(string forText) => default;

    public enum CursorShape : long
    {
        Arrow = 0,
        Move = 13,
        PointingHand = 2,
        Vsize = 9
    }

    public enum FocusModeEnum : long
    {
        None = 0
    }

    public enum GrowDirection : long
    {
        Begin = 0
    }

    public delegate void GuiInputEventHandler(InputEvent @event);

    public enum LayoutPreset : long
    {
        FullRect = 15
    }

    public new partial class MethodName : CanvasItem.MethodName
    {
    }

    public enum MouseFilterEnum : long
    {
        Ignore = 2,
        Pass = 1,
        Stop = 0
    }

    public new partial class SignalName : CanvasItem.SignalName
    {
    }

    [System.Flags]
    public enum SizeFlags : long
    {
        ExpandFill = 3,
        ShrinkCenter = 4,
        ShrinkEnd = 8
    }

    // ---- engine side ----

    /// <summary>FocusModeEnum.All, the focus mode of buttons, fields and lists.</summary>
    internal const FocusModeEnum FocusAll = (FocusModeEnum)2;

    internal override Vector2 CanvasPosition => GlobalPosition;

    /// <summary>The control above it on the same canvas, if any (a plain node or a canvas layer in between ends it).</summary>
    internal Control ParentControl => GetParent() as Control;

    /// <summary>The value of a theme override ("color", "constant", "font", "font_size", "stylebox"), or null.</summary>
    internal object ThemeOverride(string kind, string name) =>
        _themeOverrides != null && _themeOverrides.TryGetValue((kind, name), out var value) ? value : null;

    internal bool HasPoint(Vector2 point)
    {
        var at = GlobalPosition;
        var size = Size;
        return point.X >= at.X && point.Y >= at.Y && point.X < at.X + size.X && point.Y < at.Y + size.Y;
    }

    /// <summary>gui_input: the GuiInput event, then _GuiInput, then the engine's own handling of the control.</summary>
    internal void CallGuiInput(InputEvent @event)
    {
        var viewport = GetViewport();
        Runtime.Guard(() => GuiInput?.Invoke(@event));
        if (!IsInsideTree() || viewport.IsInputHandled) return;
        Runtime.Guard(() => _GuiInput(@event));
        if (!IsInsideTree() || viewport.IsInputHandled) return;
        Runtime.Guard(() => EngineGuiInput(@event));
    }

    /// <summary>The control's own handling of GUI input (buttons, line edits…).</summary>
    internal virtual void EngineGuiInput(InputEvent @event) { }

    /// <summary>Called when the size changes (Resized has been raised).</summary>
    internal virtual void SizeChanged() { }

    internal override void VisibilityChangedInternally()
    {
        if (IsInsideTree() && !IsVisibleInTree()) GetViewport()?.ControlHidden(this);
    }

    internal override void EnteredTree()
    {
        base.EnteredTree();
        FitAnchors();
    }

    internal override void ExitingTree() => GetViewport()?.ControlHidden(this);

    /// <summary>
    /// The one layout the stand-in does: a control at the top of its canvas (not under another control) takes its rect
    /// from its anchors and offsets over its viewport's visible rect, on each axis where they give it an extent, on
    /// entering the tree, when its anchors preset is set, and when the window's content scale changes.
    /// </summary>
    internal void FitAnchors()
    {
        if (GetParent() is Control || GetViewport() is not { } viewport) return;
        var area = viewport.VisibleSize;
        float left = AnchorLeft * area.X + OffsetLeft, top = AnchorTop * area.Y + OffsetTop;
        float width = AnchorRight * area.X + OffsetRight - left, height = AnchorBottom * area.Y + OffsetBottom - top;
        var position = Position;
        var size = _size;
        if (width > 0) { position.X = left; size.X = width; }
        if (height > 0) { position.Y = top; size.Y = height; }
        Position = position;
        Size = size;
    }

    private Vector2 ParentCanvasPosition() => GetParent() is CanvasItem parent ? parent.CanvasPosition : default;

    private static Vector2 Add(Vector2 a, Vector2 b) => Vec.V2(a.X + b.X, a.Y + b.Y);

    private void SizeMaybeChanged()
    {
        var size = Size;
        if (size.X == _lastSize.X && size.Y == _lastSize.Y) return;
        _lastSize = size;
        QueueRedraw();
        Runtime.Guard(() => Resized?.Invoke());
        SizeChanged();
    }

    private void SetOverride(string kind, string name, object value) => (_themeOverrides ??= new())[(kind, name)] = value;
}
