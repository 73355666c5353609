/*
 * Shows a death confirmation panel that builds itself from game log posts. A post starting with
 * "Has muerto." clears the loss list, fills it with the rest of that message and opens the panel
 * centered. Later "Has bajado" or "Has perdido" posts are added as bullets while the panel is
 * visible. Accept (button or Enter) hides it and either sends a RespawnRequest when a NetClient
 * exists or wakes the local player at the temple. Cancel hides it and sends the player back to the
 * menu.
 */
using System.Collections.Generic;
using Elderfalls.Shared;
using Godot;
using JuegoMmo.Net;

namespace JuegoMmo;

/// <summary>Confirmation overlay shown after a death, before the player cuts its losses.</summary>
public partial class DeathWindow : PanelContainer
{
    /// <summary>
    /// Set in _EnterTree and cleared in _ExitTree only while it still points here, so a newer
    /// window that took over keeps the reference.
    /// </summary>
    public static DeathWindow? Instance { get; private set; }

    /// <summary>
    /// Bullet lines for the current death: the remainder of the death message first, then each loss
    /// post in arrival order.
    /// </summary>
    private readonly List<string> _lines = new();
    private Label _losses = null!;

    public override void _EnterTree()
    {
        Instance = this;
        // GameLog.Posted is static, so the handler is removed again in _ExitTree to stop calls
        // into a node that has left the tree.
        GameLog.Posted += OnPosted;
    }

    public override void _ExitTree()
    {
        GameLog.Posted -= OnPosted;
        if (Instance == this) Instance = null;
    }

    public override void _Ready()
    {
        // Starts hidden until OnPosted sees a death message; Stop keeps clicks on the panel from
        // reaching controls beneath it.
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop;

        var box = new StyleBoxFlat
        {
            BgColor = new Color(0.07f, 0.055f, 0.04f, 0.97f),
            BorderColor = new Color(0.85f, 0.30f, 0.25f, 0.85f),
            ShadowColor = new Color(0, 0, 0, 0.6f),
            ShadowSize = 16,
        };
        box.SetBorderWidthAll(2);
        box.SetCornerRadiusAll(8);
        box.SetContentMarginAll(18);
        // The themed box from UiKit wins when it returns one; the flat box built above is only the
        // fallback for null.
        AddThemeStyleboxOverride("panel", UiKit.Box("panel", 0.8f) ?? box);
        CustomMinimumSize = new Vector2(460, 0);

        var v = new VBoxContainer();
        v.AddThemeConstantOverride("separation", 12);
        AddChild(v);

        var title = MakeLabel(26, new Color(1.00f, 0.55f, 0.45f));
        title.Text = "Has muerto";
        title.HorizontalAlignment = HorizontalAlignment.Center;
        v.AddChild(title);

        var msg = MakeLabel(15, new Color(0.9f, 0.88f, 0.84f));
        msg.Text = "Tu viaje no acaba aquí. Los dioses te devolverán al mundo, pero toda vuelta tiene un precio:";
        v.AddChild(msg);

        _losses = MakeLabel(15, new Color(1.00f, 0.75f, 0.6f));
        v.AddChild(_losses);

        var hint = MakeLabel(13, new Color(0.75f, 0.72f, 0.66f));
        hint.Text = "«Aceptar»: despiertas en tu templo y sigues jugando.\n«Cancelar»: vuelves a la pantalla de inicio.";
        v.AddChild(hint);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        row.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill }); // right-aligned
        v.AddChild(row);

        var accept = MakeButton("Aceptar");
        accept.Pressed += Accept;
        row.AddChild(accept);
        var cancel = MakeButton("Cancelar");
        cancel.Pressed += Cancel;
        row.AddChild(cancel);
    }

    private static Label MakeLabel(int size, Color color)
    {
        // 424 is the 460 minimum width less the fallback box's two 18-pixel content margins, so
        // wrapped text spans the panel.
        var l = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(424, 0) };
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", color);
        return l;
    }

    private static Button MakeButton(string text)
    {
        // Buttons never take focus, so Enter reaches _Input and is not used to press whichever
        // button was last clicked.
        var b = new Button { Text = text, FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(120, 36) };
        b.AddThemeFontSizeOverride("font_size", 15);
        return b;
    }

    private void OnPosted(string text, Color color)
    {
        if (text.StartsWith("Has muerto."))
        {
            _lines.Clear();
            // Only the text after the death prefix is kept, trimmed, so "Has muerto. X" becomes
            // the bullet "X".
            _lines.Add(text.Substring("Has muerto.".Length).Trim());
            Open();
        }
        else if (Visible && (text.StartsWith("Has bajado") || text.StartsWith("Has perdido")))
        {
            // Loss posts count only while the panel is open, so losses logged with no death shown
            // are ignored; the label is rebuilt in place.
            _lines.Add(text);
            _losses.Text = "· " + string.Join("\n· ", _lines);
        }
    }

    private void Open()
    {
        _losses.Text = "· " + string.Join("\n· ", _lines);
        Visible = true;
        // Shrinks the container back to fit its new text, since it may have grown for an earlier,
        // longer list.
        ResetSize(); // the size was just computed while hidden
        // Deferred so centering uses the size after layout has settled.
        CallDeferred(MethodName.Center);
    }

    /// Centered horizontally, slightly below the middle of the view.
    private void Center()
    {
        var view = GetViewportRect().Size;
        // For a 1280×720 view and a 460×200 panel this gives x = 410 and y = 396 − 100 = 296;
        // Floor snaps to whole pixels.
        Position = new Vector2((view.X - Size.X) / 2, view.Y * 0.55f - Size.Y / 2).Floor();
    }

    private void Accept()
    {
        Visible = false;
        // Online the server handles the respawn, so the local wake below runs only without a
        // NetClient.
        if (NetClient.Instance is { } net)
        {
            net.Send(new RespawnRequest());
            return;
        }
        (GetTree().GetFirstNodeInGroup("player") as Player)?.WakeAtTemple();
    }

    private void Cancel()
    {
        Visible = false;
        var player = GetTree().GetFirstNodeInGroup("player") as Player;
        // With no player node there is nothing to wake or leave.
        if (player is null) return;
        // With the server (the normal case) it's told by LeaveToMenu; offline we wake
        // at the temple so the player isn't left on a corpse while the menu returns.
        if (NetClient.Instance is null) player.WakeAtTemple();
        player.LeaveToMenu();
    }

    /// Enter accepts while the window is open.
    public override void _Input(InputEvent e)
    {
        // Only the first press counts, not key repeats; marking it handled stops other nodes from
        // acting on the same Enter.
        if (Visible && e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Enter or Key.KpEnter })
        {
            Accept();
            GetViewport().SetInputAsHandled();
        }
    }
}
