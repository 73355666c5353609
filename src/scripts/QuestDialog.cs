using System;
using System.Linq;
using Elderfalls.Shared;
using Godot;
using JuegoMmo.Items;
using JuegoMmo.Net;

namespace JuegoMmo;

/// <summary>
/// The quest book opened from a quest-giver. It does three things, in this
/// order: turn in what is done, offer what the giver has on hand, and show
/// what the adventurer is still working on, one line each.
///
/// It stays open until it is closed, Escape is pressed or the player walks away.
/// </summary>
public partial class QuestDialog : PanelContainer
{
    private Npc? _npc;
    /// The quest the book is showing. When that quest drops off the list, the
    /// book falls back to the first line.
    private string? _selected;
    private string _signature = "";
    private double _tick;
    private VBoxContainer _box = null!;

    /// The book currently open, if any.
    public static QuestDialog? Instance { get; private set; }

    public override void _EnterTree() => Instance = this;
    public override void _ExitTree()
    {
        // Cleared only if no other book has taken the slot since, so a book that enters first is
        // not wiped when the old one leaves.
        if (Instance == this) Instance = null;
    }

    public override void _Ready()
    {
        // The book uses its own box: the text sets the size, up to a fixed width.
        var s = Hud.PanelStyle();
        s.ContentMarginLeft = s.ContentMarginRight = 14;
        s.ContentMarginTop = s.ContentMarginBottom = 10;
        s.BgColor = s.BgColor with { A = 0.97f };
        AddThemeStyleboxOverride("panel", UiKit.Box("panel", 0.6f, 2f) ?? s);
        MouseFilter = MouseFilterEnum.Stop;
        Visible = false;
        // Lines are at least 400 px wide. With the fallback box's 14 px side margins, 400 + 28 =
        // 428, which fits in 430.
        CustomMinimumSize = new Vector2(430, 0);
        _box = new VBoxContainer();
        _box.AddThemeConstantOverride("separation", 8);
        AddChild(_box);
    }

    public static void OpenFor(Npc npc)
    {
        if (Instance is not { } qd) return;
        qd._npc = npc;
        // A new giver always starts on the first line.
        qd._selected = null;
        // A giver with nothing to show opens nothing.
        qd.Visible = qd.Rebuild();
        if (!qd.Visible) return;
        var v = qd.GetViewportRect().Size;
        qd.ResetSize();
        // The width is read after ResetSize, so centring uses the new content. Example: a 1280×720
        // view and a 430 px book give X = 425, Y = 115.2.
        qd.Position = new Vector2((v.X - qd.Size.X) / 2, v.Y * 0.16f);
    }

    public override void _Process(double delta)
    {
        if (!Visible) return;
        // Walk away and the book closes. Both ends are checked every frame,
        // and the Invalid test closes the book when the keeper is freed.
        if (GetTree().GetFirstNodeInGroup("player") is not Player me
            || _npc is null || !GodotObject.IsInstanceValid(_npc)
            || me.Floor != _npc.Floor || me.Tile.DistanceTo(_npc.Tile) > 4.5f)
        {
            Visible = false;
            return;
        }
        // Quests also move without a click, so the book checks again a few
        // times a second and rebuilds only when something it shows has changed.
        if ((_tick -= delta) > 0) return;
        // A 0.25 s countdown, so about four checks a second.
        _tick = 0.25;
        // If the giver no longer has anything to show, the rebuild returns false and the book
        // closes.
        if (Signature(me) != _signature) Visible = Rebuild();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (Visible && e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
        {
            Visible = false;
            // Consumed so Escape does not also reach other handlers of unhandled input.
            GetViewport().SetInputAsHandled();
        }
    }

    /// Everything the book shows, as one string: the active quests and their
    /// progress, plus enough state to catch a bag count changing under a turn-in.
    private static string Signature(Player me)
        => string.Join(",", me.Quests.Active.Select(kv => $"{kv.Key}{kv.Value}"))
           + "|" + me.Quests.Done.Count + "|" + me.Inventory.Bag.Count;

    /// A wrapping label in the book's look.
    private static Label Text(string text, int size, Color color)
    {
        var l = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart,
                            CustomMinimumSize = new Vector2(400, 0) };
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", color);
        return l;
    }

