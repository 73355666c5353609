/*
 * Shows the party as a vertical list of member cards that follows PartyInfo state. _Ready builds a
 * header row with a title label and a share button, then calls Refresh, which also runs on every
 * PartyInfo.Changed while the node is in the tree. Refresh puts the local player first, grows a
 * reused pool of Card controls, hides the spare ones and copies each member's flags into its card.
 * Each Card paints itself in _Draw and opens a right-click menu whose choices go out through
 * PartyInfo.Send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elderfalls.Shared;
using Godot;

namespace JuegoMmo;

/// <summary>Marquitos de grupo: un marco por miembro, con su salud, su maná y una franja de color según su oficio.</summary>
public partial class PartyFrames : VBoxContainer
{
    private Label _title;
    private Button _share;
    /// <summary>
    /// Cards are reused and never removed. The list only grows, and cards past the current member
    /// count are hidden.
    /// </summary>
    private readonly List<Card> _cards = new();

    /// <summary>Una tarjeta por miembro: nombre, salud, maná y el color de su oficio. El líder lleva una corona; ábrelo con el botón derecho para mandar en el grupo.</summary>
    private partial class Card : Control
    {
        public PartyMember Member;
        /// <summary>
        /// Refresh sets these flags before each redraw. CanLead means the local player leads, and
        /// Sharing mirrors the state's SharingOn.
        /// </summary>
        public bool Leader, Me, CanLead, Sharing;

        /// <summary>
        /// Stop lets the card receive the right-click and show its tooltip, even though the parent
        /// container ignores the mouse.
        /// </summary>
        public Card() => MouseFilter = MouseFilterEnum.Stop;

        public override void _GuiInput(InputEvent e)
        {
            // Only right-button presses open the menu. Releases and other buttons pass through
            // untouched.
            if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Right }) return;
            var m = new PopupMenu();
            // On your own card only "leave" appears. The leader also gets lead and kick entries on
            // the other members' cards.
            if (!Me) m.AddItem("Mensaje privado", 0);
            if (CanLead && !Me)
            {
                m.AddItem("Pasar el liderazgo", 1);
                m.AddItem("Sacar del grupo", 2);
            }
            m.AddItem("Salir del grupo", 3);
            // The name is captured when the menu opens, so a later Refresh that swaps Member does
            // not change whom the command targets.
            var who = Member.Name;
            m.IdPressed += id =>
            {
                switch ((int)id)
                {
                    case 0: Hud.Instance?.OpenPrivate(who); break;
                    case 1: PartyInfo.Send("lead", who); break;
                    case 2: PartyInfo.Send("kick", who); break;
                    case 3: PartyInfo.Send("leave"); break;
                }
            };
            // The menu frees itself once hidden, whether or not an item was picked, so each
            // right-click builds a new one.
            m.PopupHide += m.QueueFree;
            AddChild(m);
            m.Position = (Vector2I)((InputEventMouse)e).GlobalPosition;
            m.Popup();
            // Marks the click as handled so it goes no further.
            AcceptEvent();
        }

        public override void _Draw()
        {
            // Nothing is drawn until Refresh assigns a member.
            if (Member == null) return;
            var font = ThemeDB.FallbackFont;
            var rect = new Rect2(Vector2.Zero, Size);
            bool dead = Member.Hp <= 0;
            // Members who are not near are dimmed to 60% opacity. Your own card always stays fully
            // opaque.
            float op = Member.Near || Me ? 1f : 0.6f;
            DrawRect(rect, new Color(0.05f, 0.05f, 0.06f, 0.72f));
            if (Me) DrawRect(rect, new Color(0.9f, 0.8f, 0.55f, 0.5f), false, 1f);
            // El color del oficio a la izquierda, como una pestaña larga.
            DrawRect(new Rect2(0, 0, 4, Size.Y), VocationColor(Member.Vocation) with { A = op });
            // tx is where the name starts. The crown pushes it 15 px to the right.
            float tx = 9;
            if (Leader)
            {
                DrawCrown(this, new Vector2(tx + 6, 10), 11, op);
                tx += 15;
            }
            // The name's width stops 50 px short of the right edge, leaving room for the level
            // text.
            DrawString(font, new Vector2(tx, 13), Member.Name, HorizontalAlignment.Left, Size.X - tx - 50f, 12, Colors.White with { A = op });
            DrawString(font, new Vector2(0, 13), $"nv {Member.Level}", HorizontalAlignment.Right, Size.X - 6f, 10, new Color(0.8f, 0.8f, 0.8f, op));
            // The ratio is clamped to 0..1, and a MaxHp of 0 gives an empty bar. For example, Hp
            // 30 of 120 gives 0.25, so at the 196 px minimum width about 45 of the 181 px are
            // filled.
            float pct = Member.MaxHp > 0 ? Mathf.Clamp((float)Member.Hp / Member.MaxHp, 0f, 1f) : 0f;
            var bar = new Rect2(9, 19, Size.X - 15f, 7);
            DrawRect(bar, new Color(0, 0, 0, 0.7f));
            DrawRect(new Rect2(bar.Position, new Vector2(bar.Size.X * pct, bar.Size.Y)), Hud.HealthColor(pct) with { A = op });
            // El maná, delgado debajo de la salud.
            float mp = Member.MaxMana > 0 ? Mathf.Clamp((float)Member.Mana / Member.MaxMana, 0f, 1f) : 0f;
            var mpBar = new Rect2(9, 28, Size.X - 15f, 3);
            DrawRect(mpBar, new Color(0, 0, 0, 0.7f));
            DrawRect(new Rect2(mpBar.Position, new Vector2(mpBar.Size.X * mp, mpBar.Size.Y)), new Color(0.3f, 0.45f, 1f, op));
            // Si está lejos o cayó, lo dice. Con el grupo compartiendo, marca con un aviso al miembro que no comparte.
            string note = dead ? "caído" : !Member.Near && !Me ? "lejos" : "";
            if (note.Length > 0) DrawString(font, new Vector2(9, Size.Y - 1), note, HorizontalAlignment.Left, -1, 9, new Color(1f, 0.5f, 0.4f));
            // An empty Issue means no problem. The warning triangle only appears while sharing is
            // on.
            if (Sharing && Member.Issue.Length > 0)
            {
                var c = new Vector2(Size.X - 10f, Size.Y - 5f);
                DrawColoredPolygon(new[] { c + new Vector2(0, -6), c + new Vector2(5, 3), c + new Vector2(-5, 3) }, new Color(1f, 0.75f, 0.2f));
                DrawString(font, c + new Vector2(-1.5f, 2.5f), "!", HorizontalAlignment.Left, -1, 8, Colors.Black);
            }
        }
    }

    /// <summary>El color que muestra el oficio en el grupo.</summary>
    public static Color VocationColor(int vocation) => (Vocation)vocation switch
    {
        Vocation.Paladin => new Color(0.85f, 0.30f, 0.25f),
        Vocation.Warrior => new Color(0.95f, 0.80f, 0.30f),
        Vocation.Mage => new Color(0.65f, 0.40f, 0.95f),
        Vocation.Hunter => new Color(0.35f, 0.85f, 0.45f),
        _ => new Color(0.65f, 0.65f, 0.65f),
    };

    /// <summary>Una corona pequeña con tres puntas, en dorado.</summary>
    public static void DrawCrown(CanvasItem c, Vector2 at, float size, float alpha = 1f)
    {
        var gold = new Color(1f, 0.82f, 0.25f, alpha);
        // Width equals size and height is 70% of it. The cards' size of 11 gives a height of 7.7.
        float w = size, h = size * 0.7f;
        // The points trace the left base, the left tip, a notch, the centre tip 1 px higher than
        // the others, a notch, the right tip and the right base.
        var pts = new[]
        {
            at + new Vector2(-w / 2, h / 2),
            at + new Vector2(-w / 2, -h / 2),
            at + new Vector2(-w / 4, 0),
            at + new Vector2(0, -h / 2 - 1),
            at + new Vector2(w / 4, 0),
            at + new Vector2(w / 2, -h / 2),
            at + new Vector2(w / 2, h / 2),
        };
        c.DrawColoredPolygon(pts, gold);
        // Repeating the first point closes the outline.
        c.DrawPolyline(pts.Append(pts[0]).ToArray(), new Color(0.35f, 0.22f, 0.05f, alpha), 1f);
    }

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 3);
        // Clicks on the empty parts of the container pass through. The cards set Stop themselves.
        MouseFilter = MouseFilterEnum.Ignore;
        // Una fila con el "Grupo" y, a su derecha, el botón de compartir: así el letrero respira.
        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 6);
        AddChild(head);
        _title = new Label();
        _title.AddThemeFontSizeOverride("font_size", 12);
        _title.AddThemeColorOverride("font_outline_color", Colors.Black);
        _title.AddThemeConstantOverride("outline_size", 4);
        head.AddChild(_title);
        _share = new Button
        {
            FocusMode = FocusModeEnum.None,
            TooltipText = "Solo el líder: encender o apagar la experiencia compartida",
        };
        _share.AddThemeFontSizeOverride("font_size", 10);
        _share.Pressed += () => PartyInfo.Send("share");
        head.AddChild(_share);
        // _EnterTree subscribes before _Ready, but Refresh ignores calls until _title exists, so
        // this call shows the current state.
        Refresh();
    }

    /// <summary>
    /// The subscription is tied to tree membership, so a removed node stops receiving updates.
    /// </summary>
    public override void _EnterTree() => PartyInfo.Changed += Refresh;
    public override void _ExitTree() => PartyInfo.Changed -= Refresh;

    private void Refresh()
    {
        if (_title == null) return;
        var st = PartyInfo.State;
        Visible = PartyInfo.InParty;
        if (!Visible) return;
        // With no network client the id falls back to 0.
        int me = global::JuegoMmo.Net.NetClient.Instance?.MyId ?? 0;
        _title.Text = st.Shared ? "Grupo · " + st.SharedInfo : "Grupo · sin compartir";
        _title.AddThemeColorOverride("font_color", st.Shared ? new Color(0.55f, 1f, 0.6f) : new Color(0.9f, 0.8f, 0.55f));
        _title.TooltipText = st.Shared ? "La experiencia de lo que matáis se reparte entre todos, con un extra." : st.SharedInfo;
        _title.MouseFilter = MouseFilterEnum.Pass;
        _share.Visible = PartyInfo.IAmLeader(me);
        _share.Text = st.SharingOn ? "Compartir: sí" : "Compartir: no";
        // OrderBy is stable, so the local player comes first and everyone else keeps the state's
        // order.
        var members = st.Members.OrderBy(m => m.Id == me ? 0 : 1).ToList();
        while (_cards.Count < members.Count)
        {
            var frame = new Card { CustomMinimumSize = new Vector2(196, 40) };
            _cards.Add(frame);
            AddChild(frame);
        }
        for (int i = 0; i < _cards.Count; i++)
        {
            _cards[i].Visible = i < members.Count;
            if (i >= members.Count) continue;
            _cards[i].Member = members[i];
            _cards[i].Leader = members[i].Id == st.LeaderId;
            _cards[i].Me = members[i].Id == me;
            _cards[i].CanLead = PartyInfo.IAmLeader(me);
            _cards[i].Sharing = st.SharingOn;
            // The tooltip shows the issue only while sharing is on, matching the triangle drawn in
            // _Draw.
            _cards[i].TooltipText = members[i].Issue.Length > 0 && st.SharingOn
                ? "No comparte: " + members[i].Issue.ToLowerInvariant()
                : members[i].Name;
            // Cards draw from their fields, and setting fields does not repaint, so a redraw is
            // requested explicitly.
            _cards[i].QueueRedraw();
        }
    }
}
