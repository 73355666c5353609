/*
 * Turns mouse and keyboard input into edits of the shared `Map`, and keeps the 3D view, status
 * bar, undo history and dirty flag in step with it. A left press starts a stroke and a release
 * ends it. For most tools, `PaintAt` applies the tool to the hovered tile or brush square and then
 * calls `CommitChanges`, which rebuilds blocking and the changed part of `_world`. `PushUndo` must
 * run before any change is made, because it snapshots the current floor. `Undo` and `Redo` swap
 * whole snapshots and then go through `AfterReplace`, so the UI matches the restored map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elderfalls.Shared.Map;
using Godot;

namespace JuegoMmo.Editor;

public partial class MapEditor : Control
{
    // -------- entrada del ratón --------

    public override void _UnhandledInput(InputEvent e)
    {
        // The camera gets the first chance at every event. When it consumes one (a pan or a zoom),
        // the tile under the cursor may have moved, so the hover is recomputed from the current
        // mouse position.
        if (_camera.HandleMouse(e))
        {
            GetViewport().SetInputAsHandled();
            UpdateHover();
            return;
        }
        if (e is InputEventMouseMotion motion)
        {
            UpdateHover(motion.Position);
            // Only the brush-like tools keep painting while dragging. Props, lamps, spawns, doors
            // and fill act once, on the press.
            if (_painting && (_tool.Kind is ToolKind.Ground or ToolKind.Obstacle or ToolKind.Tree or ToolKind.Erase))
                PaintAt(_hover);
            return;
        }
        if (e is InputEventMouseButton button)
        {
            if (button.ButtonIndex == MouseButton.Right)
            {
                if (!button.Pressed) return;
                UpdateHover(button.Position);
                // Clic derecho: el menú del objeto si lo hay; si no, borra la casilla.
                if (ObjectMenu(button.GlobalPosition)) return;
                // The snapshot is taken before erasing so one undo restores the tile. The commit
                // always rebuilds houses, because the erase may have removed a house or its
                // furniture.
                PushUndo();
                EraseAt(_hover, 1);
                CommitChanges(new Rect2I(_hover, Vector2I.One), true);
            }
            else if (button.ButtonIndex == MouseButton.Left)
            {
                UpdateHover(button.Position);
                if (button.Pressed) BeginStroke(); else EndStroke();
                GetViewport().SetInputAsHandled();
            }
        }
        else if (e is InputEventKey key && key.Pressed && !key.Echo)
        {
            HandleKey(key);
        }
    }

    /// <summary>
    /// Shortcuts are ignored while a `LineEdit` has focus, so typed letters don't switch tools.
    /// `AreaKey` and `LibraryKey` are asked first and win over the fixed bindings. Ctrl and Meta
    /// are treated alike, so the shortcuts also work with Cmd. A key with no binding returns before
    /// the event is marked handled, so it can reach other nodes.
    /// </summary>
    private void HandleKey(InputEventKey key)
    {
        if (GetViewport().GuiGetFocusOwner() is LineEdit) return; // escribiendo en un campo
        bool ctrl = key.CtrlPressed || key.MetaPressed;
        if (key.Pressed && AreaKey(key)) { GetViewport().SetInputAsHandled(); return; }
        if (key.Pressed && LibraryKey(key)) { GetViewport().SetInputAsHandled(); UpdateCursor(); return; }
        if (ctrl && key.Keycode == Key.S) Save();
        else if (ctrl && key.Keycode == Key.G) AskGoto();
        else if (ctrl && key.Keycode == Key.Z) Undo();
        else if (ctrl && key.Keycode == Key.Y) Redo();
        else if (key.Keycode == Key.Bracketleft) SetBrush(Mathf.Max(1, _brush - 2));
        else if (key.Keycode == Key.Bracketright) SetBrush(Mathf.Min(31, _brush + 2));
        else if (key.Keycode == Key.R) { _rotation = (_rotation + 90f) % 360f; }
        else if (key.Keycode == Key.E) SelectTool(new ToolDef("Borrar", ToolKind.Erase, "", 1f, "tripo"));
        else if (key.Keycode == Key.F) SelectTool(new ToolDef("Rellenar", ToolKind.Fill, _lastGround.ToString(), 1f, "tripo"));
        else if (key.Keycode == Key.I) SelectTool(new ToolDef("Cuentagotas", ToolKind.Picker, "", 1f, "tripo"));
        else if (key.Keycode == Key.Escape) _houseStart = null;
        else if (key.Keycode == Key.Pagedown) ChangeFloor(-1);
        else if (key.Keycode == Key.Pageup) ChangeFloor(+1);
        else return;
        GetViewport().SetInputAsHandled();
        UpdateCursor();
    }

    /// <summary>La casilla bajo el ratón y los textos que la describen.</summary>
    private void UpdateHover(Vector2? screen = null)
    {
        // If the ray misses the ground, `_hover` keeps its last tile and the cursor and status are
        // not refreshed.
        Vector3? hit = _camera.GroundPoint(screen ?? GetViewport().GetMousePosition());
        if (hit is null) return;
        // World X/Z are floored to tile indices, so negative coordinates go to the lower tile. A
        // hit at X 3.7, Z −0.2 gives tile (3, −1).
        _hover = new Vector2I(Mathf.FloorToInt(hit.Value.X), Mathf.FloorToInt(hit.Value.Z));
        UpdateCursor();
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        string tile = Map.InBounds(_hover.X, _hover.Y) ? $"Casilla {_hover.X},{_hover.Y}" : "Fuera del mapa";
        string detail = "";
        if (Map.InBounds(_hover.X, _hover.Y))
        {
            var ground = Map.GroundAt(_hover.X, _hover.Y, _floor);
            var house = Map.HouseAt(_hover.X, _hover.Y, _floor);
            detail = $" · Suelo: {ground}{(house is not null ? " · " + house.Name : "")}";
        }
        // Tracing coordinates are shown only when the overlay has a reference loaded and the map
        // has an anchor. They are the hovered tile offset by the anchor, so anchor (100, 200) with
        // hover (5, 7) shows 105,207.
        string reference = _overlay.Reference is not null && Map.Reference is ReferenceAnchor anchor
            ? $" · Calco {anchor.X + _hover.X},{anchor.Y + _hover.Y}"
            : "";
        string turn = _tool.Kind == ToolKind.Prop ? $" · Giro {_rotation:0}°" : "";
        _status.Text = $"{FloorName(_floor)} · {tile}{detail}{reference} · Herramienta: {_tool.Label}{turn} · "
            + "Botón izq.: pintar · der.: borrar · central/flechas: mover · rueda: zoom";
    }

    // -------- una pincelada --------

    private void BeginStroke()
    {
        // A press outside the map starts nothing, so `_painting` stays false and a later drag
        // doesn't paint.
        if (!Map.InBounds(_hover.X, _hover.Y)) return;
        if (_tool.Kind == ToolKind.House)
        {
            // The house tool only records the first corner. The house is built on release, in
            // `EndStroke`.
            _houseStart = _hover;
            return;
        }
        // Area selection and drag handlers can claim the press. In that case no undo snapshot is
        // taken and no painting starts.
        if (AreaMouseDown() || DragDown()) return;
        PushUndo();
        _painting = true;
        // The set of tiles already visited is reset for each stroke. The tree tool uses it to
        // plant at most once per tile per stroke.
        _strokeTiles.Clear();
        PaintAt(_hover);
    }

    private void EndStroke()
    {
        // `_painting` is cleared on every path, including when an area or drag handler consumed
        // the release.
        if (AreaMouseUp() || DragUp()) { _painting = false; return; }
        if (_houseStart is Vector2I start)
        {
            var area = RectBetween(start, _hover);
            _houseStart = null;
            // Rectangles smaller than 3×3 are dropped without an undo entry. A 2×5 drag does
            // nothing.
            if (area.Size.X >= 3 && area.Size.Y >= 3)
            {
                PushUndo();
                CreateHouse(area);
            }
            UpdateCursor();
        }
        _painting = false;
    }

    /// <summary>
    /// Most tools end in one `CommitChanges` over the changed rectangle. `houses` requests a house
    /// rebuild too. Cases that `return` instead of `break` (a blocked tile, select, picker) change
    /// nothing in the view. A door click that fails its checks still commits, using the one-tile
    /// rect.
    /// </summary>
    private void PaintAt(Vector2I tile)
    {
        if (!Map.InBounds(tile.X, tile.Y)) return;
        var changed = new Rect2I(tile, Vector2I.One);
        bool houses = false;

        switch (_tool.Kind)
        {
            case ToolKind.Ground:
            {
                changed = BrushRect(tile);
                // The tool's argument is the enum name of the ground to paint. `Enum.Parse` throws
                // if it doesn't match a `Ground` member.
                var ground = Enum.Parse<Ground>(_tool.Arg);
                ForEach(changed, t => Map.SetGround(t.X, t.Y, ground, _floor));
                break;
            }
            case ToolKind.Obstacle:
            {
                changed = BrushRect(tile);
                var obstacle = Enum.Parse<Obstacle>(_tool.Arg);
                ForEach(changed, t =>
                {
                    if (FreeForObject(t)) Map.SetObstacle(t.X, t.Y, obstacle, _floor);
                });
                break;
            }
            case ToolKind.Tree:
            {
                changed = BrushRect(tile);
                var rng = new RandomNumberGenerator();
                ForEach(changed, t =>
                {
                    if (!_strokeTiles.Add(t)) return;   // una casilla por trazo (no acumula abetos sobre abetos)
                    if (!FreeForObject(t)) return;
                    // With a brush wider than one tile, only about 30% of the free tiles get a
                    // tree, since `Randf() > 0.3` skips the rest. A one-tile brush always plants.
                    if (_brush > 1 && rng.Randf() > 0.3f) return;  // bosque con huecos
                    bool pine = _tool.Arg == "pine";
                    // Pines draw their fourth value from 2.6–3.4 and other trees from 2.0–2.6. The
                    // next value is a random number in 0–360.
                    Map.Trees.Add(new TreeDef(t.X, t.Y, pine,
                        pine ? rng.RandfRange(2.6f, 3.4f) : rng.RandfRange(2.0f, 2.6f),
                        rng.Randf() * 360f, _floor));
                });
                break;
            }
            case ToolKind.Prop:
            {
                if (!FreeForObject(tile)) return;
                // Un mueble puesto dentro de una casa pasa a ser suyo; fuera de ella sale suelto.
                var inside = Map.HouseAt(tile.X, tile.Y, _floor);
                // Furniture goes into the house only when the prop id starts with `furn_` and the
                // tile is not a wall. It uses the tool's own scale, while loose props use
                // `_propScale`.
                if (inside != null && _tool.Arg.StartsWith("furn_") && !inside.IsWall(tile.X, tile.Y))
                {
                    // House definitions are records, so they are replaced in the list with an
                    // updated copy instead of being edited in place.
                    ReplaceHouse(inside, inside with
                    {
                        Furniture = [.. inside.Furniture, new FurnitureDef(_tool.Arg, tile.X, tile.Y, _tool.Scale, _rotation, "tripo")],
                    });
                    houses = true;
                }
                else
                    Map.Props.Add(new PropDef(_tool.Kit, _tool.Arg, tile.X, tile.Y, _propScale, _rotation, _floor));
                break;
            }
            case ToolKind.Lamp:
            {
                if (!FreeForObject(tile)) return;
                Map.Lamps.Add(new LampDef(tile.X, tile.Y, _floor));
                break;
            }
            case ToolKind.Monster:
            {
                if (!Map.IsFloor(tile.X, tile.Y, _floor)) return;
                // Any spawn already on this tile and floor is replaced, so each tile holds at most
                // one spawn.
                Map.MonsterSpawns.RemoveAll(s => s.X == tile.X && s.Y == tile.Y && s.Level == _floor);
                Map.MonsterSpawns.Add(new SpawnDef(_tool.Arg, tile.X, tile.Y, _floor));
                break;
            }
            case ToolKind.Npc:
            {
                if (!Map.IsFloor(tile.X, tile.Y, _floor)) return;
                // This removes every NPC of the same kind on all floors, not only the current one,
                // so the NPC moves to the new tile.
                Map.Npcs.RemoveAll(s => s.Kind == _tool.Arg);   // solo un personaje por tipo
                Map.Npcs.Add(new SpawnDef(_tool.Arg, tile.X, tile.Y, _floor));
                break;
            }
            case ToolKind.Start:
            {
                // The start position can only be set on floor 0, on a tile that `IsFloor` accepts.
                if (_floor != 0 || !Map.IsFloor(tile.X, tile.Y, _floor)) return;
                Map.StartX = tile.X;
                Map.StartY = tile.Y;
                break;
            }
            case ToolKind.Door:
            {
                var house = Map.HouseAt(tile.X, tile.Y, _floor);
                // A door must lie on the house border but not on a corner. In a house at (10,20)
                // of size 5×4, tile (12,23) qualifies and (14,23) does not.
                if (house is null || !IsEdge(house, tile) || IsCorner(house, tile)) break;
                ReplaceHouse(house, house with { DoorX = tile.X, DoorY = tile.Y });
                houses = true;
                break;
            }
            case ToolKind.Erase:
            {
                changed = BrushRect(tile);
                houses = EraseArea(changed);
                break;
            }
            case ToolKind.Fill:
            {
                changed = FloodFill(tile, Enum.Parse<Ground>(_tool.Arg));
                break;
            }
            case ToolKind.Select:
                SelectAt(tile);
                return;
            case ToolKind.Picker:
            {
                // Picking a prop wins. Otherwise the picker switches to a ground brush of the
                // hovered ground. Neither path edits the map, so nothing is committed.
                if (PickProp(tile)) { UpdateStatus(); return; }
                var ground = Map.GroundAt(tile.X, tile.Y, _floor);
                SelectTool(new ToolDef(GroundName(ground), ToolKind.Ground, ground.ToString(), 1f, "tripo"));
                UpdateStatus();
                return;
            }
            default:
                return;
        }

        CommitChanges(changed, houses);
    }

    /// <summary>
    /// A tile is free only if it is on the map and, on the current floor, holds no tree, prop or
    /// lamp, is not a house wall or the door tile, and holds no house furniture.
    /// </summary>
    private bool FreeForObject(Vector2I t)
    {
        if (!Map.InBounds(t.X, t.Y)) return false;
        if (Map.Trees.Any(x => x.X == t.X && x.Y == t.Y && x.Level == _floor)) return false;
        if (Map.Props.Any(x => x.X == t.X && x.Y == t.Y && x.Level == _floor)) return false;
        if (Map.Lamps.Any(x => x.X == t.X && x.Y == t.Y && x.Level == _floor)) return false;
        var house = Map.HouseAt(t.X, t.Y, _floor);
        if (house is not null && (house.IsWall(t.X, t.Y) || (t.X == house.DoorX && t.Y == house.DoorY)))
            return false;
        // ni encima de un mueble de la casa
        return house is null || house.Furniture.All(f => f.X != t.X || f.Y != t.Y);
    }

    // -------- utilidades de dibujo --------

    private void EraseAt(Vector2I tile, int size)
    {
        EraseArea(new Rect2I(tile, new Vector2I(size, size)));
    }

    /// <summary>
    /// Returns true when a house or any house furniture changed, so the caller knows to rebuild
    /// houses.
    /// </summary>
    private bool EraseArea(Rect2I area)
    {
        bool houses = false;
        ForEach(area, t =>
        {
            // Whether `ClearTile` removed furniture is detected by comparing the total furniture
            // count across all houses before and after the call.
            int furniture = Map.Houses.Sum(h => h.Furniture.Length);   // muebles dentro de las casas
            bool removed = Map.ClearTile(t.X, t.Y, _floor);
            if (Map.Houses.Sum(h => h.Furniture.Length) != furniture) houses = true;
            // When `ClearTile` reports a removal, that tile is done. A house is only removed by
            // clicking its border on a tile with nothing else to clear.
            if (removed) return;
            var house = Map.HouseAt(t.X, t.Y, _floor);
            if (house is not null && IsEdge(house, t))
            {
                Map.Houses.Remove(house);
                // Every `HouseFloor` tile inside the removed house's rectangle goes back to grass
                // on floor 0 or to void on upper floors. Other grounds painted inside are kept.
                for (int y = house.Y; y < house.Y + house.H; y++)            // devuelve el suelo de debajo
                    for (int x = house.X; x < house.X + house.W; x++)
                        if (Map.GroundAt(x, y, _floor) == Ground.HouseFloor)
                            Map.SetGround(x, y, _floor == 0 ? Ground.Grass : Ground.Void, _floor);
                houses = true;
            }
        });
        return houses;
    }

    /// <summary>
    /// A breadth-first fill over four-neighbour tiles that share the start tile's ground and the
    /// same house (or no house) as the start. It returns the bounding box of the painted tiles for
    /// the redraw. If the start already has the target ground, the fill only returns that one-tile
    /// rectangle.
    /// </summary>
    private Rect2I FloodFill(Vector2I start, Ground with)
    {
        var from = Map.GroundAt(start.X, start.Y, _floor);
        if (from == with) return new Rect2I(start, Vector2I.One);

        var queue = new Queue<Vector2I>();
        var seen = new HashSet<Vector2I> { start };
        queue.Enqueue(start);
        int minX = start.X, minY = start.Y, maxX = start.X, maxY = start.Y;

        // The loop stops once 40000 tiles have been queued. Larger regions are only partly filled,
        // and queued tiles left over are not painted.
        while (queue.Count > 0 && seen.Count < 40000)
        {
            var t = queue.Dequeue();
            Map.SetGround(t.X, t.Y, with, _floor);
            minX = Mathf.Min(minX, t.X); maxX = Mathf.Max(maxX, t.X);
            minY = Mathf.Min(minY, t.Y); maxY = Mathf.Max(maxY, t.Y);

            foreach (var step in new[] { Vector2I.Up, Vector2I.Down, Vector2I.Left, Vector2I.Right })
            {
                var n = t + step;
                if (!Map.InBounds(n.X, n.Y)) continue;
                if (Map.GroundAt(n.X, n.Y, _floor) != from) continue;
                // Comparing the houses keeps the fill from leaking through a doorway between a
                // house interior and the outside.
                if (Map.HouseAt(n.X, n.Y, _floor) != Map.HouseAt(start.X, start.Y, _floor)) continue;
                if (!seen.Add(n)) continue;
                queue.Enqueue(n);
            }
        }
        return new Rect2I(minX, minY, maxX - minX + 1, maxY - minY + 1);
    }

    private static string GroundName(Ground g) => g switch
    {
        Ground.Grass => "Hierba",
        Ground.Path => "Calle",
        Ground.Dirt => "Tierra",
        Ground.Sand => "Arena",
        Ground.Rock => "Roca",
        Ground.Snow => "Nieve",
        Ground.Swamp => "Pantano",
        Ground.Water => "Agua",
        Ground.Wood => "Madera",
        Ground.HouseFloor => "Suelo casa",
        Ground.Lava => "Lava",
        Ground.StoneFloor => "Losas",
        _ => "Vacío",
    };

    private void CreateHouse(Rect2I r)
    {
        // A new house is rejected if its rectangle touches any house on the same floor, checked
        // before the undo entry is used.
        bool overlaps = Map.Houses.Any(h => h.Level == _floor && new Rect2I(h.X, h.Y, h.W, h.H).Intersects(r));
        if (overlaps) return;  // dos casas no pueden compartir sitio

        // Numbering starts at the house count plus one and skips names already taken. With "Casa
        // 1" and "Casa 3" present, the count gives 3, which is taken, so the new house becomes
        // "Casa 4".
        int number = Map.Houses.Count + 1;
        while (Map.Houses.Any(h => h.Name == $"Casa {number}")) number++;

        // The door goes on the bottom row at the middle column. A rectangle at (10,20) of size 5×4
        // gets its door at (12,23).
        var door = new Vector2I(r.Position.X + r.Size.X / 2, r.End.Y - 1);  // puerta en la cara sur
        Map.Houses.Add(new HouseDef($"Casa {number}", r.Position.X, r.Position.Y, r.Size.X, r.Size.Y, door.X, door.Y, false, Array.Empty<FurnitureDef>(), _floor));

        // The whole footprint is reset: house floor ground, no obstacle, and every tree, prop and
        // lamp on those tiles removed.
        ForEach(r, t =>
        {
            Map.SetGround(t.X, t.Y, Ground.HouseFloor, _floor);
            Map.SetObstacle(t.X, t.Y, Obstacle.None, _floor);
            Map.Trees.RemoveAll(x => x.X == t.X && x.Y == t.Y && x.Level == _floor);
            Map.Props.RemoveAll(x => x.X == t.X && x.Y == t.Y && x.Level == _floor);
            Map.Lamps.RemoveAll(x => x.X == t.X && x.Y == t.Y && x.Level == _floor);
        });
        CommitChanges(r, houses: true);
    }

    private void ReplaceHouse(HouseDef old, HouseDef updated)
    {
        // `IndexOf` finds `old` by record equality. If it isn't in the list, the index is −1 and
        // the assignment throws.
        Map.Houses[Map.Houses.IndexOf(old)] = updated;
    }

    private static bool IsEdge(HouseDef h, Vector2I t)
    {
        return t.X == h.X || t.Y == h.Y || t.X == h.X + h.W - 1 || t.Y == h.Y + h.H - 1;
    }

    private static bool IsCorner(HouseDef h, Vector2I t)
    {
        return (t.X == h.X || t.X == h.X + h.W - 1) && (t.Y == h.Y || t.Y == h.Y + h.H - 1);
    }

    /// <summary>
    /// `End` is exclusive, so a rect at (4,4) of size 3 visits x and y 4–6. Tiles outside the map
    /// are skipped, so callers can pass rectangles that stick out past the edges.
    /// </summary>
    private void ForEach(Rect2I r, Action<Vector2I> action)
    {
        for (int y = r.Position.Y; y < r.End.Y; y++)
            for (int x = r.Position.X; x < r.End.X; x++)
            {
                var t = new Vector2I(x, y);
                if (Map.InBounds(x, y)) action(t);
            }
    }

    private void CommitChanges(Rect2I area, bool houses = false)
    {
        Map.RebuildBlocking();
        // The rebuilt area is grown by one tile on every side, so tiles bordering the change are
        // redrawn too.
        _world.RebuildArea(area.Grow(1));
        if (houses) _world.RebuildHouses();
        _dirty = true;
        RefreshTitle();
        UpdateStatus();
    }

    // -------- deshacer --------

    private void PushUndo()
    {
        // Only the current floor is snapshotted, so an undo entry restores just that floor.
        _undo.Push(Map.TakeSnapshot(_floor));
        if (_undo.Count > 30)
        {
            // `Take(30)` walks the stack from its top, keeping the 30 newest snapshots. Reversing
            // puts the oldest first, so pushing them back leaves the newest on top again.
            var keep = _undo.Take(30).Reverse().ToList();
            _undo.Clear();
            foreach (var s in keep) _undo.Push(s);
        }
        // Any new edit invalidates the redo history.
        _redo.Clear();
    }

    private void Undo()
    {
        if (_undo.Count == 0) return;
        var snap = _undo.Pop();
        // The current state of the snapshot's floor goes onto the redo stack first, so redo can
        // return to it. `Redo` mirrors this onto the undo stack.
        _redo.Push(Map.TakeSnapshot(snap.Level));
        Map.RestoreSnapshot(snap);
        _world.ReplaceMap(Map);
        AfterReplace();
    }

    private void Redo()
    {
        if (_redo.Count == 0) return;
        var snap = _redo.Pop();
        _undo.Push(Map.TakeSnapshot(snap.Level));
        Map.RestoreSnapshot(snap);
        _world.ReplaceMap(Map);
        AfterReplace();
    }

    private void AfterReplace()
    {
        // A restore can remove the floor being viewed. In that case the view falls back to floor
        // 0.
        if (!Map.HasLevel(_floor)) _floor = 0;
        _world.ViewFloor = _floor;
        if (_floorLabel is not null) _floorLabel.Text = FloorName(_floor);
        _dirty = true;
        _width.Value = Map.Width;
        _height.Value = Map.Height;
        RebuildOverlay();
        RefreshTitle();
    }

    private void AskGoto()
    {
        // Salta a la casilla (y planta) que da el minimapa del juego.
        var dlg = new AcceptDialog
        {
            Title = "Ir a coordenadas",
            DialogText = "Casilla x, y (y planta, opcional), como en el minimapa del juego:",
        };
        var input = new LineEdit { PlaceholderText = "675, 1199, 0", CustomMinimumSize = new Vector2(260, 0) };
        dlg.AddChild(input);
        dlg.RegisterTextEnter(input);
        dlg.Confirmed += () =>
        {
            // Commas, spaces and semicolons all separate values. "675, 1199, 0" gives x 675, y
            // 1199, floor 0.
            var parts = input.Text.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
            // Input without two integers closes the dialog without moving the camera.
            if (parts.Length < 2 || !int.TryParse(parts[0], out int x) || !int.TryParse(parts[1], out int y)) { dlg.QueueFree(); return; }
            if (parts.Length > 2 && int.TryParse(parts[2], out int level) && level != _floor && Map.HasLevel(level))
                ChangeFloor(level - _floor);
            // The camera centres on the middle of the tile and keeps its current height.
            _camera.Focus = new Vector3(x + 0.5f, _camera.Focus.Y, y + 0.5f);
            _camera.Apply();
            dlg.QueueFree();
        };
        dlg.Canceled += () => dlg.QueueFree();
        AddChild(dlg);
        dlg.PopupCentered();
        input.GrabFocus();
    }

    // -------- acciones de archivo --------

    private void Save()
    {
        Map.Save(_path);
        _lastPath = _path;
        _dirty = false;
        RefreshTitle();
        // The status message depends on `IsDraft`, saying whether the file was saved as a local
        // draft or as the server's map.
        _status.Text = IsDraft
            ? "Borrador guardado en " + _path + " (solo local)."
            : "Guardado en " + _path + ". El servidor lo cargará al reiniciarse.";
    }

    private void ResizeMap()
    {
        // Resizing is undoable like any other edit, and `AfterReplace` refreshes the width and
        // height fields from the resulting map.
        PushUndo();
        Map.Resize((int)_width.Value, (int)_height.Value);
        _world.ReplaceMap(Map);
        AfterReplace();
    }

    private void PlayTest()
    {
        // Saving first means the test session loads exactly what is on screen.
        Save();
        GameSession.Server = null;   // juega en solitario aunque estuvieras online
        // Un borrador se prueba con su propio archivo; el mapa del proyecto, tal cual.
        GameSession.MapOverride = _path == World.OfficialMapPath ? null : _path;
        GetTree().ChangeSceneToFile("res://scenes/Main.tscn");
    }

    private void Exit()
    {
        // With unsaved changes, leaving waits for confirmation through `Ask`.
        if (_dirty)
        {
            Ask("Hay cambios sin guardar. ¿Salir sin guardar?", GoToMenu);
            return;
        }
        GoToMenu();
    }

    private void GoToMenu()
    {
        GetTree().ChangeSceneToFile("res://scenes/Menu.tscn");
    }

    // -------- calco de referencia --------

    private void LoadReferenceUi()
    {
        var reference = _overlay.Reference;
        if (reference is null)
        {
            // Without a reference, the toggle is disabled and its tooltip shows the load error, if
            // any. The town list gets a single placeholder entry.
            _showRef.Disabled = true;
            _showRef.ButtonPressed = false;
            _showRef.TooltipText = _overlay.LoadError ?? "";
            _towns.AddItem("(sin calco)");
            return;
        }
        // The first entry is a placeholder, so town items start at index 1.
        _towns.AddItem("Ciudad…");
        foreach (var town in reference.Towns.Where(t => t.Name != "Gamemaster Isle"))
            _towns.AddItem(town.Name);

        if (Map.Reference is ReferenceAnchor a)
        {
            _anchorX.Value = a.X;
            _anchorY.Value = a.Y;
        }
        _showRef.ButtonPressed = Map.Reference is not null;
        // The overlay's visibility follows whether the map has an anchor, so the toggle and the
        // view agree when the editor opens.
        _overlay.Visible = Map.Reference is not null;  // lo que veas marcado es lo que se ve abierto
        RebuildOverlay();
    }
}
