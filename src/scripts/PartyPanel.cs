using System;
using System.Collections.Generic;
using System.Linq;
using Elderfalls.Shared;
using Godot;
using JuegoMmo.Net;

namespace JuegoMmo;

/// <summary>Estado del grupo en el cliente: se actualiza con cada mensaje del servidor.</summary>
public static class PartyInfo
{
    /// <summary>
    /// Starts with no members, leader id 0 and no invites, so InParty is false until the server
    /// sends a state.
    /// </summary>
    public static PartyState State { get; private set; } =
        new([], 0, false, "", [], Shared: true);

    /// <summary>Señal para quien quiera reaccionar (p. ej., el aviso de invitación).</summary>
    public static event Action? Changed;

    /// <summary>Último «esto me mataba» que ha llegado por el grupo, por objetivo. El hook vive
    /// aquí —y no en el HUD— porque el HUD se crea y destruye con la partida; así sobrevive a
    /// reconexiones.</summary>
    public static readonly Dictionary<int, (double Until, string From)> Pings = new();

    public static void Set(PartyState s)
    {
        State = s;
        Changed?.Invoke();
    }

    public static bool InParty => State.Members.Length > 0;

    public static bool IsMember(string name) =>
        State.Members.Any(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public static bool InvitedBy(string name) =>
        State.Invites.Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));

    public static bool IAmLeader(int myId) => State.LeaderId == myId && myId != 0;

    /// <summary>Un «esto me mataba» que alguien ha marcado en el grupo. Como el aviso del mejor
    /// trato: compañía, no órdenes. Vive 8 s sobre el objetivo.</summary>
    public static void AddPing(int creatureId, string from)
    {
        // One ping per target: a new mark replaces the older one and its sender. Until is
        // engine-clock seconds, so a mark at 12.3 s lasts until 20.3 s.
        Pings[creatureId] = (Time.GetTicksMsec() / 1000.0 + 8, from);
        Sfx.Play("click");
    }

    public static void Send(string action, string name = "")
    {
        var net = NetClient.Instance;
        if (net is null) { GameLog.Post("Los grupos funcionan conectado a un servidor.", GameLog.Warning); return; }
        net.Send(new PartyRequest(action, name));
    }
}

/// <summary>Panel del grupo: miembros con su estado, reparto de experiencia, salida e invitaciones.</summary>
public partial class PartyPanel : PanelContainer
{
    private VBoxContainer _body = null!;

    public override void _Ready()
    {
        AddThemeStyleboxOverride("panel", Hud.Panel(0.55f));
        MouseFilter = MouseFilterEnum.Stop;
        Visible = false;
        var v = new VBoxContainer(); v.AddThemeConstantOverride("separation", 4);
        AddChild(v);
        _body = new VBoxContainer(); _body.AddThemeConstantOverride("separation", 3);
        v.AddChild(WindowChrome.Header("grupo", "Grupo", _body, () => Visible = false, "Cerrar"));
        v.AddChild(_body);
        Rebuild();
    }

    public override void _EnterTree() => PartyInfo.Changed += OnChanged;
    public override void _ExitTree() => PartyInfo.Changed -= OnChanged;

    private PartyState _shown = PartyInfo.State;

    /// <summary>
    /// Compares the new state with the last one shown, so small updates to health or position
    /// refresh the rows without reopening a panel the player closed.
    /// </summary>
    private void OnChanged()
    {
        // Se abre con una invitación nueva o al entrar en un grupo, no con cada cambio de vida o de sitio.
        if (PartyInfo.State.Invites.Except(_shown.Invites).Any() || (PartyInfo.InParty && _shown.Members.Length == 0)) Visible = true;
        // Updated only after the comparison above, otherwise a new invite would never look new.
        _shown = PartyInfo.State;
        Rebuild();
    }

    private static Label Text(string text, int size, Color color)
    {
        var l = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", color);
        return l;
    }

