/*
 * Runs the map editor's model library and the reference-map controls. Town selection and the
 * anchor spin boxes set `Map.Reference` and redraw the overlay, and the reference can be copied
 * into a draft floor. The catalog JSON fills `_catalog`, and `FilterLibrary` turns the search and
 * filter settings into `_shown` and the icon rows. It also queues thumbnails, which `ThumbProcess`
 * renders one at a time from `LibraryProcess`. Picking a catalog item or an existing prop makes it
 * the paint tool, shows a preview and drives the hover ghost. Key handling edits the selected prop
 * through `EditSelected`, which records undo first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;
using Godot;

namespace JuegoMmo.Editor;

public partial class MapEditor : Control
{
    private void SelectTown(long index)
    {
        // Item 0 of the town list is not a town, so it and a missing reference are ignored.
        if (_overlay.Reference == null || index <= 0) return;
        var name = _towns.GetItemText((int)index);
        var t = _overlay.Reference.Towns.First(t => t.Name == name);
        // The anchor is set so that the town sits at the map centre. For a town at (500, 300) on a
        // 64×48 map, the anchor becomes (468, 276).
        _anchorX.Value = t.X - (int)_width.Value / 2;
        _anchorY.Value = t.Y - (int)_height.Value / 2;
        ApplyAnchor();
        _camera.LookAtTile(new Vector2(Map.Width / 2f, Map.Height / 2f));
    }

    private void ApplyAnchor()
    {
        // The reference file is fixed, and only the anchor offset comes from the spin boxes.
        Map.Reference = new ReferenceAnchor(
            "realmap/floor7.ref", (int)_anchorX.Value, (int)_anchorY.Value);
        _dirty = true;
        RefreshTitle();
        RebuildOverlay();
    }

    private void RebuildOverlay()
    {
        if (_overlay.Reference == null)
        {
            // With no reference loaded, the overlay is rebuilt with zero size.
            _overlay.Rebuild(Vector2I.Zero, Vector2I.Zero);
            return;
        }
        // When the map has no anchor yet, a temporary one is built from the spin boxes, but it is
        // not saved to the map.
        var anchor = Map.Reference ?? new ReferenceAnchor(
            "realmap/floor7.ref", (int)_anchorX.Value, (int)_anchorY.Value);
        _overlay.Rebuild(new Vector2I(Map.Width, Map.Height), new Vector2I(anchor.X, anchor.Y));
    }

    private void CopyFromReference()
    {
        var reference = _overlay.Reference;
        // This only runs on a draft map that has a reference loaded. The anchor and the floor
        // level are created on demand before filling.
        if (reference == null || !IsDraft) return;
        if (Map.Reference == null) ApplyAnchor();
        if (!Map.HasLevel(_floor)) Map.AddLevel(_floor);
        // Undo is recorded before the fill so that the whole copy can be undone in one step.
        PushUndo();
        FillFromReference(Map, reference, _floor);
        _world.ReplaceMap(Map);
        _showRef.ButtonPressed = false;
        _overlay.Visible = false;
        _dirty = true;
        RefreshTitle();
    }

    // ---------------------------------------------------------------
    // Biblioteca de modelos
    // ---------------------------------------------------------------

    private void LoadCatalog()
    {
        var path = Path.Combine(GameData.FindDataDir(GamePaths.Root), "catalogo_modelos.json");
        // A missing catalog file leaves the library empty.
        if (!File.Exists(path)) return;
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        // The root must be an array. Each entry needs kit, pack, model, name, cat and scale,
        // because `GetProperty` throws if any of them is absent.
        foreach (var e in doc.RootElement.EnumerateArray())
            _catalog.Add(new CatalogItem(
                e.GetProperty("kit").GetString()!, e.GetProperty("pack").GetString()!,
                e.GetProperty("model").GetString()!, e.GetProperty("name").GetString()!,
                e.GetProperty("cat").GetString()!, (float)e.GetProperty("scale").GetDouble()));
    }

    private void BuildLibrary()
    {
        LoadCatalog();
        var panel = Panel(new Rect2(-372, 308, 364, 0), 1, 0, 1, 1);
        panel.OffsetBottom = -36;
        var box = new VBoxContainer();
        box.SetAnchorsPreset(LayoutPreset.FullRect);
        box.OffsetLeft = 8; box.OffsetTop = 6; box.OffsetRight = -8; box.OffsetBottom = -6;
        panel.AddChild(box);

        var title = new Label { Text = $"Biblioteca ({_catalog.Count} modelos)" };
        title.AddThemeColorOverride("font_color", Gold);
        box.AddChild(title);
        _search = new LineEdit
        {
            PlaceholderText = "Buscar: barrel, torch, tree, pumpkin…", ClearButtonEnabled = true
        };
        _search.TextChanged += _ => FilterLibrary();
        box.AddChild(_search);

        var row = new HBoxContainer();
        _packFilter = new OptionButton
            { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, FitToLongestItem = false };
        _packFilter.AddItem("Todos los packs");
        // Packs are listed in catalog order and categories in sorted order. In both lists item 0
        // means "all", which `FilterLibrary` relies on by testing `Selected > 0`.
        foreach (var p in _catalog.Select(c => c.Pack).Distinct()) _packFilter.AddItem(p);
        _packFilter.ItemSelected += _ => FilterLibrary();
        _catFilter = new OptionButton
            { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, FitToLongestItem = false };
        _catFilter.AddItem("Todas las categorías");
        foreach (var c in _catalog.Select(c => c.Cat).Distinct().OrderBy(c => c))
            _catFilter.AddItem(c);
        _catFilter.ItemSelected += _ => FilterLibrary();
        row.AddChild(_packFilter);
        row.AddChild(_catFilter);
        box.AddChild(row);

        // Preview 3D del modelo seleccionado en un SubViewport propio
        var previewBox = new SubViewportContainer
        {
            CustomMinimumSize = new Vector2(0, 110), Stretch = true
        };
        // The preview has its own World3D, so its model, light and camera stay out of the edited
        // scene.
        _previewVp = new SubViewport { OwnWorld3D = true, TransparentBg = false, Size = new Vector2I(348, 110),
            RenderTargetUpdateMode = SubViewport.UpdateMode.WhenVisible };
        previewBox.AddChild(_previewVp);
        _previewVp.AddChild(new WorldEnvironment { Environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.12f, 0.11f, 0.10f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.75f, 0.72f, 0.68f), AmbientLightEnergy = 0.9f
        } });
        _previewVp.AddChild(new DirectionalLight3D
        {
            RotationDegrees = new Vector3(-50, 35, 0), LightEnergy = 1.2f
        });
        _previewRoot = new Node3D();
        _previewVp.AddChild(_previewRoot);
        _previewVp.AddChild(new Camera3D
        {
            Position = new Vector3(0, 1.1f, 2.6f), RotationDegrees = new Vector3(-18, 0, 0),
            Current = true, Fov = 40
        });
        box.AddChild(previewBox);

        _libInfo = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _libInfo.AddThemeFontSizeOverride("font_size", 12);
        box.AddChild(_libInfo);

        _libList = new ItemList
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            SelectMode = ItemList.SelectModeEnum.Single,
            MaxColumns = 0,
            IconMode = ItemList.IconModeEnum.Top,
            FixedIconSize = new Vector2I(56, 56),
            FixedColumnWidth = 60,
            SameColumnWidth = true
        };
        _libList.AddThemeFontSizeOverride("font_size", 1);
        // Row i maps straight to `_shown[i]`, because `FilterLibrary` adds rows in `_shown` order
        // starting at 0.
        _libList.ItemSelected += i => PickCatalog(_shown[(int)i]);
        box.AddChild(_libList);

        var tip = new Label {
            Text = "Q girar · Mayús+Q 90° · +/− escala\nSeleccionar (V): Supr borra · Ctrl+flechas mueve",
            AutowrapMode = TextServer.AutowrapMode.WordSmart
        };
        tip.AddThemeFontSizeOverride("font_size", 11);
        tip.AddThemeColorOverride("font_color", new Color(0.8f, 0.78f, 0.7f));
        box.AddChild(tip);

        // Marcador de selección (caja translúcida)
        _selBox = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(1.05f, 0.06f, 1.05f) },
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.35f, 0.85f, 1f, 0.45f),
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Visible = false
        };
        // The selection marker lives in the edited world, and `LibraryProcess` moves it each
        // frame.
        _world.AddChild(_selBox);

        FilterLibrary();
    }

    private void FilterLibrary()
    {
        var query = _search.Text.Trim().ToLowerInvariant();
        var pack = _packFilter.Selected > 0 ? _packFilter.GetItemText(_packFilter.Selected) : "";
        var cat = _catFilter.Selected > 0 ? _catFilter.GetItemText(_catFilter.Selected) : "";
        // Every word must appear in the name, model or pack, ignoring case. An empty query has no
        // words, so every item passes.
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        _shown = _catalog.Where(c =>
            (pack == "" || c.Pack == pack) && (cat == "" || c.Cat == cat)
            && words.All(w => c.Name.ToLowerInvariant().Contains(w)
                           || c.Model.ToLowerInvariant().Contains(w)
                           || c.Pack.ToLowerInvariant().Contains(w))).ToList();
        _libList.Clear();
        // Old thumbnail jobs are dropped, since their row numbers no longer match the new list.
        _thumbQueue.Clear();
        // Only the first 1500 matches get rows. The count shown below still reports every match.
        var shownCount = Math.Min(_shown.Count, 1500);   // tope de icono: se puede afinar la búsqueda
        for (var i = 0; i < shownCount; i++)
        {
            var c = _shown[i];
            var key = c.Kit + "/" + c.Model;
            var idx = _libList.AddItem("",
                _thumbs.GetValueOrDefault(key) ?? Placeholder());
            _libList.SetItemTooltip(idx, $"{c.Name}\n{c.Pack} · {c.Cat} · escala {c.Scale:0.##}");
            // Cached thumbnails are shown at once. The other rows show the placeholder and queue
            // (row, item) for rendering.
            if (!_thumbs.ContainsKey(key)) _thumbQueue.Enqueue((i, c));
        }
        _libInfo.Text = _shown.Count > 1500
            ? $"{_shown.Count} resultados (se muestran 1500: afina la búsqueda)"
            : $"{_shown.Count} resultados";
    }

    private static Texture2D Placeholder()
    {
        // One shared 56×56 placeholder texture is built on the first call.
        if (_placeholder != null) return _placeholder;
        var img = Image.CreateEmpty(56, 56, false, Image.Format.Rgba8);
        img.Fill(new Color(0.18f, 0.16f, 0.14f));
        return _placeholder = ImageTexture.CreateFromImage(img);
    }

    // --- Renderizado de miniaturas: un modelo por captura, de uno en uno y de fondo. ---

    private void EnsureThumbStudio()
    {
        if (_thumbVp != null) return;
        // The studio is built once. Its rendering stays disabled until a model is loaded for
        // capture.
        _thumbVp = new SubViewport { Size = new Vector2I(96, 96),
            OwnWorld3D = true, TransparentBg = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled };
        AddChild(_thumbVp);
        _thumbVp.AddChild(new WorldEnvironment { Environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.ClearColor,
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.8f, 0.78f, 0.75f), AmbientLightEnergy = 1f
        } });
        _thumbVp.AddChild(new DirectionalLight3D
        {
            RotationDegrees = new Vector3(-45, 35, 0), LightEnergy = 1.3f
        });
        _thumbVp.AddChild(new Camera3D
        {
            Position = new Vector3(1.5f, 1.4f, 1.5f), RotationDegrees = new Vector3(-30, 45, 0),
            Projection = Camera3D.ProjectionType.Orthogonal, Size = 1.9f, Current = true
        });
    }

    /// <summary>
    /// Each call does at most one capture and one job start, so the thumbnails spread over many
    /// frames.
    /// </summary>
    private void ThumbProcess()
    {
        EnsureThumbStudio();
        // 1. Si hay un modelo desplegado en el plató y ya se ha dibujado, se captura
        if (_thumbPending is { } pending)
        {
            // With `_thumbWait` set to 2, the next two calls only count down, and the third call
            // captures the image.
            if (_thumbWait-- > 0) return;
            var tex = ImageTexture.CreateFromImage(_thumbVp.GetTexture().GetImage());
            var key = pending.Item.Kit + "/" + pending.Item.Model;
            _thumbs[key] = tex;
            // Before the icon is set, the row is checked against the current list, because the
            // list may have been refiltered since the job was queued. The texture is cached either
            // way.
            if (pending.Row < _libList.ItemCount && pending.Row < _shown.Count
                && _shown[pending.Row] == pending.Item)
                _libList.SetItemIcon(pending.Row, tex);
            _thumbModel?.QueueFree();
            _thumbModel = null;
            _thumbPending = null;
            _thumbVp.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
        }
        if (_thumbQueue.Count == 0) return;   // todas listas
        var (row, c) = _thumbQueue.Dequeue();
        var queuedKey = c.Kit + "/" + c.Model;
        // A model that has already been rendered, perhaps from a duplicate row, only gets its icon
        // set.
        if (_thumbs.TryGetValue(queuedKey, out var ready))
        {
            if (row < _libList.ItemCount) _libList.SetItemIcon(row, ready);
            return;
        }
        try
        {
            var path = ModelLibrary.PathFor(c.Kit, c.Model);
            var box = ModelAabb(path);
            var maxSize = Mathf.Max(box.Size.Y, Mathf.Max(box.Size.X, box.Size.Z));
            // The largest side is scaled to 1.4 units, and the 0.05 floor keeps tiny or empty
            // models from blowing up. For example, a 2-unit-tall model gets scale 0.7 and is
            // lowered by 0.7.
            var scale = 1.4f / Mathf.Max(0.05f, maxSize);   // cabe en la miniatura
            _thumbModel = ModelLibrary.CreateNode(path,
                new Vector3(0, -box.Size.Y * scale * 0.5f, 0), scale, 0);
            _thumbVp.AddChild(_thumbModel);
            _thumbVp.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
            _thumbPending = (row, c);
            _thumbWait = 2;   // dos frames para que la captura esté lista
        }
        catch { _thumbs[queuedKey] = Placeholder(); }
    }

    private void PickCatalog(CatalogItem c)
    {
        // The catalog scale becomes the current placement scale, which +/− then adjusts.
        _propScale = c.Scale;
        SelectTool(new ToolDef(c.Name, ToolKind.Prop, c.Model, c.Scale, c.Kit));
        ShowPreview(c.Kit, c.Model);
        _libInfo.Text = $"{c.Name}\n{c.Pack} · {c.Cat} · escala {_propScale:0.##}";
        UpdateCursor();
    }

    private void ShowPreview(string kit, string model)
    {
        _previewModel?.QueueFree();
        _previewModel = null;
        var path = ModelLibrary.PathFor(kit, model);
        try
        {
            // Escala para que quepa en la vista previa
            var height = Mathf.Max(0.2f, ModelLibrary.Height(path));
            var box = ModelAabb(path);
            // The fit uses the larger of `ModelLibrary.Height` (at least 0.2) and the box's X and
            // Z sizes, scaled to 1.6 units.
            var maxSize = Mathf.Max(height, Mathf.Max(box.Size.X, box.Size.Z));
            var scale = 1.6f / Mathf.Max(0.05f, maxSize);
            _previewModel = ModelLibrary.CreateNode(path,
                new Vector3(0, -0.55f, 0), scale, 0);
            _previewRoot.AddChild(_previewModel);
        }
        catch (Exception ex) { _libInfo.Text = "No se pudo cargar: " + ex.Message; }
    }

    private static Aabb ModelAabb(string path)
    {
        Aabb? box = null;
        foreach (var part in ModelLibrary.Parts(path))
        {
            // Each part's mesh bounds are moved into model space by the part's local transform
            // before they are merged. A model with no parts returns a unit box at the origin.
            var b = part.Local * part.Mesh.GetAabb();
            box = box == null ? b : box.Value.Merge(b);
        }
        return box ?? new Aabb(Vector3.Zero, Vector3.One);
    }

    // ---------------------------------------------------------------
    // Vista previa, giro y selección de props
    // ---------------------------------------------------------------

    private void LibraryProcess(double delta)
    {
        // The preview turns at 0.7 rad/s whatever the frame rate, because the turn is scaled by
        // the frame delta.
        _previewModel?.RotateY((float)delta * 0.7f);
        ThumbProcess();
        UpdateGhost();
        // Marcador del prop seleccionado
        if (_selected >= 0 && _selected < Map.Props.Count)
        {
            var p = Map.Props[_selected];
            // The marker is shown only when the selected prop is on the floor being edited.
            _selBox.Visible = p.Level == _floor;
            _selBox.Position = new Vector3(p.X + 0.5f, 0.05f, p.Y + 0.5f);
        }
        else _selBox.Visible = false;
    }

    private void UpdateGhost()
    {
        var active = _tool.Kind == ToolKind.Prop && Map.InBounds(_hover.X, _hover.Y);
        // The ghost model is rebuilt only when the tool's kit/model changes. Hovering outside the
        // map or using a non-prop tool gives an empty key, which removes the ghost.
        var key = active ? _tool.Kit + "/" + _tool.Arg : "";
        if (key != _ghostKey)
        {
            _ghost?.QueueFree();
            _ghost = null;
            _ghostKey = key;
            if (active)
                try
                {
                    _ghost = ModelLibrary.CreateNode(ModelLibrary.PathFor(_tool.Kit, _tool.Arg),
                        Vector3.Zero, 1f, 0f);
                    // Only direct children are made translucent and shadowless.
                    foreach (var mesh in _ghost.GetChildren(false).OfType<GeometryInstance3D>())
                    {
                        mesh.Transparency = 0.35f;
                        mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                    }
                    _world.AddChild(_ghost);
                }
                catch { _ghost = null; }
        }
        if (_ghost == null) return;
        _ghost.Visible = active;
        _ghost.Transform = ModelLibrary.Placement(
            new Vector3(_hover.X + 0.5f, 0, _hover.Y + 0.5f), _propScale, _rotation);
    }

    private bool LibraryKey(InputEventKey key)
    {
        // Meta counts as Ctrl. A true return means the key was handled.
        var ctrl = key.CtrlPressed || key.MetaPressed;
        // Q: gira 15° alrededor del suelo (Mayús+Q, 90°). Si hay selección, el
        // giro se aplica a lo seleccionado.
        if (key.Keycode == Key.Q)
        {
            var step = key.ShiftPressed ? 90f : 15f;
            // With a prop selected, Q turns that prop. Otherwise it turns the placement rotation.
            // `% 360` keeps the angle between 0 and 360.
            if (EditSelected(p => p with { Rot = (p.Rot + step) % 360 })) return true;
            _rotation = (_rotation + step) % 360;
            return true;
        }
        if (key.Keycode is Key.Plus or Key.Equal or Key.KpAdd
            || key.Keycode is Key.Minus or Key.KpSubtract)
        {
            // Each press multiplies the scale by 1.1 or divides it by 1.1, with a floor of 0.05.
            // For example, 1 becomes 1.1 and then 1.21.
            var f = key.Keycode is Key.Minus or Key.KpSubtract ? 1 / 1.1f : 1.1f;
            if (EditSelected(p => p with { Scale = Mathf.Max(0.05f, p.Scale * f) })) return true;
            _propScale = Mathf.Max(0.05f, _propScale * f);
            if (_tool.Kind == ToolKind.Prop) _tool = _tool with { Scale = _propScale };
            _libInfo.Text = $"{_tool.Label} · escala {_propScale:0.##}";
            return true;
        }
        // V: modo seleccionar
        if (key.Keycode == Key.V)
        {
            SelectTool(new ToolDef("Seleccionar", ToolKind.Select, "", 1, "tripo"));
            return true;
        }
        // Resto: solo con una selección activa
        if (_selected < 0 || _selected >= Map.Props.Count) return false;
        if (key.Keycode is Key.Delete or Key.Backspace)
        {
            // Undo is recorded before removal, and only the removed prop's tile is redrawn.
            PushUndo();
            var removed = Map.Props[_selected];
            Map.Props.RemoveAt(_selected);
            _selected = -1;
            CommitChanges(new Rect2I(removed.X, removed.Y, 1, 1));
            return true;
        }
        // Ctrl+flechas: mueve la pieza 1 casilla (Alt+flechas: desplaza 0,1 dentro de la casilla;
        // Alt+RePág/AvPág: sube o baja la pieza)
        var dir = key.Keycode switch
        {
            Key.Left => new Vector2I(-1, 0), Key.Right => new Vector2I(1, 0),
            Key.Up => new Vector2I(0, -1), Key.Down => new Vector2I(0, 1),
            _ => Vector2I.Zero
        };
        // Ctrl moves the prop by whole tiles, Alt nudges its offset by 0.1, and
        // Alt+PageUp/PageDown changes its lift, which never drops below 0.
        if (dir != Vector2I.Zero && ctrl) return EditSelected(p =>
            p with { X = p.X + dir.X, Y = p.Y + dir.Y });
        if (dir != Vector2I.Zero && key.AltPressed) return EditSelected(p =>
            p with { Ox = p.Ox + dir.X * 0.1f, Oy = p.Oy + dir.Y * 0.1f });
        if (key.AltPressed && key.Keycode is Key.Pageup or Key.Pagedown) return EditSelected(p =>
            p with { Lift = Mathf.Max(0, p.Lift + (key.Keycode == Key.Pageup ? 0.1f : -0.1f)) });
        return false;
    }

    /// <summary>Aplica un cambio al prop seleccionado, con deshacer y repintado.</summary>
    private bool EditSelected(Func<PropDef, PropDef> change)
    {
        if (_selected < 0 || _selected >= Map.Props.Count) return false;
        // Undo is recorded even when the change leaves the prop as it was.
        PushUndo();
        var before = Map.Props[_selected];
        var after = change(before);
        Map.Props[_selected] = after;
        // The redraw rect covers both the old and the new tile. A move from (3,4) to (4,4) gives
        // the rect (3,4,2,1).
        var rect = new Rect2I(Mathf.Min(before.X, after.X), Mathf.Min(before.Y, after.Y),
            Mathf.Abs(before.X - after.X) + 1, Mathf.Abs(before.Y - after.Y) + 1);
        CommitChanges(rect);
        _status.Text = $"{after.Model} · ({after.X},{after.Y}) · giro {after.Rot:0}° · escala {after.Scale:0.##}";
        return true;
    }

    private void SelectAt(Vector2I tile)
    {
        // When props overlap on a tile, the one added last is selected. A miss sets -1 and leaves
        // the status text unchanged.
        _selected = Map.Props.FindLastIndex(p => p.X == tile.X && p.Y == tile.Y && p.Level == _floor);
        if (_selected >= 0)
        {
            var p = Map.Props[_selected];
            _status.Text = $"Seleccionado: {p.Model} ({p.Kit}) · giro {p.Rot:0}° · escala {p.Scale:0.##} — Q gira, +/− escala, Ctrl+flechas mueve, Supr borra";
        }
    }

    /// <summary>Pasa a modo pintura con la pieza que hay en la casilla.</summary>
    private bool PickProp(Vector2I tile)
    {
        // Acts as an eyedropper: the paint tool takes this prop's model, kit, scale and rotation.
        // On an empty tile it returns false and nothing changes.
        var p = Map.Props.LastOrDefault(p => p.X == tile.X && p.Y == tile.Y && p.Level == _floor);
        if (p == null) return false;
        _propScale = p.Scale;
        _rotation = p.Rot;
        SelectTool(new ToolDef(p.Model, ToolKind.Prop, p.Model, p.Scale, p.Kit));
        ShowPreview(p.Kit, p.Model);
        _libInfo.Text = $"{p.Model} · escala {p.Scale:0.##}";
        return true;
    }
}
