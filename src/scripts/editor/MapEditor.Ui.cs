/*
 * Builds the map editor's whole interface in code, and provides the helpers behind it for floors,
 * the file list, opening maps, making drafts from the reference map and the 3D cursor. Every
 * yes/no question goes through one shared ConfirmationDialog: Ask stores the pending action in
 * _onConfirm, and the dialog's Confirmed signal runs it. AskSaveThen adds that question only when
 * _dirty is set. NewDraft builds a WorldMap from the reference, saves it and opens it through
 * OpenFile, which resets undo, redo and the dirty flag. UpdateCursor reads _tool, _brush,
 * _houseStart and _hover to size the translucent box that BuildCursor hangs on the world.
 */
using Elderfalls.Shared.Map;
using Godot;
using JuegoMmo.Net;
using System;
using System.IO;
using System.Linq;

namespace JuegoMmo.Editor;

/// <summary>Editor de mapas del mundo: pinta suelo y obstáculos por plantas, con un mapa de referencia (el calco) debajo.</summary>
public partial class MapEditor : Control
{
    // ------------------ interfaz ------------------

    void BuildUi()
    {
        // barra superior: mapa abierto, guardar, deshacer, probar
        var topPanel = Panel(new Rect2(0, 0, 0, 44), anchorRight: 1);
        // The row fills the 44-pixel top panel, shifted 10 right and 6 down from its edges.
        var top = new HBoxContainer();
        top.AddThemeConstantOverride("separation", 8);
        top.SetAnchorsPreset(LayoutPreset.FullRect);
        top.OffsetLeft = 10;
        top.OffsetTop = 6;
        topPanel.AddChild(top);
        _title = new Label { VerticalAlignment = VerticalAlignment.Center };
        _title.AddThemeColorOverride("font_color", Gold);
        top.AddChild(_title);
        _files = new OptionButton { TooltipText = "Mapa oficial (va a git) o borradores con calco (solo locales)" };
        // RefreshFiles rebuilds the list and reselects the entry whose path equals _path, so the
        // chosen map is only selected once OpenFile actually switches.
        _files.ItemSelected += i =>
        {
            var p = (string)_files.GetItemMetadata((int)i);
            if (p != _path) { RefreshFiles(); AskSaveThen(() => OpenFile(p)); }   // hasta abrirlo, la lista muestra el abierto
        };
        top.AddChild(_files);
        top.AddChild(Button("Guardar", () => Save(), "Ctrl+S"));
        top.AddChild(Button("Deshacer", () => Undo(), "Ctrl+Z"));
        top.AddChild(Button("Rehacer", () => Redo(), "Ctrl+Y"));
        top.AddChild(Button("Probar", () => PlayTest(), "Guarda y juega en este mapa"));
        var below = new CheckBox { Text = "Planta de abajo", ButtonPressed = true, TooltipText = "Al editar una planta alta, ver la de debajo en penumbra" };
        // The whole world is rebuilt so the shaded lower floor appears or disappears at once.
        below.Toggled += on => { _world.ShowBelowInEditor = on; _world.RebuildAll(); };
        top.AddChild(below);
        top.AddChild(Button("Salir", () => Exit()));

        // tamaño del mapa (se puede cambiar después: lo que no cabe se pierde, con aviso)
        top.AddChild(new VSeparator());
        top.AddChild(new Label { Text = "Tamaño", VerticalAlignment = VerticalAlignment.Center });
        _width = Spin(8, 2048, Map.Width);
        _height = Spin(8, 2048, Map.Height);
        top.AddChild(_width);
        top.AddChild(new Label { Text = "×", VerticalAlignment = VerticalAlignment.Center });
        top.AddChild(_height);
        // The question shows the spin values as they are at click time. The resize itself only
        // runs if the user answers yes.
        top.AddChild(Button("Aplicar", () => Ask($"¿Cambiar el mapa a {_width.Value}×{_height.Value} casillas? Lo que quede fuera se pierde (se puede deshacer).", ResizeMap)));
        top.AddChild(new VSeparator());
        // los tejados, ocultos por defecto
        var roofs = new CheckBox { Text = "Tejados", ButtonPressed = false };
        // The flag is inverted and static: ticking the box shows the roofs of every house.
        roofs.Toggled += on => House.HideAllRoofs = !on;
        top.AddChild(roofs);

        top.AddChild(new VSeparator());
        // bajar/subir de planta
        top.AddChild(Button("▼", () => ChangeFloor(-1), "Bajar de planta (PageDown)"));
        // The fixed 120-pixel width keeps the ▲ button in place while the floor name changes
        // length.
        _floorLabel = new Label { VerticalAlignment = VerticalAlignment.Center, CustomMinimumSize = new Vector2(120, 0), HorizontalAlignment = HorizontalAlignment.Center };
        top.AddChild(_floorLabel);
        top.AddChild(Button("▲", () => ChangeFloor(1), "Subir de planta (PageUp)"));

        // segunda fila: calco
        var secondPanel = Panel(new Rect2(0, 44, 0, 40), anchorRight: 1);
        var second = new HBoxContainer();
        second.AddThemeConstantOverride("separation", 8);
        second.SetAnchorsPreset(LayoutPreset.FullRect);
        second.OffsetLeft = 10;
        second.OffsetTop = 4;
        secondPanel.AddChild(second);
        _showRef = new CheckBox { Text = "Calco", ButtonPressed = true, TooltipText = "Mapa de referencia local (nunca se publica)" };
        _showRef.Toggled += on => _overlay.Visible = on;
        second.AddChild(_showRef);
        // The opacity range stops at 0.1; hiding the reference completely is done with the
        // checkbox instead.
        _refOpacity = new HSlider { MinValue = 0.1, MaxValue = 1.0, Step = 0.05, Value = 0.55, CustomMinimumSize = new Vector2(110, 0) };
        _refOpacity.ValueChanged += v => _overlay.Opacity = (float)v;
        second.AddChild(_refOpacity);
        _towns = new OptionButton { TooltipText = "Centrar el calco en una ciudad" };
        _towns.ItemSelected += SelectTown;
        second.AddChild(_towns);
        second.AddChild(new Label { Text = "Origen", VerticalAlignment = VerticalAlignment.Center });
        _anchorX = Spin(0, 70000, 32369);
        _anchorY = Spin(0, 70000, 32241);
        second.AddChild(_anchorX);
        second.AddChild(_anchorY);
        second.AddChild(Button("Mover calco", () => ApplyAnchor(), "La casilla 0,0 del mapa = este punto del calco"));
        // The yes action calls AskSaveThen, which may reuse the same dialog for a second question
        // about unsaved changes before NewDraft runs.
        second.AddChild(Button("Nuevo borrador", () => Ask($"Crear un borrador de {_width.Value}×{_height.Value} con el terreno del calco en el origen actual. " +
            "Se guarda en reference/maps (solo en este Mac, nunca en git). ¿Seguir?", () => AskSaveThen(NewDraft)), "Mapa de pruebas copiado del calco, para verlo y recorrerlo en 3D"));
        // The button is kept in a field so RefreshTitle can disable it outside drafts or when no
        // reference is loaded.
        _copyRef = Button("Copiar terreno del calco", () => Ask("Se sustituirán el suelo y los obstáculos de TODO el borrador por los del calco. " +
            "Casas, objetos y criaturas se quedan. ¿Seguir?", CopyFromReference), "Solo en borradores: el mapa oficial debe dibujarse a mano encima del calco");
        second.AddChild(_copyRef);

        // panel izquierdo: herramientas
        var panel = Panel(new Rect2(0, 84, 230, 0), anchorLeft: 0, anchorRight: 0, anchorBottom: 1);
        panel.OffsetBottom = -30;
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        scroll.SetAnchorsPreset(LayoutPreset.FullRect);
        scroll.OffsetLeft = 8;
        scroll.OffsetTop = 6;
        scroll.OffsetRight = -4;
        scroll.OffsetBottom = -6;
        panel.AddChild(scroll);
        var column = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        scroll.AddChild(column);

        _brushLabel = new Label();
        column.AddChild(_brushLabel);
        var sizes = new HBoxContainer();
        // Each lambda captures its own loop variable, so every button sets its own size.
        foreach (int size in new[] { 1, 3, 5, 9, 15 }) sizes.AddChild(Button(size.ToString(), () => SetBrush(size)));
        column.AddChild(sizes);

        // A single ButtonGroup spans every section, so exactly one tool button across the whole
        // palette stays pressed.
        var group = new ButtonGroup();
        foreach (var (title, tools) in Palette())
        {
            // Groups with an empty title get no heading, and their grid follows straight on.
            if (title.Length > 0)
            {
                var heading = new Label { Text = title };
                heading.AddThemeColorOverride("font_color", Gold);
                column.AddChild(heading);
            }
            var grid = new GridContainer { Columns = 2 };
            column.AddChild(grid);
            foreach (var t in tools)
            {
                var b = new Button
                {
                    Text = t.Label,
                    ToggleMode = true,
                    ButtonGroup = group,
                    SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                    CustomMinimumSize = new Vector2(100, 28)
                };
                b.AddThemeFontSizeOverride("font_size", 13);
                // Only ground tools whose Arg parses as a Ground get a swatch: the ground colour
                // darkened by 35%, plus a 2-pixel gold border when pressed.
                if (t.Kind == ToolKind.Ground && Enum.TryParse<Ground>(t.Arg, out var g))
                {
                    var off = new StyleBoxFlat { BgColor = World.GroundColor(g).Darkened(0.35f), BorderColor = Gold };
                    // The pressed style is a duplicate, so adding the border does not change the
                    // normal style.
                    var on = (StyleBoxFlat)off.Duplicate();
                    on.BorderWidthLeft = on.BorderWidthRight = on.BorderWidthTop = on.BorderWidthBottom = 2;
                    b.AddThemeStyleboxOverride("normal", off);
                    b.AddThemeStyleboxOverride("pressed", on);
                }
                b.Pressed += () => SelectTool(t);
                grid.AddChild(b);
                // The first tool in the palette becomes the initial selection. Later buttons leave
                // it alone because _tool is no longer null.
                if (_tool == null) { b.ButtonPressed = true; _tool = t; }
            }
        }
        // This also fills the brush label, which would otherwise stay empty until a size button is
        // pressed.
        SetBrush(1);

        // barra inferior: estado
        var statusPanel = Panel(new Rect2(0, -30, 0, 30), anchorRight: 1, anchorTop: 1, anchorBottom: 1);
        _status = new Label { Position = new Vector2(10, 5) };
        _status.AddThemeFontSizeOverride("font_size", 13);
        statusPanel.AddChild(_status);

        // el minimapa, arriba a la derecha, con el rectángulo de lo que se ve; un clic lleva la cámara allí
        _minimap = new TextureRect { AnchorLeft = 1f, AnchorRight = 1f, OffsetLeft = -216, OffsetRight = -8, OffsetTop = 92, OffsetBottom = 300,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspect };
        _minimap.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;   // pixel art nítido
        _minimap.MouseFilter = Control.MouseFilterEnum.Stop;
        _minimap.ClipContents = true;
        _minimap.TooltipText = "Clic para ir a esa zona";
        _minimap.GuiInput += e =>
        {
            // un clic en el mapa lleva la cámara a esa zona del terreno (sin cambiar de herramienta: sigue pintando)
            if (e is not InputEventMouseButton b || b.ButtonIndex != MouseButton.Left || !b.Pressed || _minimap.Texture == null) return;
            var texSize = _minimap.Texture.GetSize();
            // KeepAspect scales the texture uniformly by the smaller ratio and centres it. For a
            // 208×208 control and a 512×256 texture, scale is 0.40625 and origin is (0,52), so a
            // click at (104,104) maps to tile (256,128).
            float scale = Mathf.Min(_minimap.Size.X / texSize.X, _minimap.Size.Y / texSize.Y);
            var origin = (_minimap.Size - texSize * scale) / 2f;
            _camera.LookAtTile((b.Position - origin) / scale);
        };
        _minimap.Draw += () =>
        {
            if (_minimap.Texture == null) return;
            var texSize = _minimap.Texture.GetSize();
            float scale = Mathf.Min(_minimap.Size.X / texSize.X, _minimap.Size.Y / texSize.Y);
            var origin = (_minimap.Size - texSize * scale) / 2f;
            // The map lies in the 3D XZ plane, so the camera's Z becomes the minimap's Y.
            var focus = new Vector2(_camera.Focus.X, _camera.Focus.Z);
            // The visible area is estimated from the camera height: with Height 20 the box spans
            // 36×20 tiles around the focus.
            var half = new Vector2(_camera.Height * 0.9f, _camera.Height * 0.5f);
            // The box is clipped to the drawn texture, and nothing is drawn when the view lies
            // entirely off the map.
            var view = new Rect2(origin + (focus - half) * scale, half * 2 * scale).Intersection(new Rect2(origin, texSize * scale));
            if (view.HasArea()) _minimap.DrawRect(view, Gold, false, 1.5f);
        };
        AddChild(_minimap);

        _confirm = new ConfirmationDialog { Title = "Editor de mapas", OkButtonText = "Sí", CancelButtonText = "No" };
        // The action stored by the latest Ask runs here; with no action set, nothing happens.
        _confirm.Confirmed += () => _onConfirm?.Invoke();
        AddChild(_confirm);
    }

