/*
 * Holds the map editor's per-session state: brush, hover tile, catalog and thumbnail queue, undo
 * and redo snapshot stacks. It also has helpers that map tiles to window positions, so a stroke
 * can be replayed as synthetic mouse events sent to the world view.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;

namespace JuegoMmo.Editor;

public partial class MapEditor : Control
{
    [Export] public NodePath WorldPath = "../View/SubViewport/World";
    [Export] public NodePath CameraPath = "../View/SubViewport/EditorCamera";
    [Export] public NodePath OverlayPath = "../View/SubViewport/ReferenceOverlay";

    int _dragProp = -1, _menuProp = -1;

    private string _path = "";
    private int _brush = 1;
    private Vector2I _hover = new(-1, -1);
    private int _minimapVersion = -1;
    private List<CatalogItem> _catalog = new();
    private List<CatalogItem> _shown = new();
    private string _ghostKey = "";
    private float _propScale = 1f;
    private int _selected = -1;
    private readonly Dictionary<string, Texture2D> _thumbs = new();
    private readonly Queue<(int row, CatalogItem item)> _thumbQueue = new();

    private readonly Stack<WorldMap.Snapshot> _undo = new();
    private readonly Stack<WorldMap.Snapshot> _redo = new();
    private readonly HashSet<Vector2I> _strokeTiles = new();

    private static readonly Color PanelBg = new(0.06f, 0.05f, 0.05f, 0.88f);
    private static readonly Color Gold = new(1f, 0.82f, 0.4f, 1f);

    /// <summary>
    /// Projects the tile's centre on the ground plane through the camera, then applies the root
    /// window's final transform; tile (2,3) is aimed at world point (2.5, 0, 3.5).
    /// </summary>
    private Vector2 TileToScreen(int x, int y) => GetTree().Root.GetFinalTransform()
        * _camera.ToWindow(_camera.UnprojectPosition(
            new Vector3(x + 0.5f, 0f, y + 0.5f)));

    /// <summary>
    /// Presses at dragFrom, or at the tile itself, then releases at the target. Motion events are
    /// sent only when the two screen points differ, so a single-tile stroke is just a press and a
    /// release.
    /// </summary>
    private async Task Stroke(int x, int y, MouseButton button = MouseButton.Left,
        (int x, int y)? dragFrom = null)
    {
        var from = dragFrom is { } d ? TileToScreen(d.x, d.y) : TileToScreen(x, y);
        var to = TileToScreen(x, y);

        if (from != to)
            await _world.ReceivedInput(new InputEventMouseMotion
            {
                Position = from,
                GlobalPosition = from,
            });
        await _world.ReceivedInput(new InputEventMouseButton
        {
            Position = from,
            GlobalPosition = from,
            ButtonIndex = button,
            Pressed = true,
        });

        if (from != to)
        {
            await _world.ReceivedInput(new InputEventMouseMotion
            {
                Position = to,
                GlobalPosition = to,
            });
        }
        await _world.ReceivedInput(new InputEventMouseButton
        {
            Position = to,
            GlobalPosition = to,
            ButtonIndex = button,
            Pressed = false,
        });
    }

    /// <summary>
    /// First throws InvalidOperationException when no tool in any palette group has exactly this
    /// label.
    /// </summary>
    private static ToolDef Tool(string label) =>
        Palette().SelectMany(p => p.Item2).First(t => t.Label == label);
}
