using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Elderfalls.Shared;
using Godot;

namespace JuegoMmo.Net;

/// <summary>
/// Cliente de red. Se conecta por TCP al servidor y se lo lleva mensaje a mensaje:
/// envía las órdenes del jugador y traduce lo que manda el servidor a la escena del juego.
/// </summary>
public partial class NetClient : Node
{
    public static NetClient Instance { get; private set; }

    private readonly ConcurrentQueue<Message> _inbox = new();
    private readonly Dictionary<int, RemotePlayer> _remotes = new();
    private readonly Dictionary<int, RemoteMonster> _monsters = new();
    private readonly HashSet<int> _dashing = new();
    private readonly Dictionary<Creature, int> _ids = new();

    /// <summary>
    /// Las órdenes de movimiento mandadas que el servidor todavía no ha confirmado. Solo cuentan
    /// las que mueven de verdad (los giros, no). El servidor las confirma en el PlayerState.Seq.
    /// </summary>
    private int _pendingMoves;
    private int _sentSeq;

    public int MyId { get; private set; }
    public bool Connected { get; private set; }
    /// <summary>
    /// The protagonist is looked up from the "player" group on every access.
    /// </summary>
    private Player Player => (Player)GetTree().GetFirstNodeInGroup("player");
    private string _host = "127.0.0.1";
    private int _port = 7171;
    private string _name = "Norvaza";
    private string _password = "";
    private long _account;
    private string _lastServerWarning;

    private TcpClient _tcp;
    private bool _leaving;

    public static void TryStart(Node parent)
    {
        // Lo elegido en el menú manda; una línea de comandos puntual lo puede sobrescribir.
        var server = GameSession.Server;
        var name = GameSession.PlayerName;
        var password = GameSession.Password;
        var account = GameSession.Account;
        foreach (var arg in OS.GetCmdlineUserArgs())
        {
            // Later arguments override earlier ones, and any argument overrides the menu's choice.
            if (arg.StartsWith("--server=")) server = arg["--server=".Length..];
            else if (arg.StartsWith("--account=") && long.TryParse(arg["--account=".Length..], out var a)) account = a;
            else if (arg.StartsWith("--name=")) name = arg["--name=".Length..];
            else if (arg.StartsWith("--password=")) password = arg["--password=".Length..];
        }
        // Without a server no client is created.
        if (server == null) return;

        var net = new NetClient();
        // The format is "host:port". A missing or unparsable port keeps 7171.
        var parts = server.Split(':');
        net._host = parts[0];
        if (parts.Length > 1 && int.TryParse(parts[1], out var port)) net._port = port;
        if (!string.IsNullOrWhiteSpace(name)) net._name = name;
        net._password = password;
        net._account = account;
        Instance = net;
        // Instance is set before the node enters the tree. The AddChild call is deferred so it
        // does not run while the parent is still busy.
        parent.CallDeferred(Node.MethodName.AddChild, net);
    }

    public override void _Ready()
    {
        Instance = this;
        // El protagonista se llama como el jugador.
        Player.DisplayName = _name;
        Player.LocalCombat = false;
        Creature.Spoke += OnSpoke;
        // This is not awaited. ConnectAsync catches its own exceptions and reports them through
        // OnDisconnected.
        _ = ConnectAsync();
    }

    public override void _ExitTree()
    {
        // Settings.Changed is attached when Welcome arrives, and it is detached here.
        Settings.Changed -= SendOptions;
        Creature.Spoke -= OnSpoke;
        if (Instance == this) Instance = null;
    }

    /// <summary>Lo que dice el protagonista también se manda al servidor para que lo oigan los demás.</summary>
    private void OnSpoke(Creature speaker, string text)
    {
        if (speaker == Player) SendChat(text);
    }

