/*
 * Builds a settings window entirely in code: a scrollable column of sections holding checkboxes,
 * option lists and volume sliders. Each control is bound to a getter/setter pair on
 * Settings.Current and calls Settings.Save when the user changes it. Each control also registers a
 * refresh closure in _refresh, and Toggle runs those closures when the panel opens so every
 * control shows the current values, then Place sizes and positions the panel. Esc hides it through
 * unhandled input, and the bottom buttons either log out through the player node or save locally
 * and quit.
 */
using System;
using System.Collections.Generic;
using Godot;
using JuegoMmo.Net;

namespace JuegoMmo;

/// <summary>Ventana de ajustes (se cierra con Esc). Se guarda sola.</summary>
public partial class SettingsPanel : PanelContainer
{
    static readonly Color Accent = new(1f, 0.85f, 0.4f);

    ScrollContainer _scroll;
    VBoxContainer _box;
    /// <summary>
    /// One closure per control, added by Check, Choice and Slider during _Ready; each closure
    /// copies the stored value back into its control.
    /// </summary>
    readonly List<Action> _refresh = [];
    /// <summary>
    /// Expression-bodied, so every access reads Settings.Current at call time, not the instance
    /// that existed when the closures were built.
    /// </summary>
    Settings.Data S => Settings.Current;

