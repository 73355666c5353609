/*
 * Runs the map editor as a Godot control over the game world. It paints and pastes into the
 * world's current map on the selected floor (`_floor`), and it builds the tool palette. On start
 * it wires up scene nodes, freezes the lighting and hides roofs, and reads command-line flags.
 * Every frame it refreshes the minimap when the world reports a new image. `Paste` records an undo
 * step, writes cells and objects, and then commits the changed rectangle. `RunTest` and
 * `PaintTest` drive the same tool and click methods a user would, to produce a scripted session
 * and a printed summary. The static `House.HideAllRoofs` flag is set on entry and restored on
 * exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;
using Godot;

namespace JuegoMmo.Editor;

/// <summary>The level's editor. It edits the same maps the server runs,
/// over the game's 3D world seen from above, in layers per floor.</summary>
public partial class MapEditor : Control
{
    /// <summary>
    /// Read through the world on every access rather than cached, so it reflects whatever map the
    /// world holds at that moment.
    /// </summary>
    WorldMap Map => _world.Map;
    /// <summary>Drafts are temporary: their path sits inside the drafts folder.</summary>
    bool IsDraft => _path.StartsWith(World.DraftsDir);

    /// <summary>Pastes the clipboard with its top-left corner at the given
    /// cell, on the current floor. NPCs are not copied.</summary>
    void Paste(Vector2I at)
    {
        Clip clip = _clip;
        // With an empty clipboard the method returns before pushing undo, so no empty undo step is
        // recorded.
        if (clip == null)
        {
            return;
        }

        // Undo is pushed before any write so that undoing restores the area as it was, including
        // what `ClearArea` removes next.
        PushUndo();
        var rect = new Rect2I(at, new Vector2I(clip.W, clip.H));
        // The destination is cleared first, so a paste replaces what was there instead of layering
        // on top; the rectangle may reach past the map edge.
        ClearArea(rect);
        for (int y = 0; y < clip.H; y++)
        {
            for (int x = 0; x < clip.W; x++)
            {
                int cx = at.X + x, cy = at.Y + y;
                // Cells that fall outside the map are skipped, clipping the paste at the border,
                // while the clip index still follows the cell's position within the clip.
                if (!Map.InBounds(cx, cy))
                {
                    continue;
                }

                // Clip cells are stored row by row: with W = 4, the cell at x = 1, y = 2 reads
                // index 2*4+1 = 9.
                int i = y * clip.W + x;
                Map.SetGround(cx, cy, clip.Ground[i], _floor);
                Map.SetObstacle(cx, cy, clip.Obstacles[i], _floor);
            }
        }

        // Clip coordinates are relative to its top-left corner, so adding `at` places each item;
        // Level is forced to the current floor whatever floor it was copied from.
        Map.Props.AddRange(clip.Props.Select(p => p with { X = p.X + at.X, Y = p.Y + at.Y, Level = _floor }));
        Map.Lamps.AddRange(clip.Lamps.Select(p => p with { X = p.X + at.X, Y = p.Y + at.Y, Level = _floor }));
        Map.Trees.AddRange(clip.Trees.Select(p => p with { X = p.X + at.X, Y = p.Y + at.Y, Level = _floor }));
        Map.Stairs.AddRange(clip.Stairs.Select(p => p with { X = p.X + at.X, Y = p.Y + at.Y, Level = _floor }));
        // A door coordinate below zero means no door and stays -1; otherwise it shifts with the
        // house. For example, a door at (2,0) pasted at (10,5) lands at (12,5). Furniture is
        // shifted by the same offset.
        Map.Houses.AddRange(clip.Houses.Select(h => h with
        {
            X = h.X + at.X,
            Y = h.Y + at.Y,
            Level = _floor,
            DoorX = h.DoorX < 0 ? -1 : h.DoorX + at.X,
            DoorY = h.DoorY < 0 ? -1 : h.DoorY + at.Y,
            Furniture = h.Furniture.Select(f => f with { X = f.X + at.X, Y = f.Y + at.Y }).ToArray(),
        }));
        if (clip.Roof.Count > 0)
        {
            // Roof tiles are flattened into x,y pairs: tiles (1,2) and (3,4) pasted at (10,10)
            // give [11,12,13,14], stored as one new roof definition.
            int[] cells = clip.Roof.SelectMany(t => new[] { t.X + at.X, t.Y + at.Y }).ToArray();
            Map.Roofs.Add(new RoofDef(_floor, cells, false));
        }

        // Walls are grouped by style so each style becomes one definition holding a flat x,y list
        // of its shifted cells.
        foreach (var style in clip.Walls.GroupBy(w => w.Style))
        {
            int[] cells = style.SelectMany(w => new[] { w.X + at.X, w.Y + at.Y }).ToArray();
            Map.WallStyles.Add(new WallStyleDef(_floor, style.Key, cells));
        }

        // Called after the stairs list has grown and before the commit, so the new stairs are
        // indexed when the change is applied.
        Map.ReindexStairs();
        // The pasted rectangle becomes the active area.
        _area = rect;
        CommitChanges(rect, true);
        _status.Text = $"Pegado {clip.W}×{clip.H} en ({at.X},{at.Y}). Los NPC no se pegan (cada uno es único).";
    }

    /// <summary>
    /// Sections come out in yield order, each with its label, kind, id, a number and a source tag.
    /// PaintTest finds tools by these exact labels, so renaming one breaks its lookups.
    /// </summary>
    static IEnumerable<(string Section, ToolDef[] Tools)> Palette()
    {
        yield return ("Suelo", new[]
        {
            new ToolDef("Hierba", ToolKind.Ground, "Grass", 1, "tripo"),
            new ToolDef("Calle", ToolKind.Ground, "Street", 1, "tripo"),
            new ToolDef("Tierra", ToolKind.Ground, "Dirt", 1, "tripo"),
            new ToolDef("Arena", ToolKind.Ground, "Sand", 1, "tripo"),
            new ToolDef("Roca", ToolKind.Ground, "Stone", 1, "tripo"),
            new ToolDef("Losas", ToolKind.Ground, "Tiles", 1, "tripo"),
            new ToolDef("Nieve", ToolKind.Ground, "Snow", 1, "tripo"),
            new ToolDef("Pantano", ToolKind.Ground, "Swamp", 1, "tripo"),
            new ToolDef("Agua", ToolKind.Ground, "Water", 1, "tripo"),
            new ToolDef("Madera", ToolKind.Ground, "Dock", 1, "tripo"),
            new ToolDef("Suelo casa", ToolKind.Ground, "House", 1, "tripo"),
            new ToolDef("Lava", ToolKind.Ground, "Lava", 1, "tripo"),
            new ToolDef("Vacío", ToolKind.Ground, "Void", 1, "tripo"),
        });
        yield return ("Obstáculos", new[]
        {
            new ToolDef("Muro", ToolKind.Obstacle, "Wall", 1, "tripo"),
            new ToolDef("Peñasco", ToolKind.Obstacle, "Rock", 1, "tripo"),
            new ToolDef("Arbusto", ToolKind.Obstacle, "Bush", 1, "tripo"),
            new ToolDef("Bosque", ToolKind.Obstacle, "Tree", 1, "tripo"),
            new ToolDef("Escalera ↓", ToolKind.Obstacle, "StairsDown", 1, "tripo"),
            new ToolDef("Escalera ↑", ToolKind.Obstacle, "StairsUp", 1, "tripo"),
        });
        yield return ("Naturaleza", new[]
        {
            new ToolDef("Roble", ToolKind.Tree, "oak", 1, "tripo"),
            new ToolDef("Pino", ToolKind.Tree, "pine", 1, "tripo"),
            new ToolDef("Roca A", ToolKind.Prop, "rock_single_A", 2.0f, "kaykit"),
            new ToolDef("Roca C", ToolKind.Prop, "rock_single_C", 1.6f, "kaykit"),
        });
        yield return ("Objetos", new[]
        {
            new ToolDef("Farol", ToolKind.Lamp, "", 1, "tripo"),
            new ToolDef("Puesto", ToolKind.Prop, "furn_market_stall", 1.6f, "tripo"),
            new ToolDef("Pozo", ToolKind.Prop, "furn_well", 1.5f, "tripo"),
            new ToolDef("Barril", ToolKind.Prop, "furn_barrel", 0.8f, "tripo"),
            new ToolDef("Caja", ToolKind.Prop, "crate_B_big", 2.3f, "kaykit"),
            new ToolDef("Saco", ToolKind.Prop, "sack", 2.9f, "kaykit"),
            new ToolDef("Cubo", ToolKind.Prop, "bucket_water", 2.9f, "kaykit"),
            new ToolDef("Cajita", ToolKind.Prop, "crate_A_small", 2.9f, "kaykit"),
        });
        yield return ("Muebles", new[]
        {
            new ToolDef("Cama", ToolKind.Prop, "furn_bed", 1, "tripo"),
            new ToolDef("Mesa", ToolKind.Prop, "furn_table", 0.9f, "tripo"),
            new ToolDef("Silla", ToolKind.Prop, "furn_chair", 0.7f, "tripo"),
            new ToolDef("Cofre", ToolKind.Prop, "furn_chest", 0.7f, "tripo"),
            new ToolDef("Estantería", ToolKind.Prop, "furn_bookshelf", 1.2f, "tripo"),
            new ToolDef("Armadura", ToolKind.Prop, "furn_armor_stand", 1.5f, "tripo"),
            new ToolDef("Barra", ToolKind.Prop, "furn_bar_counter", 2.4f, "tripo"),
            new ToolDef("Altar", ToolKind.Prop, "furn_altar", 1.2f, "tripo"),
            new ToolDef("Forja", ToolKind.Prop, "furn_forge", 1.3f, "tripo"),
            new ToolDef("Yunque", ToolKind.Prop, "furn_anvil", 0.8f, "tripo"),
        });
        yield return ("Cueva", new[]
        {
            new ToolDef("Estalagmitas", ToolKind.Prop, "cave_stalagmites", 1.4f, "tripo"),
            new ToolDef("Cristales", ToolKind.Prop, "cave_crystals", 1.0f, "tripo"),
            new ToolDef("Brasero", ToolKind.Prop, "cave_brazier", 1.0f, "tripo"),
            new ToolDef("Vagoneta", ToolKind.Prop, "cave_minecart", 1.0f, "tripo"),
            new ToolDef("Huesos", ToolKind.Prop, "cave_bones", 0.8f, "tripo"),
            new ToolDef("Setas", ToolKind.Prop, "cave_mushrooms", 0.9f, "tripo"),
        });
        yield return ("Casas", new[]
        {
            new ToolDef("Casa (arrastrar)", ToolKind.House, "", 1, "tripo"),
            new ToolDef("Mover puerta", ToolKind.Door, "", 1, "tripo"),
        });
        // Built when the sequence is enumerated: every monster and NPC in the game data becomes a
        // tool, followed by the player-start tool at the end.
        yield return ("Criaturas", Rules.Monsters.Values.Select(m => new ToolDef(m.Name, ToolKind.Monster, m.Kind, 1, "tripo"))
            .Concat(GameData.Npcs.Values.Select(n => new ToolDef(n.Name, ToolKind.Npc, n.Id, 1, "tripo")))
            .Append(new ToolDef("Inicio jugador", ToolKind.Start, "", 1, "tripo")).ToArray());
        yield return ("Útiles", new[]
        {
            new ToolDef("Borrar (E)", ToolKind.Erase, "", 1, "tripo"),
            new ToolDef("Rellenar (F)", ToolKind.Fill, "", 1, "tripo"),
            new ToolDef("Cuentagotas (I)", ToolKind.Picker, "", 1, "tripo"),
            new ToolDef("Seleccionar (V)", ToolKind.Select, "", 1, "tripo"),
            new ToolDef("Área (M)", ToolKind.Area, "", 1, "tripo"),
        });
    }

    // ------------------------------------------------------------------------

    public override void _Ready()
    {
        // Fills the screen but ignores the mouse, so clicks on empty parts of this control pass
        // through to what lies beneath.
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        _world = GetNode<World>(WorldPath);
        _camera = GetNode<EditorCamera>(CameraPath);
        _overlay = GetNode<ReferenceOverlay>(OverlayPath);
        // A static flag shared by all houses; `_ExitTree` puts it back.
        House.HideAllRoofs = true;                 // to see the rooms from above
        // The sun would draw long shadows over what's being edited: we put the
        // time of day at about 11am and leave it there.
        _world.FreezeTime = true;
        // Both the fixed and the current time are set, so the frozen value holds from the first
        // frame.
        _world.FixedTime = 0.45f;
        _world.TimeOfDay = 0.45f;
        // The official map is the default; it is replaced below if an earlier path or a flag asks
        // for another file.
        _path = World.OfficialMapPath;
        BuildUi();
        BuildCursor();
        BuildLibrary();
        _overlay.TryLoad(ReferenceOverlay.DefaultPath());
        LoadReferenceUi();
        // When you return from inside a building, you come back to its draft (they're temporary).
        if (_lastPath != null && _lastPath != _path && File.Exists(_lastPath))
        {
            // Reopens the previous file only when it differs from the default and still exists on
            // disk.
            OpenFile(_lastPath);
        }

        RefreshFiles();
        _floorLabel.Text = FloorName(_floor);
        // Runs after any file has been opened, so the camera uses the start cell of the map
        // actually loaded.
        _camera.LookAtTile(new Vector2(Map.StartX, Map.StartY));
        RefreshTitle();
        // Review mode: `--editorshot=path` saves a PNG a few seconds after entering and quits.
        foreach (var arg in OS.GetCmdlineUserArgs())
        {
            if (arg.StartsWith("--editorshot="))
            {
                string shot = arg["--editorshot=".Length..];
                // The second argument keeps the timer running even while the tree is paused; after
                // 8 seconds the frame is saved and the game quits.
                GetTree().CreateTimer(8.0, true).Timeout += () =>
                {
                    GetViewport().GetTexture().GetImage().SavePng(shot);
                    GetTree().Quit();
                };
            }

            if (arg.StartsWith("--editormap="))
            {
                OpenFile(arg["--editormap=".Length..]);
                RefreshFiles();
            }

            if (arg.StartsWith("--editortest="))        // automatic demonstration
            {
                // Deferred so the test starts only after `_Ready` has finished building the
                // interface.
                CallDeferred(MethodName.RunTest, arg["--editortest=".Length..]);
            }

            // Starts zoomed in: `--editorzoom=30` puts the camera at that height over the centre.
            if (arg.StartsWith("--editorzoom=") && float.TryParse(arg["--editorzoom=".Length..], out float zoom))
            {
                _camera.Height = zoom;
                _camera.LookAtTile(new Vector2(Map.Width / 2f, Map.Height / 2f));
            }
        }
    }

    public override void _ExitTree()
    {
        House.HideAllRoofs = false;
    }

    public override void _Process(double delta)
    {
        // The texture is rebuilt only when the version changes. A null image leaves the stored
        // version unchanged, so the check retries on the next frame.
        if (_world.MinimapVersion != _minimapVersion && _world.MinimapImage != null)
        {
            _minimap.Texture = ImageTexture.CreateFromImage(_world.MinimapImage);
            _minimapVersion = _world.MinimapVersion;
        }

        // The minimap is redrawn every frame, even when its texture has not changed.
        _minimap.QueueRedraw();
        LibraryProcess(delta);
        AreaProcess();
    }

    /// <summary>Automatic run: `paint` runs the paint test; otherwise
    /// `town[:size[:height]]` opens a new draft of that town.</summary>
    async void RunTest(string spec)
    {
        if (spec == "paint")
        {
            await PaintTest();
            return;
        }
        // For example, "town:96:50" gives size 96 and camera height 50; missing parts default to
        // 128 and 70. A part that is not a number makes the parse throw.
        var parts = spec.Split(':');
        int size = parts.Length > 1 ? int.Parse(parts[1]) : 128;
        _width.Value = size;
        _height.Value = size;
        // Towns are matched by item text, and every match is selected in turn, so the last match
        // wins.
        for (int l = 0; l < _towns.ItemCount; l++)
        {
            if (_towns.GetItemText(l) == parts[0])
            {
                _towns.Select(l);
                SelectTown(l);
            }
        }

        // Created after size and town are set, so the draft uses them.
        NewDraft();
        _camera.Height = parts.Length > 2 ? float.Parse(parts[2]) : 70f;
        _camera.LookAtTile(new Vector2(Map.Width / 2f, Map.Height / 2f));
    }

    async Task PaintTest()
    {
        // Makes sure the drafts folder exists before the test map is saved into it.
        Directory.CreateDirectory(World.DraftsDir);
        string test = Path.Combine(World.DraftsDir, "borrador_prueba_editor.json");
        // A fresh 40×30 map with its start at (5,5) is saved first and then opened, so the test
        // works on a real file like any other draft.
        new WorldMap(40, 30) { Name = "Prueba", StartX = 5, StartY = 5 }.Save(test);
        OpenFile(test);
        _camera.Height = 45f; // alto: que ninguna casilla de la prueba quede bajo los paneles
        _camera.LookAtTile(new Vector2(16, 15));
        // Waits 0.3 seconds before the first click.
        await ToSignal(GetTree().CreateTimer(0.3), SceneTreeTimer.SignalName.Timeout);
        // Paint exactly like a user: clicking and dragging.
        SelectTool(Tool("Calle"));
        SetBrush(3);
        // The optional tuple is the drag end; here the street runs from (8,15) to (32,15) with a
        // brush of 3.
        await ClickCell(8, 15, MouseButton.Left, (32, 15));                    // a three-tile street
        SelectTool(Tool("Agua"));
        SetBrush(5);
        await ClickCell(30, 25, MouseButton.Left);
        SelectTool(Tool("Casa (arrastrar)"));                 // a house, by dragging
        await ClickCell(10, 5, MouseButton.Left, (16, 11));
        SelectTool(Tool("Cama"));
        await ClickCell(12, 7, MouseButton.Left);
        SelectTool(Tool("Roble"));
        SetBrush(1);
        await ClickCell(20, 8, MouseButton.Left);
        SelectTool(Tool("Farol"));
        await ClickCell(22, 13, MouseButton.Left);
        SelectTool(Tool("Goblin"));
        await ClickCell(25, 20, MouseButton.Left);
        SelectTool(Tool("Muro"));
        SetBrush(1);
        await ClickCell(3, 20, MouseButton.Left, (3, 27));                     // a fence
        SelectTool(Tool("Pino"));
        await ClickCell(6, 22, MouseButton.Left);
        // Removes only the last stroke, the pine at (6,22).
        Undo();                                               // and undo one: the last pine
        // test: fill, picker. And secondary-button erase.
        SelectTool(Tool("Arena"));
        SelectTool(Tool("Rellenar (F)"));
        await ClickCell(20, 25, MouseButton.Left);          // fills the area with sand
        SelectTool(Tool("Cuentagotas (I)"));
        await ClickCell(30, 25, MouseButton.Left);          // picks up what's there
        await ClickCell(8, 20, MouseButton.Right);          // secondary button erases
        // Saved before printing, so the summary reports the state that was written to the file.
        Save();
        WorldMap m = Map;
        // One line reports what each step should have produced, including whether the fill left
        // the street at (20,15) intact.
        GD.Print($"PRUEBA EDITOR | calle={m.GroundAt(20, 15)} agua={m.GroundAt(30, 25)} casas={m.Houses.Count}" +
                 $" muebles={m.Houses.FirstOrDefault()?.Furniture.Length} arboles={m.Trees.Count} faroles={m.Lamps.Count}" +
                 $" goblins={m.MonsterSpawns.Count} muro={m.ObstacleAt(3, 24)} bloqueado(3,24)={m.IsBlocked(3, 24)}" +
                 $" puerta=({m.Houses.FirstOrDefault()?.DoorX},{m.Houses.FirstOrDefault()?.DoorY})" +
                 $" arena(20,25)={m.GroundAt(20, 25)} arena(1,29)={m.GroundAt(1, 29)} calleIntacta={m.GroundAt(20, 15)}" +
                 $" herramienta={_tool.Label}");
        // Hides the reference overlay and unticks its checkbox so the finished map is shown on its
        // own.
        _showRef.ButtonPressed = false;
        _overlay.Visible = false;
    }
}
