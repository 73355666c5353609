/*
 * Pops up a centred notice for each new party invitation, independent of the party panel. While in
 * the tree it listens to PartyInfo.Changed. Each change prunes the set of already-announced
 * inviters, announces any new ones, and hides the notice once the shown inviter no longer appears
 * in the invites. The buttons answer whoever is stored in _from, and _Process hides the notice
 * after 30 seconds.
 */
using System.Collections.Generic;
using Godot;

namespace JuegoMmo;

/// <summary>Notificación de invitación a grupo. Visible aunque el panel de grupo esté cerrado:
/// una invitación no debe poder pasar inadvertida.</summary>
public partial class PartyInviteToast : PanelContainer
{
    /// <summary>
    /// Inviters already announced. A name that leaves the invite list and later reappears is
    /// announced again.
    /// </summary>
    private readonly HashSet<string> _seen = new();
    private Label _text = null!;
    private string _from = "";
    private double _until;

    public override void _Ready()
    {
        var s = Hud.PanelStyle(); s.ContentMarginLeft = s.ContentMarginRight = 12;
        // The styled box from UiKit is used when it returns one; otherwise the locally built style
        // with these margins applies.
        s.ContentMarginTop = s.ContentMarginBottom = 8; AddThemeStyleboxOverride("panel", UiKit.Box("panel-inset", 0.55f) ?? s);
        Visible = false;
        var v = new VBoxContainer(); v.AddThemeConstantOverride("separation", 6); AddChild(v);
        _text = new Label { HorizontalAlignment = HorizontalAlignment.Center };
        _text.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.35f));
        v.AddChild(_text);
        var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        row.AddThemeConstantOverride("separation", 8); v.AddChild(row);
        var yes = new Button { Text = "Unirse", FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(100, 28) };
        yes.Pressed += () => { PartyInfo.Send("accept", _from); Visible = false; };
        row.AddChild(yes);
        var no = new Button { Text = "Rechazar", FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(100, 28) };
        no.Pressed += () => { PartyInfo.Send("decline", _from); Visible = false; };
        row.AddChild(no);
    }

    public override void _EnterTree() => PartyInfo.Changed += OnChanged;
    public override void _ExitTree() => PartyInfo.Changed -= OnChanged;

    private void OnChanged()
    {
        _seen.IntersectWith(PartyInfo.State.Invites); // dejó de invitarnos → fuera
        foreach (var from in PartyInfo.State.Invites)
            if (_seen.Add(from))
            {
                // When several new invites arrive in one change, each overwrites _from, so the
                // notice and both buttons end up targeting the last new inviter in list order.
                _from = from;
                _text.Text = $"{from} te invita a su grupo";
                // Deadline in seconds, e.g. 120000 ms gives 120 + 30 = 150.
                _until = Time.GetTicksMsec() / 1000.0 + 30;
                Visible = true;
                Sfx.Play("quest");
                // Shrinks to fit the new text before centring, e.g. viewport width 1280 and panel
                // width 300 give X = 490.
                ResetSize();
                Position = new Vector2((GetViewportRect().Size.X - Size.X) / 2, 40);
            }
        if (Visible && !PartyInfo.InvitedBy(_from)) Visible = false; // respondida/expirada en el servidor
    }

    public override void _Process(double delta)
    {
        if (Visible && Time.GetTicksMsec() / 1000.0 > _until) Visible = false;
    }
}
