/*
 * Shows "you obtained X" notices for items one at a time in a single shared panel. The static Show
 * call reaches the live window through Instance, which _EnterTree sets, queues the item, and only
 * calls Next when nothing is on screen. Next takes the next item off the queue, rebuilds the
 * panel's contents from scratch, shows it and plays a sound, then positions it in a deferred call
 * after layout. The buttons, Enter and Escape all call Next again, which moves on to the next item
 * or hides the panel once the queue is empty. The nested ItemSlot draws the item's icon and
 * redraws whenever the icon set is updated.
 */
using System.Collections.Generic;
using Elderfalls.Shared;
using Godot;

namespace JuegoMmo;

/// <summary>Ventanita de "has obtenido X" que se cierra con su botón, con Enter o con Escape.</summary>
public partial class RewardWindow : PanelContainer
{
    public static RewardWindow Instance { get; private set; }
    public override void _EnterTree() => Instance = this;
    public override void _ExitTree()
    {
        // Clears the instance only if it still points here, so an old window leaving the tree does
        // not unregister a newer one that has already entered.
        if (Instance == this) Instance = null;
    }

    /// <summary>Encola avisos: si ya había uno visible, el restante espera a que se despache y se abra cuando toque.</summary>
    public static void Show(ItemDef item)
    {
        var w = Instance;
        // With no window in the tree the item is dropped rather than kept for later.
        if (w is null) return;
        w._queue.Enqueue(item);
        // While a notice is visible, the new item waits in the queue and is picked up when the
        // current one is dismissed.
        if (!w.Visible) w.Next();
    }

    private readonly Queue<ItemDef> _queue = new();
    private VBoxContainer _body;

    public override void _Ready()
    {
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop;
        AddThemeStyleboxOverride("panel", UiKit.Box("panel", 0.8f, 0f) ?? Hud.Panel(0.55f));
        CustomMinimumSize = new Vector2(380, 0);
        _body = new VBoxContainer();
        _body.AddThemeConstantOverride("separation", 8);
        AddChild(_body);
    }

    private void Next()
    {
        // An empty queue hides the panel, which is how dismissing the last notice closes the
        // window.
        if (!_queue.TryDequeue(out var item)) { Visible = false; return; }
        // Removes the previous notice's controls. QueueFree deletes them later in the frame rather
        // than immediately.
        foreach (var c in _body.GetChildren()) c.QueueFree();
        var titulo = new Label { Text = "¡Has obtenido " + item.Name + "!", HorizontalAlignment = HorizontalAlignment.Center };
        titulo.AddThemeFontSizeOverride("font_size", 20);
        titulo.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.4f));
        _body.AddChild(titulo);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 12);
        _body.AddChild(row);
        row.AddChild(new ItemSlot { Id = item.Id, CustomMinimumSize = new Vector2(72, 72), SizeFlagsVertical = 0 });
        var card = Items.ItemCard.Build(item);
        card.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(card);
        // The equip hint and the tutorial image are added only for items that have an equipment
        // slot.
        if (item.Slot != Slot.None)
        {
            var como = new Label
            {
                Text = item.Slot == Slot.Weapon
                    ? "Para empuñarla: abre la mochila (Ctrl+B) y haz clic sobre ella."
                    : "Para ponértelo: abre la mochila (Ctrl+B) y haz clic sobre él.",
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            como.AddThemeFontSizeOverride("font_size", 13);
            _body.AddChild(como);
            // The tutorial image is optional and is skipped if the resource does not exist.
            if (ResourceLoader.Exists("res://assets/tutorial/equip.png"))
                _body.AddChild(new TextureRect { Texture = GD.Load<Texture2D>("res://assets/tutorial/equip.png"),
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                    CustomMinimumSize = new Vector2(0, 150) });
        }
        var botones = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        botones.AddThemeConstantOverride("separation", 8);
        _body.AddChild(botones);
        if (item.Slot != Slot.None)
        {
            var abrir = new Button { Text = "Abrir la mochila", FocusMode = FocusModeEnum.None };
            abrir.Pressed += () =>
            {
                // La mochila se alterna con Ctrl+B.
                var k = new InputEventKey { Keycode = Key.B, Pressed = true };
                k.CtrlPressed = true;
                // Injects a synthetic Ctrl+B press so the backpack toggles exactly as if the
                // player had pressed it, and then advances the queue.
                Input.ParseInputEvent(k);
                Next();
            };
            botones.AddChild(abrir);
        }
        // The label depends on how many items remain after this one. With one more item queued the
        // button reads "Siguiente", and with none it reads "¡Genial!".
        var ok = new Button { Text = _queue.Count > 0 ? "Siguiente" : "¡Genial!", FocusMode = FocusModeEnum.None };
        ok.Pressed += Next;
        botones.AddChild(ok);
        Visible = true;
        Sfx.Play("quest");
        ResetSize();
        // Positioning waits until the containers have laid out the new content, so that Size
        // reflects this notice and not the previous one.
        Callable.From(Place).CallDeferred();
    }

    private void Place()
    {
        ResetSize();
        Vector2 vp = GetViewportRect().Size;
        // Centres the panel in the viewport width minus the sidebar, 18% of the way down. For
        // example, with a 1920×1080 viewport, a 320 sidebar and a 400-wide panel: x =
        // (1920−320−400)/2 = 600 and y = 194.4, floored to 194.
        Position = new Vector2((vp.X - Hud.SidebarWidth - Size.X) / 2, vp.Y * 0.18f).Floor();
    }

    public override void _Input(InputEvent e)
    {
        // Echo events are ignored, so holding Enter or Escape does not skip through several queued
        // notices.
        if (Visible && e is InputEventKey { Pressed: true, Echo: false } k && k.Keycode is Key.Escape or Key.Enter)
        {
            Next();
            // Marks the key as handled so Enter or Escape does not also reach other input
            // handlers.
            GetViewport().SetInputAsHandled();
        }
    }
}

/// <summary>Marco de objeto redondeado y con destello para el ítem recién obtenido.</summary>
partial class RewardWindow
{
    private partial class ItemSlot : Control
    {
        public string Id = "";

        /// <summary>
        /// Redraws when item icons are updated, so an icon that was not available at first draw
        /// appears once it is. The handler is removed on exit.
        /// </summary>
        public override void _EnterTree() => Items.ItemIcons.Updated += QueueRedraw;
        public override void _ExitTree() => Items.ItemIcons.Updated -= QueueRedraw;

        public override void _Draw()
        {
            Rect2 r = new(Vector2.Zero, Size);
            DrawCircle(r.GetCenter(), Size.X * 0.55f, new Color(1f, 0.8f, 0.35f, 0.18f));
            // Falls back to a plain dark square when UiKit.DrawSlot returns false.
            if (!UiKit.DrawSlot(this, r, selected: true)) DrawRect(r, new Color(0.05f, 0.05f, 0.06f, 0.9f));
            var tex = Items.ItemIcons.Get(Id);
            // The icon is inset by 14% of the width on every side inside the slot frame.
            if (tex != null) DrawTextureRect(tex, r.Grow(-Size.X * 0.14f), false);
        }
    }
}
