using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Elderfalls.Shared.Map;

/// <summary>
/// El mapa del mundo: un rectángulo de casillas con varias plantas (0 la superficie, negativas
/// bajo tierra, positivas en alto), cada una con su capa de suelo y de obstáculos, y las listas
/// de lo que el mundo construye encima.
/// </summary>
public sealed partial class WorldMap
{
    /// Tamaño de un mapa que aún no existe en disco.
    public const int DefaultSize = 128;

    // Una planta. Compartida con una instantánea, se copia antes de escribir en ella.
    internal sealed class Layer
    {
        public Ground[] Ground;
        public Obstacle[] Obstacles;
        public bool Shared;
    }

    private Dictionary<int, Layer> _layers = new();
    private readonly Dictionary<int, bool[]> _blocked = new();
    private readonly Dictionary<(int, int, int), StairDef> _stairIndex = new();

    public WorldMap(int width, int height)
    {
        Width = width;
        Height = height;
        StartX = width / 2;
        StartY = height / 2;
        _layers[0] = NewLayer(0);
        RebuildBlocking();
    }

    public string Name { get; set; } = "";
    public int Width { get; private set; }
    public int Height { get; private set; }

    public int StartX { get; set; }
    public int StartY { get; set; }

    /// El templo del mapa, si lo tiene.
    public int? TempleX { get; set; }
    public int? TempleY { get; set; }

    /// Donde vuelve quien es de este mapa: el templo, o la salida si no hay templo.
    public int HomeX => TempleX ?? StartX;
    public int HomeY => TempleY ?? StartY;

    public ReferenceAnchor Reference { get; set; }

    public List<PropDef> Props { get; } = new();
    public List<TreeDef> Trees { get; } = new();
    public List<LampDef> Lamps { get; } = new();
    public List<HouseDef> Houses { get; } = new();
    public List<RoofDef> Roofs { get; } = new();
    public List<StairDef> Stairs { get; } = new();
    public List<SpawnDef> MonsterSpawns { get; } = new();
    public List<SpawnDef> Npcs { get; } = new();
    public List<AmbientDef> Ambient { get; } = new();
    public List<WallStyleDef> WallStyles { get; } = new();
    public List<TorchDef> Torches { get; } = new();
    public List<RewardDef> Rewards { get; } = new();
    public List<MechanismDef> Mechanisms { get; } = new();

    // ------------------------------------------------------------ archivos ---

    /// <summary>La carpeta data/maps: se busca hacia arriba desde la raíz del juego.</summary>
    public static string FindMapsDir(string root)
    {
        for (var dir = new DirectoryInfo(Path.GetFullPath(root)); dir is not null; dir = dir.Parent)
        {
            var maps = Path.Combine(dir.FullName, "data", "maps");
            if (Directory.Exists(maps)) return maps;
        }
        return Path.Combine(Path.GetFullPath(root), "data", "maps");
    }

    /// <summary>Carga el mapa; si el archivo no existe, un mapa nuevo.</summary>
    public static WorldMap LoadOrCreate(string path) =>
        File.Exists(path) ? FromJson(File.ReadAllText(path)) : new WorldMap(DefaultSize, DefaultSize);

    public void Save(string path) => File.WriteAllText(path, ToJson());

    // -------------------------------------------------------------- plantas ---

    /// Las plantas que existen, de abajo arriba.
    public IEnumerable<int> Levels => _layers.Keys.OrderBy(l => l);

    public bool HasLevel(int level) => _layers.ContainsKey(level);

    /// <summary>Añade una planta: la superficie empieza de hierba; las demás, vacías
    /// (bajo tierra el vacío es roca maciza).</summary>
    public void AddLevel(int level)
    {
        if (HasLevel(level)) return;
        _layers[level] = NewLayer(level);
        _blocked[level] = new bool[Width * Height];
    }

    private static Ground Blank(int level) => level == 0 ? Ground.Grass : Ground.Void;

    private Layer NewLayer(int level)
    {
        var layer = new Layer { Ground = new Ground[Width * Height], Obstacles = new Obstacle[Width * Height] };
        Array.Fill(layer.Ground, Blank(level));
        return layer;
    }

