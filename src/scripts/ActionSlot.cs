/*
 * One slot of the action bar, drawn as a Control that shows an icon, the key, and the potion count
 * or spell mana, and raises Used on a left click. Each frame _Process finds the node in group
 * "player" and builds a tuple of the visible state, and it queues a redraw only when that tuple
 * changes. _Draw and the custom tooltip both use Blocked to grey the slot or to explain why the
 * action is unavailable. The cooldown is an absolute end time set by StartCooldown, and
 * CooldownLeft reads it against the engine tick clock.
 */
using System.Linq;
using Elderfalls.Shared;
using Godot;

namespace JuegoMmo;

/// <summary>Un hueco de la fila: icono dibujado, tecla asignada, tooltip y pulso de cooldown.</summary>
public partial class ActionSlot : Control
{
    public readonly ActionBar.Action Act;
    /// <summary>
    /// End time in seconds on the same clock as Now; CooldownLeft clamps it, so a time in the past
    /// reads as no cooldown.
    /// </summary>
    private double _cooldownUntil;
    /// <summary>
    /// State as of the last redraw: icon, name, blocked, potions (-1 with no player) and cooldown
    /// step. It starts null, so the first _Process always redraws.
    /// </summary>
    private (ActionBar.Icon, string, bool, int, int)? _drawn;

    /// <summary>
    /// Raised on every left click, whatever Blocked or the cooldown say; the handler has to check
    /// them.
    /// </summary>
    public event System.Action? Used;

    /// <summary>
    /// Milliseconds since the engine started, converted to seconds.
    /// </summary>
    private static double Now => Time.GetTicksMsec() / 1000.0;
    public double CooldownLeft => System.Math.Max(0, _cooldownUntil - Now);

    public ActionSlot(ActionBar.Action act)
    {
        Act = act;
        CustomMinimumSize = new Vector2(46, 46);
        MouseFilter = MouseFilterEnum.Stop;
        // A slot with an empty name gets "Libre" as its plain tooltip text.
        TooltipText = act.Name.Length > 0 ? act.Name : "Libre";
    }

    /// <summary>
    /// Each call restarts the cooldown from now; for example, with Cooldown 2 at Now 10.5, the
    /// cooldown ends at 12.5.
    /// </summary>
    public void StartCooldown() => _cooldownUntil = Now + Act.Cooldown;

    /// <summary>
    /// Looked up again through Spells.Find on every access; it is null when the action has no
    /// Words.
    /// </summary>
    private SpellDef? Spell => Act.Words == null ? null : Spells.Find(Act.Words);

    /// <summary>null = se puede; si no, el motivo en claro para enseñar en el tooltip y la charla.</summary>
    public string? Blocked(Player p)
    {
        // Potions are checked by count alone; any other action is blocked only through
        // Spells.CanCast, and an action with no spell is never blocked.
        if (Act.Icon == ActionBar.Icon.Potion) return p.Potions > 0 ? null : "No te quedan pociones.";
        var sp = Spell;
        return sp == null ? null : Spells.CanCast(sp, p.Level, p.Sheet.Vocation, p.Mana);
    }

    public override void _GuiInput(InputEvent e)
    {
        // Only a left press counts; AcceptEvent keeps the click from reaching controls behind the
        // slot.
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
        {
            Used?.Invoke();
            AcceptEvent();
        }
    }

    public override void _Process(double delta)
    {
        // The player can be missing; in that case the slot is drawn unblocked and without
        // counters.
        var p   = GetTree().GetFirstNodeInGroup("player") as Player;
        bool b  = Act.Icon != ActionBar.Icon.Empty && p != null && Blocked(p) != null;
        double cd = CooldownLeft;
        // Cooldown is bucketed into at most 60 steps; for example, 1.5 s left of 3 s gives 0.5*60
        // = 30. It is -1 when idle, so the veil repaints in steps rather than every frame.
        var key = (Act.Icon, Act.Name, b, p?.Potions ?? -1, cd > 0 && Act.Cooldown > 0 ? (int)(cd / Act.Cooldown * 60) : -1);
        // Unchanged state means nothing visible would change, so the redraw is skipped.
        if (_drawn.HasValue && _drawn.Value == key) return;
        _drawn = key;
        QueueRedraw();
    }

