/*
 * Resizes a ScrollContainer vertically. A left press starts a drag, each mouse motion adds the
 * pointer's vertical movement to the scroll's minimum height, and release stores that height under
 * Id in Settings. A double click turns scrolling off, zeroes the height and drops the stored
 * entry. Scroll and Id must be set before any input arrives.
 */
using Godot;

namespace JuegoMmo;

/// <summary>
/// Agarradero para cambiarle el alto a una ventana, bajo su cuerpo. Arrastrar estira el
/// ScrollContainer hasta donde sueltes. Doble clic vuelve al automático.
/// </summary>
public partial class ResizeGrip : Control
{
    public ScrollContainer Scroll;
    public string Id = "";
    private bool _dragging;

    public ResizeGrip()
    {
        CustomMinimumSize = new Vector2(0, 7);
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.Vsize;
        TooltipText = "Arrastra para cambiar el alto · doble clic: alto automático";
    }

    public void SetHeight(float h)
    {
        Scroll.VerticalScrollMode = ScrollContainer.ScrollMode.Auto;
        // Heights are clamped to 30–900, so 1000 becomes 900. Auto mode marks the height as
        // manual, which _GuiInput checks.
        Scroll.CustomMinimumSize = new Vector2(0, Mathf.Clamp(h, 30, 900));
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is not InputEventMouseButton mb || mb.ButtonIndex != MouseButton.Left)
        {
            if (_dragging && e is InputEventMouseMotion mm)
            {
                // In automatic mode the minimum is zero, so the first drag starts from the height
                // currently on screen.
                float cur = Scroll.VerticalScrollMode == ScrollContainer.ScrollMode.Auto
                    ? Scroll.CustomMinimumSize.Y : Scroll.Size.Y;
                SetHeight(cur + mm.Relative.Y);
                AcceptEvent();
            }
            return;
        }
        if (mb.DoubleClick)
        {
            Scroll.VerticalScrollMode = ScrollContainer.ScrollMode.Disabled;
            Scroll.CustomMinimumSize = Vector2.Zero;
            Settings.Current.WindowHeights.Remove(Id);
            Settings.Save();
        }
        else
        {
            _dragging = mb.Pressed;
            // A click without movement leaves the mode Disabled, so nothing is saved.
            if (!mb.Pressed && Scroll.VerticalScrollMode == ScrollContainer.ScrollMode.Auto)
            {
                Settings.Current.WindowHeights[Id] = (int)Scroll.CustomMinimumSize.Y;
                Settings.Save();
            }
        }
        AcceptEvent();
    }

    public override void _Draw()
    {
        // _dragging keeps the line bright while the pointer strays off the grip.
        bool hover = GetGlobalRect().HasPoint(GetGlobalMousePosition()) || _dragging;
        var col = new Color(0.9f, 0.8f, 0.55f, hover ? 0.6f : 0.18f);
        DrawLine(new Vector2(Size.X / 2 - 14, 3), new Vector2(Size.X / 2 + 14, 3), col, 2);
    }

    public override void _Process(double delta) => QueueRedraw();
}
