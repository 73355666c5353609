using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;

namespace Elderfalls.Server;

/// <summary>
/// El servidor de prueba: cuentas y personajes, el mundo compartido (posiciones, chat, grupos, voz)
/// y la respuesta a la búsqueda en la red de casa. Escucha solo en 127.0.0.1, en TCP y en UDP en el
/// mismo puerto. No simula monstruos, combate, objetos ni misiones.
/// </summary>
public sealed class StandInServer : IDisposable
{
    public const int Version = 33;
    public const int MaxCharacters = 5;
    public const string Name = "Servidor de prueba";

    // Lo que el cliente ve de cada jugador; sin reglas del juego, valores fijos de nivel 1.
    private const int Hp = 150;
    private const int Mana = 55;
    // Distancia (en casillas, en la misma planta) a la que se ve, se oye y se escucha la voz.
    private const int ViewRange = 14;
    private static readonly ServerLog NotSimulated = new("info", "El servidor de prueba no simula eso.");

    private readonly object _gate = new();
    private readonly int _askedPort;
    private readonly AccountStore _store;
    private readonly WorldMap _map;
    private readonly string _mapName;
    private readonly Dictionary<int, Session> _online = new();
    private readonly HashSet<Session> _connections = new();
    private readonly CancellationTokenSource _stop = new();
    private TcpListener _listener;
    private UdpClient _udp;
    private int _nextId;

    /// <param name="port">Puerto TCP y UDP en 127.0.0.1; 0 elige uno libre (ver <see cref="Port"/>).</param>
    /// <param name="dataDir">Carpeta de las cuentas (un JSON por cuenta); se crea si falta.</param>
    /// <param name="mapPath">El mapa (null: <see cref="DefaultMapPath"/>); si el archivo no existe, un mapa nuevo.</param>
    public StandInServer(int port, string dataDir, string mapPath = null)
    {
        mapPath ??= DefaultMapPath();
        _askedPort = port;
        _store = new AccountStore(dataDir);
        _map = WorldMap.LoadOrCreate(mapPath);
        // El cliente busca el mapa por su nombre de archivo; sin archivo, el suyo oficial.
        _mapName = File.Exists(mapPath) ? Path.GetFileName(mapPath) : "";
    }

    /// <summary>El puerto en el que escucha, tras <see cref="Start"/>.</summary>
    public int Port { get; private set; }

    public WorldMap Map => _map;

    public int PlayerCount
    {
        get { lock (_gate) return _online.Count; }
    }

    /// <summary>El mapa por defecto: data/maps/world.json buscado desde la carpeta actual o la del programa.</summary>
    public static string DefaultMapPath()
    {
        string here = Path.Combine(WorldMap.FindMapsDir(Directory.GetCurrentDirectory()), "world.json");
        string beside = Path.Combine(WorldMap.FindMapsDir(AppContext.BaseDirectory), "world.json");
        return File.Exists(here) || !File.Exists(beside) ? here : beside;
    }

    /// <summary>Abre el puerto TCP y el UDP (el mismo número) y empieza a atender.</summary>
    public void Start()
    {
        for (int tries = 0; ; tries++)
        {
            _listener = new TcpListener(IPAddress.Loopback, _askedPort);
            _listener.Start();
            int port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            try
            {
                _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
                Port = port;
                break;
            }
            catch (SocketException) when (_askedPort == 0 && tries < 20)
            {
                _listener.Stop();   // el UDP de ese número está ocupado: se prueba otro puerto
            }
            catch
            {
                _listener.Stop();
                throw;
            }
        }
        _ = AcceptLoopAsync();
        _ = ProbeLoopAsync();
    }

    public void Dispose()
    {
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        _listener?.Stop();
        _udp?.Dispose();
        lock (_gate)
        {
            // Tras esto nada más se escribe: los que estaban dentro ya no están en la lista.
            foreach (var s in _online.Values) SavePosition(s);
            _online.Clear();
            foreach (var c in _connections) c.Tcp.Close();
        }
    }

    // ------------------------------------------------------------ conexiones ---

    /// <summary>Una conexión: las líneas de salida esperan en una cola que escribe su propia tarea.</summary>
    private sealed class Session(TcpClient tcp)
    {
        public readonly TcpClient Tcp = tcp;
        public readonly Channel<string> Out = Channel.CreateUnbounded<string>(new() { SingleReader = true });
        public bool Closing;
        public int Id;
        public StoredAccount Account;
        public StoredCharacter Character;
        public int X, Y, Floor, Seq;
        public Direction Dir = Direction.South;
        public Party Party;
        public readonly List<string> InvitedBy = new();