    /// <summary>Cambia el tamaño: se queda lo que cabe y lo nuevo es como en un mapa nuevo.</summary>
    public void Resize(int width, int height)
    {
        foreach (var (level, old) in _layers.ToList())
        {
            var layer = new Layer { Ground = new Ground[width * height], Obstacles = new Obstacle[width * height] };
            Array.Fill(layer.Ground, Blank(level));
            for (var y = 0; y < Math.Min(height, Height); y++)
            {
                Array.Copy(old.Ground, y * Width, layer.Ground, y * width, Math.Min(width, Width));
                Array.Copy(old.Obstacles, y * Width, layer.Obstacles, y * width, Math.Min(width, Width));
            }
            _layers[level] = layer;
        }
        Width = width;
        Height = height;

        Props.RemoveAll(p => !InBounds(p.X, p.Y));
        Trees.RemoveAll(t => !InBounds(t.X, t.Y));
        Lamps.RemoveAll(l => !InBounds(l.X, l.Y));
        Stairs.RemoveAll(s => !InBounds(s.X, s.Y));
        MonsterSpawns.RemoveAll(s => !InBounds(s.X, s.Y));
        Npcs.RemoveAll(s => !InBounds(s.X, s.Y));
        Ambient.RemoveAll(a => !InBounds(a.X, a.Y));
        Rewards.RemoveAll(r => !InBounds(r.X, r.Y));
        Mechanisms.RemoveAll(m => !InBounds(m.X, m.Y));
        // Una casa solo se queda si cabe entera.
        Houses.RemoveAll(h => h.X < 0 || h.Y < 0 || h.X + h.W > width || h.Y + h.H > height);
        Crop(Roofs, r => r.Tiles, (r, t) => r with { Tiles = t });
        Crop(WallStyles, w => w.Tiles, (w, t) => w with { Tiles = t });
        Crop(Torches, t => t.Tiles, (d, t) => d with { Tiles = t });
        StartX = Math.Clamp(StartX, 0, width - 1);
        StartY = Math.Clamp(StartY, 0, height - 1);
        if (TempleX is { } tx) TempleX = Math.Clamp(tx, 0, width - 1);
        if (TempleY is { } ty) TempleY = Math.Clamp(ty, 0, height - 1);

        RebuildBlocking();
        ReindexStairs();
    }

    // Quita de cada lista de casillas las que quedan fuera; las que se quedan sin ninguna, fuera.
    private void Crop<T>(List<T> list, Func<T, int[]> tiles, Func<T, int[], T> with)
    {
        for (var i = 0; i < list.Count; i++)
        {
            var kept = RoofDef.Pairs(tiles(list[i])).Where(c => InBounds(c.X, c.Y))
                .SelectMany(c => new[] { c.X, c.Y }).ToArray();
            if (kept.Length != tiles(list[i]).Length) list[i] = with(list[i], kept);
        }
        list.RemoveAll(d => tiles(d).Length == 0);
    }

    // ------------------------------------------------------------- casillas ---

