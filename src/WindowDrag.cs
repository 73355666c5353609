using Godot;

namespace JuegoMmo;

/// <summary>
/// Arrastre de ventanas flotantes: arrastrar su título las mueve siguiendo el puntero; al soltar se
/// guarda la disposición.
/// </summary>
public partial class WindowDrag : Node
{
    private static Control _win;
    private static Vector2 _grab;

    /// <summary>Empieza a mover `win` agarrándola donde está el puntero (posición global del mouse).</summary>
    public static void Begin(Control win, Vector2 mouse)
    {
        _win = win;
        // Keep the offset of the grab point so the window doesn't jump to the pointer. A window at
        // (100,50) grabbed at (130,60) gives (30,10).
        _grab = mouse - win.GlobalPosition;
    }

    public override void _Input(InputEvent e)
    {
        // If the window is freed mid-drag, drop it.
        if (_win == null || !GodotObject.IsInstanceValid(_win))
        {
            _win = null;
            return;
        }
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && !mb.Pressed)
        {
            _win = null;           // se suelta: queda donde fue
            WindowChrome.SaveLayout();
            return;
        }
        if (e is not InputEventMouseMotion mm)
            return;
        WindowChrome.Place(_win, mm.GlobalPosition - _grab);
        // Moves are consumed so nothing underneath reacts.
        GetViewport().SetInputAsHandled();
    }
}
