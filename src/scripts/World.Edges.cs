using System;
using System.Linq;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;
using Godot;

namespace JuegoMmo;

public partial class World : Node3D
{
    /// <summary>True when any tile of the 3x3 block around (x, y) is neither a wall nor a door.</summary>
    private bool TouchesOpen(ReadOnlySpan<Ground> ground, ReadOnlySpan<Obstacle> obstacles, int x, int y)
    {
        // The index math assumes ground holds Map.Width entries per row. An empty span means
        // nothing is open.
        if (ground.IsEmpty)
            return false;
        // The centre tile is checked too. Out-of-bounds neighbours are ignored rather than counted
        // as closed.
        for (int yy = -1; yy <= 1; yy++)
            for (int xx = -1; xx <= 1; xx++)
            {
                var nx = x + xx;
                var ny = y + yy;
                if (!Map.InBounds(nx, ny))
                    continue;
                int index = ny * Map.Width + nx;
                var cell = ground[index];
                // With no obstacle data, only walls count as closed.
                if (cell != Ground.Wall
                    && (obstacles.IsEmpty || obstacles[index] is not (Obstacle.DoorClosed or Obstacle.DoorOpen)))
                    return true;
            }
        return false;
    }

    /// <summary>
    /// The direction a torch on <paramref name="tile"/> faces, or null when it carries none. Levels
    /// with torch tiles from the shared map use those; otherwise each 6x6 zone rolls one of its 36
    /// tiles from a xor-multiply hash of the zone coords and takes the first tile from there on that
    /// can face open street, so every caller gets the same torch tile for a zone.
    /// </summary>
    private Vector2I? WallTorchAt(ReadOnlySpan<Ground> ground, Vector2I tile, int floor)
    {
        // The shared map's torch tiles win; levels without any fall back to the rolled zone picker.
        _placedTorches ??= Map.Torches.GroupBy(t => t.Level)
            .ToDictionary(g => g.Key, g => g.SelectMany(t =>
                Enumerable.Range(0, t.Tiles.Length / 2).Select(i => new Vector2I(t.Tiles[2 * i], t.Tiles[2 * i + 1]))).ToHashSet());
        // A level with placed torches never uses the rolled picker, even for tiles outside its
        // set.
        if (_placedTorches.TryGetValue(floor, out var placed))
            return placed.Contains(tile) ? TorchFacing(ground, tile, floor) : null;
        const int span = WallTorchCell;
        var zone = new Vector2I(tile.X / span, tile.Y / span);
        // The products wrap in unchecked int arithmetic before the cast. With a span of 6, zone
        // (1, 0) hashes to 73856093, and 73856093 % 36 = 5, so the scan starts at tile (11, 0).
        uint hash = (uint)(zone.X * 73856093 ^ zone.Y * 19349663);
        int chosen = (int)(hash % (span * span));
        // The scan wraps through every tile of the zone, and the first wall that can face street
        // becomes the zone's only torch. A zone without such a wall gets none.
        for (int step = 0; step < span * span; step++)
        {
            int i = (chosen + step) % (span * span);
            var candidate = new Vector2I(zone.X * span + i % span, zone.Y * span + i / span);
            if (TorchFacing(ground, candidate, floor) is not Vector2I facing)
                continue;
            // Every tile of a zone repeats the same scan, so only the chosen tile answers with a
            // facing.
            return candidate == tile ? facing : null;
        }
        return null;
    }

    /// <summary>The side a torch on this wall tile leans over (it must face ground), or null.</summary>
    private Vector2I? TorchFacing(ReadOnlySpan<Ground> ground, Vector2I t, int floor)
    {
        if (!Map.InBounds(t.X, t.Y) || ground[t.Y * Map.Width + t.X] != Ground.Wall)
            return null;
        // When several sides qualify, the order of Sides decides which one the torch faces.
        foreach (var dir in Sides)
        {
            var next = t + dir;
            if (Map.InBounds(next.X, next.Y)
                && ground[next.Y * Map.Width + next.X] == Ground.Street
                && !Map.IsBlocked(next.X, next.Y, floor))
                return dir;
        }
        return null;
    }

