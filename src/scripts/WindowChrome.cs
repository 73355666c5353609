using Godot;
using System.Collections.Generic;
using System.Linq;

namespace JuegoMmo;

/// <summary>
/// Chrome de las ventanas del juego: una barra de título con un "—"/"+" que las pliega a solo la barra
/// y recuerda qué ventanas quedaron minimizadas entre sesiones, y un agarradero debajo del cuerpo para
/// cambiarles el alto a mano — independiente para cada ventana.
/// </summary>
public static class WindowChrome
{
    /// <summary>Capa de ventanas flotantes, siempre dentro de la pantalla.</summary>
    public static Control FloatLayer;

    /// <summary>Ancho mínimo de las ventanas flotantes.</summary>
    public const int Width = 224;

    /// <summary>
    /// Barra de título con "–"/"+" para colapsar la ventana a esa barra y "×" que corre `close`.
    /// Doble clic en el título hace lo mismo que "–"; arrastrar el título mueve la ventana.
    /// </summary>
    public static HBoxContainer Header(string id, string title, Control body, System.Action close, string closeTip = "Cerrar")
    {
        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 0);

        var titleLabel = new Label
        {
            Text = title,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Stop,
            MouseDefaultCursorShape = Control.CursorShape.Move,
            TooltipText = "Arrastra para mover la ventana",
        };
        titleLabel.AddThemeFontSizeOverride("font_size", 13);
        titleLabel.AddThemeColorOverride("font_color", new Color(0.9f, 0.8f, 0.55f));
        header.AddChild(titleLabel);

        var min = SmallButton("–", "Minimizar (o doble clic en el título)");
        titleLabel.GuiInput += e =>
        {
            // Doble clic sobre el título: pliega/despliega como el botón de la barra.
            if (e is InputEventMouseButton db && db.ButtonIndex == MouseButton.Left && db.Pressed && db.DoubleClick)
                min.EmitSignal(BaseButton.SignalName.Pressed);
            else if (e is InputEventMouseButton dw && dw.ButtonIndex == MouseButton.Left && dw.Pressed && Window(header) is Control movable)
                WindowDrag.Begin(movable, dw.GlobalPosition);
        };

        // El id de la ventana pasa al control raíz en `Ready`; el agarradero se arma después.
        header.Ready += () =>
        {
            if (Window(header) is Control win)
                win.SetMeta("window_id", id);
            // The body is re-parented after the Ready callback has returned, not during it.
            Callable.From(() => MakeResizable(id, body)).CallDeferred();
        };

        void SetOpen(bool open)
        {
            body.Visible = open;
            min.Text = open ? "–" : "+";
            min.TooltipText = open ? "Minimizar" : "Desplegar";
        }

        SetOpen(!Settings.Current.Minimized.Contains(id));
        min.Pressed += () =>
        {
            SetOpen(!body.Visible);
            // Removing before adding keeps the id in the set at most once.
            Settings.Current.Minimized.Remove(id);
            if (!body.Visible)
                Settings.Current.Minimized.Add(id);
            Settings.Save();
        };
        header.AddChild(min);

        var x = SmallButton("×", closeTip);
        x.Pressed += close;
        header.AddChild(x);