    /// <summary>
    /// Abre la conexión TCP, monta el canal seguro encima y se queda leyendo mensajes, una línea
    /// cada uno, en el hilo de red. Cada mensaje llegado se encola en _inbox y el hilo principal
    /// lo procesa en _Process.
    /// </summary>
    private async Task ConnectAsync()
    {
        try
        {
            _tcp = new TcpClient { NoDelay = true };
            await _tcp.ConnectAsync(_host, _port);
            // El canal seguro va por encima del TCP; la identificación va en el Hello.
            Stream stream = await Secure.OpenAsync(_tcp, _host);
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            Connected = true;
            // Hello is the first message on the stream, sent as soon as the writer exists.
            Send(new Hello(_name, 33, _password, _account));

            using var reader = new StreamReader(stream, Encoding.UTF8);
            while (true)
            {
                string line = await reader.ReadLineAsync();
                // A null line means the server closed the stream.
                if (line == null) break;
                var msg = Protocol.Decode(line);
                // Lines that do not decode are dropped. The queue is concurrent because this loop
                // fills it while _Process empties it.
                if (msg != null) _inbox.Enqueue(msg);
            }
            Connected = false;
            CallDeferred(MethodName.OnDisconnected, "Desconectado del servidor.");
        }
        catch (Exception e)
        {
            Connected = false;
            // Any failure, including one in the middle of the session, ends up here and is handed
            // to the main thread through a deferred call.
            CallDeferred(MethodName.OnDisconnected, $"No se pudo conectar con el servidor ({e.Message}).");
        }
    }

    private StreamWriter _writer;

    /// <summary>Salida voluntaria: cierra la conexión y vuelve al menú sin intentar reconectar.</summary>
    public void Leave()
    {
        _leaving = true;
        try { _tcp?.Close(); } catch { }
        GetTree().ChangeSceneToFile("res://scenes/Menu.tscn");
    }

    private void OnDisconnected(string reason)
    {
        if (_leaving) return;                                      // salida voluntaria (botón Salir), no se reconecta
        while (_inbox.TryDequeue(out var m)) Handle(m);            // lo último que dijo el servidor
        if (_leaving) return;                                      // y si era la salida (LogoutState 0), ya se salió
        // Una caída sorpresa (un corte de red): si ya estábamos dentro del mundo, volvemos a entrar
        // con la misma cuenta.
        if (_lastServerWarning == null
            && (MyId != 0 || GameSession.ReconnectAttempts > 0)
            && GameSession.ReconnectAttempts < 15 && !IsToolRun())
        {
            GameSession.ReconnectAttempts++;
            GameLog.Post($"Conexión perdida. Reconectando… (intento {GameSession.ReconnectAttempts})", GameLog.Warning);
            // The delay grows by one second per attempt and is capped at 5: attempt 1 waits 2 s,
            // attempt 3 waits 4 s, and attempt 4 or later waits 5 s.
            GetTree().CreateTimer(Math.Min(1 + GameSession.ReconnectAttempts, 5)).Timeout += () => GetTree().ReloadCurrentScene();
            return;
        }
        GameSession.ReconnectAttempts = 0;
        // A warning the server sent before Welcome takes priority over the local reason.
        string reasonText = _lastServerWarning ?? reason;
        GameLog.Post(reasonText, GameLog.Warning);
        GameSession.LastError = reasonText;
        if (IsToolRun()) return;                                  // los ensayos no vuelven al menú
        GetTree().CreateTimer(2.5).Timeout += () => GetTree().ChangeSceneToFile("res://scenes/Menu.tscn");
    }

    private static bool IsToolRun()
    {
        foreach (var arg in OS.GetCmdlineUserArgs())
            if (arg.StartsWith("--shots=") || arg.StartsWith("--demo=")) return true;
        return false;
    }

    /// <summary>Manda un mensaje al servidor.</summary>
    public void Send(Message m)
    {
        try { _writer?.WriteLine(Protocol.Encode(m)); }
        catch (Exception) { Connected = false; }
    }

    /// <summary>
    /// Nothing is sent between the connection and Welcome, because MyId is still 0 until then.
    /// </summary>
    private bool Ready => Connected && MyId != 0;

    public void SendMove(Direction dir)
    {
        if (!Ready) return;
        _sentSeq++;
        // Only moves are counted. Turns do not advance the sequence.
        _pendingMoves++;
        Send(new MoveRequest((int)dir, _sentSeq));
    }

    /// <summary>Las opciones del usuario viajan al conectar y cada vez que cambian.</summary>
    private void SendOptions()
    {
        if (Ready) Send(new PlayerOptions(Settings.Current.AutoLootGold, Settings.Current.Outfit, Settings.Current.Gender, Settings.Current.Body));
    }

    /// <summary>Pide al servidor empujar a una criatura de un tile a otro.</summary>
    public void SendPush(int targetId, Vector2I from, Vector2I to)
    {
        if (Ready) Send(new PushRequest(targetId, from.X, from.Y, to.X, to.Y));
    }

    /// <summary>El id de red de una criatura (0 si no la conozco).</summary>
    public int IdOf(Creature c) => _ids.TryGetValue(c, out var id) ? id : 0;

    /// <summary>El último tile del protagonista confirmado por el servidor.</summary>
    public Vector2I LastServerTile { get; private set; }