    /// <summary>Mounts a torch prop on the wall's facing side, with flame and a warm light.</summary>
    private void AddWallTorch(Node3D chunk, InstanceBatch batch, Vector3 wallCenter, Vector2I facing)
    {
        var outward = new Vector3(facing.X, 0, facing.Y);
        // Facing (0, 1) gives 0° and facing (1, 0) gives 90°, before WallTorchTurn is added.
        float yaw = Mathf.RadToDeg(Mathf.Atan2(outward.X, outward.Z)) + WallTorchTurn;
        // The mount is 0.7 out from the wall centre and 1.05 up. The flame sits 0.62 above it and
        // the light a further 0.25 out.
        var mount = wallCenter + outward * 0.7f + Vector3.Up * 1.05f;
        batch.Add(WallTorchPath, ModelLibrary.Placement(mount, 1, yaw));
        var flame = Flame.Make(1);
        ((ParticleProcessMaterial)flame.ProcessMaterial).Color = new Color(1, 0.62f, 0.32f);
        flame.Position = mount + Vector3.Up * 0.62f + outward * 0.12f;
        flame.Emitting = true;
        chunk.AddChild(flame);
        var (colour, energy, range) = PropLight("SM_PROP_torch_wall_dungeon").Value;
        // The light is shifted 30% toward warm white and runs at three quarters of the prop's
        // energy.
        chunk.AddChild(BudgetLight(new OmniLight3D
        {
            LightColor = colour.Lerp(new Color(1, 0.85f, 0.7f), 0.3f),
            LightEnergy = energy * 0.75f,
            OmniRange = range,
            Position = flame.Position + outward * 0.25f,
        }, true));
    }

    /// <summary>True when any of the eight neighbours of (x, y) is water.</summary>
    private bool NearWater(ReadOnlySpan<Ground> ground, int x, int y)
    {
        // The loop covers the tile itself as well as its eight neighbours.
        for (int yy = -1; yy <= 1; yy++)
            for (int xx = -1; xx <= 1; xx++)
                if (Map.InBounds(x + xx, y + yy) && ground[(y + yy) * Map.Width + x + xx] == Ground.Water)
                    return true;
        return false;
    }

    /// <summary>True when any of the eight neighbours of (x, y) holds constructed ground
    /// (a street, a courtyard, a path, a dock or a compound).</summary>
    private bool TouchesBuilt(ReadOnlySpan<Ground> ground, int x, int y)
    {
        // As in NearWater, the tile itself is included.
        for (int yy = -1; yy <= 1; yy++)
            for (int xx = -1; xx <= 1; xx++)
            {
                if (!Map.InBounds(x + xx, y + yy))
                    continue;
                var cell = ground[(y + yy) * Map.Width + x + xx];
                if (cell is Ground.Street or Ground.Courtyard or Ground.Path or Ground.Dock or Ground.Compound)
                    return true;
            }
        return false;
    }

