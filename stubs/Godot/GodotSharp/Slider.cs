namespace Godot;

public partial class Slider : Range
{
    /// <summary>Sliders step by 1 and take the focus by default.</summary>
    public Slider()
    {
        Step = 1;
        FocusMode = FocusAll;
    }

    // ---- engine side: a left press (and a drag) sets the value where the mouse is along the (horizontal) slider; the arrow keys step it ----

    private bool _dragging;

    internal override Vector2 OwnMinimumSize() => Vec.V2(16, 16);

    internal override void EngineGuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } button:
                _dragging = button.Pressed;
                if (button.Pressed) SetAt(button.Position);
                AcceptEvent();
                break;
            case InputEventMouseMotion motion when _dragging:
                SetAt(motion.Position);
                AcceptEvent();
                break;
            case InputEventKey { Pressed: true, Keycode: Key.Left or Key.Right or Key.Up or Key.Down } key:
                double step = Step > 0 ? Step : (MaxValue - MinValue) / 16;
                Value += key.Keycode is Key.Right or Key.Up ? step : -step;
                AcceptEvent();
                break;
        }
    }

    private void SetAt(Vector2 local)
    {
        var size = Size;
        double ratio = local.X / System.Math.Max(1, size.X); // sliders are horizontal here (HSlider)
        Value = MinValue + System.Math.Clamp(ratio, 0, 1) * (MaxValue - MinValue);
    }
}