    public void SendTurn(Direction dir)
    {
        if (Ready) Send(new TurnRequest((int)dir));
    }

    /// <summary>Un mensaje de chat; el servidor lo retransmite a quien toque.</summary>
    public void SendChat(string text)
    {
        if (Ready) Send(new ChatMessage(0, text));
    }

    /// <summary>Usar una poción.</summary>
    public void SendPotion()
    {
        if (Ready) Send(new UsePotion());
    }

    /// <summary>Comprarle un artículo al vendedor.</summary>
    public void SendBuy(string item)
    {
        if (Ready) Send(new BuyRequest(item));
    }

    /// <summary>Ponerse lo que hay en ese hueco de la mochila.</summary>
    public void SendEquip(int bagIndex)
    {
        if (Ready) Send(new EquipRequest(bagIndex));
    }

    /// <summary>Quitarse lo que lleva puesto en esa ranura.</summary>
    public void SendUnequip(Slot slot)
    {
        if (Ready) Send(new UnequipRequest((int)slot));
    }

    public void SendSell(int bagIndex)
    {
        if (Ready) Send(new SellRequest(bagIndex));
    }

    /// <summary>Elegir el modo de combate; el servidor se queda con él.</summary>
    public void SendFightMode(FightMode mode)
    {
        if (Ready) Send(new FightModeRequest((int)mode));
    }

    /// <summary>Atacar a <paramref name="target"/>, o dejar de atacar si va nulo.</summary>
    public void SendAttack(Creature target)
    {
        if (!Ready) return;
        // A target without a known id sends 0, the same as stopping the attack.
        int id = target != null && _ids.TryGetValue(target, out var v) ? v : 0;
        Send(new AttackRequest(id));
    }

    public override void _Process(double delta)
    {
        while (_inbox.TryDequeue(out var msg)) Handle(msg);
    }

    // --- recepción: el servidor manda en el mundo; aquí solo se traduce ---

    public Creature ById(int id)
    {
        if (id == MyId) return Player;
        if (_remotes.TryGetValue(id, out var r)) return r;
        return _monsters.TryGetValue(id, out var m) ? m : null;
    }