    /// <summary>
    /// Registers the procedural cave, cliff and sewer wall blocks and the stair models; stylized mode
    /// also registers the railing, merlon and curb fixtures. Stylized mode uses cutaway rock shaders,
    /// flat mode tinted cobblestone.
    /// </summary>
    private static void RegisterCaveAndStairs()
    {
        var caveAlbedo = new Color(0.36f, 0.33f, 0.31f);
        Material caveRock;
        if (Stylized)
        {
            var stone = CutawayStone("res://assets/fab/fantastic_nature/models/T_ENV_stone_02_BC.png", "res://assets/fab/fantastic_nature/models/T_ENV_stone_N.png", 0.32f, caveAlbedo);
            stone.SetShaderParameter("top_shade", WallThickness);
            stone.SetShaderParameter("warp", 0.32f);
            stone.SetShaderParameter("only_if_hiding", true);
            stone.SetShaderParameter("box_height", CaveWallHeight);
            caveRock = stone;
        }
        else
            caveRock = Tint(TextureMaterial("cobblestone_floor_01", 0.35f), new Color(0.42f, 0.38f, 0.34f));
        // The open mouth faces the shaft and stays black however the slab is viewed.
        _caveRock = new StandardMaterial3D { AlbedoColor = new Color(0.035f, 0.03f, 0.028f), Roughness = 1 };
        // At 1.02 wide, the block overhangs a 1-unit tile by 0.01 on each side. Each placement
        // lifts a box by half its height so its base sits on the floor.
        var cave = new BoxMesh { Size = new Vector3(1.02f, CaveWallHeight, 1.02f) };
        cave.Material = caveRock;
        // Flat mode reuses the plain cave box. Stylized mode gets a subdivided 1 × 1 box for the
        // cutaway shader.
        var caveCutaway = Stylized ? new BoxMesh { Size = new Vector3(1, CaveWallHeight, 1), SubdivideWidth = 3, SubdivideDepth = 3, SubdivideHeight = 3 } : cave;
        caveCutaway.Material = caveRock;
        ModelLibrary.Register(CaveWallPath, new()
        {
            new(caveCutaway, new(Basis.Identity, Vector3.Up * CaveWallHeight / 2)),
        });
        Material cliffRock;
        if (Stylized)
        {
            var stone = CutawayStone("res://assets/fab/fantastic_nature/models/T_ENV_stone_02_BC.png", "res://assets/fab/fantastic_nature/models/T_ENV_stone_N.png", 0.32f, new Color(0.62f, 0.58f, 0.52f));
            stone.SetShaderParameter("top_shade", 0.85f);
            stone.SetShaderParameter("warp", 0.38f);
            stone.SetShaderParameter("only_if_hiding", true);
            stone.SetShaderParameter("box_height", StoreyHeight);
            cliffRock = stone;
        }
        else
            cliffRock = Tint(TextureMaterial("cobblestone_floor_01", 0.35f), new Color(0.55f, 0.5f, 0.45f));
        _cliffRock = cliffRock;
        ModelLibrary.Register(CliffWallPath, new()
        {
            new(new BoxMesh { Size = new Vector3(1, StoreyHeight, 1), SubdivideWidth = 3, SubdivideDepth = 3, SubdivideHeight = 6, Material = cliffRock }, new(Basis.Identity, Vector3.Up * StoreyHeight / 2)),
        });
        // Flat mode stops after the stair models, so the sewer wall, railing, merlon and curb are
        // registered only in stylized mode.
        if (!Stylized)
        {
            RegisterStairModels();
            return;
        }
        var sewerRock = DungeonBrick(CaveWallHeight);
        sewerRock.SetShaderParameter("top_shade", WallThickness);
        ModelLibrary.Register(SewerWallPath, new()
        {
            new(new BoxMesh { Size = cave.Size, Material = sewerRock }, new(Basis.Identity, Vector3.Up * CaveWallHeight / 2)),
        });
        RegisterStairModels();
        RegisterRailing();
        RegisterMerlon();
        RegisterCurb();
    }

    /// <summary>The curb fixture: a low stone block set against the tile's north edge.</summary>
    private static void RegisterCurb()
    {
        Material curbStone = Stylized
            ? CutawayStone("res://assets/fab/fantastic_dungeon/models/T_ENV_MOD_Floor_01_v1_BC.png", "res://assets/fab/fantastic_dungeon/models/T_ENV_MOD_Floor_01_v1_N.png", 0.6f, new Color(0.62f, 0.6f, 0.58f))
            : Tint(TextureMaterial("cobblestone_floor_01", 0.5f), new Color(0.55f, 0.52f, 0.5f));
        // The box spans z -0.5 to -0.3, with its back face on the tile's north edge, and y -0.3 to
        // 0.12.
        ModelLibrary.Register(CurbPath, new()
        {
            new(new BoxMesh { Size = new Vector3(1.2f, 0.42f, 0.2f), Material = curbStone }, new(Basis.Identity, new Vector3(0, -0.09f, -0.4f))),
        });
    }

