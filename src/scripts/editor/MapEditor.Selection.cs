/*
 * Handles area selection, the shared clipboard, dragging props and the right-click prop menu on
 * the current floor of the map editor. A mouse drag with the Area tool records a start cell in
 * _areaStart, and releasing turns it into _area. AreaProcess then draws a translucent box for the
 * drag in progress, the stored area, or the clipboard footprint while Shift is held. AreaKey maps
 * the shortcuts: copy builds a Clip with coordinates relative to the area, while cut and delete
 * push undo, clear the cells and commit. Drag and menu edits refer to props by their index in
 * Map.Props, so each of these handlers checks the index against Props.Count first.
 */
using System;
using System.Linq;
using Elderfalls.Shared.Map;
using Godot;

namespace JuegoMmo.Editor;

/// <summary>
/// Editor visual de mapas: el mapa se mira en el mismo 3D que el juego
/// y se edita con el ratón.
/// </summary>
public partial class MapEditor : Control
{
    /// <summary>
    /// Last finished selection. It stays set after a tool change, so Ctrl+C and Ctrl+X still act on
    /// it, but AreaProcess only draws it while the Area tool is active.
    /// </summary>
    Rect2I? _area;
    /// <summary>
    /// Non-null only between an Area mouse down and the following mouse up.
    /// </summary>
    Vector2I? _areaStart;
    MeshInstance3D _areaBox;
    /// <summary>
    /// Static, so a single clipboard is shared by every MapEditor instance.
    /// </summary>
    static Clip _clip;
    PopupMenu _menu;
    World _world;
    EditorCamera _camera;
    ReferenceOverlay _overlay;
    static string _lastPath;
    OptionButton _files;
    Button _copyRef;
    ToolDef _tool;
    int _floor;
    Label _floorLabel;
    float _rotation;
    bool _painting;
    Vector2I? _houseStart;
    bool _dirty;
    Label _status;
    Label _title;
    SpinBox _width;
    SpinBox _height;
    SpinBox _anchorX;
    SpinBox _anchorY;
    CheckBox _showRef;
    HSlider _refOpacity;
    OptionButton _towns;
    Label _brushLabel;
    MeshInstance3D _cursor;
    ConfirmationDialog _confirm;
    TextureRect _minimap;
    Action _onConfirm;
    Ground _lastGround;
    LineEdit _search;
    OptionButton _packFilter;
    OptionButton _catFilter;
    ItemList _libList;
    Label _libInfo;
    SubViewport _previewVp;
    Node3D _previewRoot;
    Node3D _previewModel;
    Node3D _ghost;
    MeshInstance3D _selBox;
    SubViewport _thumbVp;
    Node3D _thumbModel;
    (int Row, CatalogItem Item)? _thumbPending;
    int _thumbWait;
    static Texture2D _placeholder;

    // ---------------------------------------------------------------- área

    /// <summary>Selecciona un rectángulo, sin pintar: luego se copia, corta o borra.</summary>
    bool AreaMouseDown()
    {
        // For any other tool it returns false without touching any state.
        if (_tool.Kind != ToolKind.Area) return false;
        _areaStart = _hover;
        return true;
    }

    bool AreaMouseUp()
    {
        // Only a drag that began in AreaMouseDown produces an area; otherwise the mouse up is not
        // claimed.
        if (_areaStart is not Vector2I p) return false;
        _area = RectBetween(p, _hover);
        _areaStart = null;
        _status.Text = $"Área {_area.Value.Size.X}×{_area.Value.Size.Y}: Ctrl+C copia, Ctrl+X corta, Supr borra, Ctrl+V pega en el ratón";
        return true;
    }

