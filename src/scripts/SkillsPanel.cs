/*
 * Builds a hidden, collapsible window with a vocation label and a hand-drawn rows control, and F4
 * toggles it. Each frame it looks for the node in the "player" group until it holds a valid one,
 * then subscribes Refresh to its SkillsChanged event and refreshes once. Refresh hands the
 * player's latest skills view to the rows. While the panel is visible, the rows also redraw every
 * half second, so level, experience and speed, which are read straight from the player, stay
 * current.
 */
using Godot;
using Elderfalls.Shared;

namespace JuegoMmo;

/// <summary>
/// Skills and character tab (F4): the vocation's skills, experience and the
/// character's level. Stats and the vocation arrive with the server's own packet.
/// </summary>
public partial class SkillsPanel : PanelContainer
{
    Player _player;
    Label _vocation;
    readonly Button[] _modes = new Button[3];
    Rows _rows;
    Control _body;
    /// <summary>
    /// Seconds left until the next periodic redraw; it counts down in _Process.
    /// </summary>
    double _redraw;

    public override void _Ready()
    {
        Visible = false;
        AddThemeStyleboxOverride("panel", Hud.Panel(0.55f));
        MouseFilter = MouseFilterEnum.Stop;

        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 4);
        AddChild(box);

        // Tab chrome: a collapsible header with an × that closes the window.
        _body = new VBoxContainer();
        ((VBoxContainer)_body).AddThemeConstantOverride("separation", 4);
        box.AddChild(WindowChrome.Header("habilidades", "Habilidades", _body, () => Visible = false, "Cerrar (F4)"));
        box.AddChild(_body);
        _vocation = new Label();
        _vocation.AddThemeFontSizeOverride("font_size", 12);
        _body.AddChild(_vocation);

        _rows = new Rows { CustomMinimumSize = new Vector2(204f, 238f) };
        _body.AddChild(_rows);
    }

    public override void _Process(double delta)
    {
        // The countdown keeps running while the panel is hidden, so opening the panel after it has
        // run out redraws on the first visible frame.
        if ((_redraw -= delta) <= 0f && Visible)
        {
            _redraw = 0.5;
            _rows.QueueRedraw();
        }
        // A freed player fails IsInstanceValid, so the next frame searches the group again and
        // subscribes to the new player.
        if (_player != null && GodotObject.IsInstanceValid(_player))
            return;
        _player = GetTree().GetFirstNodeInGroup("player") as Player;
        if (_player == null)
            return;
        _player.SkillsChanged += Refresh;
        Refresh();
    }

    public override void _ExitTree()
    {
        // The player may already be freed, and unsubscribing is only attempted on a live instance.
        if (_player != null && GodotObject.IsInstanceValid(_player))
            _player.SkillsChanged -= Refresh;
        _player = null;
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.F4 })
            Visible = !Visible;
    }

    void Refresh()
    {
        var view = _player?.SkillsView;
        // With no view yet, the label and rows keep whatever they showed before.
        if (view == null) return;
        // A player without a vocation sees the novice line, which names level 8 as the point where
        // a vocation is chosen.
        _vocation.Text = (Vocation)view.Vocation == Vocation.None
            ? $"Novato · elige vocación a nivel {8}"
            : Vocations.Get((Vocation)view.Vocation).Name;
        _rows.View = view;
        _rows.Who = _player;
        _rows.QueueRedraw();
    }

    /// <summary>The skill rows with their progress bars, drawn by hand.</summary>
    partial class Rows : Control
    {
        public SkillsUpdate View;
        public Player Who;

        public override void _Draw()
        {
            var v = View;
            if (v == null)
                return;
            var font = ThemeDB.FallbackFont;
            float w = Size.X, y = 0f;

            // The character's level with its experience bar, experience and speed.
            if (Who != null && GodotObject.IsInstanceValid(Who))
            {
                long floor = Player.ExperienceForLevel(Who.Level);
                long next = Player.ExperienceForLevel(Who.Level + 1);
                // Percent of the way from this level's experience to the next: with floor 1000,
                // next 2000 and experience 1500, 100*500/1000 gives 50. Multiplying before
                // dividing keeps the long arithmetic from truncating to zero, and next not above
                // floor yields 0 instead of dividing by zero.
                int pct = next > floor ? (int)(100 * (Who.Experience - floor) / (next - floor)) : 0;
                Bar("Nivel", Who.Level, pct, new Color(0.95f, 0.75f, 0.25f), ref y);
                // The remaining experience is clamped at zero, so a total past the next threshold
                // shows "faltan 0".
                Line("Experiencia", $"{Who.Experience:N0} (faltan {Mathf.Max(0f, next - Who.Experience):N0})", ref y);
                Line("Velocidad", Movement.PlayerSpeed(Who.Level, false).ToString(), ref y);
            }

            Bar("Nivel mágico", v.MagicLevel, v.MagicPercent, new Color(0.45f, 0.5f, 1f), ref y);
            // Index i is cast to Skill, so Skills and Percents are read as parallel arrays in the
            // Skill enum's order.
            for (int i = 0; i < v.Skills.Length; i++)
                Bar(Vocations.SkillName((Skill)i), v.Skills[i], v.Percents[i],
                    new Color(0.35f, 0.75f, 0.35f), ref y);
            DrawString(font, new Vector2(0, y + 12f), "Capacidad", HorizontalAlignment.Left, -1f, 12, new Color(0.85f, 0.85f, 0.85f));
            DrawString(font, new Vector2(0, y + 12f), v.Capacity.ToString(), HorizontalAlignment.Right, w, 12, Colors.White);
        }

        /// <summary>
        /// Draws the name left and the value right-aligned across the full width, then a 3-pixel
        /// dark track with a coloured fill pct percent wide, and moves y down one 22-pixel row.
        /// </summary>
        void Bar(string name, int value, int pct, Color bar, ref float y)
        {
            var font = ThemeDB.FallbackFont;
            float w = Size.X;
            DrawString(font, new Vector2(0, y + 12f), name, HorizontalAlignment.Left, -1, 12, new Color(0.85f, 0.85f, 0.85f));
            DrawString(font, new Vector2(0, y + 12f), value.ToString(), HorizontalAlignment.Right, w, 12, Colors.White);
            DrawRect(new Rect2(0, y + 15f, w, 3f), new Color(0f, 0f, 0f, .6f));
            // At 204 pixels wide, pct 50 fills 102 pixels.
            DrawRect(new Rect2(0, y + 15f, w * pct / 100f, 3f), bar);
            y += 22f;
        }

        /// <summary>
        /// Same row layout as Bar, with a text value and no progress track.
        /// </summary>
        void Line(string name, string value, ref float y)
        {
            var font = ThemeDB.FallbackFont;
            float w = Size.X;
            DrawString(font, new Vector2(0, y + 12f), name, HorizontalAlignment.Left, -1, 12, new Color(0.85f, 0.85f, 0.85f));
            DrawString(font, new Vector2(0, y + 12f), value, HorizontalAlignment.Right, w, 12, Colors.White);
            y += 22f;
        }
    }
}