    /// <summary>The merlon fixture (stylized only): a wide low block with a narrower block on top.</summary>
    private static void RegisterMerlon()
    {
        if (!Stylized)
            return;
        var merlon = CutawayStone("res://assets/fab/fantastic_village/models/T_stonebrick_02_BC.png", null, 0.45f, new Color(0.92f, 0.9f, 0.88f));
        // The lower block spans y 0 to 0.5 and the upper one 0.5 to 1.05, stacked without a gap.
        ModelLibrary.Register(MerlonPath, new()
        {
            new(new BoxMesh { Size = new Vector3(1.02f, 0.5f, WallThickness), Material = merlon }, new(Basis.Identity, new Vector3(0, 0.25f, -0.4f))),
            new(new BoxMesh { Size = new Vector3(0.5f, 0.55f, WallThickness), Material = merlon }, new(Basis.Identity, new Vector3(0, 0.775f, -0.4f))),
        });
    }

    /// <summary>The railing fixture: the village railing model turned onto the tile's north edge and
    /// scaled to fit, or a post-and-rail of plank boxes in flat mode or when the model is missing.</summary>
    private static void RegisterRailing()
    {
        if (Stylized && Godot.ResourceLoader.Exists("res://assets/fab/fantastic_village/models/SM_PROP_railing_v01_01.fbx"))
        {
            var source = ModelLibrary.Parts("res://assets/fab/fantastic_village/models/SM_PROP_railing_v01_01.fbx");
            // The bounds merge every part's box in model space, after each part's local transform.
            var bounds = source.Select(p => p.Local * p.Mesh.GetAabb()).Aggregate((a, b) => a.Merge(b));
            float scaleZ = 1.02f / bounds.Size.Z;
            float scaleY = 0.85f / bounds.Size.Y;
            Basis rot = Basis.Identity;
            rot = rot.Rotated(Vector3.Up, Mathf.Pi / 2);
            // The quarter turn around Up brings the model's Z extent onto world X. Basis.Scaled
            // scales along world axes, so that extent becomes 1.02 long and the height becomes
            // 0.85. The result sits 0.42 toward the north edge. A model 2 units deep gets a scaleZ
            // of 0.51.
            var fit = new Transform3D(rot.Scaled(new Vector3(scaleZ, scaleY, 0.8f)), new Vector3(0, 0, -0.42f));
            ModelLibrary.Register(RailingPath, source.Select(p => p with { Local = fit * p.Local }).ToList());
            return;
        }
        Material wood = Stylized ? Styled("res://assets/fab/fantastic_village/models/T_wood_planks_03_BC.png", null, 0.9f) : TextureMaterial("brown_planks_05", 0.6f);
        ModelLibrary.Part Box(Vector3 size, Vector3 at)
        {
            var mesh = new BoxMesh { Size = size };
            mesh.Material = wood;
            return new ModelLibrary.Part(mesh, new Transform3D(Basis.Identity, at));
        }
        // The fallback has posts 0.62 tall at x ±0.45, a top rail at 0.58, and a lower rail at
        // WallThickness height.
        ModelLibrary.Register(RailingPath, new()
        {
            Box(new Vector3(0.09f, 0.62f, 0.09f), new(-0.45f, 0.31f, -0.45f)),
            Box(new Vector3(0.09f, 0.62f, 0.09f), new(0.45f, 0.31f, -0.45f)),
            Box(new Vector3(1, 0.07f, 0.07f), new(0, 0.58f, -0.45f)),
            Box(new Vector3(1, 0.05f, 0.05f), new(0, WallThickness, -0.45f)),
        });
    }

