using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;
using JuegoMmo.Net;
using Godot;
using Direction = Elderfalls.Shared.Direction;

namespace JuegoMmo;

// The world: an isometric tile map under a steady isometric camera.
public partial class World : Node3D
{
    public const int ChunkSize = 16;
    private const string TripoProps = "res://assets/props/tripo/";

    // Where the world builds its ground from.
    public string LoadPath;

    // The building editor opens a plain map: no creatures are spawned.
    // Set from the outside when the scene is instanced.
    [Export] public bool EditorMode;

    private double _sleepTimer;

    private const int AwakeRadius = 48;

    private int _viewFloor;

    // The streamer builds and frees only a handful of chunks per frame.
    private const int BuildsPerFrame = 3;
    private const int FreesPerFrame = 4;

    // Set when the chunks in view must be built now, not merely soon.
    private bool _urgent;

    public const float StoreyHeight = 4.5f;
    private const int FloorsBelow = 3;
    private const int KeptLayers = 7;

    private int _layerClock;
    private FloorLayer _main;
    private MeshInstance3D _belowShade;
    private bool _aboveHidden;

    private PlaneMesh _floorMesh;
    private ShaderMaterial _terrain;
    private StandardMaterial3D _water;
    private Material _sewerWater;
    private PropDef _sliding;
    private const int PrewarmReach = 10;
    private double _prewarmTimer;
    private Dictionary<(int, int, int), StairDef> _stairKinds;

    private const string WallPostPath = "proc://wall_post";
    private const string WallArmPath = "proc://wall_arm";
    private const string DungeonPostPath = "proc://dungeon_post";
    private const string DungeonArmPath = "proc://dungeon_arm";
    private Dictionary<(int, int, int), string> _wallMaterials;
    private const string WindowTimberPath = TripoProps + "thais_window_timber.glb";
    private const string WindowStonePath = TripoProps + "thais_window_stone.glb";
    private const string DoorPath = TripoProps + "thais_door.glb";
    private const string LintelPath = "proc://lintel";
    private const float WallHeight = 2.2f;
    private const float WallThickness = 0.3f;

    // Fantastic Nature models (kit "fab_nature": ModelLibrary.PathFor adds the folder and the .fbx).
    private static readonly string[] Oaks = ["SM_ENV_tree_oak_01", "SM_ENV_tree_oak_02", "SM_ENV_tree_oak_03"];
    private static readonly string[] Pines = ["SM_ENV_tree_pine_01", "SM_ENV_tree_pine_02", "SM_ENV_tree_pine_03"];
    private static readonly string[] Bushes = ["SM_ENV_bush_01", "SM_ENV_bush_02", "SM_ENV_bush_03"];
    private static readonly string[] GrassTufts = ["SM_ENV_grass_01", "SM_ENV_grass_02", "SM_ENV_grass_03"];
    private static readonly string[] Flowers = ["SM_ENV_flowers_01", "SM_ENV_flowers_02", "SM_ENV_flowers_03"];

    private const int WallTorchCell = 6;
    private const string WallTorchPath = FabDungeon + "SM_PROP_torch_wall_dungeon.fbx";
    // The four neighbours, north, east, south, west (the order of Direction and StairDef.Facing).
    private static readonly Vector2I[] Sides = [Vector2I.Up, Vector2I.Right, Vector2I.Down, Vector2I.Left];
    private Dictionary<int, HashSet<Vector2I>> _placedTorches;
    private const float WallTorchTurn = 0f;

    private const string CliffWallPath = "proc://cliff_wall";
    private static Material _cliffRock;
    private const string CaveWallPath = "proc://cave_wall";
    private const string SewerWallPath = "proc://sewer_wall";
    private const string StairsDownPath = "proc://stairs_down";
    private const string StairsUpPath = "proc://stairs_up";
    private const string HolePath = "proc://hole";
    private const string RopeSpotPath = "proc://rope_spot";
    private const float CaveWallHeight = 2.2f;
    private static Material _caveRock;
    private const string CurbPath = "proc://curb";
    private const string RailingPath = "proc://railing";
    private const string MerlonPath = "proc://merlon";
    private const string RopeRailPath = "proc://rope_rail";
    private const string DockEdgePath = "proc://dock_edge";
    private const string FloorEdgePath = "proc://floor_edge";
    private const string TrapdoorPath = "proc://trapdoor_open";
    private const string GratePath = "proc://grate";
    private const string LadderPath = "proc://ladder";

