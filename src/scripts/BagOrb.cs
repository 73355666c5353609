/*
 * Draws a round backpack button in code and raises Pressed when the left mouse button is released
 * over it. Each frame, _Process builds a tuple of the open state (from the IsOpen delegate), the
 * hover state and the free slot count of the first "player" node. It asks for a redraw only when
 * that tuple changes. _Draw works out hover and the free count again on its own, and draws no
 * counter when no player is found.
 */
using System;
using Godot;
using Elderfalls.Shared;

namespace JuegoMmo
{
    /// <summary>
    /// Botón-orbe de la mochila, sin recurso: dibujo procedural de una
    /// mochila estilo medieval con (n) huecos libres. Al pulsarlo se lanza <see cref="Pressed"/>.
    /// </summary>
    public partial class BagOrb : Control
    {
        /// <summary>
        /// Last state that was drawn. It starts null, so the first frame always triggers a redraw.
        /// </summary>
        private (bool open, bool hover, int free)? _drawn;

        public event Action Pressed;
        /// <summary>
        /// Defaults to closed until the owner assigns a delegate. Both _Process and _Draw call it.
        /// </summary>
        public Func<bool> IsOpen = () => false;

        public BagOrb()
        {
            CustomMinimumSize = new Vector2(58f, 58f);
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            TooltipText = "Mochila: huecos libres entre paréntesis (Ctrl+B)";
        }

        public override void _GuiInput(InputEvent e)
        {
            // Acts on release, not press. AcceptEvent stops the click from reaching the controls
            // behind.
            if (e is InputEventMouseButton mb && !mb.Pressed && mb.ButtonIndex == MouseButton.Left)
            {
                Pressed?.Invoke();
                AcceptEvent();
            }
        }

        public override void _Process(double delta)
        {
            // For example, a Capacity of 20 with 17 bag items gives 3. The value is -1 with no
            // player, so a player appearing or leaving still changes the state.
            int free = (GetTree().GetFirstNodeInGroup("player") is Player pl)
                ? Inventory.Capacity - pl.Inventory.Bag.Count : -1;
            var state = (IsOpen(), GetGlobalRect().HasPoint(GetGlobalMousePosition()), free);
            if (_drawn == state) return;
            _drawn = state;
            QueueRedraw();
        }

        public override void _Draw()
        {
            Vector2 c = Size / 2f;
            // At the 58-pixel minimum size, r is 27, which keeps the 3.5-pixel outer ring inside
            // the control.
            float r = Size.X / 2f - 2f;
            bool hover = GetGlobalRect().HasPoint(GetGlobalMousePosition());

            DrawCircle(c, r, new Color(0.05f, 0.04f, 0.03f));                 // orbe oscuro
            var cuero = new Color(0.62f, 0.40f, 0.20f);
            DrawCircle(c + new Vector2(0f, 3f), r - 6f, cuero.Darkened(0.25f)); // sombra
            // Cuerpo de la mochila.
            DrawRect(new Rect2(c.X - 13f, c.Y - 9f, 26f, 22f), cuero);
            DrawColoredPolygon(new[] {
                c + new Vector2(-14f, -10f), c + new Vector2(14f, -10f),
                c + new Vector2(10f, 2f), c + new Vector2(-10f, 2f),
            }, cuero.Lightened(0.15f));
            // Aldaba vertical y hebilla.
            DrawRect(new Rect2(c.X - 2.5f, c.Y - 12f, 5f, 22f), cuero.Darkened(0.4f));
            DrawRect(new Rect2(c.X - 5f, c.Y - 1f, 10f, 8f), new Color(0.75f, 0.75f, 0.78f), false, 2f);
            // Aro.
            Color ring = (IsOpen() || hover) ? new Color(1f, 0.85f, 0.40f) : new Color(0.85f, 0.65f, 0.25f);
            DrawArc(c, r - 1f, 0f, Mathf.Tau, 48, ring, 3.5f);
            DrawArc(c, r - 4f, 0f, Mathf.Tau, 48, ring.Darkened(0.45f), 1.5f);

            // Contador de huecos libres bajo la mochila.
            if (GetTree().GetFirstNodeInGroup("player") is Player pl)
            {
                int free = Inventory.Capacity - pl.Inventory.Bag.Count;
                var font = ThemeDB.FallbackFont;
                Vector2 tp = new Vector2(0f, Size.Y - 8f);
                // The black copy, offset by one pixel, is drawn first to act as a shadow. It shows
                // red when no slots are free.
                DrawString(font, tp + new Vector2(1f, 1f), $"({free})", HorizontalAlignment.Center, Size.X, 15, Colors.Black);
                DrawString(font, tp, $"({free})", HorizontalAlignment.Center, Size.X, 15,
                    free == 0 ? new Color(1f, 0.40f, 0.35f) : Colors.White);
            }
        }
    }
}
