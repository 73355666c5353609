/*
 * Builds a help panel entirely in code: a fixed table of control tips becomes labeled rows in a
 * two-column grid, with a title and intro text above and two buttons below. The panel starts
 * hidden and is shown only through Toggle. Each time Toggle opens it, the panel is resized to fit
 * its content and placed slightly up and left of the viewport center. The play button only hides
 * the panel, while the other button hides it and hands over to the welcome window if one exists.
 */
using Godot;

namespace JuegoMmo;

/// <summary>Cartel de bienvenida y guía de controles, construido por código. Se abre la
/// primera vez que entras y desde el botón «Ayuda».</summary>
public partial class HelpPanel : PanelContainer
{
    /// <summary>
    /// Each entry is one section: a title followed by its (keys, description) pairs. Sections fill
    /// the two-column grid in array order, so these four make two rows of two, and a fifth would
    /// start a third row on the left.
    /// </summary>
    static readonly (string Title, (string Keys, string Does)[] Rows)[] Sections =
    {
        ("Moverte y luchar", new[]
        {
            ("Flechas · clic en el suelo", "Andar (también clic en el minimapa)"),
            ("Teclado numérico · 2 flechas", "Andar en diagonal (más lento, sirve para colocarse)"),
            ("Enter sin texto", "Chat desactivado: WASD andan y Q E Z C en diagonal"),
            ("Ctrl o Cmd + flecha", "Girarte sin moverte"),
            ("Clic derecho", "Atacar a un monstruo"),
            ("Espacio · Esc", "Atacar al más cercano · Dejar de atacar"),
            ("V (mantener)", "Hablar por voz: te oyen los que están cerca"),
        }),
        ("Botín y objetos", new[]
        {
            ("Clic derecho", "Abrir unos restos o coger un objeto del suelo"),
            ("Clic en la mochila", "Equipar · Clic derecho: vender junto a un mercader"),
            ("Arrastrar", "Tirar un objeto o empujarlo por el suelo"),
            ("Clic en la comida", "Comer: con hambre no recuperas vida (barra naranja)"),
            ("Clic derecho en un pozo", "Beber agua fresca"),
            ("Clic derecho en un mueble", "Registrar armarios, barriles, cajas y estanterías"),
            ("Clic derecho en una roca", "Picar piedra (con un pico de la tienda)"),
            ("Quieto en una silla", "Te sientas"),
            ("Mayús + clic", "Mirar qué es algo"),
        }),
        ("Hablar", new[]
        {
            ("Escribe «hola»", "Junto a un NPC para empezar a hablar"),
            ("Palabras azules", "Clic en ellas para preguntar · «misión» para pedir trabajo"),
            ("! y ?", "Ese NPC tiene una misión para ti · espera tu entrega"),
        }),
        ("Barra y ventanas", new[]
        {
            ("F1", "Poción de vida"),
            ("F2 · F5 · F6", "Hechizos (también escribiendo sus palabras)"),
            ("F3 · F4", "Mochila · Habilidades"),
        }),
    };

    public override void _Ready()
    {
        Visible = false;
        // Stop makes the panel consume mouse events, so clicks on it do not fall through to nodes
        // behind it.
        MouseFilter = Control.MouseFilterEnum.Stop;
        AnchorLeft = AnchorTop = AnchorRight = AnchorBottom = 0.5f;
        CustomMinimumSize = new Vector2(560, 0);
        // Uses the shared "panel" box from UiKit when that call returns one; the StyleBoxFlat
        // below is used only when it yields null.
        AddThemeStyleboxOverride("panel", UiKit.Box("panel", 0.8f, 0f) ?? new StyleBoxFlat
        {
            BgColor = new Color(0.07f, 0.065f, 0.08f, 0.96f),
            BorderColor = new Color(0.37f, 0.85f, 1f, 0.8f),
            BorderWidthTop = 2, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
            CornerRadiusTopLeft = 8, CornerRadiusTopRight = 8,
            CornerRadiusBottomLeft = 8, CornerRadiusBottomRight = 8,
            ContentMarginLeft = 22, ContentMarginRight = 22, ContentMarginTop = 16, ContentMarginBottom = 16,
            ShadowColor = new Color(0f, 0f, 0f, 0.6f), ShadowSize = 16,
        });
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 10);
        AddChild(box);