    private void AddFloorEdges(InstanceBatch batch, ReadOnlySpan<Ground> ground, int x, int y)
    {
        var p = GameConfig.TileToWorld(new Vector2I(x, y));
        // Each side facing water or a wall gets an edge strip.
        foreach (var (ox, oy, yaw) in new[] { (0, -1, 0f), (-1, 0, 90f), (0, 1, 180f), (1, 0, 270f) })
        {
            int nx = x + ox, ny = y + oy;
            // Sides off the map get no strip.
            if (Map.InBounds(nx, ny) && ground[ny * Map.Width + nx] is Ground.Water or Ground.Wall)
                batch.Add(FloorEdgePath, ModelLibrary.Placement(p, 1, yaw));
        }
    }

    /// <summary>Each side of a dock tile facing water gets a dock edge, raised slightly.</summary>
    private void AddDockEdges(InstanceBatch batch, ReadOnlySpan<Ground> ground, int x, int y)
    {
        var p = GameConfig.TileToWorld(new Vector2I(x, y)) + Vector3.Up * 0.05f;
        foreach (var (ox, oy, yaw) in new[] { (0, -1, 0f), (-1, 0, 90f), (0, 1, 180f), (1, 0, 270f) })
        {
            int nx = x + ox, ny = y + oy;
            if (Map.InBounds(nx, ny) && ground[ny * Map.Width + nx] == Ground.Water)
                batch.Add(DockEdgePath, ModelLibrary.Placement(p, 1, yaw));
        }
    }

    /// <summary>Each side of the tile that faces water gets a low stone curb.</summary>
    private void AddCurbs(InstanceBatch batch, ReadOnlySpan<Ground> ground, int x, int y)
    {
        var p = GameConfig.TileToWorld(new Vector2I(x, y));
        foreach (var (ox, oy, yaw) in new[] { (0, -1, 0f), (-1, 0, 90f), (0, 1, 180f), (1, 0, 270f) })
        {
            int nx = x + ox, ny = y + oy;
            if (Map.InBounds(nx, ny) && ground[ny * Map.Width + nx] == Ground.Water)
                batch.Add(CurbPath, ModelLibrary.Placement(p, 1, yaw));
        }
    }

    /// <summary>
    /// Ledge guards above the ground floor: every side of a street, courtyard, path or compound tile
    /// that faces a wall or the map's edge gets a railing; in stylized mode rope-zone tiles get a rope
    /// rail and compound tiles merlons instead. Door tiles in <paramref name="obstacles"/> are skipped.
    /// </summary>
    private void AddRailings(InstanceBatch batch, ReadOnlySpan<Ground> ground, ReadOnlySpan<Obstacle> obstacles, int x, int y, int floor)
    {
        // Floor 0 never gets railings. Above it, only street, courtyard, path and compound tiles
        // do.
        if (floor <= 0 || ground.IsEmpty || ground[y * Map.Width + x] is not (Ground.Street or Ground.Courtyard or Ground.Path or Ground.Compound))
            return;
        if (!obstacles.IsEmpty && obstacles[y * Map.Width + x] is Obstacle.DoorClosed or Obstacle.DoorOpen)
            return;
        var p = GameConfig.TileToWorld(new Vector2I(x, y));
        WallMaterial(x, y, floor);
        bool rope = Stylized && _ropeZone.Contains((x, y, floor));
        bool merlon = !rope && Stylized && ground[y * Map.Width + x] == Ground.Compound;
        foreach (var (ox, oy, yaw) in new[] { (0, -1, 0f), (-1, 0, 90f), (0, 1, 180f), (1, 0, 270f) })
        {
            int nx = x + ox, ny = y + oy;
            // Unlike floor edges, a side off the map counts as a wall and gets a guard.
            if (!Map.InBounds(nx, ny) || ground[ny * Map.Width + nx] == Ground.Wall)
                batch.Add(rope ? RopeRailPath : merlon ? MerlonPath : RailingPath, ModelLibrary.Placement(p, 1, yaw));
        }
    }
}