    /// <summary>Un tooltip a medida: enseña palabras y maná, que es lo que decide si te sale el hechizo.</summary>
    public override Control? _MakeCustomTooltip(string forText)
    {
        // Returning null lets Godot fall back to its default tooltip for the TooltipText.
        if (Act.Icon == ActionBar.Icon.Empty) return null;

        var p = GetTree().GetFirstNodeInGroup("player") as Player;
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 4);
        // Adds to box one word-wrapped label, at least 220 px wide, with its own size and color.
        void linea(string text, int size, Color color)
        {
            var l = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new(220, 0) };
            l.AddThemeFontSizeOverride("font_size", size);
            l.AddThemeColorOverride("font_color", color);
            box.AddChild(l);
        }

        linea($"{Act.Name}   [{Act.Key}]", 15, Act.Color);
        var sp = Spell;
        if (sp != null)
        {
            linea("Palabras: «" + sp.Words + "»", 12, new Color(0.85f, 0.83f, 0.8f));
            // Vocation names are listed only when the spell restricts them.
            string? voc = sp.Vocations.Length == 0 ? null : string.Join(", ", sp.Vocations.Select(v => Vocations.Get(v).Name));
            linea($"Maná: {sp.Mana} · Nivel {sp.Level}" + (voc == null ? "" : " · " + voc), 12, new Color(0.5f, 0.7f, 1f));
        }
        else if (p != null) linea($"Te quedan {p.Potions}", 12, new Color(0.85f, 0.83f, 0.8f));
        linea(Act.Info, 12, new Color(0.7f, 0.68f, 0.66f));
        // Shows the same reason text that Blocked returns, in red.
        if (p != null && Blocked(p) is { } why) linea(why, 12, new Color(1f, 0.42f, 0.38f));

        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0.07f, 0.065f, 0.08f, 0.97f),
            BorderColor = Act.Color with { A = 0.85f },
            BorderWidthTop = 2, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
            CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
            ContentMarginLeft = 12, ContentMarginRight = 12, ContentMarginTop = 8, ContentMarginBottom = 8,
        });
        panel.AddChild(box);
        return panel;
    }

    public override void _Draw()
    {
        var rect = new Rect2(Vector2.Zero, Size);
        var font = ThemeDB.FallbackFont;
        bool empty = Act.Icon == ActionBar.Icon.Empty;
        var p = GetTree().GetFirstNodeInGroup("player") as Player;
        // Computed the same way as in _Process, so the drawing matches the state that triggered
        // it.
        bool blocked = !empty && p != null && Blocked(p) != null;

        var bg = new StyleBoxFlat
        {
            BgColor = empty ? new Color(0.06f, 0.06f, 0.07f, 0.55f) : Act.Color.Darkened(0.75f) with { A = 0.9f },
            BorderColor = empty ? new Color(0.30f, 0.27f, 0.20f, 0.7f)
                       : blocked ? new Color(0.35f, 0.35f, 0.35f, 1f) : Act.Color,
            BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
            CornerRadiusTopLeft = 5, CornerRadiusTopRight = 5, CornerRadiusBottomLeft = 5, CornerRadiusBottomRight = 5,
        };
        // When UiKit.DrawSlot reports false, the flat style box is drawn instead and the vector
        // icons are used.
        bool slot = UiKit.DrawSlot(this, rect, false);
        if (!slot) DrawStyleBox(bg, rect);

        // El icono del hechizo; sin él, el glifo pintado.
        string? glyph = Act.Icon switch
        {
            ActionBar.Icon.Potion => "128_Potion_red",
            ActionBar.Icon.Heal   => "91_HP",
            ActionBar.Icon.Haste  => "94_energy",
            ActionBar.Icon.Whirl  => "13_Sword",
            ActionBar.Icon.Light  => "54_star_gold",
            _ => null,
        };
        // Texture art is used only over a drawn slot: the spell icon first, then the painted
        // glyph, and otherwise the vector icon.
        if (!empty && slot)
        {
            var tex = SpellIcons.Get(Act.Words) ?? (glyph != null ? UiKit.Painted(glyph) : null);
            if (tex != null)
            {
                // The texture is inset by 15% of the width on each side, about 6.9 px on a 46 px
                // slot.
                DrawTextureRect(tex, rect.Grow(-rect.Size.X * 0.15f), false, blocked ? new Color(0.45f, 0.45f, 0.45f) : Colors.White);
            }
            else DrawIcon(Act.Icon, rect.GetCenter() + new Vector2(0, 2), blocked ? new Color(0.5f, 0.5f, 0.5f) : Act.Color);
        }
        else if (!empty) DrawIcon(Act.Icon, rect.GetCenter() + new Vector2(0, 2), blocked ? new Color(0.5f, 0.5f, 0.5f) : Act.Color);

        // Cooldown: un velo que se va en reloj sobre el icono.
        double left = CooldownLeft;
        if (left > 0 && Act.Cooldown > 0)
        {
            // Fan from the center over 25 points on a 21 px circle. It starts at top plus (1-frac)
            // of a turn and runs clockwise back to the top. With frac 0.25 it covers the last
            // quarter before twelve o'clock, so the veil shrinks as time passes.
            float frac = (float)(left / Act.Cooldown);
            var pts = new System.Collections.Generic.List<Vector2> { rect.GetCenter() };
            for (int i = 0; i <= 24; i++)
            {
                float ang = -Mathf.Pi / 2 + Mathf.Tau * (1 - frac) + Mathf.Tau * frac * i / 24f;
                pts.Add(rect.GetCenter() + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 21f);
            }
            DrawColoredPolygon(pts.ToArray(), new Color(0, 0, 0, 0.6f));
        }

        // La tecla, y bajo ella lo que resuelve: cuántas pociones, o el maná del hechizo.
        if (blocked) DrawRect(rect.Grow(-1), new Color(0, 0, 0, 0.35f));
        // Key letter in the top-left corner, size 10.
        DrawString(font, new Vector2(4, 12), Act.Key.ToString(), HorizontalAlignment.Left, -1, 10,
            new Color(0.92f, 0.88f, 0.78f));
        // Bottom-right counter: potions for the potion slot, or mana cost for a spell.
        if (!empty && p != null)
        {
            if (Act.Icon == ActionBar.Icon.Potion)
                DrawString(font, new Vector2(0, Size.Y - 4), p.Potions.ToString(), HorizontalAlignment.Right, Size.X - 4, 12, Colors.White);
            else if (Spell is { } sp)
                DrawString(font, new Vector2(0, Size.Y - 4), sp.Mana.ToString(), HorizontalAlignment.Right, Size.X - 4, 10,
                    new Color(0.55f, 0.75f, 1f));
        }
    }

    /// <summary>
    /// Vector icons drawn around the center c; Empty, or any icon without a case here, draws
    /// nothing.
    /// </summary>
    private void DrawIcon(ActionBar.Icon icon, Vector2 c, Color col)
    {
        var neck = col.Darkened(0.5f);
        switch (icon)
        {
            case ActionBar.Icon.Potion:
                DrawCircle(c + new Vector2(0, 4), 9, col);
                DrawCircle(c + new Vector2(-3, 1), 3, new Color(1, 1, 1, 0.5f));
                DrawRect(new Rect2(c.X - 3, c.Y - 11, 6, 8), neck);
                DrawRect(new Rect2(c.X - 4, c.Y - 13, 8, 3), new Color(0.6f, 0.45f, 0.3f));
                break;
            case ActionBar.Icon.Heal:
                DrawRect(new Rect2(c.X - 3.5f, c.Y - 11, 7, 22), col);
                DrawRect(new Rect2(c.X - 11, c.Y - 3.5f, 22, 7), col);
                DrawCircle(c, 3, new Color(1, 1, 1, 0.6f));
                break;
            case ActionBar.Icon.Haste:
                // Three arrows 7 px apart, each shifted 3 px right of the row above.
                for (int i = 0; i < 3; i++)
                {
                    float y = c.Y - 7 + i * 7, x = c.X - 10 + i * 3;
                    DrawLine(new Vector2(x, y), new Vector2(x + 14, y), col, 2.5f);
                    DrawLine(new Vector2(x + 14, y), new Vector2(x + 9, y - 4), col, 2.5f);
                }
                break;
            case ActionBar.Icon.Light:
                DrawCircle(c, 6, col);
                DrawCircle(c, 3, new Color(1, 1, 1, 0.9f));
                // Eight rays at 45° steps, running from radius 8 to radius 12 around the disc.
                for (int i = 0; i < 8; i++)
                {
                    var d = Vector2.FromAngle(i * Mathf.Tau / 8);
                    DrawLine(c + d * 8, c + d * 12, col, 2);
                }
                break;
            case ActionBar.Icon.Whirl:
                // An 80% arc with an arrowhead at its start point, crossed by a light diagonal
                // blade stroke.
                DrawArc(c, 10, 0, Mathf.Tau * 0.8f, 20, col, 3);
                DrawLine(c + new Vector2(10, 0), c + new Vector2(6, -5), col, 3);
                DrawLine(c + new Vector2(-6, 6), c + new Vector2(6, -6), new Color(0.9f, 0.9f, 0.95f), 2.5f);
                break;
        }
    }
}
