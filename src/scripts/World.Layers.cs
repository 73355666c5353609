using Godot;
using System.Collections.Generic;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;

namespace JuegoMmo;

/// <summary>
/// Entorno del juego: terreno, agua, árboles, rocas, arbustos, luz, sol y cielo.
/// </summary>
public partial class World : Node3D
{
    // --- Arquitectura por ZONAS ---
    // El mundo se PARTE en zonas iguales; las que no hacen falta se CIERRAN y se reconstruyen al volver.

    private readonly Dictionary<int, FloorLayer> _layers = new();
    private readonly List<FloorLayer> _below = new();
    private readonly List<FloorLayer> _above = new();
    private readonly Dictionary<Ground, StandardMaterial3D> _groundMats = new();
    private readonly Dictionary<Vector3I, double> _openDoors = new();
    public readonly Dictionary<string, HouseAccess> LocalHouses = new();
    /// <summary>
    /// Definitions kept per chunk, separate from the nodes built from them.
    /// </summary>
    private sealed class ChunkContent
    {
        public readonly List<TreeDef> Trees = new();
        public readonly List<PropDef> Props = new();
        public readonly List<LampDef> Lamps = new();
    }
    private sealed class FloorLayer
    {
        public int Floor;
        public Node3D Root;
        public Node3D HouseRoot;                                     // nodo común de las casas de este piso
        public readonly Dictionary<Vector2I, Node3D> Chunks = new();
        /// <summary>
        /// Uses the same chunk keys as Chunks. Export clears Chunks, Houses and Roofs but leaves
        /// this alone.
        /// </summary>
        public readonly Dictionary<Vector2I, ChunkContent> Content = new();
        public ShaderMaterial Terrain;                               // UN solo terreno para TODO el piso
        public ImageTexture GroundTex;                               // la textura del suelo
        public readonly Dictionary<HouseDef, House> Houses = new();
        public readonly Dictionary<RoofDef, TileRoof> Roofs = new();
        public int LastUsed;                                         // para vaciar los menos recientes si falta memoria
    }
    private readonly HashSet<(int floor, Vector2I chunk)> _keep = new();  // zonas (piso y chunk) que NO se cierran
    /// <summary>Casas estáticas de cada zona GUARDADA.</summary>
    private readonly Dictionary<(int floor, Vector2I chunk), List<HouseDef>> _keepHouses = new();
    /// <summary>Tejados estáticos de cada zona guardada.</summary>
    private readonly Dictionary<(int floor, Vector2I chunk), List<RoofDef>> _keepRoofs = new();
    private int _streamRadius = 3;
    private bool _streamAll = true;
    private readonly List<(int floor, Vector2I chunk)> _prewarm = new(); // zonas a generar por adelantado, por orden
    private HashSet<(int, int, int)> _ropeZone = new();

    // --- Sueño de zonas de nadie ---
    private readonly HashSet<(int, int, int)> _lampsOff = new();                         // faroles apagados
    /// <summary>
    /// Uses the same (x, y, floor) key as _lampsOff. An entry can outlive its light when the chunk
    /// is freed, so readers check IsInstanceValid first.
    /// </summary>
    private readonly Dictionary<(int, int, int), OmniLight3D> _lampLights = new();       // luz de cada farol, para encenderlos de golpe
    public bool ShowBelowInEditor = true;                            // por defecto se ven las zonas del piso de abajo
    /// <summary>
    /// The key is (x, y, floor). A pressure plate counts a tile only when a Player stands on it.
    /// </summary>
    private readonly Dictionary<Vector3I, Creature> _occupied = new(); // casillas ocupadas por criaturas
    /// <summary>
    /// UpdateSleepers skips freed creatures but does not remove them.
    /// </summary>
    private readonly List<Creature> _sleepers = new();               // los que dormitan, para despertarlos al volver

    /// <summary>
    /// BuildEnvironment overwrites this with FixedTime when --time= is given.
    /// </summary>
    public float TimeOfDay { get; set; } = 0.4f;

    // --- Iluminación: presupuesto de luces dinámicas ---
    private readonly List<OmniLight3D> _shadowLights = new();

    private readonly Dictionary<int, Image> _minimaps = new();

    /// <summary>
    /// BoxMesh is centred on its origin, so callers pass half the height as Y to rest a box on the
    /// floor. A null basis means no rotation.
    /// </summary>
    internal static ModelLibrary.Part Box(Vector3 size, Vector3 at, Material m, Basis? b = null)
    {
        var box = new BoxMesh { Size = size, Material = m };
        return new ModelLibrary.Part(box, new Transform3D(b ?? Basis.Identity, at));
    }
}