        return header;
    }

    private static void MakeResizable(string id, Control body)
    {
        // Skip if the body is freed, has no Container parent, or is already wrapped, so a repeated
        // Ready never wraps it twice.
        if (!GodotObject.IsInstanceValid(body) || body.GetParent() is not Container parent || parent is ScrollContainer)
            return;
        int index = body.GetIndex();
        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        parent.RemoveChild(body);
        scroll.AddChild(body);
        body.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        parent.AddChild(scroll);
        // The scroll takes the body's old slot, and the grip sits right after it.
        parent.MoveChild(scroll, index);
        var grip = new ResizeGrip { Id = id, Scroll = scroll };
        parent.AddChild(grip);
        parent.MoveChild(grip, index + 1);
        if (Settings.Current.WindowHeights.TryGetValue(id, out int h))
            grip.SetHeight(h);
        // Minimizada, el agarradero se va con el cuerpo.
        body.VisibilityChanged += () => { scroll.Visible = grip.Visible = body.Visible; };
        // Match the current state, because SetOpen may already have hidden the body.
        scroll.Visible = grip.Visible = body.Visible;
    }

    /// <summary>La ventana entera (la tarjeta) de la que cuelga la cabecera, o null.</summary>
    private static Control Window(Node header)
    {
        for (Node n = header.GetParent(); n != null; n = n.GetParent())
            if (n is PanelContainer p)
                return p;
        return null;
    }

    /// <summary>La ventana queda donde pidas, siempre dentro de la pantalla.</summary>
    internal static void Place(Control win, Vector2 at)
    {
        var vp = win.GetViewportRect().Size;
        win.Position = new Vector2(
            Mathf.Clamp(at.X, 0, Mathf.Max(0, vp.X - win.Size.X)),
            Mathf.Clamp(at.Y, 0, Mathf.Max(0, vp.Y - 40)));
    }

    /// <summary>
    /// Engancha una ventana a la capa flotante: ancho mínimo y colocación automática la primera vez que
    /// se abre.
    /// </summary>
    public static void Manage(Control win)
    {
        win.CustomMinimumSize = new Vector2(Mathf.Max(win.CustomMinimumSize.X, Width), win.CustomMinimumSize.Y);
        // La ventana se arma escondida, se espera un momento de layout y recién entonces se acomoda
        // y se muestra.
        void Arrange()
        {
            if (!win.Visible || win.HasMeta("placed") || !win.IsInsideTree())
                return;
            win.SetMeta("placed", true);
            // The window stays transparent for the 0.08 s layout wait. The "placed" meta keeps
            // later show and hide cycles from placing it again.
            win.Modulate = new Color(win.Modulate, 0);
            win.GetTree().CreateTimer(0.08).Timeout += () =>
            {
                if (!GodotObject.IsInstanceValid(win))
                    return;
                win.ResetSize();
                string id = win.HasMeta("window_id") ? win.GetMeta("window_id").AsString() : "";
                // A saved (0,0) counts as no position, and the automatic spot is used instead.
                if (Settings.Current.FloatingWindows.TryGetValue(id, out var pos) && pos.Length == 2 && (pos[0] != 0 || pos[1] != 0))
                    Place(win, new Vector2(pos[0], pos[1]));
                else
                    Place(win, FreeSpot(win));
                // Only windows marked "positioned" are avoided by FreeSpot and saved by
                // SaveLayout, so half-laid-out windows never count.
                win.SetMeta("positioned", true);
                win.Modulate = new Color(win.Modulate, 1);
                if (OS.GetCmdlineUserArgs().Contains("--winlog"))
                    GD.Print($"[ventana] {id} tamaño {win.Size} en {win.Position}");
            };
        }
        win.VisibilityChanged += Arrange;
        // Keep the size fitted whenever the content's minimum changes.
        win.MinimumSizeChanged += () => { if (win.IsInsideTree()) win.ResetSize(); };
        if (win.IsNodeReady())
            Arrange();
        else
            win.Ready += Arrange;
    }

    private static Vector2 FreeSpot(Control win)
    {
        var vp = win.GetViewportRect().Size;
        // Never smaller than Width by 60, with a 4 px gap around the others.
        var size = Needed(win).Max(new Vector2(Width, 60));
        var placed = FloatLayer?.GetChildren().OfType<Control>()
            .Where(c => c != win && c.Visible && c.HasMeta("positioned"))
            .Select(c => new Rect2(c.Position, Needed(c)).Grow(4))
            .ToList() ?? new List<Rect2>();
        float floor = vp.Y - 126; // sobre la hotbar

        // Primero en columnas A LA IZQUIERDA del tope derecho, apiladas desde arriba (una columna nueva
        // antes que una superposición); solo si no cabe más, escalonada.
        for (int col = 0; ; col++)
        {
            // Columns run leftwards from a 12 px right margin with 8 px between them, and stop
            // left of 30% of the width. With 1280 wide and 224 per column, x is 1044, 812, 580 and
            // 348, and then 116 ends the search.
            float x = vp.X - 12 - size.X - col * (size.X + 8);
            if (x < vp.X * 0.3f)
                break;
            float y0 = col == 0 ? Hud.SidebarHeader + 8 : 34;
            // Step down 12 px at a time while the whole window stays above the floor.
            for (float y = y0; y + size.Y <= floor; y += 12)
            {
                if (!placed.Any(o => o.Intersects(new Rect2(x, y, size.X, size.Y))))
                    return new Vector2(x, y);
            }
        }
        // No cabe nada sin tapar: escalonada desde el tope derecho.
        return new Vector2(vp.X - 12 - size.X - (30 * placed.Count) % 300, 34 + (30 * placed.Count) % 300);
    }

    /// <summary>Guarda las posiciones de todas las ventanas flotantes al terminar un arrastre.</summary>
    internal static void SaveLayout()
    {
        if (FloatLayer == null)
            return;
        foreach (var c in FloatLayer.GetChildren().OfType<Control>().Where(c => c.HasMeta("window_id") && c.HasMeta("positioned")))
            Settings.Current.FloatingWindows[c.GetMeta("window_id").AsString()] = new[] { (int)c.Position.X, (int)c.Position.Y };
        Settings.Save();
    }

    /// <summary>True si el puntero está sobre una ventana flotante (no sobre la escena de atrás).</summary>
    public static bool OverFloating(Vector2 p)
    {
        return FloatLayer != null && FloatLayer.GetChildren().OfType<Control>().Any(c => c.Visible && c.GetGlobalRect().HasPoint(p));
    }

    /// <summary>La etiqueta del título de una ventana ya armada (para reponer el texto al refrescar).</summary>
    public static Label Title(HBoxContainer header) => (Label)header.GetChild(0);

    private static Button SmallButton(string text, string tip)
    {
        var b = new Button { Text = text, Flat = true, FocusMode = Control.FocusModeEnum.None, TooltipText = tip, CustomMinimumSize = new Vector2(20, 0) };
        b.AddThemeFontSizeOverride("font_size", 12);
        return b;
    }

    /// <summary>
    /// Lo que la ventana pide de verdad: el mayor entre su tamaño actual y su mínimo combinado.
    /// </summary>
    internal static Vector2 Needed(Control c) => c.Size.Max(c.GetCombinedMinimumSize());
}
