/*
 * Draws the player's sidebar in the HUD overlay: health and mana bars, an experience bar with
 * level and percentage, gold and potion counts, and a hunger meter. DrawSideBars reads the current
 * player from Hud and places every element relative to one left edge and Hud.SideTop. Each bar
 * first tries the themed UiKit.DrawBar and falls back to plain rectangles when that call returns
 * false. DrawOutlined and Wrap are text helpers for centered outlined strings and word wrapping.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace JuegoMmo;

public partial class Hud : CanvasLayer
{
    private partial class Overlay : Control
    {
        private int _minimapVersion = -1;
        private static readonly Color PartyGreen = new Color(0.45f, 1f, 0.55f, 1f);

        /// <summary>Health, mana and experience bars, gold, potions and hunger at the side of the screen.</summary>
        private void DrawSideBars(Font font)
        {
            var player = Hud.Player;
            if (player == null)
                return;
            // The left edge is measured back from the viewport's right side, then padded by 16 px
            // inside the sidebar.
            float x = GetViewportRect().Size.X - SidebarWidth + 16f;
            float w = 204f;
            float y = Hud.SideTop;
            if (!Hud.ShowMinimap)
                DrawStyleBox(Hud.Panel(0f), new Rect2(x - 10f, y - 8f, w + 20f, 90f));
            // Mathf.Max(1, ...) keeps a MaxHealth of 0 from dividing by zero.
            DrawBar(new Rect2(x, y, w, 16f), (float)player.Health / Mathf.Max(1, player.MaxHealth), new Color(0.78f, 0.12f, 0.12f, 1f), $"{player.Health} / {player.MaxHealth}", font);
            float mana = player.MaxMana > 0 ? (float)player.Mana / player.MaxMana : 0f;
            DrawBar(new Rect2(x, y + 20f, w, 16f), mana, new Color(0.2f, 0.3f, 0.85f, 1f), $"{player.Mana} / {player.MaxMana}", font);
            long from = JuegoMmo.Player.ExperienceForLevel(player.Level);
            long to = JuegoMmo.Player.ExperienceForLevel(player.Level + 1);
            // The percentage is relative to the current level's span and truncated by integer
            // division. For example, with from 1000, to 2000 and Experience 1500, it gives 500 *
            // 100 / 1000 = 50. The 100L keeps the product in long arithmetic.
            int pct = to > from ? (int)((player.Experience - from) * 100L / (to - from)) : 0;
            var xpRect = new Rect2(x, y + 41f, w, 8f);
            if (!UiKit.DrawBar(this, xpRect, pct / 100f, "bar-fill-xp"))
            {
                DrawRect(xpRect, new Color(0f, 0f, 0f, 0.6f), true);
                DrawRect(new Rect2(xpRect.Position, new Vector2(w * pct / 100f, xpRect.Size.Y)), new Color(0.3f, 0.75f, 0.3f, 1f), true);
            }
            DrawString(font, new Vector2(x, y + 63f), $"Nivel {player.Level} · {pct} %", HorizontalAlignment.Left, -1f, 11, new Color(0.9f, 0.86f, 0.75f, 1f));
            DrawString(font, new Vector2(x, y + 63f), $"{player.Gold} oro · {player.Potions} poc.", HorizontalAlignment.Right, w, 11, new Color(1f, 0.85f, 0.35f, 1f));
            // This ratio is not clamped here. The bar below clamps it to 0..1, and a value of 0 or
            // less shows the warning instead.
            float satiety = (float)(player.Sheet.Satiety / Elderfalls.Shared.Food.MaxSatiety);
            var meat = UiKit.Painted("136_meat");
            if (meat != null)
                DrawTextureRect(meat, new Rect2(x, y + 67f, 11f, 11f), false);
            if (satiety <= 0f)
            {
                // The parity of floor(Now * 2) flips every half unit of Hud.Now, so the warning
                // blinks.
                if ((int)(Hud.Now * 2d) % 2 == 0)
                    DrawString(font, new Vector2(x + 15f, y + 77f), "Tienes hambre: come algo", HorizontalAlignment.Left, -1f, 10, new Color(1f, 0.45f, 0.3f, 1f));
            }
            else
            {
                DrawRect(new Rect2(x + 15f, y + 71f, w - 15f, 4f), new Color(0f, 0f, 0f, 0.6f), true);
                DrawRect(new Rect2(x + 15f, y + 71f, (w - 15f) * Mathf.Clamp(satiety, 0f, 1f), 4f), new Color(0.9f, 0.6f, 0.2f, 1f), true);
            }
        }

        private void DrawBar(Rect2 r, float pct, Color color, string label, Font font)
        {
            // The themed style is picked from the fill color: mana blue (B 0.85 > R 0.2) maps to
            // "bar-fill-mp", and anything red-dominant maps to "bar-fill-hp".
            string style = color.B > color.R ? "bar-fill-mp" : "bar-fill-hp";
            // The themed bar gets a rectangle grown by 1 px. The fallback draws the exact
            // rectangle with its own 1 px border.
            if (!UiKit.DrawBar(this, r.Grow(1f), pct, style))
            {
                DrawRect(r, new Color(0f, 0f, 0f, 0.7f), true);
                DrawRect(new Rect2(r.Position, new Vector2(r.Size.X * Mathf.Clamp(pct, 0f, 1f), r.Size.Y)), color, true);
                DrawRect(r, new Color(0.5f, 0.42f, 0.28f, 1f), false, 1f);
            }
            if (label != null)
            {
                // The text baseline sits 2 px above the bar's bottom, and the text is centered
                // across the bar's width.
                var at = new Vector2(r.Position.X, r.Position.Y + r.Size.Y - 2f);
                DrawStringOutline(font, at, label, HorizontalAlignment.Center, r.Size.X, 11, 3, new Color(0f, 0f, 0f, 0.8f));
                DrawString(font, at, label, HorizontalAlignment.Center, r.Size.X, 11, Colors.White);
            }
        }

        private void DrawOutlined(Font font, string text, Vector2 center, int size, Color color)
        {
            // The text is measured so it can be centered on center.X, while center.Y is used as
            // the baseline.
            float width = font.GetStringSize(text, HorizontalAlignment.Left, -1f, size).X;
            var at = new Vector2(center.X - width / 2f, center.Y);
            var outline = Colors.Black;
            // The outline copies the text's alpha, so fading text fades its outline too.
            outline.A = color.A;
            DrawStringOutline(font, at, text, HorizontalAlignment.Left, -1f, size, 4, outline);
            DrawString(font, at, text, HorizontalAlignment.Left, -1f, size, color);
        }

        /// <summary>
        /// Width counts characters, not pixels. For example, "aa bb cc" at width 5 yields "aa bb",
        /// then "cc", because 5 + 2 + 1 = 8 &gt; 5. A word longer than width is still emitted on
        /// its own line.
        /// </summary>
        private static IEnumerable<string> Wrap(string text, int width)
        {
            string line = "";
            foreach (string word in text.Split(' '))
            {
                // The line.Length > 0 check stops an overlong first word from producing an empty
                // line.
                if (line.Length + word.Length + 1 > width && line.Length > 0)
                {
                    yield return line;
                    line = "";
                }
                line = line.Length == 0 ? word : line + " " + word;
            }
            if (line.Length > 0)
                yield return line;
        }
    }
}