    private void Handle(Message msg)
    {
        var world = Player.World;
        switch (msg)
        {
            case Welcome w:
                if (GameSession.ReconnectAttempts > 0) GameLog.Post("Reconectado.", GameLog.Advance);
                GameSession.ReconnectAttempts = 0;
                MyId = w.Id;
                _ids[Player] = w.Id;
                // Las opciones se mandan al entrar y cada vez que cambian.
                SendOptions(); Settings.Changed += SendOptions;
                Player.Place(new Vector2I(w.X, w.Y), w.Floor);
                // This stores the offset between the server clock and the local clock.
                if (w.ServerMs > 0) World.ClockOffsetMs = w.ServerMs - WorldClock.UtcMs;
                GameLog.Post($"Conectado al servidor como {_name}.", GameLog.Loot);
                break;

            case PlayerState ps when ps.Id == MyId:
                // El estado del propio jugador: confirma las órdenes pendientes y corrige la posición si hace falta.
                _pendingMoves = Math.Max(0, _sentSeq - ps.Seq);
                var srv = new Vector2I(ps.X, ps.Y);
                LastServerTile = srv;
                // The dash flag is consumed by this player's next state, whether or not that state
                // is a snap.
                bool dashed = _dashing.Remove(ps.Id) && ps.Snap;         // tras 'impetus ferro', el snap es una carrera
                Player.ServerSpeed = ps.Speed;
                Player.SetOrb(ps.Light);
                // Si el servidor lo da por vivo, resucita.
                if (Player.IsDead && ps.Hp > 0) { Player.Revive(srv, ps.Floor); _pendingMoves = 0; break; }
                if (ps.Snap)                                             // el servidor corrige la posición
                {
                    _pendingMoves = 0;
                    Player.StopWalking();                                // que no siga andando tras la corrección
                    Vector2I d = srv - Player.Tile;
                    if (dashed && ps.Floor == Player.Floor) { Player.Dash(srv); break; }
                    // Un solo tile de diferencia en la misma planta se anda; lo demás es un teletransporte.
                    if (ps.Floor == Player.Floor && !Player.IsMoving && Math.Max(Math.Abs(d.X), Math.Abs(d.Y)) == 1)
                        Player.NetMoveTo(srv, Player.Facing, ps.Floor);
                    else if (Player.Tile != srv || Player.Floor != ps.Floor)
                        Player.Teleport(srv, ps.Floor);                  // cambio de planta (escalera): sin animación
                    break;
                }
                // La confirmación normal no mueve nada: solo se recoloca si no quedan órdenes
                // pendientes y no está andando.
                if (_pendingMoves == 0 && !Player.IsMoving && (Player.Tile != srv || Player.Floor != ps.Floor))
                    Player.Teleport(srv, ps.Floor);
                break;

            case PlayerState ps:
                if (!_remotes.TryGetValue(ps.Id, out var r))
                {
                    // Un jugador nuevo en la zona: se crea y se anuncia.
                    r = new RemotePlayer { DisplayName = ps.Name };
                    r.SetLook(ps.Gender, ps.Body);
                    r.Spawn(world, new Vector2I(ps.X, ps.Y), ps.Floor);
                    world.AddChild(r);
                    _remotes[ps.Id] = r;
                    _ids[r] = ps.Id;
                    GameLog.Post($"{ps.Name} ha entrado en el mundo.", GameLog.Info);
                }
                r.Speed = ps.Speed;
                r.Level = ps.Level;
                r.SetOrb(ps.Light && !r.IsDead);
                r.SetLook(ps.Gender, ps.Body);                            // antes de la ropa
                r.ApplyOutfit(ps.Outfit);
                r.SittingOnGround = ps.Sitting;
                // Resucitar va antes que la carrera y el paso.
                if (r.IsDead && ps.Hp > 0) r.Revive(new Vector2I(ps.X, ps.Y), ps.Floor);
                else if (_dashing.Remove(ps.Id) && ps.Snap && ps.Floor == r.Floor)   // cargando: se le ve corriendo
                {
                    r.Face((Direction)ps.Dir);
                    r.Dash(new Vector2I(ps.X, ps.Y));
                }
                else r.NetMoveTo(new Vector2I(ps.X, ps.Y), (Direction)ps.Dir, ps.Floor);   // un paso o un teletransporte
                // A MaxHp of 0 means no health was sent, so the current values are kept.
                if (ps.MaxHp > 0) { r.MaxHealth = ps.MaxHp; r.Health = ps.Hp; }
                r.ShowEquipment(ps.Weapon, ps.Shield);
                break;

            case PlayerLeft pl:
                if (_remotes.Remove(pl.Id, out var rem))
                {
                    // The creature is removed from _ids as well, so IdOf returns 0 for it
                    // afterwards.
                    _ids.Remove(rem);
                    GameLog.Post($"{rem.DisplayName} ha salido del mundo.", GameLog.Info);
                    rem.Leave();
                }
                break;

            case MechanismState ms:
                world.Mechanisms.Set(ms.Id, ms.On, Time.GetTicksMsec() / 1000d);
                break;

            case PropMoved pm:
                world.MoveProp(new Vector2I(pm.FromX, pm.FromY), pm.Floor, new Vector2I(pm.ToX, pm.ToY));
                break;

            case ChatMessage cm:                         // el bocadillo sale sobre el que habla
                if (_remotes.TryGetValue(cm.Id, out var sayer)) sayer.Say(cm.Text);
                break;

            case MonsterState ms:                       // aparece, camina o se gira: el servidor manda
                var onTile = new Vector2I(ms.X, ms.Y);
                // A dead monster's node is kept and is revived in place when its next state
                // arrives.
                if (!_monsters.TryGetValue(ms.Id, out var mon))
                {
                    // La escena del monstruo sale de su tipo.
                    mon = World.CreateMonsterNode<RemoteMonster>(ms.Kind);
                    mon.Spawn(world, onTile, ms.Floor);
                    world.AddChild(mon);
                    world.AddSleeper(mon);
                    _monsters[ms.Id] = mon;
                    _ids[mon] = ms.Id;
                }
                else if (mon.IsDead) mon.Revive(onTile, ms.Floor);
                else mon.NetMoveTo(onTile, (Direction)ms.Dir, ms.Floor);
                mon.MaxHealth = ms.MaxHp; mon.Health = ms.Hp;
                break;

            case DamageEvent de:                         // las heridas se muestran aquí; lo que queda lo decide el servidor
                // Primero se anima el golpe del atacante (una curación no se anima así) y luego
                // el daño en la víctima.
                if (!de.Heal && ById(de.AttackerId) is { } aco && ById(de.TargetId) is { } vic)
                    aco.NetAttack(vic.Tile);
                ById(de.TargetId)?.NetDamage(de.Amount, de.Heal, de.HpLeft, ById(de.AttackerId));
                break;

            case DeathEvent d:
                ById(d.Id)?.NetDie();
                break;

            case SpellCast sc:                           // un hechizo lanzado y su objetivo
                var victim = sc.Target != 0 ? ById(sc.Target) : null;
                // The flag is keyed by the caster's id, and it is consumed by that creature's next
                // PlayerState.
                if (sc.Words == "impetus ferro") _dashing.Add(sc.Who);   // la carrera se ve con el próximo snap
                if (sc.Who == MyId) Player.OnSpellCast(sc.Words, victim);
                else if (ById(sc.Who) is { } caster) SpellVisuals.Play(caster, sc.Words, victim);
                break;

            case SkillsUpdate su:
                Player.ApplyNetSkills(su);
                break;

            case GroundObject go:                    // algo acaba de caer al suelo (todos lo ven)
                GroundView.Instance?.Show(go);
                break;
            case GroundRemoved gr:                   // recogido del suelo (todos lo ven)
                GroundView.Instance?.Remove(gr.Id);
                break;

            case QuestUpdate qu:                          // el estado de las misiones vuelve del servidor
                // The lists are copied, so the message's arrays are not shared.
                Player.Quests.Active = new(qu.Active);
                Player.Quests.Done = new(qu.Done);
                break;
            case QuestReply qr:                           // la respuesta la dice el NPC
                foreach (var node in Player.GetTree().GetNodesInGroup("npc"))
                    if (node is Npc pnj && pnj.NpcId == qr.Npc) { pnj.SayQuestReply(qr.Text); break; }
                break;

            case BuybackState bb:
                Player.SetBuyback(bb.Items, bb.Prices);
                break;

            case LogoutState lo:                  // cuenta atrás de salida: a cero, vuelta al menú
                // 0 returns to the menu, a positive count sits the player down, and a negative one
                // stands the player up.
                if (lo.SecondsLeft == 0) Player.LeaveToMenu();
                else Player.SittingOnGround = lo.SecondsLeft > 0;
                break;

            case LampState ls:                    // una lámpara encendida o apagada
                Player.World.SetLamp(new Vector2I(ls.X, ls.Y), ls.Floor, ls.On);
                break;

            case BankUpdate bk:                   // el banco
                JuegoMmo.Items.BankWindow.Instance?.Show(bk.Gold, bk.Items);
                break;

            case DoorState dr:                    // una puerta: el servidor la abre o la cierra
                Player.World.SetDoorOpen(new Vector2I(dr.X, dr.Y), dr.Floor, dr.Open);
                break;

            case CorpseContents cc:               // lo que hay en un cadáver
                GroundView.Instance?.SetContents(cc.Id, cc.Items, cc.Gold);
                break;

            case InventoryUpdate iv:               // la mochila del personaje
                Player.ApplyNetInventory(iv);
                break;

            case PartyState ps:                   // el grupo cambió: el servidor manda el listado
                PartyInfo.Set(ps);
                break;
            case PartyPing pp:                    // un aviso del grupo sobre una criatura
                PartyInfo.AddPing(pp.CreatureId, pp.From);
                break;
            case PartyChat pc:                    // el chat del grupo
                Hud.Instance?.ReceiveParty(pc.From, pc.Text);
                break;
            case HuntUpdate hu: Player.ApplyHunt(hu.State, hu.Now); break;

            case StatsUpdate su: Player.ApplyNetStats(su); break;

            case VoiceData vo:                            // la voz de otro jugador
                if (_remotes.TryGetValue(vo.Id, out var speaker))
                    Voice.Instance?.Receive(speaker, vo.Frames);
                break;

            case PrivateMessage pm:                 // un mensaje privado
                Hud.Instance?.ReceivePrivate(pm.From, pm.Text);
                break;

            case FriendsStatus fs:                  // los amigos conectados
                FriendsPanel.Instance?.SetOnline(fs.Online);
                break;

            case ServerLog sl:
                // Before Welcome, a warning is held rather than logged. It becomes the reason
                // shown if the connection drops.
                if (MyId == 0 && sl.Kind == "warning")
                    _lastServerWarning = sl.Text;
                else
                {
                    var color = sl.Kind switch
                    {
                        "loot" => GameLog.Loot,
                        "rare" => GameLog.Rare,
                        "warning" => GameLog.Warning,
                        "advance" => GameLog.Advance,
                        _ => GameLog.Info
                    };
                    GameLog.Post(sl.Text, color);
                }
                break;
        }
    }
}
