using System;
using System.Collections.Generic;
using Godot;

namespace JuegoMmo;

// Barra de botones del UI: cada botón pregunta si su ventana ya está abierta (y entonces
// se dibuja resaltado) y, al pulsarlo, ejecuta la acción que le pasó su dueño. Ctrl+letra
// ejecuta la misma acción sin tocar la barra.
public partial class MicroMenu : HBoxContainer
{
    // Botón, atajo y acción de cada entrada: `_Input` recorre esta lista en vez de tener
    // un caso por botón.
    private readonly List<(MicroButton btn, Key key, Action act)> _entries = new();

    public MicroMenu()
    {
        AddThemeConstantOverride("separation", 3);
        // Begin grows leftwards, so adding buttons keeps the bar's right edge in place.
        GrowHorizontal = GrowDirection.Begin;
        // Solo los botones absorben el clic: en el hueco entre uno y otro pasa al mundo.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    // `key == None` es un botón sin atajo.
    //
    // `locked`: si devuelve un texto, el botón se pinta apagado y, al pulsarlo, solo
    // muestra ese texto como aviso en vez de abrir nada.
    //
    // `attention`: lo que dispara el parpadeo lo define el dueño del botón, porque
    // no es del botón.
    public void Add(string icon, string name, Key key, Action act, Func<bool> isOpen,
                    Func<string> locked = null, Func<bool> attention = null)
    {
        // Ctrl, no Alt: en Windows y Linux Alt solo abre el menú de la ventana y no le
        // llega al juego como tecla.
        var shortcut = key == Key.None ? "" : $" (Ctrl+{OS.GetKeycodeString(key)})";
        // Missing callbacks become no-ops, so Locked() and Attention() never need a null check.
        var btn = new MicroButton { Icon = icon, IsOpen = isOpen,
            Locked = locked ?? (() => null), Attention = attention ?? (() => false) };
        btn.Name = icon;
        btn.TooltipText = $"{name}{shortcut}";
        btn.CustomMinimumSize = new Vector2(30, 40);
        // Clicks and shortcuts both go through Run, so a locked button also blocks its shortcut.
        void Run()
        {
            // Un botón bloqueado avisa por qué en lugar de abrir su ventana.
            if (btn.Locked() is { } lockedMsg) { GameLog.Post(lockedMsg, GameLog.Warning); return; }
            act();
        }
        btn.Pressed += Run;
        AddChild(btn);
        _entries.Add((btn, key, Run));
    }

    public override void _Input(InputEvent e)
    {
        // Releases and auto-repeat are ignored, so holding the keys runs the action once.
        if (e is not InputEventKey k || !k.Pressed || k.Echo) return;
        // Acepta Ctrl y Cmd/Meta: en macOS el modificador es Cmd, y Ctrl no llega.
        // Cmd+H/M/Q/W quedan para el sistema.
        if (!(k.CtrlPressed || (k.MetaPressed && k.Keycode is not
            (Key.H or Key.M or Key.Q or Key.W)))) return;
        // Ctrl+C con texto marcado en una caja de texto es «copiar», no un atajo nuestro.
        if (k.Keycode == Key.C && GetViewport().GuiGetFocusOwner() is LineEdit le
            && le.HasSelection()) return;
        // The first entry with a matching key wins; later entries with the same key never run.
        foreach (var row in _entries)
            if (row.key == k.Keycode) { row.act(); GetViewport().SetInputAsHandled(); return; }
    }

    // Un botón de la barra: el ícono pintado (o uno vectorial de respaldo) y, si su
    // ventana está abierta, el botón se dibuja resaltado.
    private partial class MicroButton : Control
    {
        /// <summary>
        /// This is a Control, not a Button, so it raises its own Pressed event.
        /// </summary>
        public event Action Pressed;
        public string Icon = "";
        public Func<bool> IsOpen = () => false;
        // Si devuelve un texto, el botón se queda gris y no abre nada.
        public Func<string> Locked = () => null;
        // Mientras devuelva true, el botón parpadea con un marco dorado.
        public Func<bool> Attention = () => false;
        // Textura pintada de cada ícono.
        static readonly System.Collections.Generic.Dictionary<string, string> Painted = new()
        {
            ["personaje"] = "71_warrior", ["mochila"] = "10_Bag", ["hechizos"] = "125_spells",
            ["habilidades"] = "53_stats", ["misiones"] = "42_scroll1", ["caceria"] = "58_scull",
            ["grupo"] = "140_players", ["ayudante"] = "73_elf", ["amigos"] = "144_talk",
            ["combate"] = "12_Daggers", ["mapa"] = "101_map", ["atuendo"] = "59_cuirass",
            ["ajustes"] = "102_options", ["compendio"] = "34_book_of_knowledge",
        };

        public MicroButton()
        {
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
        }

        public override void _GuiInput(InputEvent e)
        {
            // Fires on release of the left button; the press itself does nothing.
            if (e is InputEventMouseButton mb && !mb.Pressed && mb.ButtonIndex == MouseButton.Left)
            {
                Pressed?.Invoke();
                Sfx.Play("click");
                AcceptEvent();
            }
        }

        // Lo último que se dibujó: si el cuadro no cambió, no se vuelve a pintar. Un Control
        // que hace QueueRedraw cada cuadro rehace toda su geometría cada cuadro.
        (bool open, bool mouse, bool locked, int blink)? _drawn;

        public override void _Process(double delta)
        {
            // Changes every 60 ms and wraps after 20 steps (1.2 s); it is -1 when no attention is
            // wanted. Its only job is to make _drawn differ so the pulse is redrawn, which means
            // the pulse advances in 60 ms steps.
            int blink = Attention() ? (int)(Time.GetTicksMsec() / 60 % 20) : -1;
            var now = (IsOpen(), GetGlobalRect().HasPoint(GetGlobalMousePosition()),
                Locked() != null, blink);
            // Tuple equality: a change in any field triggers exactly one redraw.
            if (_drawn == now) return;
            _drawn = now;
            QueueRedraw();
        }

        public override void _Draw()
        {
            var rect = new Rect2(Vector2.Zero, Size);
            bool open = IsOpen();
            bool hover = GetGlobalRect().HasPoint(GetGlobalMousePosition());
            bool locked = Locked() != null;
            // The painted look needs three things: a mapping for the icon, a loaded texture, and
            // DrawSlot returning true. Otherwise the hand-drawn frame below is used.
            if (Painted.TryGetValue(Icon, out var painted) && UiKit.Painted(painted) is { } texture
                && UiKit.DrawSlot(this, rect, open))
            {
                // Inset by 16% of the width on every side: a 30 px wide button loses 4.8 px per
                // side.
                var inner = rect.Grow(-Size.X * 0.16f);
                var tint = locked ? new Color(0.40f, 0.40f, 0.42f, 1)
                    : open ? Colors.White
                    : hover ? new Color(1.1f, 1.1f, 1.1f) : new Color(0.82f, 0.82f, 0.82f);
                DrawTextureRect(texture, inner, false, tint);
                if (locked)
                    if (UiKit.Painted("126_lock") is { } padlock)
                        DrawTextureRect(padlock, new Rect2(rect.End - new Vector2(15, 17),
                            new Vector2(13, 13)), false);
                if (Attention()) // marco dorado que late
                {
                    // Alpha swings between 0 and 0.9; sin(t × 5) repeats about every 1.26 s.
                    float pulse = 0.45f + 0.45f * Mathf.Sin(Time.GetTicksMsec() / 1000f * 5f);
                    DrawRect(rect.Grow(-2), new Color(1.00f, 0.82f, 0.30f, pulse), false, 2f);
                }
                return;
            }
            // Cualquier otro ícono usa el marco dibujado a mano.
            DrawRect(rect, new Color(0.04f, 0.035f, 0.03f, 0.95f));
            var border = open ? new Color(1.00f, 0.80f, 0.30f)             // dorado: esta abierta
                       : hover ? new Color(0.85f, 0.80f, 0.70f)
                               : new Color(0.42f, 0.38f, 0.32f);
            DrawRect(rect.Grow(-1), border, false, 2f);
            var cell = rect.Grow(-4);
            DrawRect(cell, new Color(0.16f, 0.14f, 0.12f));                // luz: arriba
            DrawRect(new Rect2(cell.Position + new Vector2(0, cell.Size.Y / 2),
                new Vector2(cell.Size.X, cell.Size.Y / 2)), new Color(0.10f, 0.09f, 0.08f)); // sombra
            if (open)
            {
                DrawRect(cell, new Color(1.00f, 0.80f, 0.30f, 0.12f));     // baño dorado
                // A y of -6 puts the gem above the control's top edge, outside its own rect.
                var tip = new Vector2(Size.X / 2, -6);                     // gema sobre el marco
                DrawColoredPolygon(new[] { tip + new Vector2(0, -5), tip + new Vector2(5, 0),
                    tip + new Vector2(0, 5), tip + new Vector2(-5, 0) }, new Color(1, 0.78f, 0.20f));
            }
            var ink = locked ? new Color(0.40f, 0.40f, 0.42f) : open ? new Color(1.00f, 0.88f, 0.55f)
                    : hover ? Colors.White : new Color(0.85f, 0.80f, 0.70f);
            DrawIcon(Size / 2, ink);
            if (Attention()) // marco dorado que late
                DrawRect(rect.Grow(-2), new Color(1.00f, 0.82f, 0.30f, 0.45f + 0.45f * Mathf.Sin(Time.GetTicksMsec() / 1000f * 5f)), false, 2f);
        }

        // Ícono vectorial de respaldo para cuando no hay textura pintada.
        void DrawIcon(Vector2 c, Color ink)
        {
            switch (Icon)
            {
                case "personaje":
                    DrawCircle(c + new Vector2(0, -6), 4.5f, ink);
                    DrawColoredPolygon(new[] { c + new Vector2(-8, 10), c + new Vector2(-6, 1),
                        c + new Vector2(6, 1), c + new Vector2(8, 10) }, ink);
                    break;
                case "mochila":
                    DrawRect(new Rect2(c.X - 7, c.Y - 5, 14, 15), ink);
                    DrawRect(new Rect2(c.X - 8, c.Y - 7, 16, 5), ink.Darkened(0.35f));
                    DrawArc(c + new Vector2(0, -8), 4f, Mathf.Pi, Mathf.Tau, 8, ink, 2f);
                    DrawRect(new Rect2(c.X - 3, c.Y + 1, 6, 4), ink.Darkened(0.45f));
                    break;
                case "hechizos":   // libro abierto
                    DrawColoredPolygon(new[] { c + new Vector2(0, -6), c + new Vector2(-10, -8),
                        c + new Vector2(-10, 8), c + new Vector2(0, 10) }, ink);
                    DrawColoredPolygon(new[] { c + new Vector2(1, -6), c + new Vector2(10, -8),
                        c + new Vector2(10, 8), c + new Vector2(1, 10) }, ink.Darkened(0.2f));
                    DrawCircle(c + new Vector2(5.5f, 0), 2f, new Color(0.45f, 0.65f, 1f));
                    break;
                case "habilidades":   // martillo y pico
                    DrawLine(c + new Vector2(-8, 8), c + new Vector2(7, -7), ink, 3f);
                    DrawLine(c + new Vector2(-9, 3), c + new Vector2(-3, 9), ink, 2f);
                    DrawColoredPolygon(new[] { c + new Vector2(7, -11), c + new Vector2(11, -7),
                        c + new Vector2(6, -6) }, ink);
                    break;
                case "misiones":   // pergamino
                    DrawRect(new Rect2(c.X - 7, c.Y - 9, 14, 18), ink);
                    DrawCircle(c + new Vector2(-7, -9), 2.5f, ink.Darkened(0.3f));
                    DrawCircle(c + new Vector2(7, 9), 2.5f, ink.Darkened(0.3f));
                    DrawRect(new Rect2(c.X - 1.5f, c.Y - 6, 3, 8), new Color(0.25f, 0.18f, 0.1f));
                    DrawRect(new Rect2(c.X - 1.5f, c.Y + 4, 3, 3), new Color(0.25f, 0.18f, 0.1f));
                    break;
                case "caceria":   // mira
                    DrawArc(c, 8f, 0, Mathf.Tau, 20, ink, 2f);
                    DrawLine(c + new Vector2(-11, 0), c + new Vector2(-4, 0), ink, 2f);
                    DrawLine(c + new Vector2(4, 0), c + new Vector2(11, 0), ink, 2f);
                    DrawLine(c + new Vector2(0, -11), c + new Vector2(0, -4), ink, 2f);
                    DrawLine(c + new Vector2(0, 4), c + new Vector2(0, 11), ink, 2f);
                    DrawCircle(c, 1.8f, new Color(1f, 0.35f, 0.3f));
                    break;
                case "grupo":   // dos cascos
                    foreach (float dx in new float[] { -7f, 7f })
                    {
                        DrawCircle(c + new Vector2(dx, -4), 3f, ink.Darkened(0.25f));
                        DrawColoredPolygon(new[] { c + new Vector2(dx - 5, 8), c + new Vector2(dx - 4, 1),
                            c + new Vector2(dx + 4, 1), c + new Vector2(dx + 5, 8) }, ink.Darkened(0.25f));
                    }
                    DrawCircle(c + new Vector2(0, -6), 3.8f, ink);
                    DrawColoredPolygon(new[] { c + new Vector2(-6, 10), c + new Vector2(-5, 0),
                        c + new Vector2(5, 0), c + new Vector2(6, 10) }, ink);
                    break;
                case "amigos":   // dos personas recortadas
                    DrawCircle(c + new Vector2(-4, -3), 4.5f, ink);
                    DrawCircle(c + new Vector2(4, -3), 4.5f, ink);
                    DrawColoredPolygon(new[] { c + new Vector2(-8.5f, -1), c + new Vector2(8.5f, -1),
                        c + new Vector2(0, 9) }, ink);
                    break;
                case "combate":   // espadas cruzadas
                    DrawLine(c + new Vector2(-9, -9), c + new Vector2(9, 9), ink, 2.5f);
                    DrawLine(c + new Vector2(9, -9), c + new Vector2(-9, 9), ink, 2.5f);
                    DrawLine(c + new Vector2(-9, 4), c + new Vector2(-4, 9), ink, 2f);
                    DrawLine(c + new Vector2(9, 4), c + new Vector2(4, 9), ink, 2f);
                    break;
                case "mapa":   // mapa plegado visto por encima
                    DrawColoredPolygon(new[] { c + new Vector2(-10, -7), c + new Vector2(-3, -9),
                        c + new Vector2(-3, 7), c + new Vector2(-10, 9) }, ink);
                    DrawColoredPolygon(new[] { c + new Vector2(-3, -9), c + new Vector2(4, -7),
                        c + new Vector2(4, 9), c + new Vector2(-3, 7) }, ink.Darkened(0.25f));
                    DrawColoredPolygon(new[] { c + new Vector2(4, -7), c + new Vector2(10, -9),
                        c + new Vector2(10, 7), c + new Vector2(4, 9) }, ink);
                    DrawCircle(c + new Vector2(0.5f, 0), 1.8f, new Color(1f, 0.35f, 0.3f));
                    break;
                case "atuendo":   // coraza
                    DrawColoredPolygon(new[] { c + new Vector2(-5, -8), c + new Vector2(5, -8),
                        c + new Vector2(7, 10), c + new Vector2(-7, 10) }, ink);
                    DrawColoredPolygon(new[] { c + new Vector2(-5, -8), c + new Vector2(-11, -2),
                        c + new Vector2(-8, 1), c + new Vector2(-5, -2) }, ink.Darkened(0.2f));
                    DrawColoredPolygon(new[] { c + new Vector2(5, -8), c + new Vector2(11, -2),
                        c + new Vector2(8, 1), c + new Vector2(5, -2) }, ink.Darkened(0.2f));
                    // El cuello abierto de la coraza
                    DrawCircle(c + new Vector2(0, -8), 2.5f, new Color(0.08f, 0.07f, 0.06f));
                    break;
                case "ajustes":
                    // Eight spokes 45° apart; the hub drawn after them covers their inner ends.
                    for (int i = 0; i < 8; i++)
                    {
                        float a = i * Mathf.Tau / 8;
                        DrawLine(c, c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 10, ink, 4f);
                    }
                    DrawCircle(c, 7f, ink);
                    DrawCircle(c, 3f, new Color(0.08f, 0.07f, 0.06f));
                    break;
                // Any icon without a case falls back to a question mark.
                default:
                    DrawString(ThemeDB.FallbackFont, c + new Vector2(-5, 7), "?", HorizontalAlignment.Left,
                        -1, 20, ink);
                    break;
            }
        }
    }
}