    private static Button Small(string text, Action act)
    {
        var b = new Button { Text = text, FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        b.AddThemeFontSizeOverride("font_size", 11);
        b.Pressed += act;
        return b;
    }

    private void Rebuild()
    {
        // Changed can fire between _EnterTree and _Ready, while _body is still unset.
        if (_body is null) return;
        // QueueFree removes the old rows at the end of the frame, so the new rows are appended
        // after them and the old ones vanish before drawing.
        foreach (var c in _body.GetChildren())
            c.QueueFree();
        var ps = PartyInfo.State;

        foreach (var from in ps.Invites)
        {
            _body.AddChild(Text($"{from} te invita a su grupo.", 12, new Color(1, 0.85f, 0.35f)));
            var row = new HBoxContainer(); row.AddThemeConstantOverride("separation", 4);
            row.AddChild(Small("Unirse", () => PartyInfo.Send("accept", from)));
            row.AddChild(Small("No", () => PartyInfo.Send("decline", from)));
            _body.AddChild(row);
        }

        if (!PartyInfo.InParty)
        {
            if (ps.Invites.Length == 0)
            {
                _body.AddChild(Text("No perteneces a ningún grupo.", 12, new Color(0.85f, 0.82f, 0.75f)));
                _body.AddChild(Text("Para formar uno, clic derecho sobre otro jugador: «Invitar al grupo».",
                    10, new Color(0.6f, 0.6f, 0.6f)));
            }
            // Invite rows stay above even when not in a party; only the member list and footer
            // need a party.
            return;
        }

        var myId = NetClient.Instance?.MyId ?? 0;
        foreach (var m in ps.Members)
        {
            // Cada fila guarda el miembro: el menú de su clic derecho (privado, pasar líder)
            // se abre sobre ella, igual que en la lista global de jugadores.
            var row = new MemberRow { Member = m, Leader = m.Id == ps.LeaderId, Me = m.Id == myId,
                CanLead = PartyInfo.IAmLeader(myId), CustomMinimumSize = new Vector2(0, 26) };
            _body.AddChild(row);
        }

        _body.AddChild(Text(ps.Shared ? $"Experiencia compartida: {ps.SharedInfo}"
            : $"Sin compartir: {ps.SharedInfo}", 10,
            ps.Shared ? new Color(0.5f, 1f, 0.5f) : new Color(0.8f, 0.7f, 0.5f)));
        _body.AddChild(Small("Salir del grupo", () => PartyInfo.Send("leave")));
    }

    /// <summary>Una línea del grupo: nombre, clase y barra de vida; el clic derecho abre el
    /// menú (mensaje privado, o pasar el liderazgo si lidero).</summary>
    private partial class MemberRow : Control
    {
        public PartyMember Member;
        public bool Leader, Me, CanLead;

        public MemberRow() => MouseFilter = MouseFilterEnum.Stop;

        public override void _GuiInput(InputEvent e)
        {
            // Only a right-button press opens the menu, and never on your own row.
            if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Right } || Me) return;
            var popup = new PopupMenu();
            popup.AddItem("Mensaje privado", 0);
            // These ids must match the switch cases below.
            if (CanLead) { popup.AddItem("Pasar el liderazgo", 1); popup.AddItem("Sacar del grupo", 2); }
            // The name is copied here so the handler sends the name of the member the menu was
            // opened for.
            var who = Member.Name;
            popup.IdPressed += id =>
            {
                switch (id)
                {
                    case 0: Hud.Instance?.OpenPrivate(who); break;
                    case 1: PartyInfo.Send("lead", who); break;
                    case 2: PartyInfo.Send("kick", who); break;
                }
            };
            // Each right-click builds a new popup, and this frees it once closed.
            popup.PopupHide += popup.QueueFree;
            AddChild(popup);
            popup.Position = (Vector2I)((InputEventMouse)e).GlobalPosition;
            popup.Popup();
            AcceptEvent();
        }

        public override void _Draw()
        {
            var f = ThemeDB.FallbackFont;
            var nc = Member.Near ? new Color(0.55f, 1f, 0.6f) : new Color(0.6f, 0.6f, 0.6f);
            DrawString(f, new Vector2(4, 11), $"{Member.Name}{(Leader ? " (líder)" : "")} · nv {Member.Level}",
                HorizontalAlignment.Left, Size.X - 8, 11, nc);
            // Guards MaxHp 0. Hp 30 of 120 fills 0.25 of the bar; the clamp keeps overheal or
            // negative Hp inside the bar.
            var pct = Member.MaxHp > 0 ? Mathf.Clamp(Member.Hp / (float)Member.MaxHp, 0, 1) : 0f;
            // Sits below the name line drawn at y 11, inside the 26 px row height.
            var bar = new Rect2(4, 15, Size.X - 8, 6);
            DrawRect(bar.Grow(1), Colors.Black);
            DrawRect(new Rect2(bar.Position, new Vector2(bar.Size.X * pct, bar.Size.Y)), Hud.HealthColor(pct));
        }
    }
}
