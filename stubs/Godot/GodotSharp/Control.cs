namespace Godot;

public partial class Control : CanvasItem
{
    public const long NotificationMouseExit = 42;
    public float AnchorBottom { get; set; }
    public float AnchorLeft { get; set; }
    public float AnchorRight { get; set; }
    public float AnchorTop { get; set; }
    public bool ClipContents { get; set; }
    public Vector2 CustomMinimumSize { get; set; }
    public Control.FocusModeEnum FocusMode { get; set; }
    public Vector2 GlobalPosition { get; set; }
    public Control.GrowDirection GrowHorizontal { get; set; }
    public Control.GrowDirection GrowVertical { get; set; }
    public Control.CursorShape MouseDefaultCursorShape { get; set; }
    public Control.MouseFilterEnum MouseFilter { get; set; }
    public float OffsetBottom { get; set; }
    public float OffsetLeft { get; set; }
    public float OffsetRight { get; set; }
    public float OffsetTop { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }
    public Control.SizeFlags SizeFlagsHorizontal { get; set; }
    public Control.SizeFlags SizeFlagsVertical { get; set; }
    public Theme Theme { get; set; }
    public string TooltipText { get; set; }
    public event Control.GuiInputEventHandler GuiInput;
    public event System.Action MinimumSizeChanged;
    public event System.Action Resized;
    public void AcceptEvent() { }
    public void AddThemeColorOverride(StringName name, Color color) { }
    public void AddThemeConstantOverride(StringName name, int constant) { }
    public void AddThemeFontOverride(StringName name, Font font) { }
    public void AddThemeFontSizeOverride(StringName name, int fontSize) { }
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) { }
    public Vector2 GetCombinedMinimumSize() => default;
    public Rect2 GetGlobalRect() => default;
    public Rect2 GetRect() => default;
    public StyleBox GetThemeStylebox(StringName name, StringName themeType = null) => default;
    public void GrabFocus() { }
    public bool HasFocus() => default;
    public void ReleaseFocus() { }
    public void ResetSize() { }
    public void SetAnchorsPreset(Control.LayoutPreset preset, bool keepOffsets = false) { }
    public void SetDragPreview(Control control) { }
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
}
