using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Control : CanvasItem
{
    private Vector2 _size, _minimumSize, _lastSize;
    private float _anchorBottom, _anchorLeft, _anchorRight, _anchorTop, _offsetBottom, _offsetLeft, _offsetRight, _offsetTop;
    private SizeFlags _flagsHorizontal = SizeFlags.Fill, _flagsVertical = SizeFlags.Fill;
    private Dictionary<(string, string), object> _themeOverrides;

    public const long NotificationMouseExit = 42;
    public float AnchorBottom { get => _anchorBottom; set => SetPlacement(ref _anchorBottom, value); }
    public float AnchorLeft { get => _anchorLeft; set => SetPlacement(ref _anchorLeft, value); }
    public float AnchorRight { get => _anchorRight; set => SetPlacement(ref _anchorRight, value); }
    public float AnchorTop { get => _anchorTop; set => SetPlacement(ref _anchorTop, value); }
    public bool ClipContents { get; set; }
    public Vector2 CustomMinimumSize
    {
        get => _minimumSize;
        set
        {
            if (value.X == _minimumSize.X && value.Y == _minimumSize.Y) return;
            _minimumSize = value;
            UpdateMinimum();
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
    public float OffsetBottom { get => _offsetBottom; set => SetPlacement(ref _offsetBottom, value); }
    public float OffsetLeft { get => _offsetLeft; set => SetPlacement(ref _offsetLeft, value); }
    public float OffsetRight { get => _offsetRight; set => SetPlacement(ref _offsetRight, value); }
    public float OffsetTop { get => _offsetTop; set => SetPlacement(ref _offsetTop, value); }
    /// <summary>The position in the parent (a container sets it when it sorts its children).</summary>
    public Vector2 Position { get; set; }
    /// <summary>The size as set (by the game, the anchors or a container), never below the combined minimum size.</summary>
    public Vector2 Size
    {
        get
        {
            var minimum = GetCombinedMinimumSize();
            return Vec.V2(System.Math.Max(_size.X, minimum.X), System.Math.Max(_size.Y, minimum.Y));
        }
        set
        {
            _size = value;
            SizeMaybeChanged();
        }
    }
    public Control.SizeFlags SizeFlagsHorizontal { get => _flagsHorizontal; set { _flagsHorizontal = value; ParentSorts(); } }
    public Control.SizeFlags SizeFlagsVertical { get => _flagsVertical; set { _flagsVertical = value; ParentSorts(); } }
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
    /// <summary>The larger of the custom minimum size and the control's own (its text; a container's, from its children).</summary>
    public Vector2 GetCombinedMinimumSize()
    {
        if (!_ownMinimumValid)
        {
            _ownMinimumValid = true; // set first: a minimum that reads the size (wrapped text) does not come back here
            _ownMinimum = OwnMinimumSize();
        }
        return Vec.V2(System.Math.Max(_ownMinimum.X, _minimumSize.X), System.Math.Max(_ownMinimum.Y, _minimumSize.Y));
    }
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
    public void SetDragPreview(Control control) { } // nothing is drawn: the preview is not kept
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
        Fill = 1,
        Expand = 2,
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

    /// <summary>A theme constant: the override, else the given default (the engine's default theme's value).</summary>
    internal int ThemeConstant(string name, int fallback) => ThemeOverride("constant", name) as int? ?? fallback;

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

    /// <summary>Called when the control gains or loses the keyboard focus.</summary>
    internal virtual void FocusChanged(bool focused) { }

    /// <summary>Called when the size changes (Resized has been raised).</summary>
    internal virtual void SizeChanged() { }

    internal override void VisibilityChangedInternally()
    {
        if (IsInsideTree() && !IsVisibleInTree()) GetViewport()?.ControlHidden(this);
    }

    /// <summary>A control shown or hidden changes its container's minimum size and sort.</summary>
    internal override void VisibleSet()
    {
        if (GetParent() is Container parent) parent.UpdateMinimum();
        if (Visible) QueueLayout();
    }

    internal override void EnteredTree()
    {
        base.EnteredTree();
        FitAnchors();
        if (GetParent() is Container parent) parent.UpdateMinimum();
        QueueLayout();
    }

    internal override void ExitingTree()
    {
        GetViewport()?.ControlHidden(this);
        if (GetParent() is Container parent) parent.UpdateMinimum();
    }

    // ---- layout: minimum sizes, containers sorting their children, anchors; done for the queued controls at the end of each frame ----

    private static readonly HashSet<Control> Pending = new();
    private Vector2 _ownMinimum, _lastMinimum;
    private bool _ownMinimumValid, _fitPending;

    /// <summary>Font size (the override, else 16) and the plain metrics the stand-in measures text with.</summary>
    internal int FontSize => ThemeOverride("font_size", "font_size") as int? ?? 16;
    internal float CharWidth => FontSize / 2f;
    internal float LineHeight => FontSize + 4;

    /// <summary>The size of a text in the control's font: its longest line, its lines.</summary>
    internal Vector2 TextSize(string text)
    {
        var lines = (text ?? "").Split('\n');
        int longest = 0;
        foreach (var line in lines) longest = System.Math.Max(longest, line.Length);
        return Vec.V2(longest * CharWidth, lines.Length * LineHeight);
    }

    /// <summary>The height of a text wrapped at a width (by characters), for wrapping labels.</summary>
    internal float WrappedHeight(string text, float width)
    {
        int perLine = width >= CharWidth ? (int)(width / CharWidth) : 0, lines = 0; // no width yet: no wrapping
        foreach (var line in (text ?? "").Split('\n')) lines += perLine == 0 ? 1 : System.Math.Max(1, (line.Length + perLine - 1) / perLine);
        return lines * LineHeight;
    }

    /// <summary>The control's own minimum size, without the custom one: none for a plain control.</summary>
    internal virtual Vector2 OwnMinimumSize() => default;

    /// <summary>The own minimum size may have changed (text, children, theme): it and the containers above it measure again.</summary>
    internal void UpdateMinimum()
    {
        for (var control = this; control != null; control = control.GetParent() as Container)
        {
            control._ownMinimumValid = false;
            control.QueueLayout();
        }
    }

    /// <summary>Asks for a layout of the control at the end of the frame (its minimum size, its size, its children's places).</summary>
    internal void QueueLayout()
    {
        lock (Pending) Pending.Add(this);
    }

    /// <summary>
    /// The layout of the queued controls, parents before children, until nothing is queued: at the end of each frame
    /// and before each mouse event, as the engine sorts its containers before it draws.
    /// </summary>
    internal static void FlushLayout()
    {
        for (int round = 0; round < 100; round++)
        {
            List<Control> batch;
            lock (Pending)
            {
                if (Pending.Count == 0) return;
                batch = [.. Pending];
                Pending.Clear();
            }
            batch.RemoveAll(c => !IsInstanceValid(c) || !c.IsInsideTree());
            foreach (var control in batch.OrderBy(c => c.Depth()))
                if (IsInstanceValid(control) && control.IsInsideTree()) Runtime.Guard(control.Layout);
        }
    }

    private int Depth()
    {
        int depth = 0;
        for (var node = GetParent(); node != null; node = node.GetParent()) depth++;
        return depth;
    }

    private void Layout()
    {
        var minimum = GetCombinedMinimumSize();
        if (minimum.X != _lastMinimum.X || minimum.Y != _lastMinimum.Y)
        {
            _lastMinimum = minimum;
            Runtime.Guard(() => MinimumSizeChanged?.Invoke());
        }
        if (_fitPending)
        {
            _fitPending = false;
            FitAnchors();
        }
        SizeMaybeChanged();
        lock (Pending) Pending.Remove(this);
        PlaceChildren();
    }

    /// <summary>Places the child controls: a plain control fits each to its anchors and offsets; containers sort them.</summary>
    internal virtual void PlaceChildren()
    {
        foreach (var child in Children.ToArray())
            if (child is Control control) control.FitAnchors();
    }

    /// <summary>A container above sorts its children again (a size flag changed).</summary>
    private void ParentSorts()
    {
        if (GetParent() is Container parent) parent.QueueLayout();
    }

    private void SetPlacement(ref float field, float value)
    {
        if (field == value) return;
        field = value;
        _fitPending = true;
        QueueLayout();
    }

    /// <summary>
    /// A control not in a container takes its rect from its anchors and offsets over its parent control's rect (a
    /// control at the top of its canvas: over its viewport's visible rect), on each axis where they give it an extent:
    /// on entering the tree, when its anchors or offsets change, when its parent's size changes, and when the window's
    /// content scale changes.
    /// </summary>
    internal void FitAnchors()
    {
        Vector2 area;
        if (GetParent() is Container) return;
        if (GetParent() is Control parent) area = parent.Size;
        else if (GetViewport() is { } viewport) area = viewport.VisibleSize;
        else return;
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
        QueueLayout();
        Runtime.Guard(() => Resized?.Invoke());
        SizeChanged();
    }

    private void SetOverride(string kind, string name, object value)
    {
        (_themeOverrides ??= new())[(kind, name)] = value;
        UpdateMinimum();
    }
}