    public const float DaySeconds = 720f;
    public static long ClockOffsetMs;
    public bool FreezeTime;
    private DirectionalLight3D _sun;
    private Godot.Environment _env;
    private Sky _skyDay;
    private Sky _skyNight;
    private const float ShadowLightRadius = 14f;
    private double _lightTimer;

    private const string FabNature = "res://assets/fab/fantastic_nature/models/";
    private const string FabVillage = "res://assets/fab/fantastic_village/";
    private const string FabInterior = "res://assets/fab/fantastic_interior/models/";
    private const string FabDungeon = "res://assets/fab/fantastic_dungeon/models/";
    // The terrain's layers, in TerrainValue order (1 grass … 7 paving): the textures LayerArray
    // stacks ("diff" and "nor_gl"), and each layer's tint and scale, as GroundMaterial has them.
    private static readonly (string Albedo, string Normal, Color Tint, float Scale)[] TerrainLayers =
    [
        (Pbr("forest_ground_04", "diff"), Pbr("forest_ground_04", "nor_gl"), new Color(0.62f, 0.85f, 0.45f), 0.3f),
        (Pbr("forest_ground_04", "diff"), Pbr("forest_ground_04", "nor_gl"), new Color(0.75f, 0.6f, 0.45f), 0.3f),
        (Pbr("forest_ground_04", "diff"), Pbr("forest_ground_04", "nor_gl"), new Color(1.35f, 1.2f, 0.85f), 0.3f),
        (Pbr("cobblestone_floor_01", "diff"), Pbr("cobblestone_floor_01", "nor_gl"), new Color(0.7f, 0.68f, 0.66f), 0.25f),
        (Pbr("white_plaster_rough_01", "diff"), Pbr("white_plaster_rough_01", "nor_gl"), new Color(1.1f, 1.12f, 1.18f), 0.3f),
        (Pbr("forest_ground_04", "diff"), Pbr("forest_ground_04", "nor_gl"), new Color(0.45f, 0.55f, 0.4f), 0.3f),
        (Pbr("cobblestone_floor_01", "diff"), Pbr("cobblestone_floor_01", "nor_gl"), Colors.White, 0.5f),
    ];
    private const int PaveValue = 7;
    private static Texture2DArray _albedoLayers;
    private static Texture2DArray _normalLayers;

    private MeshInstance3D _outside;
    private StandardMaterial3D _abyss;
    private int[] _islands;

    public WorldMap Map { get; private set; }
    public Vector2I Size => new(Map.Width, Map.Height);
    /// The bundled map.
    public static string OfficialMapPath =>
        Path.Combine(WorldMap.FindMapsDir(GamePaths.Root), "world.json");