        public string Name => Character.Name;

        public void Send(Message m) => Out.Writer.TryWrite(Protocol.Encode(m));

        /// <summary>Cierra tras mandar lo que quede en la cola.</summary>
        public void Close()
        {
            Closing = true;
            Out.Writer.TryComplete();
        }
    }

    private sealed class Party
    {
        public readonly List<Session> Members = new();
        public Session Leader;
        public bool SharingOn;
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient tcp;
            try
            {
                tcp = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }
            tcp.NoDelay = true;
            _ = ServeAsync(tcp);
        }
    }

    // Una conexión: la primera línea dice si es una petición de cuenta (una respuesta y se cierra)
    // o la entrada al mundo (Hello), y entonces se queda leyendo órdenes hasta que se cierra.
    private async Task ServeAsync(TcpClient tcp)
    {
        var conn = new Session(tcp);
        lock (_gate) _connections.Add(conn);
        Task writing = WriteLoopAsync(conn);
        try
        {
            var reader = new StreamReader(tcp.GetStream(), new UTF8Encoding(false));
            bool first = true;
            while (!conn.Closing && await reader.ReadLineAsync(_stop.Token) is { } line)
            {
                Message msg = Protocol.Decode(line);
                lock (_gate)
                {
                    if (_stop.IsCancellationRequested) break;
                    if (first) Begin(conn, msg);
                    else if (msg != null && conn.Id != 0) Handle(conn, msg);
                }
                first = false;
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or OperationCanceledException
            or SocketException)
        {
            // la otra parte se fue o el servidor se para
        }
        finally
        {
            lock (_gate)
            {
                Leave(conn);
                _connections.Remove(conn);
            }
            conn.Close();
            await writing;
        }
    }

    private static async Task WriteLoopAsync(Session s)
    {
        try
        {
            var writer = new StreamWriter(s.Tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            await foreach (string line in s.Out.Reader.ReadAllAsync())
                await writer.WriteLineAsync(line);
            // Cierre ordenado: primero el fin de la escritura, y un momento para que el otro lo lea todo.
            s.Tcp.Client.Shutdown(SocketShutdown.Send);
            await Task.Delay(2000);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException
            or InvalidOperationException)
        {
            // conexión ya cerrada
        }
        finally
        {
            s.Tcp.Close();
        }
    }

    // La búsqueda en la red de casa: "ELDERFALLS?" se contesta "ELDERFALLS!|nombre|jugadores|puerto".
    private async Task ProbeLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult got;
            try
            {
                got = await _udp.ReceiveAsync(_stop.Token);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }
            if (Encoding.UTF8.GetString(got.Buffer).Trim() != "ELDERFALLS?") continue;
            byte[] reply = Encoding.UTF8.GetBytes($"ELDERFALLS!|{Name}|{PlayerCount}|{Port}");
            try
            {
                await _udp.SendAsync(reply, got.RemoteEndPoint, _stop.Token);
            }
            catch (Exception e) when (e is SocketException or OperationCanceledException or ObjectDisposedException)
            {
                // quien preguntó ya no escucha
            }
        }
    }

    // ---------------------------------------------------------------- cuentas ---

    private void Begin(Session conn, Message msg)
    {
        switch (msg)
        {
            case Hello hello:
                if (Enter(conn, hello) is { } refusal)
                {
                    conn.Send(new ServerLog("warning", refusal));
                    conn.Close();
                }
                return;
            case AccountLogin a:
                conn.Send(Login(a.Number, a.Password, a.Version));
                break;
            case CreateAccount c:
                conn.Send(CreateAccount(c));
                break;
            case CreateCharacter c:
                conn.Send(CreateCharacter(c));
                break;
            default:
                conn.Send(new AccountError("El servidor no entiende esa petición."));
                break;
        }
        conn.Close();
    }

    private static string WrongVersion(int version) =>
        $"Tu juego es de otra versión ({version}) y este servidor es de la {Version}. Descarga la última versión.";

    private CharacterList ListOf(StoredAccount account) =>
        new(account.Number, _store.List(account), MaxCharacters, _mapName);

    private Message Login(long number, string password, int version)
    {
        if (version != Version) return new AccountError(WrongVersion(version));
        var account = _store.Find(number);
        if (account == null || !account.Matches(password))
            return new AccountError("Número de cuenta o contraseña incorrectos.");
        return ListOf(account);
    }

    private Message CreateAccount(CreateAccount c)
    {
        if (c.Version != Version) return new AccountError(WrongVersion(c.Version));
        if (AccountRules.ParseNumber(c.Number.ToString()) == null)
            return new AccountError("El número de cuenta debe tener de 6 a 10 cifras y no empezar por 0.");
        if (AccountRules.CheckPassword(c.Password) is { } fault) return new AccountError(fault);
        if (_store.Find(c.Number) != null) return new AccountError("Ese número de cuenta ya existe: elige otro.");
        return ListOf(_store.Create(c.Number, c.Password));
    }

    private Message CreateCharacter(CreateCharacter c)
    {
        var login = Login(c.Account, c.Password, c.Version);
        if (login is not CharacterList) return login;
        var account = _store.Find(c.Account);
        string name = AccountRules.NormalizeName(c.Name);
        if (AccountRules.CheckName(name) is { } fault) return new AccountError(fault);
        if (account.Characters.Count >= MaxCharacters)
            return new AccountError($"Una cuenta puede tener como mucho {MaxCharacters} personajes.");
        if (_store.FindCharacter(name).Item2 != null)
            return new AccountError("Ya hay un personaje con ese nombre: elige otro.");
        account.Characters.Add(new StoredCharacter
        {
            Name = name, Gender = c.Gender, Body = c.Body, Outfit = c.Outfit,
        });
        _store.Save(account);
        return ListOf(account);
    }

    // --------------------------------------------------------------- entrada ---

    // Entra al mundo o dice por qué no.
    private string Enter(Session s, Hello h)
    {
        if (h.Version != Version) return WrongVersion(h.Version);
        string name = AccountRules.NormalizeName(h.Name);
        StoredAccount account;
        StoredCharacter character;
        if (h.Account != 0)
        {
            account = _store.Find(h.Account);
            if (account == null || !account.Matches(h.Password)) return "Número de cuenta o contraseña incorrectos.";
            character = account.Characters.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (character == null) return $"Tu cuenta no tiene ningún personaje llamado {name}.";
        }
        else
        {
            (account, character) = _store.FindCharacter(name);
            if (character == null) return $"No hay ningún personaje llamado {name}.";
            if (!account.Matches(h.Password)) return "Contraseña incorrecta.";
        }
        if (_online.Values.Any(o => o.Character == character)) return $"{character.Name} ya está en el juego.";

        s.Id = ++_nextId;
        s.Account = account;
        s.Character = character;
        // Su última casilla si sigue siendo suelo; si no, la salida del mapa.
        (s.X, s.Y, s.Floor) = character.X is { } x && character.Y is { } y && _map.IsFloor(x, y, character.Floor)
            ? (x, y, character.Floor)
            : (_map.StartX, _map.StartY, 0);
        if (!Free(s.X, s.Y, s.Floor, s))
            (s.X, s.Y) = _map.FreeNear(s.X, s.Y, (fx, fy) => Free(fx, fy, s.Floor, s), s.Floor);
        _online[s.Id] = s;
        s.Send(new Welcome(s.Id, s.X, s.Y, s.Floor, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        Announce(s, 0, 0, int.MinValue, snap: false);
        return null;
    }

    // Sale del mundo (desconexión o salida): los demás dejan de verlo y el grupo sigue sin él.
    private void Leave(Session s)
    {
        if (s.Id == 0 || !_online.Remove(s.Id)) return;
        SavePosition(s);
        foreach (var o in _online.Values) o.Send(new PlayerLeft(s.Id));
        LeaveParty(s);
        foreach (var o in _online.Values)
            if (o.InvitedBy.Remove(s.Name)) o.Send(PartyOf(o));
    }

    private void SavePosition(Session s)
    {
        (s.Character.X, s.Character.Y, s.Character.Floor) = (s.X, s.Y, s.Floor);
        try
        {
            _store.Save(s.Account);
        }
        catch (IOException)
        {
            // sin guardar: se pierde la última casilla, nada más
        }
    }

    // ---------------------------------------------------------------- mundo ---

    private void Handle(Session s, Message msg)
    {
        switch (msg)
        {
            case MoveRequest m:
                int ox = s.X, oy = s.Y, of = s.Floor;
                bool moved = m.Dir is >= 0 and <= 7 && TryStep(s, m.Dir);
                if (m.Dir is >= 0 and <= 7) s.Dir = (Direction)m.Dir;
                s.Seq = m.Seq;
                Announce(s, ox, oy, of, snap: !moved);
                if (moved) SendParty(s.Party);
                break;
            case TurnRequest t:
                if (t.Dir is >= 0 and <= 7) s.Dir = (Direction)t.Dir;
                Announce(s, s.X, s.Y, s.Floor, snap: false);
                break;
            case PlayerOptions o:
                (s.Character.Outfit, s.Character.Gender, s.Character.Body) = (o.Outfit, o.Gender, o.Body);
                Announce(s, s.X, s.Y, s.Floor, snap: false);
                break;
            case ChatMessage c:
                string text = c.Text?.Trim() ?? "";
                if (text.StartsWith('/')) s.Send(NotSimulated);   // las órdenes del chat no se simulan
                else if (text.Length > 0)
                    foreach (var o in Near(s)) o.Send(new ChatMessage(s.Id, text));
                break;
            case VoiceData v:
                foreach (var o in Near(s)) o.Send(new VoiceData(s.Id, v.Frames ?? []));
                break;
            case PrivateMessage p:
                if (Find(p.To) is { } to) to.Send(new PrivateMessage(to.Name, s.Name, p.Text ?? ""));
                else s.Send(new ServerLog("warning", $"{p.To} no está conectado."));
                break;
            case FriendsQuery f:
                s.Send(new FriendsStatus((f.Names ?? []).Select(Find).Where(o => o != null)
                    .Select(o => o.Name).Distinct().ToArray()));
                break;
            case PartyRequest r:
                HandleParty(s, r.Action ?? "", r.Name ?? "");
                break;
            case PartyChat pc:
                if (s.Party == null) Say(s, "No estás en ningún grupo.");
                else foreach (var m in s.Party.Members) m.Send(new PartyChat(s.Name, pc.Text ?? ""));
                break;
            case PartyPing pp:
                if (s.Party == null) Say(s, "No estás en ningún grupo.");
                else foreach (var m in s.Party.Members) m.Send(new PartyPing(pp.CreatureId, s.Name));
                break;
            case LogoutRequest:
                s.Send(new LogoutState(0));
                Leave(s);
                s.Close();
                break;
            case RespawnRequest:
                int rx = s.X, ry = s.Y, rf = s.Floor;
                (s.X, s.Y) = _map.FreeNear(_map.HomeX, _map.HomeY, (fx, fy) => Free(fx, fy, 0, s), 0);
                s.Floor = 0;
                s.Send(new Welcome(s.Id, s.X, s.Y, s.Floor, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                Announce(s, rx, ry, rf, snap: true);
                SendParty(s.Party);
                break;
            default:
                s.Send(NotSimulated);
                break;
        }
    }

    // Un paso en la dirección: suelo, nadie encima, la diagonal sin cortar esquinas; al pisar una
    // escalera se llega a la otra planta, como hace el cliente.
    private bool TryStep(Session s, int dir)
    {
        var (dx, dy) = Protocol.DirVector(dir);
        int x = s.X + dx, y = s.Y + dy;
        if (!Free(x, y, s.Floor, s)) return false;
        if (dx != 0 && dy != 0 && (!_map.IsFloor(s.X + dx, s.Y, s.Floor) || !_map.IsFloor(s.X, s.Y + dy, s.Floor)))
            return false;
        (s.X, s.Y) = (x, y);
        if (_map.StairsArrival(x, y, s.Floor, dir, (ax, ay, af) => Free(ax, ay, af, s)) is { } arrival)
            (s.X, s.Y, s.Floor) = arrival;
        return true;
    }

    private bool Free(int x, int y, int floor, Session self) =>
        _map.IsFloor(x, y, floor) && !_online.Values.Any(o => o != self && o.X == x && o.Y == y && o.Floor == floor);

    private static bool InView(Session viewer, int x, int y, int floor) =>
        viewer.Floor == floor && Math.Max(Math.Abs(viewer.X - x), Math.Abs(viewer.Y - y)) <= ViewRange;

    private IEnumerable<Session> Near(Session s) =>
        _online.Values.Where(o => o != s && InView(o, s.X, s.Y, s.Floor)).ToList();

    private Session Find(string name)
    {
        name = AccountRules.NormalizeName(name);
        return _online.Values.FirstOrDefault(o => o.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    private PlayerState StateOf(Session s, bool snap) =>
        new(s.Id, s.Name, s.X, s.Y, s.Floor, s.Dir, s.Seq, snap, 0, Hp, Hp, s.Character.Level, false,
            s.Character.Gender, s.Character.Body, s.Character.Outfit, false, "", "");

    // Su estado a él mismo y a quien lo ve ahora o lo veía antes; y a él, los que acaba de empezar a ver.
    private void Announce(Session s, int oldX, int oldY, int oldFloor, bool snap)
    {
        s.Send(StateOf(s, snap));
        foreach (var o in _online.Values)
        {
            if (o == s) continue;
            bool now = InView(o, s.X, s.Y, s.Floor), before = InView(o, oldX, oldY, oldFloor);
            if (now || before) o.Send(StateOf(s, false));
            if (now && !before) s.Send(StateOf(o, false));
        }
    }

    private static void Say(Session s, string text) => s.Send(new ServerLog("info", text));

    // ---------------------------------------------------------------- grupo ---

    private void HandleParty(Session s, string action, string name)
    {
        var other = Find(name);
        var party = s.Party;
        bool leader = party != null && party.Leader == s;
        switch (action)
        {
            case "invite":
                if (other == null || other == s) Say(s, $"{name} no está conectado.");
                else if (party != null && !leader) Say(s, "Solo el líder puede invitar.");
                else if (other.Party != null) Say(s, $"{other.Name} ya está en un grupo.");
                else
                {
                    if (!other.InvitedBy.Contains(s.Name)) other.InvitedBy.Add(s.Name);
                    other.Send(PartyOf(other));
                    Say(s, $"Has invitado a {other.Name} a tu grupo.");
                }
                break;
            case "accept":
                bool invited = s.InvitedBy.RemoveAll(n => n.Equals(AccountRules.NormalizeName(name),
                    StringComparison.OrdinalIgnoreCase)) > 0;
                if (!invited || other == null)
                {
                    Say(s, "Esa invitación ya no vale.");
                    s.Send(PartyOf(s));
                    break;
                }
                LeaveParty(s);
                if (other.Party == null)
                {
                    other.Party = new Party { Leader = other };
                    other.Party.Members.Add(other);
                }
                s.Party = other.Party;
                s.Party.Members.Add(s);
                SendParty(s.Party);
                break;
            case "decline":
                s.InvitedBy.RemoveAll(n => n.Equals(AccountRules.NormalizeName(name), StringComparison.OrdinalIgnoreCase));
                s.Send(PartyOf(s));
                if (other != null) Say(other, $"{s.Name} no se une a tu grupo.");
                break;
            case "leave":
                if (party == null) Say(s, "No estás en ningún grupo.");
                else LeaveParty(s);
                break;
            case "kick" or "lead" or "share" when !leader:
                Say(s, "Solo el líder del grupo puede hacer eso.");
                break;
            case "kick" or "lead" when other == null || other == s || other.Party != party:
                Say(s, $"{name} no está en tu grupo.");
                break;
            case "kick":
                LeaveParty(other);
                Say(other, "Te han sacado del grupo.");
                break;
            case "lead":
                party.Leader = other;
                SendParty(party);
                break;
            case "share":
                party.SharingOn = !party.SharingOn;
                SendParty(party);
                break;
            default:
                s.Send(NotSimulated);
                break;
        }
    }

    // Sale del grupo; si queda uno solo, el grupo se deshace; si se va el líder, manda el siguiente.
    private void LeaveParty(Session s)
    {
        var party = s.Party;
        if (party == null) return;
        party.Members.Remove(s);
        s.Party = null;
        if (party.Leader == s && party.Members.Count > 0) party.Leader = party.Members[0];
        if (party.Members.Count == 1)
        {
            party.Members[0].Party = null;
            party.Members[0].Send(PartyOf(party.Members[0]));
            party.Members.Clear();
        }
        SendParty(party);
        s.Send(PartyOf(s));
    }

    private void SendParty(Party party)
    {
        if (party == null) return;
        foreach (var m in party.Members) m.Send(PartyOf(m));
    }

    // El grupo tal como lo ve uno de sus miembros (o sus invitaciones, si no está en ninguno).
    private static PartyState PartyOf(Session s)
    {
        string[] invites = s.InvitedBy.ToArray();
        var party = s.Party;
        if (party == null) return new PartyState([], 0, false, "", invites, false);
        var members = party.Members.Select(m => new PartyMember(m.Id, m.Name, m.Character.Level, Hp, Hp,
            m.Character.Vocation, m == s || InView(s, m.X, m.Y, m.Floor), Mana, Mana, m.X, m.Y, m.Floor, "")).ToArray();
        string info = party.SharingOn ? $"entre {party.Members.Count}" : "el líder no la reparte";
        return new PartyState(members, party.Leader.Id, party.SharingOn, info, invites, party.SharingOn);
    }
}
