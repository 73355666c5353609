/*
 * Hunting panel that finds the player node through the "player" group on the first frame it can,
 * subscribes Rebuild to HuntChanged and rebuilds its body from the player's hunt state. The body
 * shows one of three views: an active hunt with a progress bar and claim and abandon buttons, a
 * waiting message when there are no offers, or one card per offer plus a reroll button. Buttons
 * only send HuntAction requests; the panel redraws when HuntChanged fires. While visible, the
 * reroll label's countdown refreshes once a second.
 */
using System;
using Elderfalls.Shared;
using Godot;

namespace JuegoMmo;

/// <summary>
/// Cacería: the hunting panel. Offers when no hunt is active, acceptance,
/// live progress, claiming, abandoning, and a reroll that is free on a timer
/// or paid otherwise.
/// </summary>
public partial class HuntPanel : PanelContainer
{
    private VBoxContainer _body;
    private Player        _player;
    private Button        _reroll;
    /// <summary>
    /// Keeps decreasing while the panel is hidden, so the first visible frame refreshes the reroll
    /// text at once.
    /// </summary>
    private double        _tick; // seconds until the reroll cost refreshes

    public override void _Ready()
    {
        AddThemeStyleboxOverride("panel", Hud.Panel(0.55f));
        MouseFilter = MouseFilterEnum.Stop;
        Visible     = false;

        var outer = new VBoxContainer();
        outer.AddThemeConstantOverride("separation", 4);
        AddChild(outer);
        _body = new VBoxContainer();
        _body.AddThemeConstantOverride("separation", 5);
        outer.AddChild(WindowChrome.Header("caceria", "Cacería", _body,
            () => Visible = false, "Cerrar"));
        outer.AddChild(_body);
        // Opening the panel requests the list so the shown offers are current; if no player is
        // cached yet, nothing is sent.
        VisibilityChanged += () => { if (Visible) { _player?.HuntAction("list"); } };
    }

    public override void _ExitTree()
    {
        // Unsubscribing keeps a player that outlives this panel from calling Rebuild on a freed
        // node.
        if (_player != null) 
            _player.HuntChanged -= Rebuild;
        _player = null;
    }

    public override void _Process(double delta)
    {
        // Finds the player again when none is cached or the cached one was freed, subscribes, and
        // builds once so the panel isn't blank until the first HuntChanged.
        if (_player == null || !IsInstanceValid(_player))
        {
            _player = GetTree().GetFirstNodeInGroup("player") as Player;
            if (_player == null) return;
            _player.HuntChanged += Rebuild;
            Rebuild();
        }

        _tick -= delta;
        if (_tick > 0 || !Visible)
            return;
        _tick = 1.0;
        UpdateReroll();
    }

    private static Label Text(string text, int size, Color color)
    {
        var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", color);
        return label;
    }