    public bool InBounds(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;

    private int Index(int x, int y) => y * Width + x;

    public Ground GroundAt(int x, int y, int level = 0) =>
        InBounds(x, y) && _layers.TryGetValue(level, out var l) ? l.Ground[Index(x, y)] : Ground.Void;

    public Obstacle ObstacleAt(int x, int y, int level = 0) =>
        InBounds(x, y) && _layers.TryGetValue(level, out var l) ? l.Obstacles[Index(x, y)] : Obstacle.None;

    public void SetGround(int x, int y, Ground ground, int level)
    {
        if (InBounds(x, y) && Writable(level) is { } l) l.Ground[Index(x, y)] = ground;
    }

    public void SetObstacle(int x, int y, Obstacle obstacle, int level)
    {
        if (InBounds(x, y) && Writable(level) is { } l) l.Obstacles[Index(x, y)] = obstacle;
    }

    // La planta para escribir en ella: si una instantánea la comparte, antes se copia.
    private Layer Writable(int level)
    {
        if (!_layers.TryGetValue(level, out var l)) return null;
        if (!l.Shared) return l;
        return _layers[level] = new Layer { Ground = (Ground[])l.Ground.Clone(), Obstacles = (Obstacle[])l.Obstacles.Clone() };
    }

    /// Todo el suelo de una planta, fila a fila; vacío si la planta no existe.
    public ReadOnlySpan<Ground> GroundOf(int level) =>
        _layers.TryGetValue(level, out var l) ? l.Ground : ReadOnlySpan<Ground>.Empty;

    public ReadOnlySpan<Obstacle> ObstaclesOf(int level) =>
        _layers.TryGetValue(level, out var l) ? l.Obstacles : ReadOnlySpan<Obstacle>.Empty;

    /// Qué casillas de la planta no se pueden pisar por lo que hay encima; vacío si la planta no existe.
    public bool[] BlockedOf(int level)
    {
        if (!_layers.TryGetValue(level, out var l)) return [];
        var blocked = new bool[Width * Height];
        var placed = _blocked[level];
        for (var i = 0; i < blocked.Length; i++) blocked[i] = placed[i] || Blocks(l.Obstacles[i]);
        return blocked;
    }

    /// <summary>Recalcula lo que bloquea el paso aparte de los obstáculos: árboles, objetos,
    /// faroles, muros y muebles de las casas, menos los asientos. El editor lo llama tras cada cambio.</summary>
    public void RebuildBlocking()
    {
        _blocked.Clear();
        foreach (var level in _layers.Keys) _blocked[level] = new bool[Width * Height];
        void Mark(int x, int y, int level)
        {
            if (InBounds(x, y) && _blocked.TryGetValue(level, out var b)) b[Index(x, y)] = true;
        }
        foreach (var t in Trees) Mark(t.X, t.Y, t.Level);
        // Un asiento se pisa: quien se para en él, se sienta.
        foreach (var p in Props) if (Furniture.Kind(p.Model)?.Seat != true) Mark(p.X, p.Y, p.Level);
        foreach (var l in Lamps) Mark(l.X, l.Y, l.Level);
        foreach (var h in Houses)
        {
            for (var y = h.Y; y < h.Y + h.H; y++)
                for (var x = h.X; x < h.X + h.W; x++)
                    if (h.IsWall(x, y)) Mark(x, y, h.Level);
            foreach (var f in h.Furniture) if (Furniture.Kind(f.Model)?.Seat != true) Mark(f.X, f.Y, h.Level);
        }
    }

    private static bool Blocks(Obstacle o) => o is Obstacle.Wall or Obstacle.Rock or Obstacle.Stone
        or Obstacle.Sand or Obstacle.Bush or Obstacle.Tree or Obstacle.Hedge or Obstacle.DoorClosed
        or Obstacle.LockedDoor or Obstacle.ClimbWall;

    // Suelos que no se pisan.
    private static bool Solid(Ground g) => g is not (Ground.Void or Ground.Water or Ground.DeepWater
        or Ground.Lava or Ground.Wall or Ground.Drop);

    /// Algo encima de la casilla impide el paso.
    public bool IsBlocked(int x, int y, int level = 0) =>
        InBounds(x, y) && _layers.TryGetValue(level, out var l)
        && (_blocked[level][Index(x, y)] || Blocks(l.Obstacles[Index(x, y)]));

    /// <summary>Se puede estar en la casilla: hay suelo (o un puente) y nada lo impide.</summary>
    public bool IsFloor(int x, int y, int level) =>
        InBounds(x, y) && HasLevel(level)
        && (Solid(GroundAt(x, y, level)) || ObstacleAt(x, y, level) == Obstacle.Bridge)
        && !IsBlocked(x, y, level);

    public HouseDef HouseAt(int x, int y, int level) =>
        Houses.FirstOrDefault(h => h.Level == level && h.Contains(x, y));

    /// Dentro de una casa.
    public bool IsBuilding(int x, int y, int level) => HouseAt(x, y, level) is not null;

    /// <summary>Quita lo que hay sobre la casilla (obstáculo, árboles, objetos, faroles, muebles,
    /// criaturas, escaleras), no el suelo ni las casas. Dice si quitó algo.</summary>
    public bool ClearTile(int x, int y, int level)
    {
        bool At(int ax, int ay, int al) => ax == x && ay == y && al == level;
        var removed = false;
        if (ObstacleAt(x, y, level) != Obstacle.None)
        {
            SetObstacle(x, y, Obstacle.None, level);
            removed = true;
        }
        removed |= Trees.RemoveAll(t => At(t.X, t.Y, t.Level)) > 0;
        removed |= Props.RemoveAll(p => At(p.X, p.Y, p.Level)) > 0;
        removed |= Lamps.RemoveAll(l => At(l.X, l.Y, l.Level)) > 0;
        removed |= MonsterSpawns.RemoveAll(s => At(s.X, s.Y, s.Level)) > 0;
        removed |= Npcs.RemoveAll(s => At(s.X, s.Y, s.Level)) > 0;
        removed |= Stairs.RemoveAll(s => At(s.X, s.Y, s.Level)) > 0;
        for (var i = 0; i < Houses.Count; i++)
        {
            var h = Houses[i];
            if (h.Level != level || !h.Furniture.Any(f => f.X == x && f.Y == y)) continue;
            Houses[i] = h with { Furniture = h.Furniture.Where(f => f.X != x || f.Y != y).ToArray() };
            removed = true;
        }
        if (removed) ReindexStairs();
        return removed;
    }
}
