/*
 * Builds a house in the 3D world from a tile rectangle: a floor plane, perimeter walls, corner
 * pieces, a roof and, if a leaf model loads, a hinged door. Build picks one of two paths. The
 * default path lays scaled wall meshes through Side and Run into an InstanceBatch and adds a prism
 * gable roof. The path for Style starting with "quat" lays modular kit bays per floor and
 * assembles tiled roof parts. Both collect the batch's new geometry into _walls, so Build must run
 * before _Process, which each frame swings the door and fades walls and roof depending on where
 * the player stands.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace JuegoMmo;

public partial class House : Node3D
{
    public string HouseName = "Casa";
    /// <summary>
    /// Shrinks Area by one tile on every side to get the tiles inside the wall ring: Area at (2,3)
    /// with size (6,5) gives an interior at (3,4) with size (4,3).
    /// </summary>
    public Rect2I Interior => new(Area.Position + Vector2I.One, Area.Size - Vector2I.One * 2);
    public Rect2I Area;            // tiles exteriores, ocupa [pos, pos+size]
    public Vector2I Door;          // celda bajo la puerta
    public bool PrivateDoor;       // solo abren los miembros del gremio dueño
    public int Floor;              // en qué planta vive el portal y el interior
    public float WallHeight = 2.2f;
    public Color RoofTint = Colors.White;   // casa del jugador: tejado con su color
    public string Style = "";               // "" legado, tripo..., o quat (paquete Quaternius)
    public string Roof = "";                // quat: Red | Blue | Green

    private const string DoorWall = "res://assets/props/tripo/house_wall_door.glb";
    private const string WindowWall = "res://assets/props/tripo/house_wall_window.glb";
    private const string Pillar = "res://assets/props/tripo/house_pillar.glb";
    private const string DoorLeaf = "res://assets/props/tripo/house_door.glb";
    private const float DoorGap = 1f;
    private const float LintelHeight = 0.5f;
    private const float Thickness = 0.34f;
    private const string QuatKit = "res://assets/quaternius/medieval_village/";
    private const float QuatWallHeight = 3.12f;

    /// <summary>
    /// Bounding sizes of the three models; Piece divides each target size by these to get the
    /// scale.
    /// </summary>
    private static readonly Vector3 DoorSize = new(1.0f, 0.519f, 0.278f), WindowSize = new(1.0f, 0.993f, 0.417f), PillarSize = new(0.407f, 1f, 0.397f);

    private float _roofAlpha = 1f;
    private readonly List<GeometryInstance3D> _walls = new();
    private readonly List<GeometryInstance3D> _roofParts = new();   // piezas Quaternius del tejado
    /// <summary>
    /// Static cache shared by every house, so each (original material, roof colour) pair is
    /// duplicated only once.
    /// </summary>
    private static readonly Dictionary<(Material, string), Material> RoofTints = new();

    public void Build(World world)
    {
        _world = world;
        // This overrides the field initializer, and BuildQuat overwrites it again.
        WallHeight = 2.6f;
        var floorMat = World.HouseFloorMaterial();
        // _roofMat is set before the quat branch, so _Process can touch it on either path.
        _roofMat = World.RoofMaterial();
        _roofMat.AlbedoColor = RoofTint;

        var floor = new MeshInstance3D { Mesh = new PlaneMesh { Size = Area.Size } };
        floor.MaterialOverride = floorMat;
        floor.Position = new Vector3(Area.Position.X + Area.Size.X / 2f, 0.01f, Area.Position.Y + Area.Size.Y / 2f);
        AddChild(floor);

        // The quat path returns here, so the pillars and prism roof below are never built for it.
        if (Style.StartsWith("quat")) { BuildQuat(); return; }   // paquete modular Quaternius

        var batch = new InstanceBatch();
        // The inset is half of Thickness (0.34), so each wall's outer face lines up with the
        // rectangle edge.
        const float t = 0.17f;
        float x0 = Area.Position.X, x1 = Area.End.X, z0 = Area.Position.Y, z1 = Area.End.Y;
        // A wall gets a door only when Door lies on its edge, and the offset is the door cell's
        // centre measured along the wall: x0=2 and Door.X=4 give 2.5. Area.End is exclusive, which
        // is why the far edges compare against End - 1.
        Side(batch, new(x0, 0, z0 + t), Vector3.Right, x1 - x0, 180, Door.Y == Area.Position.Y ? Door.X + 0.5f - x0 : (float?)null);
        Side(batch, new(x0, 0, z1 - t), Vector3.Right, x1 - x0, 0, Door.Y == Area.End.Y - 1 ? Door.X + 0.5f - x0 : (float?)null);
        Side(batch, new(x0 + t, 0, z0), Vector3.Back, z1 - z0, -90, Door.X == Area.Position.X ? Door.Y + 0.5f - z0 : (float?)null);
        Side(batch, new(x1 - t, 0, z0), Vector3.Back, z1 - z0, 90, Door.X == Area.End.X - 1 ? Door.Y + 0.5f - z0 : (float?)null);
        // One pillar per inset corner, 0.3 taller than the walls.
        foreach (var p in new[] { new Vector3(x0 + t, 0, z0 + t), new Vector3(x1 - t, 0, z0 + t), new Vector3(x0 + t, 0, z1 - t), new Vector3(x1 - t, 0, z1 - t) })
            batch.Add(Pillar, Piece(p, 0, new(0.6f, WallHeight + 0.3f, 0.6f), PillarSize));
        // Children added by batch.Build come after this index, so only wall and pillar instances
        // end up in _walls; the floor was added earlier.
        int firstInst = GetChildCount();
        batch.Build(this);
        for (int i = firstInst; i < GetChildCount(); i++)
            if (GetChild(i) is GeometryInstance3D gi) _walls.Add(gi);

        // Tejado a dos aguas
        bool wideX = Area.Size.X > Area.Size.Y;
        // The ridge runs along the longer side. The roof height is 22% of the short span, clamped
        // to 0.9–1.5 (span 6 gives 1.32, span 3 is raised to 0.9), and there is a 0.3 overhang on
        // each side.
        float span = wideX ? Area.Size.Y : Area.Size.X;
        float ridgeLen = wideX ? Area.Size.X : Area.Size.Y;
        var roofSize = new Vector3(span + 0.6f, Mathf.Clamp(span * 0.22f, 0.9f, 1.5f), ridgeLen + 0.6f);
        // The prism's base sits 0.15 above the wall tops.
        var pos = new Vector3(Area.Position.X + Area.Size.X / 2f, WallHeight + 0.15f + roofSize.Y / 2f, Area.Position.Y + Area.Size.Y / 2f);
        var roofMesh = new MeshInstance3D { Mesh = new PrismMesh { Size = roofSize } };
        roofMesh.MaterialOverride = _roofMat;
        roofMesh.Position = pos;
        // PrismMesh extrudes along Z, so a house wider in X turns 90° to put the ridge along X.
        roofMesh.RotationDegrees = wideX ? new Vector3(0, 90, 0) : Vector3.Zero;
        AddChild(roofMesh);
    }

    /// Una pared del perímetro dividida en tramos; en el tramo de la puerta va dintel y hoja animada si existe el modelo, o la pieza de pared con puerta.
    private void Side(InstanceBatch batch, Vector3 start, Vector3 along, float length, float rotDeg, float? door)
    {
        // Leaves 0.3 clear at each end of the wall for the corner pillars.
        const float cornerGap = 0.3f;
        float from = cornerGap, to = length - cornerGap;
        if (door != null)
        {
            if (ResourceLoader.Exists(DoorLeaf))
            {
                // The wall runs stop 0.5 either side of the door centre, leaving a gap of DoorGap.
                // A window piece squashed to LintelHeight bridges the top of the gap, and the leaf
                // fills the gap below it.
                float d = door.Value;
                Run(batch, start, along, from, d - 0.5f, rotDeg);
                Run(batch, start, along, d + 0.5f, to, rotDeg);
                var lintel = start + along * d + Vector3.Up * (WallHeight - LintelHeight);
                batch.Add(WindowWall, Piece(lintel, rotDeg, new(DoorGap, LintelHeight, Thickness), WindowSize));
                AddDoorLeaf(start + along * (d - 0.5f + 0.04f), along, 0.92f, WallHeight - LintelHeight);
            }
            else
            {
                // The door piece's width is the usable length clamped to 1.2–3.4, and its centre
                // is clamped so the piece fits. For length 8 (from 0.3 to 7.7) with the door at
                // 0.5, dw is 3.4 and dc is 2.0, so the left run is empty and skipped and the right
                // run covers 3.7–7.7.
                float dw = Mathf.Clamp(to - from, 1.2f, 3.4f);
                float dc = Mathf.Clamp(door.Value, from + dw / 2f, to - dw / 2f);
                batch.Add(DoorWall, Piece(start + along * dc, rotDeg, new(dw, WallHeight, Thickness), DoorSize));
                Run(batch, start, along, from, dc - dw / 2f, rotDeg);
                Run(batch, start, along, dc + dw / 2f, to, rotDeg);
            }
        }
        else Run(batch, start, along, from, to, rotDeg);
    }

    /// La hoja de la puerta, con su pivote en el marco: gira al abrir.
    private void AddDoorLeaf(Vector3 hinge, Vector3 along, float width, float height, string leaf = DoorLeaf)
    {
        var mesh = GD.Load<PackedScene>(leaf).Instantiate<Node3D>();
        // Measures the model to find its thinnest axis. The rotations below turn that axis onto Z,
        // so the later scale treats Z as thickness.
        var sz0 = Items.ItemVisuals.Bounds(mesh, Transform3D.Identity).Size;   // detecta el eje grueso (delgado) del modelo
        var flip = new Node3D();
        if (sz0.X <= sz0.Y && sz0.X <= sz0.Z) flip.Rotation = new Vector3(0, Mathf.Pi / 2f, 0);   // grueso en X -> eje Z
        else if (sz0.Y <= sz0.X && sz0.Y <= sz0.Z) flip.Rotation = new Vector3(Mathf.Pi / 2f, 0, 0); // grueso en Y -> eje Z
        flip.AddChild(mesh);
        var scaler = new Node3D();
        scaler.AddChild(flip);
        var b = Items.ItemVisuals.Bounds(flip, flip.Transform);
        // Scales the leaf to width × height × 0.14 thick; the Max keeps a flat model from dividing
        // by zero.
        scaler.Scale = new Vector3(width / b.Size.X, height / b.Size.Y, 0.14f / Mathf.Max(b.Size.Z, 0.001f));
        b = Items.ItemVisuals.Bounds(scaler, scaler.Transform);
        // Moves the leaf's min X/Y corner to the origin, so the hinge sits at the frame edge and
        // the leaf swings around it.
        scaler.Position = new Vector3(-b.Position.X, -b.Position.Y, -b.GetCenter().Z);   // pivote en el marco, centrado en el grosor
        // Points local X along the wall: Right gives yaw 0 and Back gives -π/2. _Process subtracts
        // up to π/2 from this to open the leaf.
        _doorYaw = Mathf.Atan2(-along.Z, along.X);
        _doorPivot = new Node3D { Position = hinge, Rotation = new Vector3(0, _doorYaw, 0) };
        _doorPivot.AddChild(scaler);
        AddChild(_doorPivot);
    }

    /// Tramos de muro de ~2.4m, todos con ventana.
    private void Run(InstanceBatch batch, Vector3 start, Vector3 along, float from, float to, float rotDeg)
    {
        float len = to - from;
        if (len < 0.3f) return;
        // Splits the run into pieces of about 2.4: a length of 5.4 rounds to 2 pieces of 2.7,
        // centred at from+1.35 and from+4.05. Runs shorter than 0.3 produce nothing.
        int parts = Mathf.Max(1, Mathf.RoundToInt(len / 2.4f));
        float piece = len / parts;
        for (int i = 0; i < parts; i++)
        {
            var p = start + along * (from + piece * (i + 0.5f));
            batch.Add(WindowWall, Piece(p, rotDeg, new(piece, WallHeight, Thickness), WindowSize));
        }
    }

    /// Modelo del paquete Quaternius (la altura de la planta es ~3.1).
    private static string Q(string model) => QuatKit + model + ".gltf";

    /// Casa del paquete Quaternius: una o dos plantas de muros modulares con ventanas y puerta arqueada,
    /// ángulos de madera y cubierta de tejas; la variante baja no lleva cubierta.
    private void BuildQuat()
    {
        // Style suffixes set the layout: "quat_ladrillo_2" gives 2 floors (WallHeight 6.24) with
        // base "quat_ladrillo". "_bajo" keeps one floor stretched to 4.5 high and later skips the
        // roof.
        int floors = Style.EndsWith("_2") ? 2 : 1;
        bool low = Style.EndsWith("_bajo");
        float yScale = low ? 4.5f / QuatWallHeight : 1f;
        WallHeight = QuatWallHeight * floors * yScale;
        string Base = Style.Replace("_2", "").Replace("_bajo", "");
        // Any unmatched base falls back to the plain plaster set.
        var (plain, window, door) = Base switch
        {
            "quat_ladrillo" => ("Wall_UnevenBrick_Straight", "Wall_UnevenBrick_Window_Wide_Flat", "Wall_UnevenBrick_Door_Round"),
            "quat_entramado" => ("Wall_Plaster_WoodGrid", "Wall_Plaster_Window_Wide_Round", "Wall_Plaster_Door_Round"),
            _ => ("Wall_Plaster_Straight", "Wall_Plaster_Window_Thin_Round", "Wall_Plaster_Door_Round"),
        };
        var batch = new InstanceBatch();
        float x0 = Area.Position.X, x1 = Area.End.X, z0 = Area.Position.Y, z1 = Area.End.Y;
        // The local functions capture side and lift: lift raises bays to the current floor, and
        // side shifts the window pattern.
        int side = 0;
        float lift = 0;
        void bay(string model, Vector3 at, float rot, float stretch)
        {
            // Rotates each bay about Y and stretches it by piece/2 in X, so a 2-unit piece keeps
            // its native width; yScale stretches it in height.
            batch.Add(Q(model), new Transform3D(new Basis(Vector3.Up, Mathf.DegToRad(rot)) * Basis.FromScale(new Vector3(stretch, yScale, 1)),
                                                at + Vector3.Up * lift));
        }
        void wall(Vector3 start, Vector3 along, float length, float rot, float? doorAt)
        {
            side++;
            var runs = new List<(float, float)>();
            if (lift > 0) doorAt = null;                 // las puertas y su animación solo en la planta baja
            if (doorAt != null)
            {
                float d = doorAt.Value;
                bay(door, start + along * d, rot, 1f);
                // The door bay takes 1 unit on each side of d. The runs below exclude that span,
                // and the kit's leaf hangs 0.52 left of centre.
                AddDoorLeaf(start + along * (d - 0.52f) + new Vector3(0, 0, 0), along, 1.04f, 2.05f, Q("Door_1_Round"));
                runs.Add((0, d - 1f)); runs.Add((d + 1f, length));
            }
            else runs.Add((0, length));
            foreach (var (from, to0) in runs)
            {
                float len = to0 - from;
                if (len < 0.4f) continue;
                // Rounds to pieces of about 2 units. Windows go only on bays where (i + side) is
                // odd and the piece is at least 1.6 long, so they alternate along a wall, between
                // walls and between floors.
                int parts = Mathf.Max(1, Mathf.RoundToInt(len / 2f));
                float piece = len / parts;
                for (int i = 0; i < parts; i++)
                    bay((i + side) % 2 == 1 && piece >= 1.6f ? window : plain, start + along * (from + piece * (i + 0.5f)), rot, piece / 2f);
            }
        }
        for (int f = 0; f < floors; f++)
        {
            lift = f * QuatWallHeight;
            // Each wall call increments side first, so on floor 0 the first bay of the first wall
            // gets a window.
            side = f;
            wall(new(x0, 0, z0), Vector3.Right, x1 - x0, 180, Door.Y == Area.Position.Y ? Door.X + 0.5f - x0 : null);
            wall(new(x0, 0, z1), Vector3.Right, x1 - x0, 0, Door.Y == Area.End.Y - 1 ? Door.X + 0.5f - x0 : null);
            wall(new(x0, 0, z0), Vector3.Back, z1 - z0, 270, Door.X == Area.Position.X ? Door.Y + 0.5f - z0 : null);
            wall(new(x1, 0, z0), Vector3.Back, z1 - z0, 90, Door.X == Area.End.X - 1 ? Door.Y + 0.5f - z0 : null);
        }
        lift = 0;
        // Kit corners sit on the exact rectangle corners and are scaled up to the full WallHeight.
        foreach (var c in new[] { new Vector3(x0, 0, z0), new Vector3(x1, 0, z0), new Vector3(x0, 0, z1), new Vector3(x1, 0, z1) })
            batch.Add(Q("Corner_Exterior_Wood"), new Transform3D(Basis.FromScale(new Vector3(1.2f, WallHeight / 3f, 1.2f)), c));   // ángulos de madera
        int firstInst = GetChildCount();
        batch.Build(this);
        for (int i = firstInst; i < GetChildCount(); i++)
            if (GetChild(i) is GeometryInstance3D gi) _walls.Add(gi);

        // Low houses stop here with no roof.
        if (low) return;

        bool wideX = Area.Size.X > Area.Size.Y;
        float span = wideX ? Area.Size.Y : Area.Size.X, length = wideX ? Area.Size.X : Area.Size.Y;
        // Cubierta: columnas a lo largo de la cumbrera, filas en cada vertiente; pasos de 2 para casas medianas y grandes
        int cols = span <= 5 ? 4 : span <= 7 ? 6 : 8;
        int[] rowOptions = cols == 4 ? new[] { 4, 6, 8 } : cols == 6 ? new[] { 4, 6, 8, 10, 12, 14 } : new[] { 8, 10, 12, 14 };
        int rows = rowOptions.OrderBy(v => Mathf.Abs(v - length)).First();
        float rot = wideX ? 90 : 0;
        var roofBase = new Vector3((x0 + x1) / 2f, WallHeight, (z0 + z1) / 2f);   // la cubierta se apoya en los muros
        var flip = new Basis(Vector3.Up, Mathf.DegToRad(rot));
        AddRoofPart(Q($"Roof_RoundTiles_{cols}x{rows}"),
            new Transform3D(flip * Basis.FromScale(new Vector3(span / cols, 1, length / rows)), roofBase));
        var along = wideX ? Vector3.Right : Vector3.Back;
        // Gable ends go at both ends of the ridge, with the second turned 180° to face outward.
        AddRoofPart(Q($"Roof_Front_Brick{cols}"),
            new Transform3D(new Basis(Vector3.Up, Mathf.DegToRad(rot)) * Basis.FromScale(new Vector3(span / cols, 1, 1)), roofBase + along * length / 2f));
        AddRoofPart(Q($"Roof_Front_Brick{cols}"),
            new Transform3D(new Basis(Vector3.Up, Mathf.DegToRad(rot + 180)) * Basis.FromScale(new Vector3(span / cols, 1, 1)), roofBase - along * length / 2f));
    }

    private void AddRoofPart(string path, Transform3D at)
    {
        // A missing model is skipped silently, so the roof can end up partial. Every geometry
        // instance under a loaded part is faded by _Process.
        if (!ResourceLoader.Exists(path)) return;
        var n = GD.Load<PackedScene>(path).Instantiate<Node3D>();
        n.Transform = at;
        AddChild(n);
        foreach (var gi in n.FindChildren("*", "GeometryInstance3D", true, false).Cast<GeometryInstance3D>())
        {
            _roofParts.Add(gi);
            if (Roof != "" && gi is MeshInstance3D mi) TintRoof(mi);
        }
    }

    /// Recoloca la cubierta de tejas: cambia su albedo por el del color — no todas las casas llevan el mismo.
    private void TintRoof(MeshInstance3D mi)
    {
        // Only surfaces whose albedo texture path contains T_RoundTiles get the coloured texture.
        // The override is set per surface, so the shared mesh keeps its original materials.
        string tex = "res://assets/quaternius/medieval_village/T_RoundTiles_BaseColor_" + Roof + ".png";
        if (mi.Mesh == null || !ResourceLoader.Exists(tex)) return;
        for (int i = 0; i < mi.Mesh.GetSurfaceCount(); i++)
            if (mi.Mesh.SurfaceGetMaterial(i) is BaseMaterial3D m && m.AlbedoTexture?.ResourcePath.Contains("T_RoundTiles") == true)
            {
                if (!RoofTints.TryGetValue((m, Roof), out var tinted))
                {
                    var custom = (BaseMaterial3D)m.Duplicate();          // comparte el material original pero no se le puede tocar la textura
                    custom.AlbedoTexture = GD.Load<Texture2D>(tex);
                    RoofTints[(m, Roof)] = tinted = custom;
                }
                mi.SetSurfaceOverrideMaterial(i, tinted);
            }
    }

    /// <summary>
    /// Scale is target size over model size, with X widened by 1.12. A 2.7 piece over WindowSize.X
    /// 1.0 gives an X scale of 3.024.
    /// </summary>
    private static Transform3D Piece(Vector3 pos, float rotDeg, Vector3 size, Vector3 modelSize) =>
        new(new Basis(Vector3.Up, Mathf.DegToRad(rotDeg)) * Basis.FromScale(size * new Vector3(1.12f, 1, 1) / modelSize), pos);   // malla ~12% corta

    private float _wallFade;
    private Node3D _doorPivot;
    private float _doorYaw, _doorOpen;   // puerta de la casa: la abre (suave) cuando alguien se acerca, con su sonido
    private StandardMaterial3D _roofMat;
    private World _world;
    /// <summary>
    /// Static, so it applies to every house at once.
    /// </summary>
    public static bool HideAllRoofs;     // maqueta: las cubiertas casi transparentes, vistas de lejos

    public override void _Process(double delta)
    {
        if (_doorPivot != null)                          // la puerta se abre si la usa quien tiene acceso (dueño/gremio) o si se acerca alguien
        {
            // A private door follows World.IsDoorOpen, while any other door opens when anyone is
            // near its cell on this floor.
            bool open = PrivateDoor ? _world.IsDoorOpen(Door, Floor) : _world.AnyoneNear(Door, Floor);
            // The open sound plays only when the leaf starts from fully closed.
            if (open && _doorOpen == 0) Sfx.Play("door_open", _doorPivot.GlobalPosition);
            float was = _doorOpen;
            // Moves 3 units per second, so a full swing takes about 0.33 s.
            _doorOpen = Mathf.MoveToward(_doorOpen, open ? 1f : 0f, (float)delta * 3f);
            // The close sound plays on the frame the leaf reaches fully closed.
            if (!open && was > 0 && _doorOpen == 0) Sfx.Play("door_close", _doorPivot.GlobalPosition);
            _doorPivot.Rotation = new Vector3(0, _doorYaw - _doorOpen * Mathf.Pi * 0.5f, 0);
        }
        // With no player, both comparisons against the player's floor are false, so only
        // HideAllRoofs can count as inside.
        var player = GetTree().GetFirstNodeInGroup("player") as Player;
        // && binds tighter than ||, so HideAllRoofs alone makes inside true.
        bool inside = HideAllRoofs || player?.Floor == Floor && (Interior.HasPoint(player.Tile) || player.Tile == Door);   // dentro o en la puerta
        bool near = player?.Floor == Floor && Area.Grow(2).HasPoint(player.Tile);
        // Roof opacity targets: 0 inside (0.12 with HideAllRoofs), 0.28 within 2 tiles of Area,
        // and 1 otherwise. Walls become 0.55 transparent when the player is near or inside, unless
        // HideAllRoofs is set.
        float roofAim = inside ? (HideAllRoofs ? 0.12f : 0f) : near ? 0.28f : 1f;      // maqueta: galería vista de lejos
        float wallAim = (near || inside) && !HideAllRoofs ? 0.55f : 0f;
        // Transparency is only rewritten while the wall fade is still changing.
        if (!Mathf.IsEqualApprox(_wallFade, wallAim))
        {
            _wallFade = Mathf.MoveToward(_wallFade, wallAim, (float)delta * 3f);
            foreach (var gi in _walls) gi.Transparency = _wallFade;
        }
        // This return skips only the roof update; the walls were handled above.
        if (Mathf.IsEqualApprox(_roofAlpha, roofAim)) return;
        _roofAlpha = Mathf.MoveToward(_roofAlpha, roofAim, (float)delta * 4f);
        // Under HideAllRoofs the roof jumps straight to its target instead of easing.
        if (HideAllRoofs) _roofAlpha = roofAim;
        foreach (var part in _roofParts) part.Transparency = 1f - _roofAlpha;
        // Alpha blending is switched on only below full opacity, so a settled roof renders opaque.
        _roofMat.Transparency = _roofAlpha < 1f ? BaseMaterial3D.TransparencyEnum.Alpha : BaseMaterial3D.TransparencyEnum.Disabled;
        _roofMat.AlbedoColor = _roofMat.AlbedoColor with { A = _roofAlpha };
        _roofMat.ShadingMode = BaseMaterial3D.ShadingModeEnum.PerPixel;
    }
}