    /// True when there is a quest to show right now.
    private bool Rebuild()
    {
        foreach (var n in _box.GetChildren())
        {
            // Removed now rather than only queued for freeing, so the old lines stop counting
            // toward the box's size before the new ones go in.
            _box.RemoveChild(n);
            n.QueueFree();
        }
        // Without this the panel would keep the size of a longer previous page. Zero lets it
        // shrink to fit the new content.
        Size = Vector2.Zero;
        if (GetTree().GetFirstNodeInGroup("player") is not Player me || _npc is null) return false;
        _signature = Signature(me);

        var npc = _npc.NpcId;
        // What this giver has to say, one line each: turn-ins first, then
        // offers, then what is still running.
        var shown = Elderfalls.Shared.Quests.TurnIns(me, npc).Select(q => (q, '?'))
            .Concat(Elderfalls.Shared.Quests.Offers(me, npc).Select(q => (q, '!')))
            .Concat(Elderfalls.Shared.Quests.Ongoing(me, npc).Select(q => (q, '…')))
            .ToList();
        if (shown.Count == 0) return false;

        // The keeper's name, with the close × to its right.
        var head = new HBoxContainer();
        var keeper = _npc.DisplayName;
        var titleLabel = Text(keeper, 15, new Color(0.55f, 0.85f, 1f));
        // Drops the 400 px minimum that Text sets, so the × still fits in the row.
        titleLabel.CustomMinimumSize = Vector2.Zero;
        titleLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(titleLabel);
        var close = new Button { Text = "×", Flat = true, FocusMode = FocusModeEnum.None };
        close.Pressed += () => Visible = false;
        head.AddChild(close);
        _box.AddChild(head);

        // The switcher appears only when there is a choice. Every line can be
        // reached, with turn-ins first.
        var pick = shown.FirstOrDefault(e => e.q.Id == _selected);
        // FirstOrDefault gives a tuple with a null quest when _selected is null or no longer
        // listed.
        if (pick.q is null) pick = shown[0];
        var (q, mark) = pick;
        _selected = q.Id; // a selection that fell off the list falls to the top
        if (shown.Count > 1)
        {
            foreach (var (shownDef, shownMark) in shown)
            {
                var id = shownDef.Id;
                var line = new Button
                {
                    Text = shownMark + "  " + shownDef.Name,
                    Flat = shownDef.Id != q.Id, FocusMode = FocusModeEnum.None,
                    Alignment = HorizontalAlignment.Left,
                };
                line.AddThemeColorOverride("font_color", shownMark == '?'
                    ? new Color(1f, 0.85f, 0.2f)
                    : shownMark == '!' ? new Color(1f, 0.85f, 0.2f) : new Color(0.7f, 0.7f, 0.7f));
                line.Pressed += () => { _selected = id; Rebuild(); };
                _box.AddChild(line);
            }
        }

        // The title, then the opener, the turn-in line or the progress note.

        var title = Text(q.Name, 18, new Color(1f, 0.85f, 0.4f));
        _box.AddChild(title);

        // Quest texts have their braces removed before they are shown.
        _box.AddChild(Text((mark == '?' ? "¡Lo has conseguido! Entrégale la misión para cobrar tu recompensa."
            : mark == '!' ? q.Start : q.Progress).Replace("{", "")
            .Replace("}", ""),
            13, new Color(0.9f, 0.88f, 0.8f)));
        _box.AddChild(new HSeparator());

        _box.AddChild(Text("Objetivo", 12, new Color(0.62f, 0.6f, 0.56f)));
        _box.AddChild(Text("•  " + Elderfalls.Shared.Quests.Objective(q, me.Quests), 13,
            new Color(0.75f, 0.92f, 0.75f)));

        _box.AddChild(Text("Recompensa", 12, new Color(0.62f, 0.6f, 0.56f)));
        _box.AddChild(Rewards(q.Reward));

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        _box.AddChild(row);
        row.Alignment = BoxContainer.AlignmentMode.End;
        if (mark == '!')
        {
            Btn("Ahora no", () => Visible = false);
            Btn("Aceptar", () => Act(q, false));
        }
        else if (mark == '?')
            Btn("Completar", () => Act(q, true));
        else Btn("Cerrar", () => Visible = false);

        ResetSize();
        // A second shrink after the frame's pending layout has run, so the size follows the
        // wrapped labels' final heights.
        Callable.From(ResetSize).CallDeferred();
        return true;

        Button Btn(string text, System.Action act)
        {
            var b = new Button { Text = text, FocusMode = FocusModeEnum.None,
                                 CustomMinimumSize = new Vector2(120, 30) };
            b.Pressed += act;
            row.AddChild(b);
            return b;
        }
    }