    private static Button Small(string text, Action act)
    {
        var button = new Button
        {
            Text = text,
            FocusMode = FocusModeEnum.None,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        button.AddThemeFontSizeOverride("font_size", 11);
        button.Pressed += act;
        return button;
    }

    /// <summary>Rebuilds the panel for the current offers/active state.</summary>
    private void Rebuild()
    {
        if (_player == null)
            return;

        // QueueFree removes the old children at frame end, and clearing _reroll stops UpdateReroll
        // from writing to a button that is being freed; only the offers view sets it again.
        foreach (Node child in _body.GetChildren()) 
            child.QueueFree();
        _reroll   = null;
        HuntState hunt        = _player.Sheet.Hunt;
        var     gold        = new Color(1.0f, 0.85f, 0.35f, 1f);
        var     description = new Color(0.8f, 0.8f, 0.8f, 1f);

        HuntOffer active = hunt.Active;
        if (active != null)
        {
            bool done = Hunts.Done(hunt);
            _body.AddChild(Text(done ? "¡Completada!" : "En curso", 11,
                done ? new Color(0.5f, 1.0f, 0.5f) : gold));
            _body.AddChild(Text(Hunts.Describe(active), 13, Colors.White));
            _body.AddChild(new HuntBar { Value = hunt.Progress, Max = active.Goal, CustomMinimumSize = new Vector2(0, 16 ) });
            _body.AddChild(Text(
                $"Recompensa: {Hunts.RewardText(active)} · {active.Points} pts", 10, description));
            var rowActive = new HBoxContainer();
            rowActive.AddThemeConstantOverride("separation", 4);
            // Claiming stays disabled until Hunts.Done reports the goal reached.
            var claim = Small("Cobrar", () => { _player?.HuntAction("claim"); });
            claim.Disabled = !done;
            rowActive.AddChild(claim);
            rowActive.AddChild(Small("Abandonar", () => { _player?.HuntAction("cancel"); }));
            _body.AddChild(rowActive);
        }
        else if (hunt.Offers.Count == 0)
            _body.AddChild(Text("Buscando presas…", 11, description));
        else
        {
            _body.AddChild(Text("Elige una cacería:", 11, gold));
            for (var i = 0; i < hunt.Offers.Count; i++)
            {
                HuntOffer offer = hunt.Offers[i];
                // The C# for-loop variable is shared across iterations, so each Accept closure
                // needs its own copy; otherwise every button would send Offers.Count.
                var      index = i;
                var      card  = new PanelContainer();
                card.AddThemeStyleboxOverride("panel",
                    new StyleBoxFlat
                    {
                        BgColor = new Color(0.12f, 0.11f, 0.09f),
                        ContentMarginLeft   = 6,
                        ContentMarginRight  = 6,
                        ContentMarginTop    = 4,
                        ContentMarginBottom = 4
                    });
                var col = new VBoxContainer();
                col.AddThemeConstantOverride("separation", 2);
                card.AddChild(col);
                col.AddChild(Text(Hunts.Describe(offer), 12, Colors.White));
                col.AddChild(Text(Hunts.RewardText(offer), 10, description));
                col.AddChild(Small("Aceptar", () => { _player?.HuntAction("choose", index); }));
                _body.AddChild(card);
            }

            _reroll = Small("Nuevas ofertas", () => { _player?.HuntAction("reroll"); });
            _body.AddChild(_reroll);
            UpdateReroll();
        }

        _body.AddChild(Text($"Puntos de caza: {hunt.Points} · Cumplidas: {hunt.Completed}", 10,
            new Color(0.7f, 0.7f, 0.6f)));
    }

    private void UpdateReroll()
    {
        if (_reroll == null || _player == null)
            return;
        HuntState hunt   = _player.Sheet.Hunt;
        // HuntClockOffset shifts the local Unix time so it can be compared with FreeRerollAt.
        var     now    = Player.UnixNow + _player.HuntClockOffset;
        var     free   = hunt.FreeRerollAt - now;
        // free is in whole seconds, so 125 shows as "2:05"; at zero or less the reroll is labelled
        // free, otherwise with the 25 gold cost.
        _reroll.Text = free <= 0 ? "Nuevas ofertas (gratis)" : $"Nuevas ofertas ({25} oro) · gratis en {free / 60}:{free % 60:00}";
    }

    private partial class HuntBar : Control
    {
        /// <summary>
        /// Max starts at 1 so an unset bar doesn't divide by zero.
        /// </summary>
        public int Value, Max = 1;

        public override void _Draw()
        {
            var bg = new Rect2(Vector2.Zero, Size);
            DrawRect(bg, new Color(0, 0, 0, 0.6f), true);
            // Value 3 with Max 5 fills 0.6 of the width; Max 0 divides by 1, and progress past the
            // goal clamps to a full bar.
            var frac = Mathf.Clamp((float)Value / Mathf.Max(1, Max), 0f, 1f);
            // Turns green only when the bar is full.
            DrawRect(new Rect2(Vector2.Zero, new Vector2(Size.X * frac, Size.Y)),
                frac >= 1 ? new Color(0.3f, 0.75f, 0.3f) : new Color(0.75f, 0.55f, 0.15f), true);
            // The count is centred across the full width, with its baseline 3 pixels above the
            // bottom edge.
            DrawString(ThemeDB.FallbackFont, new Vector2(0, Size.Y - 3),
                $"{Value} / {Max}", HorizontalAlignment.Center, Size.X, 11, Colors.White);
        }
    }
}