    /// <summary>
    /// Offsets come from rect, except that horizontally stretched panels get OffsetRight 0 so they
    /// reach the right edge. For example, (0,0,0,44) with anchorRight 1 gives a full-width bar 44
    /// tall. Each panel is added to the editor itself.
    /// </summary>
    Panel Panel(Rect2 rect, float anchorRight = 0, float anchorTop = 0, float anchorBottom = 0, float anchorLeft = 0)
    {
        var panel = new Panel
        {
            AnchorLeft = anchorLeft,
            AnchorRight = anchorRight,
            AnchorTop = anchorTop,
            AnchorBottom = anchorBottom,
            OffsetLeft = rect.Position.X,
            OffsetTop = rect.Position.Y,
            OffsetRight = anchorRight > 0 && anchorLeft == 0 ? 0 : rect.Position.X + rect.Size.X,
            OffsetBottom = anchorBottom > 0 && anchorTop > 0 ? 0 : rect.Position.Y + rect.Size.Y
        };
        panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = PanelBg, BorderColor = new Color(0.45f, 0.38f, 0.25f), BorderWidthBottom = 1 });
        AddChild(panel);
        return panel;
    }

    static Button Button(string text, Action action, string tooltip = null)
    {
        // Buttons never take keyboard focus, so clicking one leaves key input with the editor.
        var b = new Button { Text = text, TooltipText = tooltip ?? "", FocusMode = FocusModeEnum.None };
        b.AddThemeFontSizeOverride("font_size", 13);
        b.Pressed += action;
        return b;
    }

    static SpinBox Spin(int min, int max, int value) => new() { MinValue = min, MaxValue = max, Value = value, CustomMinimumSize = new Vector2(90, 0), SelectAllOnFocus = true };

    /// <summary>
    /// Only one question can be pending: a new Ask replaces the previous text and action.
    /// </summary>
    void Ask(string text, Action onYes)
    {
        _confirm.DialogText = text;
        _onConfirm = onYes;
        _confirm.PopupCentered(new Vector2I(460, 160));
    }

    void SelectTool(ToolDef tool)
    {
        // Picking a ground remembers it, so the fill tool later fills with that ground.
        if (tool.Kind == ToolKind.Ground) _lastGround = Enum.Parse<Ground>(tool.Arg);
        // The fill tool is replaced by a copy labelled and parameterised with the last ground,
        // leaving the palette's own entry unchanged.
        if (tool.Kind == ToolKind.Fill) tool = tool with { Label = "Rellenar con " + GroundName(_lastGround), Arg = _lastGround.ToString() };
        if (tool.Kind == ToolKind.Prop) _propScale = tool.Scale;
        // Any tool other than Select drops the current selection.
        if (tool.Kind != ToolKind.Select) _selected = -1;
        _tool = tool;
        // Changing tool abandons a house rectangle that was half drawn.
        _houseStart = null;
    }

    void SetBrush(int size)
    {
        _brush = size;
        _brushLabel.Text = $"Pincel: {size}×{size}   ([ ] cambia, R gira)";
    }

    /// <summary>"Superficie", "Piso n" para las plantas altas y "Subsuelo n" para las de debajo.</summary>
    static string FloorName(int f) => f < 0 ? $"Subsuelo {-f}" : f == 0 ? "Superficie" : $"Piso {f}";

    void ChangeFloor(int delta)
    {
        int target = _floor + delta;
        // Floors run from -6 to 4; a step past either end is silently ignored.
        if (target < -6 || target > 4) return;
        // A missing floor is created only after confirmation. PushUndo comes first so the new
        // level can be undone.
        if (!Map.HasLevel(target))
        {
            string what = target < 0 ? "Empieza siendo roca maciza: pinta suelo para excavar cuevas."
                        : "Empieza vacía: pinta suelo donde haya pisos altos.";
            Ask($"La planta «{FloorName(target)}» no existe. ¿Crearla? {what}", () =>
            {
                PushUndo();
                Map.AddLevel(target);
                SetFloor(target);
                _dirty = true;
                RefreshTitle();
            });
            return;
        }
        SetFloor(target);
    }

    /// <summary>
    /// The world's view floor is set before the rebuild, and the reference switches to that floor's
    /// layer before its overlay is rebuilt.
    /// </summary>
    void SetFloor(int f)
    {
        _floor = f;
        _world.ViewFloor = f;
        _world.RebuildAll();
        _floorLabel.Text = FloorName(f);
        _overlay.UseFloor(f);   // el calco de esa planta
        RebuildOverlay();
        UpdateStatus();
    }

    void RefreshTitle()
    {
        // For example, an unsaved 128×96 draft shows "BORRADOR · 128×96  ● sin guardar".
        _title.Text = $"{(IsDraft ? "BORRADOR · " : "")}{Map.Width}×{Map.Height}{(_dirty ? "  ● sin guardar" : "")}";
        // The null check lets this run even when the copy button has not been created.
        if (_copyRef != null) _copyRef.Disabled = !IsDraft || _overlay.Reference == null;
    }

    void RefreshFiles()
    {
        _files.Clear();
        if (_path != World.OfficialMapPath && !IsDraft) AddFile(Path.GetFileNameWithoutExtension(_path), _path);   // abierto con --editormap=
        AddFile("Mapa oficial", World.OfficialMapPath);
        if (Directory.Exists(World.DraftsDir))
            foreach (var f in Directory.GetFiles(World.DraftsDir, "*.json").OrderBy(f => f))
                AddFile("Borrador: " + Path.GetFileNameWithoutExtension(f), f);
    }

    void AddFile(string label, string path)
    {
        // The item id is auto-assigned; the file path travels as item metadata and is read back on
        // selection.
        _files.AddItem(label, -1);
        _files.SetItemMetadata(_files.ItemCount - 1, path);
        if (path == _path) _files.Select(_files.ItemCount - 1);
    }

    void OpenFile(string path)
    {
        _path = path;
        _lastPath = path;
        // Both undo stacks are cleared because their history belongs to the previous map.
        _world.ReplaceMap(WorldMap.LoadOrCreate(path));
        _undo.Clear();
        _redo.Clear();
        AfterReplace();
        _dirty = false;
        var anchor = Map.Reference;
        // Without a stored anchor, the origin spins keep whatever values they had.
        if (anchor != null)
        {
            _anchorX.Value = anchor.X;
            _anchorY.Value = anchor.Y;
            RebuildOverlay();
        }
        _camera.LookAtTile(new Vector2(Map.StartX, Map.StartY));
        RefreshFiles();
        RefreshTitle();
    }

    /// <summary>Antes de irse a otro mapa, avisa si hay cambios sin guardar: no vale perder el trabajo del borrador o del oficial abierto.</summary>
    void AskSaveThen(Action then)
    {
        // With nothing unsaved, the action runs straight away without a dialog.
        if (!_dirty) { then(); return; }
        Ask("Hay cambios sin guardar en este mapa. ¿Cambiar de mapa sin guardar?", then);
    }

    /// <summary>Crea un borrador con el terreno del calco como punto de partida, desde el origen actual y
    /// del tamaño que se haya puesto, y lo abre.</summary>
    void NewDraft()
    {
        var reference = _overlay.Reference;
        // Without a loaded reference, nothing is created and nothing is reported.
        if (reference == null) return;
        string name = _towns.Selected > 0 ? _towns.GetItemText(_towns.Selected) : "calco";
        // Index 0 of the town list counts as no town. Otherwise the name is lowercased and
        // stripped to letters and digits, so "San Telmo" gives borrador_santelmo.json.
        string town = new(_towns.Selected > 0 ? _towns.GetItemText(_towns.Selected).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray() : "calco".ToCharArray());
        Directory.CreateDirectory(World.DraftsDir);
        string draftPath = Path.Combine(World.DraftsDir, "borrador_" + town + ".json");
        if (File.Exists(draftPath))   // no se pisa sin avisar lo dibujado en un borrador de ese nombre
        {
            // On yes, the file is deleted and NewDraft runs again, this time getting past this
            // check.
            Ask($"Ya hay un borrador {Path.GetFileNameWithoutExtension(draftPath)}: lo dibujado en él se perderá. ¿Sustituirlo?", () => { File.Delete(draftPath); NewDraft(); });
            return;
        }
        // The size comes from the size spins and the anchor from the origin spins, as shown when
        // the action was chosen.
        var map = new WorldMap((int)_width.Value, (int)_height.Value)
        {
            Name = "Borrador " + name,
            Reference = new ReferenceAnchor("realmap/floor7.ref", (int)_anchorX.Value, (int)_anchorY.Value)
        };
        FillFromReference(map, reference, 0);
        // las plantas de debajo y la primera de arriba, si su calco tiene algo
        foreach (int level in new[] { -1, -2, 1 })
        {
            // A level is added only when a reference exists for it and HasContent finds non-empty
            // ground.
            var levelReference = _overlay.ForFloor(level);
            if (levelReference == null || !HasContent(levelReference, map)) continue;
            map.AddLevel(level);
            FillFromReference(map, levelReference, level);
        }
        // el punto de salida: un sitio libre cerca del centro
        var (startX, startY) = map.FreeNear(map.Width / 2, map.Height / 2, (_, _) => true, 0);
        map.StartX = startX;
        map.StartY = startY;
        // The draft is saved before being opened, so OpenFile loads it from disk and starts with a
        // clean undo history.
        map.Save(draftPath);
        OpenFile(draftPath);
        _showRef.ButtonPressed = false;   // el calco hecho terreno no hace falta: al dibujar estorba
        _overlay.Visible = false;
    }

    /// <summary>Suelo y obstáculos del calco en todo el mapa, a partir del desfase de su referencia, saltando las casas.</summary>
    static void FillFromReference(WorldMap map, ReferenceMap reference, int level)
    {
        // The map must already carry a reference anchor; NewDraft sets one before calling this.
        var anchor = map.Reference!;
        for (int y = 0; y < map.Height; y++)
        for (int x = 0; x < map.Width; x++)
        {
            if (map.HouseAt(x, y, level) != null) continue;   // las casas se quedan como están
            // Reference coordinates are the anchor plus the tile, so anchor (100,200) and tile
            // (3,4) read reference (103,204).
            var (ground, obstacle) = reference.At(anchor.X + x, anchor.Y + y);
            // Drop on the surface becomes Tile; on other floors Drop is kept as it is.
            map.SetGround(x, y, ground == Ground.Drop && level == 0 ? Ground.Tile : ground, level);
            map.SetObstacle(x, y, obstacle is Obstacle.Tree or Obstacle.Bush ? Obstacle.None : obstacle, level);  // esos se ponen a mano encima
        }
        // Blocking is rebuilt once, after every tile has been written.
        map.RebuildBlocking();
    }

    /// <summary>Hay algo que copiar si el calco tiene alguna casilla no vacía (mirando una de cada dos).</summary>
    static bool HasContent(ReferenceMap reference, WorldMap map)
    {
        // Only tiles with even x and even y are read, about a quarter of them. The check stops at
        // the first ground that is not Drop, and obstacles are ignored.
        var anchor = map.Reference!;
        for (int y = 0; y < map.Height; y += 2)
        for (int x = 0; x < map.Width; x += 2)
            if (reference.At(anchor.X + x, anchor.Y + y).Item1 != Ground.Drop) return true;
        return false;
    }

    void BuildCursor()
    {
        // el cursor cuelga del mundo
        _cursor = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(1, 0.08f, 1) },
            MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(1, 0.85f, 0.3f, 0.35f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        // As a child of the world, the cursor is placed in the same coordinates as the tiles.
        _world.AddChild(_cursor);
    }

    /// <summary>Casillas que se tocan con el pincel: el cuadrado de <see cref="_brush"/> × <see cref="_brush"/> centrado en el ratón.</summary>
    Rect2I BrushRect(Vector2I center)
    {
        // For brush 5 centred on (10,10) the inset is 2, giving tiles 8 to 12 on each axis; the
        // palette's odd sizes keep the square centred.
        int inset = _brush / 2;
        return new Rect2I(center - new Vector2I(inset, inset), new Vector2I(_brush, _brush));
    }

    void UpdateCursor()
    {
        // A house rectangle being drawn takes priority; otherwise brush tools show the brush
        // square and all other tools a single tile.
        var area = _houseStart != null ? RectBetween(_houseStart.Value, _hover)
                 : _tool.Kind is ToolKind.Ground or ToolKind.Obstacle or ToolKind.Erase
                     ? BrushRect(_hover) : new Rect2I(_hover, Vector2I.One);
        // The cursor is hidden when the hovered tile is off the map.
        _cursor.Visible = Map.InBounds(_hover.X, _hover.Y);
        _cursor.Scale = new Vector3(area.Size.X, 1, area.Size.Y);
        // The unit box is stretched to the area and centred on it. Area (8,8) of size 5 centres at
        // (10.5,10.5), just above the ground.
        _cursor.Position = new Vector3(area.Position.X + area.Size.X / 2f, 0.08f, area.Position.Y + area.Size.Y / 2f);
    }

    static Rect2I RectBetween(Vector2I a, Vector2I b)
    {
        // The rectangle is inclusive of both corners, in any order: a (5,2) and b (3,4) give
        // position (3,2) and size 3×3.
        var p = new Vector2I(Mathf.Min(a.X, b.X), Mathf.Min(a.Y, b.Y));
        var q = new Vector2I(Mathf.Max(a.X, b.X), Mathf.Max(a.Y, b.Y));
        return new Rect2I(p, q - p + Vector2I.One);
    }
}
