/*
 * An NPC that listens to nearby players and answers in character. A greeting makes that player its
 * conversation partner, and only the partner's later lines reach the farewell, trade, offer, quest
 * and topic handling. An offer matched by keyword waits in a pending slot until the partner says
 * yes or no, and is then charged through the player's Buy. With a network client, quest words go
 * to the server as a QuestTalk, and SayQuestReply speaks the answer later. _Process drops a
 * partner who walks out of range and, between chats, now and then says an advert aloud.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elderfalls.Shared;
using Godot;
using JuegoMmo.Net;

namespace JuegoMmo;

/// <summary>Vendedor/NPC escuchador: si te despiden, se queda mudo hasta que vuelvas a saludarle.</summary>
public partial class Npc : Creature
{
    public string NpcId = "";
    public bool BuysItems;
    [Export] public int HearingRange = 3;
    /// <summary>Animación que hace al saludarte.</summary>
    [Export] public string AnimGreet = "greet_01";

    public string Greeting = "Saludos, {0}.";
    public string Farewell = "Que la luz te guíe.";
    public readonly Dictionary<string, string> Topics = new();
    public readonly Dictionary<string, (string name, int price, string id)> Offers = new();
    /// <summary>Lo que va diciendo en voz alta cuando nadie habla con él.</summary>
    public string[] Ads = Array.Empty<string>();
    /// <summary>
    /// The first advert comes 20 to 60 seconds after creation, and _Process sets later ones 45 to
    /// 100 seconds apart.
    /// </summary>
    private double _nextAd = GD.RandRange(20.0, 60.0);
    /// <summary>
    /// Remembers the last message sent as quest talk, so an empty server reply can still be matched
    /// against Topics.
    /// </summary>
    private string _lastQuestMsg = "";

    /// <summary>
    /// Static, so one subscription hears the trade keyword from every NPC.
    /// </summary>
    public static event Action<Npc> TradeOpened;
    /// <summary>
    /// Holds the offer the partner was last asked about; a greeting, a yes or a no clears it.
    /// </summary>
    private (string name, int price, string id)? _pendingOffer;
    /// <summary>
    /// Null means nobody is talking to this NPC.
    /// </summary>
    private Creature _partner;

    /// <summary>
    /// Offers whose id starts with vocation:, travel: or rune: are services, so they don't count as
    /// goods for the trade window.
    /// </summary>
    public bool HasTrade => BuysItems || Offers.Values.Any(o =>
        !o.id.StartsWith("vocation:") && !o.id.StartsWith("travel:") && !o.id.StartsWith("rune:"));
    public bool Advertising { get; private set; }

    public override void _Ready()
    {
        base._Ready();
        Pushable = false;
        AddToGroup("npc");
        // Unsubscribed in _ExitTree, so a removed NPC stops reacting to speech.
        Spoke += OnSpoke;
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        Spoke -= OnSpoke;
    }

    public override void _Process(double delta)
    {
        base._Process(delta);
        if (_partner != null && OutOfRange(_partner))
        {
            _partner = null;
            Say("Hasta pronto.");
        }
        // The countdown keeps running during a chat, but when it expires with a partner present,
        // it is reset and the advert is skipped.
        if (Ads.Length == 0 || (_nextAd -= delta) > 0) return;
        _nextAd = GD.RandRange(45.0, 100.0);
        if (_partner != null) return;
        var p = GetTree().GetFirstNodeInGroup("player") as Player;
        // Adverts only play when the first node in the "player" group is on the same floor and
        // within 9 tiles.
        if (p == null || p.Floor != Floor || p.Tile.DistanceTo(Tile) > 9) return;
        Advertising = true;
        Say(Ads[GD.RandRange(0, Ads.Length - 1)]);
        Advertising = false;
    }

    public override void TakeDamage(int amount, Creature from) { }

    private (string name, int price, string id)? FindOffer(string msg)
    {
        // A plain substring test in enumeration order, so the keyword "espada" matches "quiero una
        // espada larga", and the first match wins.
        foreach (var (kw, o) in Offers)
            if (msg.Contains(kw)) return o;
        return null;
    }

    private bool QuestWords(string msg) => Quests.All.Any(q => (q.Giver == NpcId || q.FinishedBy == NpcId)
        && (Quests.General.Any(msg.Contains) || q.Keywords.Any(k => msg.Contains(k))));

    /// <summary>La respuesta del servidor a un QuestTalk; si llega vacía, responde con el tema de la charla.</summary>
    public void SayQuestReply(string text)
    {
        // An empty server reply falls back to the first Topics keyword found in the remembered
        // quest message; if none is found, the NPC stays silent.
        if (text.Length == 0)
            foreach (var (kw, t) in Topics)
                if (_lastQuestMsg.Contains(kw)) { text = t; break; }
        if (text.Length == 0) return;
        if (_partner != null) FaceTowards(_partner.Tile);
        Say(text);
    }

    private bool OutOfRange(Creature other)
    {
        var d = other.Tile - Tile;
        // Uses Chebyshev distance: with HearingRange 3, an offset of (3, -2) can be heard, but (4,
        // 0) is out of range.
        return Mathf.Max(Mathf.Abs(d.X), Mathf.Abs(d.Y)) > HearingRange;
    }

    private void OnSpoke(Creature speaker, string text)
    {
        if (speaker == this || speaker is not Player || OutOfRange(speaker)) return;
        string msg = text.Trim().ToLowerInvariant();
        string reply = null;

        // Any player can greet at any time, and a greeting takes the partner slot from whoever
        // held it.
        if (msg == "hola" || msg == "hi" || msg == "hello" || msg == "buenas" || msg.StartsWith("hola "))
        {
            _partner = speaker;
            _pendingOffer = null; // una charla nueva no arrastra la oferta de otra
            reply = Greeting.Replace("{0}", speaker.DisplayName);
            // The hint is skipped when Greeting already contains the {comerciar} placeholder.
            if (HasTrade && !reply.Contains("{comerciar}")) reply += " Si quieres, {comerciar}.";
            PlayOneShot(AnimGreet);
            Sfx.Play("talk");
        }
        else if (_partner == speaker)
        {
            if (msg == "adios" || msg == "adiós" || msg == "bye" || msg == "chao")
            {
                reply = Farewell;
                _partner = null;
            }
            else if (HasTrade && (msg == "comerciar" || msg == "trade" || msg == "comercio" || msg == "tienda"
                || msg == "vender" || msg == "ofertas" || msg == "comprar"))
            {
                reply = BuysItems && !Offers.Any() ? "Enséñame lo que traes." : "Echa un vistazo a lo que tengo.";
                TradeOpened?.Invoke(this);
            }
            else if (_pendingOffer.HasValue && (msg == "si" || msg == "sí" || msg == "yes"))
            {
                var o = _pendingOffer.Value;
                _pendingOffer = null;
                var p = (Player)speaker;
                if (o.id.StartsWith("vocation:"))
                {
                    // The eligibility check only picks which line is said: Buy is called with
                    // price 0 in both cases.
                    bool ok = p.Level >= 8 && p.Sheet.Vocation == Vocation.None;
                    p.Buy(o.id, 0);
                    reply = ok ? "Que así sea. Tu camino empieza hoy." : "Aún no estás preparado. Vuelve con nivel 8.";
                }
                else if (o.id.StartsWith("travel:"))
                {
                    // A null result from CanBoard means boarding is allowed, and gold must also
                    // cover the price; Buy runs whatever the outcome.
                    bool ok = Travel.CanBoard(o.id.Substring("travel:".Length), p.Sheet.Home, p.Level, p.Sheet.Vocation) == null && !(p.Gold < o.price);
                    reply = ok ? "¡Leven anclas! Agárrate fuerte." : "Así no puedo llevarte. Vuelve cuando estés preparado.";
                    p.Buy(o.id, o.price);
                }
                else if (o.id.StartsWith("rune:"))
                {
                    bool ok = Travel.CanRune(o.id.Substring("rune:".Length), p.Sheet.Home) == null && !(p.Gold < o.price);
                    reply = ok ? "Pon la mano en la piedra y no la sueltes." : "Las runas no despertarán para ti. Todavía no.";
                    p.Buy(o.id, o.price);
                }
                else if (p.Gold < o.price)
                    reply = "Lo siento, no tienes suficiente oro.";
                else
                {
                    p.Buy(o.id, o.price);
                    reply = "Aquí tienes. ¡Buena caza!";
                    // Only ordinary goods are posted to the game log.
                    GameLog.Post($"Has comprado {o.name} por {o.price} de oro.", GameLog.Loot);
                }
            }
            else if (_pendingOffer.HasValue && msg == "no")
            {
                _pendingOffer = null;
                reply = "Como quieras.";
            }
            else if (FindOffer(msg) is var off && off.HasValue)
            {
                _pendingOffer = off;
                var o = off.Value;
                reply = o.id.StartsWith("vocation:") ? $"¿Quieres ser {o.name}? Es una decisión para siempre."
                    : o.id.StartsWith("rune:") ? $"¿Seguro que quieres viajar a {o.name}? Te costará {o.price} monedas de oro."
                    : o.id.StartsWith("travel:") ? (o.price > 0 ? $"¿Quieres {o.name} por {o.price} de oro?" : $"¿Quieres {o.name}? No hay vuelta atrás.")
                    : $"¿Quieres comprar {o.name} por {o.price} de oro?";
            }
            else if (NetClient.Instance is { } net && QuestWords(msg))
            {
                _lastQuestMsg = msg;
                net.Send(new QuestTalk(NpcId, msg));
                return;
            }
            else
            {
                // While offline, a non-null result from the local Quests.Talk wins; otherwise the
                // first matching topic is used.
                if (NetClient.Instance == null && Quests.Talk((Player)speaker, NpcId, msg) is { } qr)
                    reply = qr;
                else
                    foreach (var (kw, r) in Topics)
                        if (msg.Contains(kw)) { reply = r; break; }
            }
        }

        if (reply == null) return;
        FaceTowards(speaker.Tile);
        // The NPC turns to the speaker at once, and the captured reply is spoken after 0.6
        // seconds.
        GetTree().CreateTimer(0.6).Timeout += () => Say(reply);
    }
}
