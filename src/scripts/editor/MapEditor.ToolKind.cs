/*
 * Declares the editor's tool kinds and a helper that fakes mouse input on a map cell. It injects a
 * press at the cell's screen position, optionally moves toward a drag target in steps, then
 * releases, waiting one process frame after each step so the editor handles the input before the
 * next one; finally it logs the hovered cell and active tool.
 */
using System.Threading.Tasks;
using Godot;

namespace JuegoMmo.Editor;

public partial class MapEditor : Control
{
    private enum ToolKind
    {
        Ground,
        Obstacle,
        Tree,
        Prop,
        Lamp,
        Monster,
        Npc,
        Start,
        House,
        Door,
        Erase,
        Fill,
        Picker,
        Select,
        Area,
    }

    /// <summary>Simula un clic (o un arrastre hasta dragTo) sobre la casilla dada, un fotograma por paso.</summary>
    private async Task ClickCell(int x, int y, MouseButton button, (int X, int Y)? dragTo = null)
    {
        var from = TileToScreen(x, y);
        Input.ParseInputEvent(new InputEventMouseMotion { Position = from, GlobalPosition = from });
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = button, Pressed = true, Position = from, GlobalPosition = from });
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        if (dragTo is { } to)
        {
            for (int i = 1; i <= 8; i++)
            {
                // i/8f runs from 0.125 to 1, so the eighth motion lands exactly on the target
                // cell.
                var p = from.Lerp(TileToScreen(to.X, to.Y), i / 8f);
                // Converts the button to its mask bit, e.g. Middle (3) gives 1 << 2 = 4, so the
                // motion counts as a held-button drag.
                Input.ParseInputEvent(new InputEventMouseMotion { Position = p, GlobalPosition = p, ButtonMask = (MouseButtonMask)(1 << ((int)button - 1)) });
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
        }

        var end = dragTo is { } d ? TileToScreen(d.X, d.Y) : from;
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = button, Pressed = false, Position = end, GlobalPosition = end });
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        GD.Print($"clic {x},{y} → pantalla {from} → casilla {_hover} herramienta {_tool.Label}");
    }
}