    /// <summary>Área seleccionada (y portapapeles): una caja translúcida en su sitio.</summary>
    void AreaProcess()
    {
        // Built once as a 1×0.05×1 box and then scaled to each rectangle rather than rebuilt.
        if (_areaBox == null)
        {
            _areaBox = new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = new Vector3(1, 0.05f, 1) },
                MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.3f, 0.75f, 1, 0.25f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded },
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            };
            _world.AddChild(_areaBox);
        }

        // Priority: a drag in progress first, then the stored area but only under the Area tool,
        // otherwise nothing is shown.
        Rect2I? r = _areaStart is Vector2I a ? RectBetween(a, _hover)
            : _tool.Kind == ToolKind.Area ? _area
            : null;
        // With Shift held, no drag and a clipboard, the preview becomes the clip's size placed
        // with its top-left corner on the hovered cell, the corner the status message says Ctrl+V
        // pastes at.
        if (_tool.Kind == ToolKind.Area && _areaStart == null && _clip != null && Input.IsKeyPressed(Key.Shift))
            r = new Rect2I(_hover, new Vector2I(_clip.W, _clip.H));
        _areaBox.Visible = r != null;
        if (r is Rect2I v)
        {
            // Y scale stays 1, so the box keeps its 0.05 thickness. Example: a rect at (2,3) of
            // size 4×2 is centred at (4, 0.1, 4).
            _areaBox.Scale = new Vector3(v.Size.X, 1, v.Size.Y);
            _areaBox.Position = new Vector3(v.Position.X + v.Size.X / 2f, 0.1f, v.Position.Y + v.Size.Y / 2f);
        }
    }

    /// <summary>
    /// End is exclusive: a rect at (2,3) of size 4×2 contains x 2..5 and y 3..4.
    /// </summary>
    bool In(Rect2I r, int x, int y) => x >= r.Position.X && y >= r.Position.Y && x < r.End.X && y < r.End.Y;

    bool AreaKey(InputEventKey key)
    {
        // Meta counts as Ctrl so the Command key also works.
        bool ctrl = key.CtrlPressed || key.MetaPressed;
        if (!ctrl && key.Keycode == Key.M)
        {
            SelectTool(new ToolDef("Área", ToolKind.Area, "", 1, "tripo"));
            _status.Text = "Área: arrastra un rectángulo";
            return true;
        }
        // Paste works under any tool once a clipboard exists.
        if (ctrl && key.Keycode == Key.V && _clip != null) { Paste(_hover); return true; }

        // Ctrl+C de un objeto (sin área): copia su herramienta y su modelo para
        // pintar más como él.
        if (ctrl && key.Keycode == Key.C && _tool.Kind == ToolKind.Select && _selected >= 0 && _selected < Map.Props.Count)
        {
            // The range check covers a _selected index left stale by earlier removals.
            var sel = Map.Props[_selected];
            PickProp(new Vector2I(sel.X, sel.Y));
            _status.Text = $"Copiado {sel.Model}: clic para poner más";
            return true;
        }

        // The shortcuts below need a stored area. Copy and cut ignore the active tool, while
        // delete requires the Area tool.
        if (_area is not Rect2I area) return false;
        if (ctrl && key.Keycode is Key.C or Key.X)
        {
            _clip = Copy(area);
            // The undo snapshot is taken before clearing, so Ctrl+Z restores what was cut.
            if (key.Keycode == Key.X) { PushUndo(); ClearArea(area); CommitChanges(area, true); }
            _status.Text = $"{(key.Keycode == Key.X ? "Cortado" : "Copiado")} {area.Size.X}×{area.Size.Y}: Ctrl+V lo pega con su esquina en el ratón (Mayús muestra dónde)";
            return true;
        }
        if (key.Keycode is Key.Delete or Key.Backspace && _tool.Kind == ToolKind.Area)
        {
            PushUndo(); ClearArea(area); CommitChanges(area, true);
            _status.Text = "Área borrada (Ctrl+Z para deshacer)";
            return true;
        }
        return false;
    }

    Clip Copy(Rect2I a)
    {
        // Cells are stored row by row at y·W+x; in a 3×2 area, cell (2,1) lands at index 5.
        var ground = new Ground[a.Size.X * a.Size.Y];
        var obst = new Obstacle[a.Size.X * a.Size.Y];
        for (int y = 0; y < a.Size.Y; y++)
            for (int x = 0; x < a.Size.X; x++)
            {
                ground[y * a.Size.X + x] = Map.GroundAt(a.Position.X + x, a.Position.Y + y, _floor);
                obst[y * a.Size.X + x] = Map.ObstacleAt(a.Position.X + x, a.Position.Y + y, _floor);
            }
        // Subtracting the area's corner makes every stored position relative, so the clip can be
        // placed anywhere.
        int dx = a.Position.X, dy = a.Position.Y;
        // Each object list keeps only items on the current floor inside the area. A door of -1
        // stays -1, roofs contribute individual distinct cells, and wall styles are read as flat
        // x,y pairs split into one entry per cell.
        return new Clip(
            a.Size.X, a.Size.Y, ground, obst,
            Map.Props.Where(p => p.Level == _floor && In(a, p.X, p.Y)).Select(p => p with { X = p.X - dx, Y = p.Y - dy }).ToList(),
            Map.Lamps.Where(p => p.Level == _floor && In(a, p.X, p.Y)).Select(p => p with { X = p.X - dx, Y = p.Y - dy }).ToList(),
            Map.Trees.Where(p => p.Level == _floor && In(a, p.X, p.Y)).Select(p => p with { X = p.X - dx, Y = p.Y - dy }).ToList(),
            Map.Npcs.Where(p => p.Level == _floor && In(a, p.X, p.Y)).Select(p => p with { X = p.X - dx, Y = p.Y - dy }).ToList(),
            Map.Stairs.Where(p => p.Level == _floor && In(a, p.X, p.Y)).Select(p => p with { X = p.X - dx, Y = p.Y - dy }).ToList(),
            // Una casa solo entra si cabe entera en el área.
            Map.Houses.Where(h => h.Level == _floor && In(a, h.X, h.Y) && In(a, h.X + h.W - 1, h.Y + h.H - 1))
                .Select(h => h with { X = h.X - dx, Y = h.Y - dy, DoorX = h.DoorX < 0 ? -1 : h.DoorX - dx, DoorY = h.DoorY < 0 ? -1 : h.DoorY - dy,
                    Furniture = h.Furniture.Select(f => f with { X = f.X - dx, Y = f.Y - dy }).ToArray() }).ToList(),
            Map.Roofs.Where(r => r.Level == _floor).SelectMany(r => r.Cells()).Where(c => In(a, c.X, c.Y)).Select(c => (c.X - dx, c.Y - dy)).Distinct().ToList(),
            Map.WallStyles.Where(w => w.Level == _floor)
                .SelectMany(w => Enumerable.Range(0, w.Tiles.Length / 2).Select(i => (w.Tiles[2 * i], w.Tiles[2 * i + 1], w.Style)))
                .Where(t => In(a, t.Item1, t.Item2)).Select(t => (t.Item1 - dx, t.Item2 - dy, t.Item3)).ToList()
        );
    }

    /// <summary>Vacía el rectángulo en la planta actual.</summary>
    void ClearArea(Rect2I a)
    {
        // These filters match Copy's, so a cut removes the same props, lamps, trees, NPCs, stairs
        // and houses it copied.
        Map.Props.RemoveAll(p => p.Level == _floor && In(a, p.X, p.Y));
        Map.Lamps.RemoveAll(p => p.Level == _floor && In(a, p.X, p.Y));
        Map.Trees.RemoveAll(p => p.Level == _floor && In(a, p.X, p.Y));
        Map.Npcs.RemoveAll(p => p.Level == _floor && In(a, p.X, p.Y));
        Map.Stairs.RemoveAll(p => p.Level == _floor && In(a, p.X, p.Y));
        // Solo las casas que caben enteras.
        Map.Houses.RemoveAll(h => h.Level == _floor && In(a, h.X, h.Y) && In(a, h.X + h.W - 1, h.Y + h.H - 1));
        // Roofs are trimmed cell by cell: cells outside the rect are kept as flat x,y pairs, and
        // the record is replaced only if it lost cells.
        for (int i = 0; i < Map.Roofs.Count; i++)
        {
            var r = Map.Roofs[i];
            if (r.Level != _floor) continue;
            int[] keep = r.Cells().Where(c => !In(a, c.X, c.Y)).SelectMany(c => new[] { c.X, c.Y }).ToArray();
            if (keep.Length != r.Tiles.Length) Map.Roofs[i] = r with { Tiles = keep };
        }
        // A roof left with no cells is dropped entirely.
        Map.Roofs.RemoveAll(r => r.Tiles.Length == 0);
        // Only obstacles are reset, and only for cells inside the map; ground tiles are left as
        // they are.
        for (int y = a.Position.Y; y < a.End.Y; y++)
            for (int x = a.Position.X; x < a.End.X; x++)
                if (Map.InBounds(x, y)) Map.SetObstacle(x, y, 0, _floor);
        // Run after stairs may have been removed from the list.
        Map.ReindexStairs();
    }

    // ------------------------------------------------------------ arrastrar

    /// <summary>Empezar a arrastrar: si bajo el ratón hay un objeto, coger ese.</summary>
    bool DragDown()
    {
        // The click is consumed under the Select tool even on an empty cell.
        if (_tool.Kind != ToolKind.Select) return false;
        // The last matching prop in the list wins; -1 when none, which also clears the selection.
        _dragProp = Map.Props.FindLastIndex(p => p.X == _hover.X && p.Y == _hover.Y && p.Level == _floor);
        _selected = _dragProp;
        if (_selected >= 0) SelectAt(_hover);
        return true;
    }

    /// <summary>Soltar: mover el objeto a la casilla del ratón (o nada si no se movió).</summary>
    bool DragUp()
    {
        if (_tool.Kind != ToolKind.Select) return false;
        // The index is checked again because the list may have changed since the mouse down.
        if (_dragProp >= 0 && _dragProp < Map.Props.Count)
        {
            var p = Map.Props[_dragProp];
            // A click without movement adds no undo entry.
            if (p.X != _hover.X || p.Y != _hover.Y)
            {
                PushUndo();
                Map.Props[_dragProp] = p with { X = _hover.X, Y = _hover.Y };
                // The committed rect spans both cells: a move from (2,5) to (4,3) gives a rect at
                // (2,3) of size 3×3.
                CommitChanges(new Rect2I(Mathf.Min(p.X, _hover.X), Mathf.Min(p.Y, _hover.Y), Mathf.Abs(p.X - _hover.X) + 1, Mathf.Abs(p.Y - _hover.Y) + 1), true);
                _status.Text = $"Movido {p.Model} a ({_hover.X},{_hover.Y})";
            }
        }
        // Reset so a later release with no prop under the cursor moves nothing.
        _dragProp = -1;
        return true;
    }

    // ------------------------------------------------------------- menú

    /// <summary>Click derecho sobre un objeto: copiar, seleccionar, transformar, borrar.</summary>
    bool ObjectMenu(Vector2 screen)
    {
        // Same lookup as DragDown; with no prop here the right click is left unhandled.
        int i = Map.Props.FindLastIndex(p => p.X == _hover.X && p.Y == _hover.Y && p.Level == _floor);
        if (i < 0) return false;
        _menuProp = i;
        // Built once; the item ids are the case numbers in MenuAction.
        if (_menu == null)
        {
            _menu = new PopupMenu();
            _menu.AddItem("Copiar (pintar más como este)", 0);
            _menu.AddItem("Seleccionar (mover con Ctrl+flechas)", 1);
            _menu.AddItem("Girar 90°", 2);
            _menu.AddItem("Más grande (+10 %)", 3);
            _menu.AddItem("Más pequeño (−10 %)", 4);
            _menu.AddSeparator();
            _menu.AddItem("Borrar", 5);
            _menu.IdPressed += id => MenuAction((int)id);
            AddChild(_menu);
        }
        var sel = Map.Props[i];
        _menu.Title = sel.Model;
        // Casting to Vector2I truncates the screen position to whole pixels.
        _menu.Position = (Vector2I)screen;
        _menu.Popup();
        return true;
    }

    void MenuAction(int id)
    {
        // The prop may have been removed while the menu was open.
        if (_menuProp < 0 || _menuProp >= Map.Props.Count) return;
        var p = Map.Props[_menuProp];
        switch (id)
        {
            case 0: // copiar: pinta igual que este
                PickProp(new Vector2I(p.X, p.Y));
                _status.Text = $"Copiado {p.Model}: clic para poner más (Q gira, +/− escala)";
                break;
            case 1: // seleccionar para moverlo con Ctrl+flechas
                SelectTool(new ToolDef("Seleccionar", ToolKind.Select, "", 1, "tripo"));
                _selected = _menuProp;
                SelectAt(new Vector2I(p.X, p.Y));
                break;
            // Rotation wraps: 270 becomes 0. Dividing by 1.1 instead of multiplying by 0.9 means
            // one grow followed by one shrink returns the original scale, up to float rounding.
            case 2: _selected = _menuProp; EditSelected(q => q with { Rot = (q.Rot + 90) % 360 }); break;
            case 3: _selected = _menuProp; EditSelected(q => q with { Scale = q.Scale * 1.1f }); break;
            case 4: _selected = _menuProp; EditSelected(q => q with { Scale = q.Scale / 1.1f }); break;
            // RemoveAt shifts the indices of later props, so the selection is cleared.
            case 5: PushUndo(); Map.Props.RemoveAt(_menuProp); _selected = -1; CommitChanges(new Rect2I(p.X, p.Y, 1, 1), true); break;
        }
    }
}