        box.AddChild(Text("Bienvenido a Elderfalls", 22, new Color(0.37f, 0.85f, 1f)));
        box.AddChild(Text("Despiertas en una cápsula, sin recuerdos. Habla con Lira, caza, mejora tu equipo y descubre qué es el Nexo. A nivel 8, el Oráculo te dará tu camino.", 13, new Color(0.8f, 0.78f, 0.75f), wrap: true));

        var grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", 24);
        grid.AddThemeConstantOverride("v_separation", 12);
        box.AddChild(grid);
        foreach (var (title, rows) in Sections)
        {
            // Width check: 92 for the keys column, plus 8 of row separation, plus 150 for the
            // wrapped description gives 250, which matches this minimum, so the section columns
            // line up.
            var sec = new VBoxContainer { CustomMinimumSize = new Vector2(250, 0) };
            sec.AddThemeConstantOverride("separation", 3);
            sec.AddChild(Text(title, 13, new Color(1f, 0.85f, 0.4f)));
            foreach (var (keys, does) in rows)
            {
                var row = new HBoxContainer();
                row.AddThemeConstantOverride("separation", 8);
                var k = Text(keys, 11, Colors.White);
                k.CustomMinimumSize = new Vector2(92, 0);
                row.AddChild(k);
                // The description wraps at 150 wide, so a long entry grows downward instead of
                // widening its column.
                row.AddChild(Text(does, 11, new Color(0.7f, 0.68f, 0.66f), wrap: true, width: 150));
                sec.AddChild(row);
            }

            grid.AddChild(sec);
        }

        // FocusMode None on both buttons means clicking them never gives them keyboard focus.
        var welcome = new Button { Text = "Ver la bienvenida otra vez", Flat = true, FocusMode = Control.FocusModeEnum.None, SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter };
        welcome.AddThemeFontSizeOverride("font_size", 12);
        // The help panel is closed before the welcome window opens. If WelcomeWindow.Instance is
        // null, the click only closes this panel.
        welcome.Pressed += () => { Visible = false; WelcomeWindow.Instance?.Open(); };
        box.AddChild(welcome);

        var play = new Button { Text = "¡A jugar!", FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(160, 36), SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter };
        play.AddThemeFontSizeOverride("font_size", 15);
        play.AddThemeStyleboxOverride("normal", new StyleBoxFlat { BgColor = new Color(0.12f, 0.45f, 0.55f), CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6 });
        play.AddThemeStyleboxOverride("hover", new StyleBoxFlat { BgColor = new Color(0.16f, 0.58f, 0.7f), CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6 });
        play.Pressed += () => Visible = false;
        box.AddChild(play);

        box.AddChild(Text("Puedes volver a ver esto con el botón «Ayuda».", 10, new Color(0.5f, 0.5f, 0.5f)));
    }

    public void Toggle()
    {
        Visible = !Visible;
        // Hiding needs no layout work; only the opening path recomputes size and position.
        if (!Visible) return;
        // Reposiciona por si cambió el tamaño de la ventana desde la última vez.
        ResetSize();
        // ResetSize first shrinks the panel back to its minimum content size, so Size is current
        // here. For example, a 1280×720 viewport and a 560×500 panel give a centered position of
        // (360, 110), and the fixed shift of (118, 40) moves it to (242, 70).
        Position = (GetViewportRect().Size - Size) / 2 - new Vector2(118, 40);
    }

    /// <summary>
    /// Each label gets its own font size and color overrides. Only wrapped labels receive a minimum
    /// width. That width defaults to 510, which the intro text uses, while the grid rows pass 150.
    /// </summary>
    static Label Text(string text, int size, Color color, bool wrap = false, float width = 510)
    {
        var label = new Label { Text = text };
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", color);
        if (wrap)
        {
            label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            label.CustomMinimumSize = new Vector2(width, 0);
        }
        return label;
    }
}
