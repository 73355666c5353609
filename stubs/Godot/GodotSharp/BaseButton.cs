namespace Godot;

public partial class BaseButton : Control
{
    private bool _pressed, _pressAttempt, _pressingInside;
    private ButtonGroup _group;

    /// <summary>Buttons take the focus by default.</summary>
    public BaseButton() => FocusMode = FocusAll;

    public ButtonGroup ButtonGroup
    {
        get => _group;
        set
        {
            _group?.Buttons.Remove(this);
            _group = value;
            _group?.Buttons.Add(this);
        }
    }
    /// <summary>The toggled state (toggle mode only); while held down, true for a plain button.</summary>
    public bool ButtonPressed
    {
        get => ToggleMode ? _pressed : _pressAttempt;
        set
        {
            if (!ToggleMode || _pressed == value) return;
            _pressed = value;
            if (value) UnpressGroup();
            RaiseToggled();
        }
    }
    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }
    public event System.Action Pressed;
    public event BaseButton.ToggledEventHandler Toggled;
    public void SetPressedNoSignal(bool pressed)
    {
        if (ToggleMode) _pressed = pressed;
    }

    public new partial class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "Pressed";
    }

    public delegate void ToggledEventHandler(bool toggledOn);

    // ---- engine side ----

    /// <summary>What a click does: toggles (in toggle mode) and raises Toggled, then Pressed.</summary>
    internal void Activate()
    {
        if (ToggleMode)
        {
            _pressed = !_pressed;
            UnpressGroup();
            RaiseToggled();
        }
        OnPressed();
        if (Pressed != null)
            foreach (System.Action handler in Pressed.GetInvocationList()) Runtime.Guard(handler);
    }

    /// <summary>The engine class's own reaction to being pressed (an option button opens its list).</summary>
    internal virtual void OnPressed() { }

    /// <summary>Left button down and up inside the button (or Enter/Space while focused) presses it; nothing when disabled.</summary>
    internal override void EngineGuiInput(InputEvent @event)
    {
        if (Disabled) return;
        bool down;
        switch (@event)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } button:
                down = button.Pressed;
                if (!down) _pressingInside = _pressAttempt && Inside(button.Position);
                break;
            case InputEventMouseMotion motion:
                if (_pressAttempt) _pressingInside = Inside(motion.Position);
                return;
            // Godot goes by the ui_accept action; these are its default keys.
            case InputEventKey { Echo: false, Keycode: Key.Enter or Key.KpEnter or Key.Space } key:
                down = key.Pressed;
                break;
            default:
                return;
        }
        if (down)
        {
            _pressAttempt = _pressingInside = true;
            return;
        }
        bool activate = _pressAttempt && _pressingInside;
        _pressAttempt = _pressingInside = false;
        if (activate) Activate();
    }

    private bool Inside(Vector2 local) => local.X >= 0 && local.Y >= 0 && local.X < Size.X && local.Y < Size.Y;

    private void UnpressGroup()
    {
        if (_group == null) return;
        // Godot skips this when the group's AllowUnpress is set; this stub has no such option.
        if (ToggleMode) _pressed = true; // a group always keeps one pressed
        foreach (var other in _group.Buttons.ToArray())
            if (other != this) other.ButtonPressed = false;
    }

    private void RaiseToggled()
    {
        bool on = _pressed;
        Runtime.Guard(() => Toggled?.Invoke(on));
    }
}