    /// The reward as it is earned: an icon and then a word, one entry per kind,
    /// wrapping across the box. A quest with no reward says so in words
    /// instead of leaving a blank.
    private static Control Rewards(QuestReward r)
    {
        var flow = new HFlowContainer();
        flow.AddThemeConstantOverride("h_separation", 10);
        flow.AddThemeConstantOverride("v_separation", 6);
        var gold = new Color(1f, 0.85f, 0.35f);
        if (r.Gold > 0) Add(UiKit.Painted("04_Coins_gold"), $"{r.Gold} oro", gold);
        if (r.Potions > 0)
            Add(UiKit.Painted("128_Potion_red"), r.Potions == 1 ? "1 poción" : $"{r.Potions} pociones", gold);
        if (r.Exp > 0) Add(UiKit.Painted("54_star_gold"), $"{r.Exp} exp", gold);
        // A null item list counts as empty. Ids that Items.Get does not know are skipped.
        foreach (var id in r.Items ?? [])
            if (Elderfalls.Shared.Items.Get(id) is { } item)
                Add(ItemIcons.Get(id), item.Name, new Color(Elderfalls.Shared.Items.RarityColor(item.Rarity)), id);
        // Every Add puts one child in the flow, so zero children means nothing above was added.
        if (flow.GetChildCount() == 0) Add(null, "Nada más que la satisfacción", new Color(0.7f, 0.7f, 0.7f));
        return flow;

        void Add(Texture2D? icon, string text, Color color, string? itemId = null)
        {
            // An item reward's icon knows its item, so it follows icon updates
            // (ItemIcons.Updated) without the book being reopened.
            var pair = new HBoxContainer();
            pair.AddThemeConstantOverride("separation", 4);
            pair.AddChild(new RewardIcon { Icon = icon, ItemId = itemId, CustomMinimumSize = new Vector2(34, 34) });
            var label = new Label { Text = text, VerticalAlignment = VerticalAlignment.Center };
            label.AddThemeFontSizeOverride("font_size", 13);
            label.AddThemeColorOverride("font_color", color);
            pair.AddChild(label);
            flow.AddChild(pair);
        }
    }

    /// Accepts or turns in a quest: through the server when connected,
    /// otherwise locally, with the keeper's reply and a save.
    private void Act(QuestDef q, bool turnIn)
    {
        if (GetTree().GetFirstNodeInGroup("player") is not Player me || _npc is null) return;
        if (NetClient.Instance is { } net)
            net.Send(new QuestAction(_npc.NpcId, q.Id, turnIn));
        else
        {
            var reply = turnIn
                ? Elderfalls.Shared.Quests.TurnIn(me, _npc.NpcId, q.Id)
                : Elderfalls.Shared.Quests.Accept(me, _npc.NpcId, q.Id);
            if (reply != null) _npc.SayQuestReply(reply);
            me.SaveGame();
        }
        Sfx.Play(turnIn ? "quest" : "click");
        _selected = null;
        // Deferred so the rebuild runs after the button's press handler has returned. When
        // connected, the server's change arrives later, and the signature check in _Process picks
        // it up.
        Callable.From<bool>(() => Visible = Rebuild()).CallDeferred();
    }

    /// A reward slot for the quest book: the frame of an inventory slot with
    /// the reward's icon drawn inside. An item reward picks up a new sprite
    /// when the item icons are updated.
    private partial class RewardIcon : Control
    {
        /// The sprite drawn, and the item it is drawn for. ItemId is null for
        /// a reward that is not an item: gold, a potion or an experience star.
        public Texture2D? Icon;
        public string? ItemId;

        /// <summary>
        /// Updated is subscribed on enter and removed on exit, so icons that have left the tree are
        /// not called on updates.
        /// </summary>
        public override void _EnterTree() => ItemIcons.Updated += Refresh;
        public override void _ExitTree() => ItemIcons.Updated -= Refresh;

        /// The icons were updated: an item reward takes its new sprite, and
        /// the slot redraws.
        private void Refresh()
        {
            if (ItemId is { } id) Icon = ItemIcons.Get(id);
            QueueRedraw();
        }

        public override void _Draw()
        {
            var rect = new Rect2(Vector2.Zero, Size);
            // When DrawSlot returns false, a plain dark fill stands in for the slot frame.
            if (!UiKit.DrawSlot(this, rect, false))
                DrawRect(rect, new Color(0.05f, 0.05f, 0.06f, 0.9f), true);
            if (Icon is null) return;
            // The icon is inset by 16% of the width on each side. A 34 px slot gives about 5.4 px
            // per side and an icon about 23 px across.
            DrawTextureRect(Icon, rect.Grow(-Size.X * 0.16f), false);
        }
    }
}