    /// Where designs are kept instead: loose files, nothing compiled in.
    public static string DraftsDir =>
        Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(WorldMap.FindMapsDir(GamePaths.Root))), "reference", "maps");

    /// Whether this is the map players play.
    public static bool IsOfficialMap =>
        Path.GetFullPath(MapPath) == Path.GetFullPath(OfficialMapPath);

    /// Which map file to load: the server's chosen map, then `--map=<file>`, then the session's
    /// override, then the bundled one. (The editor sets `LoadPath` instead.)
    public static string MapPath
    {
        get
        {
            // A server whose chosen map cannot be found falls through to the `--map=` argument and
            // then the bundled map.
            if (GameSession.Server is not null && ServerMapPath is { } mine) return mine;
            var arg = Godot.OS.GetCmdlineUserArgs()
                .FirstOrDefault(a => a.StartsWith("--map="));
            // A `--map=` argument beats the session's override, and a running server ignores the
            // override, so a hosted game never plays a map picked for a client session.
            return arg is not null ? arg["--map=".Length..]
                : GameSession.MapOverride is null || GameSession.Server is not null ? OfficialMapPath
                : GameSession.MapOverride;
        }
    }

    /// The map the server was told to run, found in the maps folder or among the `--map=` arguments.
    public static string ServerMapPath
    {
        get
        {
            var name = GameSession.ServerMap;
            // An empty or missing name means the server was told no map, so null sends MapPath
            // down its other choices.
            if (name is not { Length: > 0 }) return null;
            var fromFolder = Path.Combine(WorldMap.FindMapsDir(GamePaths.Root), name);
            if (File.Exists(fromFolder)) return fromFolder;
            var token = Godot.OS.GetCmdlineUserArgs()
                .FirstOrDefault(a => a.StartsWith("--map=") && Path.GetFileName(a["--map=".Length..]) == name);
            return token?["--map=".Length..];
        }
    }

    /// The floor the player is on: the whole world draws this slice.
    public int ViewFloor { get => _viewFloor; set {
        // Setting the same floor again neither reshuffles the layers nor relights.
        if (_viewFloor == value) return;
        _viewFloor = value;
        UpdateOutside();
        if (_main is not null) ShowFloors();
        // A floor is lit differently: relight it right away.
        UpdateDayNight(0);
    } }

    /// Every shown storey, looking down: the one walked on, and the live ones below.
    private IEnumerable<FloorLayer> Layers =>
        new[] { _main }.Concat(_below).Concat(_above.Where(l => l.Root.Visible));

    public (Vector2, float) StreamArea { get; private set; }

    public override void _Ready()
    {
        GameData.Load(Elderfalls.Shared.GameData.FindDataDir(GamePaths.Root));
        Map = WorldMap.LoadOrCreate(LoadPath ?? MapPath);
        StartMechanisms();
        BuildEnvironment();
        // Layer duplicates _terrain, so the materials must exist before RebuildAll makes the first
        // layer.
        BuildMaterials();
        BuildOutside();
        RebuildAll();

        if (!EditorMode)
        {
            AddChild(new GroundView { Name = "Ground" });
            AddChild(new ChestBeacons { Name = "CofresConPremio" });
            // Monsters spawn here only for a game with no server, whether in this process or named
            // by `--server=`.
            if (GameSession.Server is null && !HasArg("--server=")) SpawnMonsters();
            SpawnNpcs();
            SpawnTownsfolk();
        }
    }

    private static bool HasArg(string prefix) =>
        Godot.OS.GetCmdlineUserArgs().Any(a => a.StartsWith(prefix));

    // ------------------------------------------------------------------ map ---

    private static Vector3I Key(Vector2I tile, int floor) => new(tile.X, tile.Y, floor);

    /// <summary>
    /// A tile held by Townsfolk or a Helper still counts as walkable, because Occupy never records
    /// them.
    /// </summary>
    public bool IsWalkable(Vector2I tile, int floor = 0) => IsFloor(tile, floor) && !_occupied.ContainsKey(Key(tile, floor));
    public bool IsFloor(Vector2I tile, int floor = 0) => Map.IsFloor(tile.X, tile.Y, floor);

    public void Occupy(Vector2I tile, int floor, Creature who)
    {
        if (who is Townsfolk or Helper) return; // backdrop and companions walk over anyone
        _occupied[Key(tile, floor)] = who;
    }

    public bool AnyoneNear(Vector2I tile, int floor)
    {
        for (var dy = -1; dy <= 1; dy++)
            for (var dx = -1; dx <= 1; dx++)
                if (_occupied.ContainsKey(Key(tile + new Vector2I(dx, dy), floor))) return true;
        return false;
    }

    private static bool Online => NetClient.Instance is not null;
    private static double Now => Time.GetTicksMsec() / 1000.0;

    public bool IsDoorOpen(Vector2I tile, int floor) => _openDoors.ContainsKey(Key(tile, floor));
    public void SetDoorOpen(Vector2I tile, int floor, bool open)
    {
        // No clock time reaches double.MaxValue, so CloseDoors never shuts a door opened this way.
        if (open) _openDoors[Key(tile, floor)] = double.MaxValue; // a plain doorway is not on a timer
        else _openDoors.Remove(Key(tile, floor));
    }

    // ------------------------------------------------------------- houses ----

    /// <summary>None when <paramref name="who"/> may step through; otherwise why not.</summary>
    public string DoorBlocks(Creature who, Vector2I tile, int floor)
    {
        // A non-player gets "" at any door: a non-null answer blocks, and an empty one has no
        // message to show.
        if (who is not Player p)
            return Doors.DoorAt(Map, tile.X, tile.Y, floor) is not null ? "" : null;
        var h = Doors.PrivateDoorAt(Map, tile.X, tile.Y, floor);
        if (h is null) return null;
        bool open = IsDoorOpen(tile, floor);
        // Online, a shut door blocks with no message, since only the server knows who is invited.
        if (Online) return open ? null : ""; // the server has the only list worth asking
        LocalHouses.TryGetValue(h.Name, out var access);
        if (Doors.MayPass(h, access, p.DisplayName, open)) return null;
        return access?.Allows(p.DisplayName) != true ? "No estás invitado."
            : "La puerta está cerrada. Haz clic derecho en ella para abrirla.";
    }

    /// Opens a private door for a player who may open it.
    public void UseDoor(Player p, Vector2I tile)
    {
        var h = Doors.DoorAt(Map, tile.X, tile.Y, p.Floor);
        if (h is null || !h.Private) return;
        if (Online) { NetClient.Instance.Send(new UseDoor(tile.X, tile.Y)); return; }
        LocalHouses.TryGetValue(h.Name, out var access);
        var why = Doors.CanOpen(h, access, p.DisplayName, p.Tile.X, p.Tile.Y, p.Floor);
        if (why is not null) { GameLog.Post(why, GameLog.Warning); return; }
        // Now is in seconds, so this keeps the door open four seconds; CloseDoors still waits
        // while the tile is occupied.
        _openDoors[Key(tile, p.Floor)] = Now + 4; // closes again after a few seconds, once nobody stands in it
    }

    /// Makes a house private, for testing.
    public void MakePrivateForTest(string houseName)
    {
        var i = Map.Houses.FindIndex(h => h.Name == houseName);
        if (i < 0) return;
        var h = Map.Houses[i];
        var shut = h with { Private = true };
        Map.Houses[i] = shut;
        // The old record finds the built node; a house not built on the viewed floor only changes
        // in the map.
        if (_main.Houses.Remove(h, out var node)) { node.QueueFree(); BuildHouse(shut); }
    }

    private void CloseDoors()
    {
        if (Online || _openDoors.Count == 0) return; // online the server owns the doors
        // The entries are copied first because expired ones are removed inside the loop.
        foreach (var (key, until) in _openDoors.ToList())
            if (Now >= until && !_occupied.ContainsKey(key)) _openDoors.Remove(key);
    }

    /// <summary>
    /// Frees the tile whoever holds it.
    /// </summary>
    public void Release(Vector2I tile, int floor) => _occupied.Remove(Key(tile, floor));

    public bool IsOccupiedBy(Vector2I tile, int floor, Creature who) =>
        _occupied.TryGetValue(Key(tile, floor), out var c) && c == who;

    /// First step from <paramref name="from"/> toward <paramref name="to"/>, going around furniture.
    public Direction? NextStep(Vector2I from, Vector2I to, int floor = 0, int maxDistance = 14) =>
        Map.NextStep(from.X, from.Y, to.X, to.Y, (x, y) =>
            !_occupied.ContainsKey(new Vector3I(x, y, floor)), maxDistance, floor) is { } d ? (Direction?)d : null;

    public List<Direction> FindPath(Vector2I from, Vector2I to, int floor = 0, bool beside = false, int maxNodes = 15000) =>
        Map.FindPath(from.X, from.Y, to.X, to.Y, (x, y) =>
        {
            // Other people only block the first few steps: farther ones will have moved
            // on by the time they are reached. An occupied goal stays blocked.
            if (_occupied.ContainsKey(new Vector3I(x, y, floor)))
                return Mathf.Max(Mathf.Abs(x - from.X), Mathf.Abs(y - from.Y)) > 4 && (x != to.X || y != to.Y);
            return true;
        }, maxNodes, floor, beside)?.Select(d => (Direction)d).ToList();

    /// The closest walkable tile to <paramref name="tile"/>.
    public Vector2I FreeNear(Vector2I tile, int floor = 0)
    {
        // Occupied tiles do not count, since the test is IsWalkable, not IsFloor.
        var (x, y) = Map.FreeNear(tile.X, tile.Y, (cx, cy) => IsWalkable(new Vector2I(cx, cy), floor), floor);
        return new Vector2I(x, y);
    }

    /// The editor hands over a new map: replace and rebuild.
    public void ReplaceMap(WorldMap map)
    {
        Map = map;
        _stairKinds = null; // it reads the old map's props until asked again
        StartMechanisms();
        RebuildAll();
    }

    /// Forget the stair kinds read from the map, so they are read again when next asked.
    public void ResetStairCache() => _stairKinds = null;

    /// The editor's strokes: hand the event on as the mouse would, and wait the frame that takes it.
    public async Task ReceivedInput(InputEvent e)
    {
        Input.ParseInputEvent(e);
        // Returns only after the frame that handles the event has started.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// Throw away every streamed chunk so the next frame rebuilds them. The editor
    /// calls this after a bulk change.
    public void RebuildAll()
    {
        foreach (var l in _layers.Values) { l.Root.QueueFree(); l.HouseRoot.QueueFree(); }
        _layers.Clear();
        _minimaps.Clear();
        _belowShade?.QueueFree();
        _belowShade = null;
        // With every layer gone, the next streaming pass builds the whole view instead of just
        // what entered it.
        _streamAll = true;
        ShowFloors();
    }

    /// Shows the floor the player stands on, the ones underneath and the ones above,
    /// and hides the rest of the levels.
    private void ShowFloors()
    {
        _below.Clear();
        _above.Clear();
        _main = Layer(ViewFloor);
        // Outside the editor, viewing floor 5 shows floors 4, 3 and 2; the editor shows one floor
        // below, and only with ShowBelowInEditor. Floor 0 and below never show lower storeys, and
        // levels the map lacks are skipped.
        if (ViewFloor > 0 && (!EditorMode || ShowBelowInEditor))
            for (var f = ViewFloor - 1; f >= Mathf.Max(0, ViewFloor - (EditorMode ? 1 : FloorsBelow)); f--)
                if (Map.HasLevel(f)) _below.Add(Layer(f));
        // Up to three storeys above stay in the list even when Covered hides them, so they stay
        // built for a quick reveal.
        if (!EditorMode && ViewFloor >= 0)
            for (var f = ViewFloor + 1; f <= ViewFloor + 3; f++)
                if (Map.HasLevel(f)) _above.Add(Layer(f));

        _aboveHidden = Covered();

        foreach (var layer in _layers.Values)
        {
            var show = layer == _main || _below.Contains(layer) ||
                       (_above.Contains(layer) && !_aboveHidden);
            // Each layer is lowered by its distance from the viewed floor: viewing floor 2, floor
            // 0 sits 9 units down and floor 3 sits 4.5 up.
            layer.Root.Position = layer.HouseRoot.Position =
                Vector3.Down * StoreyHeight * (ViewFloor - layer.Floor);
            layer.Root.Visible = layer.HouseRoot.Visible = show;
            // Hidden houses stop processing so their scripts do not run off screen.
            layer.HouseRoot.ProcessMode = show ? ProcessModeEnum.Inherit : ProcessModeEnum.Disabled;
            // The stamp marks how recently a layer was shown; eviction frees the oldest first.
            if (show) layer.LastUsed = ++_layerClock;
        }

        // Hidden layers are freed oldest first until at most KeptLayers (7) remain; with 10
        // layers, 3 go, and with 7 or fewer, Take gets a count of zero or less and frees nothing.
        // The editor frees every hidden layer. ToList is needed because ForgetLayer removes from
        // _layers.
        foreach (var layer in _layers.Values.Where(l => !l.Root.Visible).OrderBy(l => l.LastUsed)
                     .Take(EditorMode ? _layers.Count : _layers.Count - KeptLayers).ToList())
            ForgetLayer(layer);

        // RebuildAll frees the shade and sets it to null, so it is made again here on demand.
        _belowShade ??= MakeBelowShade();
        _belowShade.Visible = _below.Count > 0;

        BuildMinimap();
        // Makes UpdateStreaming build the chunks in view this call, not a few per frame.
        _urgent = true;
        UpdateStreaming();
    }

    private FloorLayer Layer(int floor)
    {
        if (_layers.TryGetValue(floor, out var have)) return have;
        var l = new FloorLayer { Floor = floor };
        l.Root = new Node3D { Name = $"Planta{floor}", Visible = false };
        l.HouseRoot = new Node3D { Name = $"Casas{floor}", Visible = false, ProcessMode = ProcessModeEnum.Disabled };
        // A shallow copy, so one floor's shader settings do not reach the shared _terrain or the
        // other floors, while the textures stay shared.
        l.Terrain = (ShaderMaterial)_terrain.Duplicate(false);
        l.LastUsed = ++_layerClock;
        if (floor < 0) MakeUnderground(l.Terrain);
        if (floor > 0)
        {
            l.Terrain.SetShaderParameter("edge_noise", 0f);
            l.Terrain.SetShaderParameter("pave_wobble", 0f);
            l.Terrain.SetShaderParameter("shore_band", false);
        }
        AddChild(l.Root);
        AddChild(l.HouseRoot);
        IndexContent(floor, l.Content);
        l.GroundTex = GroundTexture(floor, l.Terrain);
        // Cached by floor: later calls for the same floor get this layer back until it is
        // forgotten.
        return _layers[floor] = l;
    }

    /// Retunes the terrain for an underground floor.
    private static void MakeUnderground(ShaderMaterial terrain)
    {
        string t(string v, string kind) =>
            $"{FabDungeon}T_ENV_MOD_Floor_01_{v}_{kind}.png";
        if (!Stylized) return; // placeholder textures have nowhere to hang
        terrain.SetShaderParameter("dungeon", true);
        terrain.SetShaderParameter("shore_band", false);
        terrain.SetShaderParameter("dungeon_albedo", GD.Load<Texture2D>(t("v1", "BC")));
        terrain.SetShaderParameter("dungeon_normal", GD.Load<Texture2D>(t("v1", "N")));
        terrain.SetShaderParameter("dungeon_crack_albedo", GD.Load<Texture2D>(t("v2", "BC")));
        terrain.SetShaderParameter("dungeon_crack_normal", GD.Load<Texture2D>(t("v2", "N")));
        terrain.SetShaderParameter("dungeon_moss_albedo", GD.Load<Texture2D>(t("v3", "BC")));
        terrain.SetShaderParameter("dungeon_moss_normal", GD.Load<Texture2D>(t("v3", "N")));
        terrain.SetShaderParameter("dungeon_tint", new Vector3(0.85f, 0.87f, 0.9f));
        terrain.SetShaderParameter("cave_albedo", GD.Load<Texture2D>(
            "res://assets/fab/fantastic_nature/models/T_ENV_stone_02_BC.png"));
        terrain.SetShaderParameter("cave_normal", GD.Load<Texture2D>(
            "res://assets/fab/fantastic_nature/models/T_ENV_stone_N.png"));
        // Every layer darkened for underground light; paving gets its own stone tone.
        var tints = new Vector3[8];
        for (var i = 0; i < TerrainLayers.Length; i++)
        {
            var c = TerrainLayers[i].Tint;
            // Grass (0.62, 0.85, 0.45) darkens to about (0.341, 0.476, 0.27); blue is kept a
            // little more for a cooler tone.
            tints[i] = new Vector3(c.R * 0.55f, c.G * 0.56f, c.B * 0.6f);
        }
        // Terrain values count from 1, hence the -1 for the paving slot.
        tints[TerrainValue(Ground.Pave) - 1] = new Vector3(0.52f, 0.45f, 0.38f);
        terrain.SetShaderParameter("tints", tints);
    }

    private void ForgetLayer(FloorLayer layer)
    {
        layer.Root.QueueFree();
        layer.HouseRoot.QueueFree();
        _layers.Remove(layer.Floor);
    }

    /// The darkened floor under the lit levels, there to hide whatever is underneath.
    private MeshInstance3D MakeBelowShade()
    {
        var shade = new MeshInstance3D
        {
            Mesh = new PlaneMesh { Size = new Vector2(Map.Width + 200, Map.Height + 200) },
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.02f, 0.03f, 0.05f, 0.55f),
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            },
            Position = new Vector3(Map.Width / 2f, -0.4f, Map.Height / 2f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(shade);
        return shade;
    }

    /// Whether the tile on the storey above has neither floor nor deck.
    private bool CoveredAbove(int x, int y, int level) =>
        Map.GroundAt(x, y, level + 1) is not (Ground.Floor or Ground.Deck);

    /// Slides a prop one tile. On the floor you are on it slides on screen.
    public void MoveProp(Vector2I from, int floor, Vector2I to)
    {
        var prop = Push.MovableAt(Map, from.X, from.Y, floor);
        if (prop is null) return;
        var moved = Push.MoveProp(Map, prop, to.X, to.Y);
        Sfx.Play("push", GameConfig.TileToWorld(from));
        // On a floor not on screen there is nothing to animate: the prop is redrawn at its new
        // place at once.
        if (floor != ViewFloor) { RedrawChunks(floor, from, to); return; }
        _sliding = moved; // the redraw must not print it at rest on the way
        RedrawChunks(from, to);
        var node = ModelLibrary.CreateNode(ModelLibrary.PathFor(prop.Kit, prop.Model), GameConfig.TileToWorld(from), prop.Scale, prop.Rot);
        AddChild(node);
        var tw = node.CreateTween();
        tw.TweenProperty(node, "position", GameConfig.TileToWorld(to), 0.3f).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
        tw.TweenCallback(Callable.From(() =>
        {
            // Clears the mark only if no later slide has replaced it, so an earlier tween ending
            // cannot reveal a prop still moving.
            if (_sliding == moved) _sliding = null;
            RedrawChunks(to); node.QueueFree();
        }));
        Sfx.Play("door_close", node.Position);
    }

    public MechanismSystem Mechanisms { get; private set; }

    /// (Re)builds the level behaviours over everything the designer placed: levers,
    /// crates on plates, and the rest once added.
    private void StartMechanisms()
    {
        Mechanisms = new MechanismSystem(Map);
        if (!EditorMode) Furniture.Fill(Map);
        // Each StartMechanisms makes a new system, so this handler belongs to the current map
        // alone.
        Mechanisms.Changed += (mech, on) =>
        {
            if (_main is null) return;
            var dug = false;
            // Every level a change touched, plus the mechanism's own level even if it changed
            // nothing there.
            foreach (var level in mech.Changes.Select(c => c.Level).Append(mech.Level).Distinct())
            {
                var tiles = mech.Changes.Where(c => c.Level == level)
                    .Select(c => new Vector2I(c.X, c.Y)).ToList();
                // Remove is true only for a minimap already cached, so the minimap is redrawn only
                // when the viewed floor's copy was dropped.
                if (tiles.Count > 0 && _minimaps.Remove(level)) dug |= level == ViewFloor;
                // The mechanism's own tile is redrawn too, so its changed look shows.
                if (mech.Level == level) tiles.Add(new Vector2I(mech.X, mech.Y));
                // A mechanism that moved a GROUND tile - a block sinking to reveal the floor
                // under it - re-deals the terrain texture: without this the revealed floor
                // showed the void until something else rebuilt the texture.
                if (mech.Changes.Any(c => c.Level == level && c.Ground is not null)) UpdateGroundTexture(level);
                RedrawChunks(level, tiles.ToArray());
            }
            if (dug) BuildMinimap();
            // The lever sound plays only for a "use" trigger and only to a player on that level.
            if (mech.Trigger == "use" && GetTree().GetFirstNodeInGroup("player") is Player who
                && who.Floor == mech.Level)
                Sfx.Play("lever", GameConfig.TileToWorld(new Vector2I(mech.X, mech.Y)));
        };
    }

    /// Rebuilds the listed tiles' chunks on the storey on screen. Other storeys are
    /// rebuilt when climbed to.
    private void RedrawChunks(params Vector2I[] tiles) => RedrawChunks(ViewFloor, tiles);

    private void RedrawChunks(int floor, params Vector2I[] tiles)
    {
        if (!_layers.TryGetValue(floor, out var layer)) return; // streamed again when climbed to
        // The content index is refreshed before any chunk is rebuilt from it.
        IndexContent(floor, layer.Content);
        // Tile (33, 7) falls in chunk (2, 0); Distinct rebuilds a chunk once however many of its
        // tiles moved.
        foreach (var chunk in tiles.Select(t => t / ChunkSize).Distinct())
        {
            // Only chunks already built are rebuilt; the rest wait for streaming.
            if (layer.Chunks.Remove(chunk, out var node)) { node.QueueFree(); BuildChunk(chunk, layer, false); }
        }
    }

    /// Rebuilds exactly the chunks overlapping <paramref name="area"/> (a building edit).
    public void RebuildArea(Rect2I area)
    {
        IndexContent();
        UpdateGroundTexture();
        var from = area.Position / ChunkSize;
        // End is exclusive, hence the -1: an area at (10, 10) sized 20×6 ends at tile (29, 15) and
        // covers chunks (0, 0) to (1, 0). An empty area at (16, 16) gives `to` (0, 0), below
        // `from`, so no chunk is rebuilt.
        var to = (area.End - Vector2I.One) / ChunkSize;
        for (var z = from.Y; z <= to.Y; z++)
            for (var x = from.X; x <= to.X; x++)
            {
                var c = new Vector2I(x, z);
                // Only the viewed floor's chunks are rebuilt here.
                if (_main.Chunks.Remove(c, out var node)) { node.QueueFree(); BuildChunk(c); }
            }
        // The cached minimap is dropped so BuildMinimap draws it afresh.
        _minimaps.Remove(ViewFloor);
        BuildMinimap();
    }
}
