/*
 * A belt slot that shows a stack count of coins, potions, food or arrows and draws itself. Show
 * stores the count, builds a tooltip that depends on Kind (and on FoodId for food), then queues a
 * redraw. _Draw paints the background, then the icon, then the number. Kind and FoodId should be
 * set before Show, because the tooltip is built only there. A left-button release raises Clicked.
 */
using System;
using Godot;
using JuegoMmo;

namespace JuegoMmo.Items;

/// <summary>Ranura-stack (monedas / poción en el cinturón): dibujado propio, clic emite Clicked.</summary>
public partial class StackSlot : Control
{
    /// <summary>
    /// Values for Kind. In Show, any value other than Coins, Potions or ArrowsKind takes the food
    /// tooltip path. In _Draw, any value not matched earlier falls through to the potion flask.
    /// </summary>
    public const int Coins = 0, Potions = 1, FoodKind = 2, ArrowsKind = 3;
    public int Kind;
    /// <summary>
    /// Only read for the food tooltip and colour. An unknown id gives an empty tooltip and the
    /// fallback colour #c08050.
    /// </summary>
    public string FoodId = "";
    public event Action? Clicked;
    private int _count;

    public StackSlot()
    {
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.None;
    }

    public void Show(int count)
    {
        _count = count;
        // The food duration is Food.Seconds turned into minutes, so 600 s shows as 10 min.
        TooltipText = Kind == Coins ? $"{count} monedas de oro. Se ganan cazando, con misiones y vendiendo a los mercaderes."
            : Kind == Potions ? $"{count} pociones de vida. Clic o F1 para beber una."
            : Kind == ArrowsKind ? $"{count} flechas. El arco gasta una por disparo. Bruno vende más."
            : Elderfalls.Shared.Food.Get(FoodId) is { } f
                ? $"{count} × {f.Name}. Clic para comer: te alimenta {Mathf.RoundToInt(f.Seconds / 60f)} min (con hambre no recuperas vida ni maná)."
                : "";
        QueueRedraw();
    }

    public override void _GuiInput(InputEvent e)
    {
        // Fires on any left-button release over the slot, with no drag-distance check. Right
        // clicks are not accepted here and keep propagating.
        if (e is InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left })
        {
            Clicked?.Invoke();
            AcceptEvent();
        }
    }

    public override void _Draw()
    {
        var r = new Rect2(Vector2.Zero, Size);
        if (!UiKit.DrawSlot(this, r))
        {
            DrawRect(r, new Color(.1f, .09f, .08f, .9f));
            DrawRect(r, new Color(.35f, .3f, .22f, .8f), false, 1);
        }
        var c = Size / 2 + new Vector2(0, -3);
        // An empty stack (count 0 or below) still draws its icon, but at 30% opacity.
        var dim = _count > 0 ? 1f : 0.3f;
        var icon = Kind == Coins ? "04_Coins_gold" : Kind == Potions ? "128_Potion_red" : null;
        // Only coins and potions have a painted texture name, so food and arrows always use the
        // vector drawings below.
        if (icon is not null && UiKit.Painted(icon) is { } tex)
        {
            DrawTextureRect(tex, r.Grow(-r.Size.X * 0.14f), false, new Color(1, 1, 1, dim));
        }
        else if (Kind == Coins)
        {
            // Coin pile height grows with the count. For example, 30 gives 3 coins, and 0 to 4
            // gives 1.
            var n = _count >= 100 ? 4 : _count >= 25 ? 3 : _count >= 5 ? 2 : 1;
            var col = new Color(1f, 0.8f, 0.25f, dim);
            var dark = new Color(0.62f, 0.42f, 0.08f, dim);
            for (var i = 0; i < n; i++)
            {
                // Coins alternate 3 px left and right, and each one sits 4 px higher than the one
                // before.
                var p = c + new Vector2(i % 2 == 0 ? -3 : 3, 7 - i * 4);
                // The 0.55 vertical scale flattens the circles into coin ellipses. The transform
                // reset after the loop keeps the count text from being squashed.
                DrawSetTransform(p, 0, new Vector2(1, 0.55f));
                DrawCircle(Vector2.Zero, 9, dark);
                DrawCircle(new Vector2(0, -1.5f), 8, col);
                DrawCircle(new Vector2(-2.5f, -3.5f), 2.5f, new Color(1, 1, 0.85f, 0.7f * dim));
            }
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        }
        else if (Kind == ArrowsKind)
        {
            var wood = new Color(0.62f, 0.45f, 0.26f, dim);
            var steel = new Color(0.8f, 0.8f, 0.85f, dim);
            for (int i = -1; i <= 1; i++)
            {
                // Three shafts 4 px apart, each running from lower-left to an upper-right tip with
                // two steel barbs.
                var a = c + new Vector2(-9 + i * 4, 10);
                var tip = c + new Vector2(7 + i * 4, -10);
                DrawLine(a, tip, wood, 2, false);
                DrawLine(tip, tip + new Vector2(-4, 2), steel, 2, false);
                DrawLine(tip, tip + new Vector2(-1, 4), steel, 2, false);
            }
        }
        else if (Kind == FoodKind)
        {
            // The hex colour is parsed and its alpha is replaced by dim, so empty food stacks fade
            // like the rest.
            var col = new Color(Elderfalls.Shared.Food.Get(FoodId)?.Color ?? "#c08050") { A = dim };
            DrawSetTransform(c + new Vector2(0, 3), 0, new Vector2(1, 0.8f));
            DrawCircle(Vector2.Zero, 11, col.Darkened(0.35f));
            DrawCircle(new Vector2(0, -2), 10, col);
            DrawCircle(new Vector2(-3.5f, -5), 3, new Color(1, 1, 1, 0.45f * dim));
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        }
        else // poción: frasco rojo con tapón
        {
            var col = new Color(0.9f, 0.22f, 0.28f, dim);
            DrawCircle(c + new Vector2(0, 5), 9, col);
            DrawCircle(c + new Vector2(-3, 2), 3, new Color(1, 1, 1, 0.5f * dim));
            DrawRect(new Rect2(c.X - 3, c.Y - 10, 6, 8), col.Darkened(0.5f));
            DrawRect(new Rect2(c.X - 4, c.Y - 12, 8, 3), new Color(0.6f, 0.45f, 0.3f, dim));
        }
        // cantidad
        var txt = _count.ToString();
        var font = ThemeDB.FallbackFont;
        var pos = new Vector2(0, Size.Y - 3);
        // A black copy offset 1 px down-right is drawn first as a shadow under the right-aligned
        // count.
        DrawString(font, pos + Vector2.One, txt, HorizontalAlignment.Right, Size.X - 3, 11,
            Colors.Black, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);
        DrawString(font, pos, txt, HorizontalAlignment.Right, Size.X - 3, 11,
            _count > 0 ? Colors.White : new Color(0.6f, 0.6f, 0.6f), TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);
    }
}