    public override void _Ready()
    {
        // Starts hidden; Toggle is what shows it.
        Visible = false;
        // Stop keeps clicks on the panel from reaching the nodes beneath it.
        MouseFilter = MouseFilterEnum.Stop;
        CustomMinimumSize = new Vector2(400, 0);
        // The theme's "panel" box is used when UiKit provides one; the flat style here is the
        // fallback when it returns null.
        AddThemeStyleboxOverride("panel", UiKit.Box("panel") ?? new StyleBoxFlat
        {
            BgColor = new Color(0.07f, 0.065f, 0.08f, 0.97f),
            BorderColor = Accent with { A = 0.8f },
            BorderWidthTop = 2, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
            CornerRadiusTopLeft = 8, CornerRadiusTopRight = 8,
            CornerRadiusBottomLeft = 8, CornerRadiusBottomRight = 8,
            ContentMarginLeft = 20, ContentMarginRight = 20, ContentMarginTop = 14, ContentMarginBottom = 16,
            ShadowColor = new Color(0, 0, 0, 0.6f), ShadowSize = 16
        });

        // Alto máximo + desplazable: en portátil el panel completo no cabía y
        // no se podía llegar al último apartado
        _scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        AddChild(_scroll);
        var box = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", 6);
        _scroll.AddChild(box);
        _box = box;

        var head = new HBoxContainer();
        var title = Text("Ajustes", 20, Accent);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(title);
        var close = new Button
        {
            Text = "×", Flat = true, FocusMode = FocusModeEnum.None,
            TooltipText = "Cerrar (Esc)"
        };
        close.AddThemeFontSizeOverride("font_size", 16);
        close.Pressed += () => Visible = false;
        head.AddChild(close);
        box.AddChild(head);

        Section(box, "Pantalla");
        Check(box, "Pantalla completa (F11)", () => S.Fullscreen, v => { S.Fullscreen = v; });
        Choice(box, "Gráficos", ["Nítidos (HD)", "Pixel", "Pixel grueso"],
            () => S.Pixel, v => { S.Pixel = v; });
        // Each label is a scale shown as a percent, e.g. 1.25 becomes "125 %". The getter finds
        // the stored scale by approximate comparison; if nothing matches, FindIndex gives -1 and
        // Math.Max clamps it to the first option.
        Choice(box, "Interfaz", Array.ConvertAll(Settings.UiScales, v => $"{v * 100:0} %"),
            () => Math.Max(0, Array.FindIndex(Settings.UiScales, v => Mathf.IsEqualApprox(v, S.UiScale))),
            v =>
            {
                S.UiScale = Settings.UiScales[v];
                Callable.From(Place).CallDeferred(); // tras el re-layout los tamaños ya son reales
            });
        // Option index is Quality plus one, so index 0 is automatic (Quality -1) and, e.g.,
        // "Media" at index 2 stores 1.
        Choice(box, "Calidad", new[] { $"Automática ({GraphicsSettings.AutoName})", "Baja", "Media", "Alta", "Ultra" },
            () => S.Quality + 1, v => { S.Quality = v - 1; });
        Check(box, "Mostrar los FPS", () => S.ShowFps, v => { S.ShowFps = v; });
        Check(box, "Minimapa arriba a la derecha", () => S.ShowMinimap, v => { S.ShowMinimap = v; });
        Check(box, "Arcos de vida y maná alrededor del personaje", () => S.ShowArcs, v => { S.ShowArcs = v; });

        Section(box, "Efectos (Alta y Ultra)");
        Check(box, "Sombras de contacto", () => S.FxSsao, v => { S.FxSsao = v; });
        Check(box, "MSAA (en algunas gráficas da destellos blancos)", () => S.FxMsaa, v => { S.FxMsaa = v; });
        Check(box, "Luz rebotada (solo Ultra)", () => S.FxSsil, v => { S.FxSsil = v; });
        Check(box, "Reflejos (solo Ultra)", () => S.FxSsr, v => { S.FxSsr = v; });
        Check(box, "Niebla con volumen (solo Ultra)", () => S.FxFog, v => { S.FxFog = v; });
        Check(box, "Suavizado temporal (solo Ultra)", () => S.FxTaa, v => { S.FxTaa = v; });

        Section(box, "Sonido");
        Slider(box, "Efectos", () => S.EffectsVolume, v => { S.EffectsVolume = v; });
        Slider(box, "Ambiente", () => S.AmbienceVolume, v => { S.AmbienceVolume = v; });
        Slider(box, "Música", () => S.MusicVolume, v => { S.MusicVolume = v; });
        Slider(box, "Voces (mantén V para hablar)", () => S.VoiceVolume, v => { S.VoiceVolume = v; });

        Section(box, "Juego");
        Check(box, "Chat activado (con Enter sin texto se apaga y WASD anda)", () => S.ChatOn, v => { S.ChatOn = v; });
        Check(box, "Recoger el oro de los monstruos automáticamente", () => S.AutoLootGold, v => { S.AutoLootGold = v; });
        Check(box, "Barra de acciones anclada (suelta: se arrastra por su asa)", () => S.ActionBarLocked, v => { S.ActionBarLocked = v; });

        box.AddChild(Text("Los cambios se guardan solos.", 10, new Color(0.5f, 0.5f, 0.5f)));

        // Escapes del juego. Desconectar vuelve al inicio; salir guarda el
        // personaje (modo local) y cierra el programa.
        var escapes = new HBoxContainer();
        escapes.AddThemeConstantOverride("separation", 6);
        box.AddChild(escapes);
        var dc = new Button
        {
            Text = "Desconectar", FocusMode = FocusModeEnum.None,
            SizeFlagsHorizontal = SizeFlags.ExpandFill, TooltipText = "Vuelve a la pantalla de inicio"
        };
        dc.Pressed += Leave;
        escapes.AddChild(dc);
        var quit = new Button { Text = "Salir del juego", FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        quit.Pressed += () =>
        {
            SaveLocal();
            GetTree().Quit();
        };
        escapes.AddChild(quit);
    }

    /// <summary>Guarda el personaje antes de cerrar (modo local). En partida el
    /// servidor lo hace al desconectar.</summary>
    void SaveLocal()
    {
        // Saves only with no network client and a Player in group "player"; otherwise nothing is
        // written here.
        if (NetClient.Instance == null && GetTree().GetFirstNodeInGroup("player") is Player p)
            p.SaveGame();
    }

    /// <summary>Desconecta (guarda en el servidor) y vuelve a la pantalla de inicio.</summary>
    void Leave()
    {
        Visible = false;
        // With a player in the scene, logout goes through RequestLogout; with none, the menu scene
        // is loaded directly.
        if (GetTree().GetFirstNodeInGroup("player") is Player p)
            p.RequestLogout();
        else
            GetTree().ChangeSceneToFile("res://scenes/Menu.tscn");
    }

    public void Toggle()
    {
        Visible = !Visible;
        if (Visible)
        {
            // Refresh runs before Place so the controls show values that may have changed since
            // the panel was last open.
            foreach (var r in _refresh)
                r();
            Place();
        }
    }

    void Place()
    {
        // El panel cabe en lo que queda bajo la cabecera; si no, se desplaza
        var vp = GetViewportRect().Size;
        float wanted = _box.GetCombinedMinimumSize().Y;
        // Scroll height is the content height capped at viewport height minus 110; e.g. 800 px of
        // content in a 720 px viewport gets 610 px and scrolls.
        _scroll.CustomMinimumSize = new Vector2(0, Mathf.Min(wanted, vp.Y - 110));
        // Shrinks the panel to its new minimum so the centering below uses the updated Size.
        ResetSize();
        // Centered, then shifted 118 left and 20 up, never closer than 8 px to the top-left; e.g.
        // viewport 1280×720 and size 440×650 give (420,35) minus (118,20) = (302,15).
        Position = ((vp - Size) / 2 - new Vector2(118, 20)).Max(new Vector2(8, 8));
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Reacts only to the first press of Esc while visible, ignoring key repeats; marking the
        // event handled stops other nodes from also acting on that Esc.
        if (Visible && e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
        {
            Visible = false;
            GetViewport().SetInputAsHandled();
        }
    }

    // ---- construcción de controles ---------------------------------------
    static void Section(VBoxContainer box, string title)
    {
        // 4 px spacer above each section title.
        box.AddChild(new Control { CustomMinimumSize = new Vector2(0, 4) });
        box.AddChild(Text(title, 13, Accent));
    }

    void Check(VBoxContainer box, string text, Func<bool> get, Action<bool> set)
    {
        var c = new CheckBox { Text = text, FocusMode = FocusModeEnum.None };
        c.ButtonPressed = get();
        c.AddThemeFontSizeOverride("font_size", 12);
        c.Toggled += on =>
        {
            // Skips set and save when the value already matches, e.g. when the stored value was
            // changed elsewhere.
            if (on != get())
            {
                set(on);
                Settings.Save();
            }
        };
        // SetPressedNoSignal keeps a refresh from firing Toggled and triggering a save.
        _refresh.Add(() => c.SetPressedNoSignal(get()));
        box.AddChild(c);
    }

    void Choice(VBoxContainer box, string text, string[] options, Func<int> get, Action<int> set)
    {
        var row = Row(box, text);
        var o = new OptionButton { FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        o.AddThemeFontSizeOverride("font_size", 12);
        foreach (var s in options)
            o.AddItem(s);
        // The getter must return a valid index into options, in the order the items were added.
        o.Selected = get();
        o.ItemSelected += i =>
        {
            set((int)i);
            Settings.Save();
        };
        // The refresh closure re-reads the index each time the panel opens.
        _refresh.Add(() => o.Selected = get());
        row.AddChild(o);
    }

    void Slider(VBoxContainer box, string text, Func<float> get, Action<float> set)
    {
        var row = Row(box, text);
        var s = new HSlider
        {
            MinValue = 0, MaxValue = 100, Step = 5, Value = get() * 100,
            FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter
        };
        // The percent label is truncated to an integer, e.g. 0.456 shows "45 %".
        var pct = Text($"{(int)(get() * 100)} %", 11, new Color(0.75f, 0.75f, 0.75f));
        pct.CustomMinimumSize = new Vector2(40, 0);
        pct.HorizontalAlignment = HorizontalAlignment.Right;
        s.ValueChanged += v =>
        {
            pct.Text = $"{(int)v} %";
            set((float)v / 100);
            Settings.Save();
        };
        _refresh.Add(() =>
        {
            // Updates the slider without a signal so opening the panel does not save; the label is
            // updated by hand because ValueChanged does not run.
            s.SetValueNoSignal(get() * 100);
            pct.Text = $"{(int)(get() * 100)} %";
        });
        row.AddChild(s);
        row.AddChild(pct);
    }

    static HBoxContainer Row(VBoxContainer box, string text)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 10);
        var l = Text(text, 12, new Color(0.85f, 0.85f, 0.85f));
        // A fixed 90 px label width lines the controls of every row up in one column.
        l.CustomMinimumSize = new Vector2(90, 0);
        row.AddChild(l);
        box.AddChild(row);
        return row;
    }

    /// <summary>
    /// Shared label factory; every call site sets its own size and color.
    /// </summary>
    static Label Text(string text, int size, Color color)
    {
        var l = new Label { Text = text };
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", color);
        return l;
    }
}
