/*
 * Shows a panel listing up to eight hostile creatures and remote players near the local player,
 * each as a row with a name and a health bar. _Ready builds the header, an empty-state label and a
 * fixed pool of rows once. _Process then refreshes every 0.15 seconds while visible: it filters
 * Creature.All by floor and a tile box around the player, sorts by distance and hands each row a
 * creature or null. Rows draw themselves and handle clicks: a remote player opens a popup of
 * social actions, and any other creature toggles as the player's target.
 */
using Elderfalls.Shared;
using Godot;
using JuegoMmo.Net;
using System;
using System.Linq;

namespace JuegoMmo;

/// <summary>Lista de combate: bichos y personas cercanas con su barra de vida, como en Tibia.
/// Clic en un bicho lo marca como objetivo; clic en una persona abre sus opciones.</summary>
public partial class BattleList : PanelContainer
{
    private const int MaxRows = 8;
    /// <summary>
    /// Half-sizes of the view box in tiles, so a creature 9 columns away still counts and one 10
    /// columns away does not.
    /// </summary>
    private const int ViewX = 9, ViewY = 7;

    public override void _Ready()
    {
        AddThemeStyleboxOverride("panel", Hud.Panel(0.55f));
        MouseFilter = MouseFilterEnum.Stop;
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 2);
        AddChild(col);
        var list = new VBoxContainer();
        list.AddThemeConstantOverride("separation", 2);
        col.AddChild(WindowChrome.Header("combate", "Combate", list, () => Visible = false, "Cerrar"));
        col.AddChild(list);
        _empty = new Label { Text = "No ves a nadie.", Modulate = new Color(1, 1, 1, .45f) };
        _empty.AddThemeFontSizeOverride("font_size", 11);
        list.AddChild(_empty);
        // Rows are created only here and reused; refreshes just change which creature each row
        // shows, so no nodes are added or freed per tick.
        for (int i = 0; i < MaxRows; i++)
        {
            var r = new Row();
            _rows.Add(r);
            list.AddChild(r);
        }
    }

    private readonly System.Collections.Generic.List<Row> _rows = new();
    private double _timer;

    public override void _Process(double delta)
    {
        // The timer keeps counting down while the panel is hidden, so showing it again refreshes
        // on the very next frame.
        _timer -= delta;
        if (_timer > 0 || !Visible) return;
        _timer = 0.15;
        // With no node in the "player" group, nothing refreshes and rows keep their last content.
        if (GetTree().GetFirstNodeInGroup("player") is not Player player) return;
        // Distance is the larger axis offset: a creature at dx=3, dy=5 sorts as 5, ahead of one at
        // dx=6, dy=0, and only the 8 nearest are kept.
        var nearby = Creature.All.Where(c => (c.IsHostile || c is RemotePlayer)
            && !c.IsDead && c.Floor == player.Floor
            && Mathf.Abs(c.Tile.X - player.Tile.X) <= ViewX && Mathf.Abs(c.Tile.Y - player.Tile.Y) <= ViewY)
            .OrderBy(c => Mathf.Max(Mathf.Abs(c.Tile.X - player.Tile.X), Mathf.Abs(c.Tile.Y - player.Tile.Y)))
            .Take(MaxRows).ToList();
        for (int i = 0; i < _rows.Count; i++)
            _rows[i].Show(i < nearby.Count ? nearby[i] : null, player);
        _empty.Visible = nearby.Count == 0;
    }

    /// <summary>
    /// Assigned in _Ready, so it must not be used before that runs.
    /// </summary>
    private Label _empty = null!;

    /// <summary>Una fila: nombre (coloreado si es una persona) encima de su barra de vida.</summary>
    private partial class Row : Control
    {
        /// <summary>
        /// Show can set this to null; a null row is hidden, ignores clicks and draws nothing.
        /// </summary>
        private Creature _who = null!;
        private Player _player = null!;

        /// <summary>
        /// Menu item ids matched by the IdPressed switch; Trade has no case, so choosing it would
        /// do nothing.
        /// </summary>
        private const int Look = 0;
        private const int Private = 1;
        private const int Friend = 2;
        private const int Party = 3;
        private const int Trade = 4;

        public Row()
        {
            CustomMinimumSize = new Vector2(0, 26);
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
        }

        public void Show(Creature who, Player player)
        {
            _who = who; _player = player;
            Visible = who != null;
            QueueRedraw();
        }

        public override void _GuiInput(InputEvent e)
        {
            // Only presses count, not releases.
            if (e is not InputEventMouseButton b || !b.Pressed || _who == null || _player == null) return;
            if (_who is RemotePlayer other)
            {
                if (b.ButtonIndex == MouseButton.Left || b.ButtonIndex == MouseButton.Right)
                {
                    PlayerMenu(other, b.GlobalPosition);
                    AcceptEvent();
                }
                return;
            }
            if (b.ButtonIndex == MouseButton.Left || b.ButtonIndex == MouseButton.Right)
            {
                // Clicking the current target clears it; clicking any other creature makes it the
                // target.
                _player.SetTarget(_player.Target == _who ? null : _who);
                AcceptEvent();
            }
        }

        /// <summary>Menú contextual de otro jugador (clic izquierdo o derecho).
        /// Comerciar está desactivado por ahora.</summary>
        private void PlayerMenu(RemotePlayer other, Vector2 at)
        {
            var pm = new PopupMenu();
            pm.AddItem("Mirar", Look);
            pm.AddItem("Mensaje privado", Private);
            pm.AddItem(Settings.Current.Friends.Contains(other.DisplayName) ? "Ya es tu amigo" : "Añadir a amigos", Friend);
            pm.SetItemDisabled(pm.GetItemIndex(Friend), Settings.Current.Friends.Contains(other.DisplayName));
            pm.AddSeparator();
            bool invitedMe = PartyInfo.InvitedBy(other.DisplayName);
            bool inParty = PartyInfo.IsMember(other.DisplayName);
            // In-party wins over a pending invite, which wins over a plain invite.
            pm.AddItem(inParty ? "Está en tu grupo" : invitedMe ? "Unirse a su grupo" : "Invitar a grupo", Party);
            pm.SetItemDisabled(pm.GetItemIndex(Party), inParty);
            pm.AddItem("Comerciar (pronto)", Trade);
            pm.SetItemDisabled(pm.GetItemIndex(Trade), true);
            // Copied at open time, so the handler uses the name, level and invite state as they
            // were when the menu appeared.
            string name = other.DisplayName;
            int level = other.Level;
            pm.IdPressed += id =>
            {
                switch ((int)id)
                {
                    case Look:
                        // Mismo sitio que el resto del juego: el diario (ya muestra el nivel si lo sabemos).
                        GameLog.Post(level > 0 ? $"Ves a {name} (nivel {level})." : "Ves a " + name + ".", GameLog.Info);
                        break;
                    case Private:
                        Hud.Instance?.OpenPrivate(name);
                        break;
                    case Friend:
                        FriendsPanel.Add(name);
                        break;
                    case Party:
                        PartyInfo.Send(invitedMe ? "accept" : "invite", name);
                        break;
                }
            };
            // The popup frees itself once closed, so repeated clicks do not pile up menus.
            pm.PopupHide += pm.QueueFree;
            AddChild(pm);
            pm.Position = (Vector2I)at;
            pm.Popup();
        }

        public override void _Draw()
        {
            if (_who == null) return;
            var font = ThemeDB.FallbackFont;
            // Drawing only reruns when Show queues a redraw, so the hover outline, target box and
            // bar update at the 0.15-second refresh rate.
            bool isTarget = _player?.Target == _who;
            var rect = new Rect2(Vector2.Zero, Size);
            // Un cuadro que se pone rojo cuando atacas a ese bicho.
            if (isTarget) DrawRect(rect.Grow(-1), new Color(1f, 0.15f, 0.1f), false, 2f);
            else if (GetGlobalRect().HasPoint(GetGlobalMousePosition()))
                DrawRect(rect.Grow(-1), new Color(1, 1, 1, .25f), false, 1f);
            var nameColor = _who is RemotePlayer ? new Color(.6f, .85f, 1f) : Colors.White;
            DrawString(font, new Vector2(6, 11), _who.DisplayName, HorizontalAlignment.Left, Size.X - 12, 11, nameColor);
            // A MaxHealth of 0 shows a full bar; 30 of 120 gives 0.25, a quarter-width fill, and
            // the clamp keeps the fill inside the bar.
            float hpPerc = _who.MaxHealth > 0 ? Mathf.Clamp((float)_who.Health / _who.MaxHealth, 0, 1) : 1f;
            var bar = new Rect2(6, 15, Size.X - 12, 5);
            // The black rect is one pixel larger on every side, which leaves a border around the
            // fill.
            DrawRect(bar.Grow(1), Colors.Black, true);
            DrawRect(new Rect2(bar.Position, new Vector2(bar.Size.X * hpPerc, bar.Size.Y)), Hud.HealthColor(hpPerc), true);
        }
    }
}
