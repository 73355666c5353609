/*
 * Streams the world's chunks, houses and roofs in and out around the ground point the camera looks
 * at, for every floor layer at once. Each frame UpdateStreaming works out a chunk radius and a
 * shared build budget from the camera, and StreamLayer frees far chunks and builds missing ones
 * centre-out within that budget. Prewarm then spends what budget is left on chunks past nearby
 * stairs and mechanisms, and it fills _keep so that StreamLayer never frees them. IndexContent
 * buckets a floor's trees, props, chests and lamps by chunk, and BuildChunk turns tiles plus that
 * content into batched meshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;
using Godot;

namespace JuegoMmo;

public partial class World
{
    public void RebuildHouses()
    {
        // Frees every house and roof of the main layer. Because they leave the dictionaries, the
        // next StreamLayer pass finds those in view missing and builds them again.
        foreach (var house in _main.Houses.Values) house.QueueFree();
        _main.Houses.Clear();
        foreach (var roof in _main.Roofs.Values) roof.QueueFree();
        _main.Roofs.Clear();
        // The next UpdateStreaming then runs with an unlimited budget and non-patient builds, so
        // the rebuild happens in a single frame.
        _streamAll = true;
    }
    void BuildHouse(HouseDef def) => BuildHouse(def, _main);
    /// <summary>
    /// The house is added to its layer's HouseRoot before Build runs. Each furniture model becomes
    /// a child of the house, so freeing the house also frees its furniture, fires and lights.
    /// </summary>
    void BuildHouse(HouseDef def, FloorLayer layer)
    {
        var house = new House
        {
            HouseName = def.Name,
            Area = new Rect2I(def.X, def.Y, def.W, def.H),
            Door = new Vector2I(def.DoorX, def.DoorY),
            PrivateDoor = def.Private,
            Floor = def.Level,
            RoofTint = def.StoneRoof ? new Color(0.62f, 0.66f, 0.75f) : Colors.White,
            Style = def.Style ?? "",
            Roof = def.Roof ?? ""
        };
        layer.HouseRoot.AddChild(house);
        house.Build(this);
        foreach (var furniture in def.Furniture)
        {
            var local = GameConfig.TileToWorld(new Vector2I(furniture.X, furniture.Y));
            house.AddChild(ModelLibrary.CreateNode(ModelLibrary.PathFor(furniture.Kit, furniture.Model), local, furniture.Scale, furniture.Rot));
            if (furniture.Model == "house_fireplace")
            {
                // The fireplace's facing is Vector3.Back turned by the furniture's yaw. At Rot 0
                // and Scale 1 the mouth is 0.28 forward and 0.14 up from the tile, and the light
                // sits a further 0.6 forward and 0.5 up.
                var heading = new Basis(Vector3.Up, Mathf.DegToRad(furniture.Rot)) * Vector3.Back;
                var mouth = local + heading * (0.28f * furniture.Scale) + Vector3.Up * (0.14f * furniture.Scale);
                var fire = Flame.Make(2.2f);
                fire.Position = mouth;
                fire.Emitting = true;
                house.AddChild(fire);
                house.AddChild(BudgetLight(new OmniLight3D
                {
                    LightColor = new Color(1f, 0.62f, 0.32f), LightEnergy = 2.2f, OmniRange = 7.5f,
                    Position = mouth + heading * 0.6f + Vector3.Up * 0.5f
                }, true));
            }
        }
        // Keyed by the definition itself, so StreamLayer and Prewarm can check and remove this
        // exact house.
        layer.Houses[def] = house;
    }
    void IndexContent() => IndexContent(ViewFloor, _main.Content);
    /// <summary>
    /// Rebuilds the per-chunk index for one floor from the map. Content is cleared first, so
    /// entries removed from the map vanish, and each bucket is created on first use.
    /// </summary>
    void IndexContent(int floor, Dictionary<Vector2I, ChunkContent> content)
    {
        ChunkContent At(int x, int y)
        {
            // The chunk key is the tile coordinates divided by ChunkSize using integer division.
            var k = new Vector2I(x / ChunkSize, y / ChunkSize);
            return content.TryGetValue(k, out var c) ? c : content[k] = new ChunkContent();
        }
        void Chest(int x, int y, int level)
        {
            // A chest is two props on one tile: a column cap as its pedestal, and the chest
            // itself, which carries ChestBeacons.PedestalHeight where the pedestal has zero.
            At(x, y).Props.Add(new PropDef("fab_dungeon", "MOD_Column_01_cap", x, y, 0.8f, 0, level, 0, 0, 0, 0, 0));
            At(x, y).Props.Add(new PropDef("tripo", "furn_chest", x, y, 0.8f, 0, level, 0, 0, ChestBeacons.PedestalHeight, 0, 0));
        }
        content.Clear();
        foreach (var tree in Map.Trees) if (tree.Level == floor) At(tree.X, tree.Y).Trees.Add(tree);
        // The prop held in _sliding is left out of the index.
        foreach (var prop in Map.Props) if (prop.Level == floor && prop != _sliding) At(prop.X, prop.Y).Props.Add(prop);
        foreach (var quest in Elderfalls.Shared.Quests.Chests) if (quest.Level == floor) Chest(quest.X, quest.Y, quest.Level);
        // Rewards whose id counts as a stash get no chest.
        foreach (var reward in Map.Rewards) if (reward.Level == floor && !Elderfalls.Shared.Furniture.IsStash(reward.Id)) Chest(reward.X, reward.Y, reward.Level);
        foreach (var lamp in Map.Lamps) if (lamp.Level == floor) At(lamp.X, lamp.Y).Lamps.Add(lamp);
    }

    void UpdateStreaming()
    {
        // Nothing streams until the main layer and a 3D camera both exist.
        if (_main is null) return;
        var cam = GetViewport()?.GetCamera3D();
        if (cam is null) return;
        var origin = cam.GlobalPosition;
        var ray = -cam.GlobalBasis.Z;
        // When the view ray points down by more than 0.05, it is followed to the y = 0 plane. For
        // example, at height 20 with ray.Y = -0.5 the ray travels 40 units, so the centre lies 20
        // below the camera. Otherwise the centre is the camera's own position.
        var center = ray.Y < -0.05f ? origin + ray * (origin.Y / -ray.Y) : origin;
        // The ground the camera looks at, and how far out we can see,
        // both follow the zoom.
        float reach = Mathf.Clamp(origin.Y * 2.2f, 40f, 190f);
        // Each frame's centre and reach are stored in StreamArea.
        StreamArea = (new Vector2(center.X, center.Z), reach);
        var home = new Vector2I(Mathf.FloorToInt(center.X / ChunkSize), Mathf.FloorToInt(center.Z / ChunkSize));
        // The radius in chunks is rounded up, so the square of chunks always covers the whole
        // reach. _streamRadius keeps it for Prewarm's mechanism heads.
        int r = _streamRadius = Mathf.CeilToInt(reach / ChunkSize);
        // This is the index of the last chunk that still holds tiles, so a partial edge chunk
        // counts as in the map.
        var maxChunk = new Vector2I((Map.Width - 1) / ChunkSize, (Map.Height - 1) / ChunkSize);
        // The frustum is fetched only for a StreamNow call, or when the chunk under the centre is
        // in the map but not yet built. In that case the budget becomes 0 (unless everything is
        // streaming), so only on-screen chunks build this frame.
        Godot.Collections.Array<Plane> frustum = _urgent || (InMap(home, maxChunk) && !_main.Chunks.ContainsKey(home)) ? cam.GetFrustum() : null;
        int budget = _streamAll ? int.MaxValue : frustum is not null ? 0 : BuildsPerFrame;
        bool patient = !_streamAll;
        // Both flags last one frame, because they are cleared right after being read.
        _streamAll = _urgent = false;
        // All layers draw from one shared budget, in the order Layers yields them.
        foreach (var layer in Layers) StreamLayer(layer, home, r, maxChunk, ref budget, frustum, patient);
        Prewarm(ref budget);
    }
    void StreamLayer(FloorLayer layer, Vector2I center, int r, Vector2I maxChunk, ref int budget, Godot.Collections.Array<Plane> frustum = null, bool patient = false)
    {
        List<Vector2I> stale = null;
        foreach (var chunk in layer.Chunks.Keys)
        {
            // Chunks are freed only when their Chebyshev distance from the centre exceeds r + 1,
            // while building reaches only r. That ring of width one stops chunks on the border
            // from being built and freed over and over.
            if (Mathf.Max(Mathf.Abs(chunk.X - center.X), Mathf.Abs(chunk.Y - center.Y)) <= r + 1) continue;
            // Chunks that Prewarm holds are never freed here.
            if (_keep.Contains((layer.Floor, chunk))) continue;
            // The list is created only when something is stale and holds at most FreesPerFrame
            // chunks. The rest are picked up on later frames.
            if ((stale ??= []).Count < FreesPerFrame) stale.Add(chunk);
        }
        // At most four per call.
        if (stale is not null) foreach (var chunk in stale)
        {
            // Removal happens after enumeration, because the dictionary cannot change while its
            // keys are being walked.
            layer.Chunks[chunk].QueueFree();
            layer.Chunks.Remove(chunk);
        }
        // Centre-out, ordered by distance to the centre.
        var wanted = new List<Vector2I>();
        for (int y = center.Y - r; y <= center.Y + r; y++) for (int x = center.X - r; x <= center.X + r; x++)
        {
            var chunk = new Vector2I(x, y);
            if (InMap(chunk, maxChunk) && !layer.Chunks.ContainsKey(chunk)) wanted.Add(chunk);
        }
        // Chunks are ordered by squared distance. For example, with the centre at (5,5), chunk
        // (6,5) has distance 1 and chunk (6,6) has distance 2.
        wanted.Sort((a, b) => { var da = a - center; var db = b - center; return (da.X * da.X + da.Y * da.Y).CompareTo(db.X * db.X + db.Y * db.Y); });
        // With a frustum, off-screen chunks are skipped once the budget is out, so later on-screen
        // chunks are still found. Without a frustum the loop stops at the first chunk that cannot
        // be afforded. A patient build spends budget even when BuildChunk declines.
        foreach (var chunk in wanted)
        {
            // On screen builds outright, whatever the frame budget says.
            if (frustum is not null && OnScreen(layer, chunk, frustum)) BuildChunk(chunk, layer, false);
            else if (budget <= 0) { if (frustum is not null) continue; break; }
            else if (!patient) { budget--; BuildChunk(chunk, layer, false); }
            else if (PropsReady(layer, chunk)) { budget--; BuildChunk(chunk, layer, true); }
        }
        // The view is the streamed square of chunks expressed in tiles. Centre (3,3) with r 2
        // covers chunks 1 to 5, which are tiles 1·ChunkSize up to but not including 6·ChunkSize.
        var view = new Rect2I((center - Vector2I.One * r) * ChunkSize, Vector2I.One * (2 * r + 1) * ChunkSize);
        foreach (var def in Map.Houses) if (def.Level == layer.Floor)
        {
            // A house is anchored at the middle tile of its footprint using integer division. X 10
            // and W 5 give 12.
            bool inside = view.HasPoint(new Vector2I(def.X + def.W / 2, def.Y + def.H / 2));
            if (inside && !layer.Houses.ContainsKey(def)) BuildHouse(def, layer);
            else if (!inside && !Kept(def.Level, def.X + def.W / 2, def.Y + def.H / 2) && layer.Houses.Remove(def, out var house)) house.QueueFree();
            // Houses on storeys below the viewed floor are hidden once something covers their
            // middle tile on a floor above.
            if (layer.Houses.TryGetValue(def, out var built)) built.Visible = layer.Floor >= ViewFloor || !CoveredAbove(def.X + def.W / 2, def.Y + def.H / 2, def.Level);
        }
        // A roof is anchored at its first two Tiles entries, so any roof with fewer than two
        // entries is never streamed.
        foreach (var def in Map.Roofs) if (def.Level == layer.Floor && def.Tiles.Length >= 2)
        {
            bool inside = view.HasPoint(new Vector2I(def.Tiles[0], def.Tiles[1]));
            if (inside && !layer.Roofs.ContainsKey(def)) BuildRoof(def, layer);
            else if (!inside && !Kept(def.Level, def.Tiles[0], def.Tiles[1]) && layer.Roofs.Remove(def, out var roof)) roof.QueueFree();
            // A roof counts as covered when its covered cells, doubled, exceed Tiles.Length / 2.
            // With 8 entries that means at least 3 covered cells, since 3·2 = 6 > 4.
            if (layer.Roofs.TryGetValue(def, out var built)) built.Covered = layer.Floor < ViewFloor && def.Cells().Count(c => CoveredAbove(c.Item1, c.Item2, def.Level)) * 2 > def.Tiles.Length / 2;
        }
    }
    static void BuildRoof(RoofDef def, FloorLayer layer)
    {
        // Attached to the tree before Build, then registered by its definition.
        var roof = new TileRoof { Def = def };
        layer.HouseRoot.AddChild(roof);
        roof.Build();
        layer.Roofs[def] = roof;
    }
    /// <summary>
    /// Both bounds are inclusive, from chunk 0 to max on each axis.
    /// </summary>
    static bool InMap(Vector2I chunk, Vector2I max) => chunk.X >= 0 && chunk.Y >= 0 && chunk.X <= max.X && chunk.Y <= max.Y;
    static bool OnScreen(FloorLayer layer, Vector2I chunk, Godot.Collections.Array<Plane> frustum)
    {
        // A chunk is tested as a box spanning its footprint, from 0.5 below the layer root up to
        // 4.5 above it.
        float y = layer.Root.Position.Y - 0.5f;
        var min = new Vector3(chunk.X * ChunkSize, y, chunk.Y * ChunkSize);
        var max = min + new Vector3(ChunkSize, 5f, ChunkSize);
        foreach (var plane in frustum)
        {
            var n = plane.Normal;
            // For each plane the test takes the box corner that lies least far along the normal.
            // If even that corner is on the positive side, the whole box is outside that plane. A
            // box that no plane rejects counts as on screen.
            var corner = new Vector3(n.X > 0 ? min.X : max.X, n.Y > 0 ? min.Y : max.Y, n.Z > 0 ? min.Z : max.Z);
            if (plane.DistanceTo(corner) > 0) return false;
        }
        return true;
    }
    /// <summary>
    /// The tile is turned into a chunk key by integer division.
    /// </summary>
    bool Kept(int floor, int x, int y) => _keep.Contains((floor, new Vector2I(x, y) / ChunkSize));

    /// <summary>Builds ahead what lies past the stairs and mechanisms
    /// around the player, and the temple for a dead player.</summary>
    void Prewarm(ref int budget)
    {
        // Prewarm does nothing in the editor or when streaming has used up the whole budget.
        if (EditorMode || budget <= 0) return;
        // Not every frame: re-walking the set sixty times a second is its
        // own idle cost on top of the builds it's meant to save.
        if ((_prewarmTimer -= GetProcessDeltaTime()) <= 0)
        {
            // The sets are rebuilt every 0.3 seconds. Between rebuilds, each frame walks the list
            // that is already built.
            _prewarmTimer = 0.3;
            _prewarm.Clear();
            _keep.Clear();
            _keepHouses.Clear();
            _keepRoofs.Clear();
            // Without a player the sets stay empty, so nothing is kept from StreamLayer's frees.
            if (GetTree().GetFirstNodeInGroup("player") is not Player me) return;
            int floor = me.Floor;
            var heads = new HashSet<(int floor, Vector2I tile, int reach)>();
            // A square around the player, symmetric both ways.
            for (int dy = -PrewarmReach; dy <= PrewarmReach; dy++) for (int dx = -PrewarmReach; dx <= PrewarmReach; dx++)
            {
                int x = me.Tile.X + dx, y = me.Tile.Y + dy;
                // Stairs that lead to another floor add a head on the target floor at the same
                // tile, reaching 2 chunks. A mechanism adds a head at its destination with the
                // full stream radius, but only if it changes floor or moves more than 32 tiles.
                if (Map.StairsTarget(x, y, floor) is { } to && to != floor) heads.Add((to, new Vector2I(x, y), 2));
                else if (Mechanisms.StepOn(x, y, floor) is (var tx, var ty, var tf) && (tf != floor || Mathf.Max(Mathf.Abs(tx - x), Mathf.Abs(ty - y)) > 32))
                    heads.Add((tf, new Vector2I(tx, ty), _streamRadius));
            }
            // A dead player's home temple is warmed on floor 0.
            if (me.IsDead && Map.TempleX is not null) heads.Add((0, me.HomeTemple(), _streamRadius));
            var maxChunk = new Vector2I((Map.Width - 1) / ChunkSize, (Map.Height - 1) / ChunkSize);
            // Every head's chunks, nearest its own tile first.
            var ring = new List<(int floor, Vector2I chunk, float dist)>();
            foreach (var h in heads)
            {
                // Distances run from the exact tile, measured in chunks, to each chunk's centre at
                // +0.5. This way chunks nearer the tile come first, even within its own chunk.
                var at = new Vector2(h.tile.X, h.tile.Y) / ChunkSize;
                var home = h.tile / ChunkSize;
                for (int cy = home.Y - h.reach; cy <= home.Y + h.reach; cy++) for (int cx = home.X - h.reach; cx <= home.X + h.reach; cx++)
                    if (InMap(new Vector2I(cx, cy), maxChunk)) ring.Add((h.floor, new Vector2I(cx, cy), (new Vector2(cx + 0.5f, cy + 0.5f) - at).LengthSquared()));
            }
            // Entries from every head are merged in one order by distance, and a chunk reached
            // from two heads is listed once.
            _prewarm.AddRange(ring.OrderBy(e => e.dist).Select(e => (e.floor, e.chunk)).Distinct());
            // Keep the whole set alive, and the houses and roofs in it
            // besides.
            _keep.UnionWith(_prewarm);
            // Houses and roofs are grouped by the chunk of their anchor, but only when that chunk
            // is in the kept set, so the walk below can build them.
            foreach (var d in Map.Houses) { var key = (d.Level, new Vector2I(d.X + d.W / 2, d.Y + d.H / 2) / ChunkSize); if (_keep.Contains(key)) Add(_keepHouses, key, d); }
            foreach (var r in Map.Roofs) if (r.Tiles.Length >= 2) { var key = (r.Level, new Vector2I(r.Tiles[0], r.Tiles[1]) / ChunkSize); if (_keep.Contains(key)) Add(_keepRoofs, key, r); }
        }
        // Each frame does at most one costly step: creating a new layer, building a minimap, one
        // chunk that built or failed, or one house or roof.
        int skipped = 0;
        foreach (var (floor, chunk) in _prewarm)
        {
            if (!Map.HasLevel(floor)) continue;
            // This check runs before Layer(floor), so it can tell that the call is about to create
            // a layer.
            bool first = !_layers.ContainsKey(floor);
            var layer = Layer(floor);
            // The layer's LastUsed is raised to _layerClock and never lowered.
            layer.LastUsed = Mathf.Max(layer.LastUsed, _layerClock);
            // A new layer gets this frame to itself.
            if (first) return;
            // Then its minimap, one a frame.
            if (!_minimaps.ContainsKey(floor)) { MinimapOf(floor); return; }
            if (!layer.Chunks.ContainsKey(chunk))
            {
                // Up to three chunks that can't build yet are skipped.
                if ((!PropsReady(layer, chunk) || !BuildChunk(chunk, layer, true)) && ++skipped < 3) continue;
                return;
            }
            // A kept house or roof is built only after its anchor chunk exists.
            if (_keepHouses.GetValueOrDefault((floor, chunk)) is { } held) foreach (var d in held) if (!layer.Houses.ContainsKey(d)) { BuildHouse(d, layer); return; }
            if (_keepRoofs.GetValueOrDefault((floor, chunk)) is { } rooved) foreach (var d in rooved) if (!layer.Roofs.ContainsKey(d)) { BuildRoof(d, layer); return; }
        }
    }
    static void Add<T>(Dictionary<(int, Vector2I), List<T>> map, (int, Vector2I) key, T value)
    {
        // Multimap helper that creates the list for a key on first use.
        if (!map.TryGetValue(key, out var list)) map[key] = list = [];
        list.Add(value);
    }
    /// <summary>Every prop modelled in the chunk is imported and usable.
    /// Missing ones are prefetched.</summary>
    static bool PropsReady(FloorLayer layer, Vector2I chunk)
    {
        // A chunk with no indexed content has nothing to wait for.
        if (!layer.Content.TryGetValue(chunk, out var content) || content is null) return true;
        var models = content.Props.Select(p => ModelLibrary.PathFor(p.Kit, p.Model)).Where(p => !ModelLibrary.Ready(p)).ToList();
        // Prefetch is called even when the list is empty. The chunk counts as ready only when no
        // model is missing.
        ModelLibrary.Prefetch(models);
        return models.Count == 0;
    }
    /// <summary>Streams right away, building whatever is on screen.</summary>
    public void StreamNow() { _urgent = true; UpdateStreaming(); }
    /// <summary>
    /// Builds a main-layer chunk outright, never waiting on models.
    /// </summary>
    private void BuildChunk(Vector2I chunk) => BuildChunk(chunk, _main, false);

    /// <summary>Builds one chunk of one storey under a node of its own, registered in
    /// <c>layer.Chunks</c>: the storey's terrain under it, the tiles the terrain has no layer for,
    /// walls, doors, stairs and the other obstacles, wall torches, edges, curbs and railings, then
    /// its trees, props and lamps. A patient build never waits on a model still loading: it asks
    /// for what is missing and returns false, and the chunk is built on a later try. Otherwise it
    /// builds outright and returns true.</summary>
    bool BuildChunk(Vector2I chunk, FloorLayer layer, bool patient)
    {
        int floor = layer.Floor;
        var ground = Map.GroundOf(floor);
        var obstacles = Map.ObstaclesOf(floor);
        var node = new Node3D { Name = $"Zona{chunk.X}_{chunk.Y}" };
        var batch = new InstanceBatch();
        // Seeded by the chunk, so a rebuilt chunk keeps its looks.
        var rng = new RandomNumberGenerator { Seed = (ulong)(uint)(chunk.X * 73856093 ^ chunk.Y * 19349663 ^ floor * 83492791) };
        var from = chunk * ChunkSize;
        // The end is clipped to the map size, so edge chunks can be narrower than ChunkSize.
        var to = new Vector2I(Mathf.Min(from.X + ChunkSize, Map.Width), Mathf.Min(from.Y + ChunkSize, Map.Height));
        // Flat tiles are grouped by material, and each group becomes one MultiMesh after the
        // batch.
        var flat = new Dictionary<Material, List<Vector3>>();
        void Flat(Material material, Vector3 at)
        {
            if (!flat.TryGetValue(material, out var spots)) flat[material] = spots = [];
            spots.Add(at);
        }
        bool stylized = Stylized;
        (int dx, int dy, float yaw)[] sides = [(0, -1, 0f), (-1, 0, 90f), (0, 1, 180f), (1, 0, 270f)];
        // The stair lookup is built on the first chunk build only and reused after that.
        if (_stairKinds is null)
        {
            _stairKinds = new();
            foreach (var s in Map.Stairs) _stairKinds[(s.X, s.Y, s.Level)] = s;
        }

        if (!ground.IsEmpty)
            for (int y = from.Y; y < to.Y; y++) for (int x = from.X; x < to.X; x++)
            {
                // Ground and obstacles are row-major arrays of Map.Width per row.
                int i = y * Map.Width + x;
                var tile = new Vector2I(x, y);
                var pos = GameConfig.TileToWorld(tile);
                var g = ground[i];
                var o = obstacles[i];
                if (g == Ground.Wall)
                {
                    // Solid rock: only the blocks something open can see.
                    if (!TouchesOpen(ground, obstacles, x, y)) continue;
                    // Floors at 0 and above use cliff walls. Below ground, a stylized map uses
                    // sewer walls next to water and cave walls elsewhere.
                    batch.Add(floor >= 0 ? CliffWallPath : stylized && NearWater(ground, x, y) ? SewerWallPath : CaveWallPath,
                        ModelLibrary.Placement(pos, 1, 0));
                    if (WallTorchAt(ground, tile, floor) is { } facing) AddWallTorch(node, batch, pos, facing);
                    continue;
                }

                // The ground the terrain has no layer for gets a tile of its own; so does water off the ground floor.
                var shown = o == Obstacle.Bridge ? Ground.Planks : g;
                // Flat tiles sit 0.005 above the terrain quad. Water on floors other than 0 sits
                // 0.15 below it, with sewer water used below ground.
                if (shown is Ground.Rug or Ground.Planks or Ground.Flagstone or Ground.InteriorStone or Ground.Toxic or Ground.Lava)
                    Flat(GroundMaterial(shown), pos + Vector3.Up * 0.005f);
                else if (floor != 0 && g is Ground.Water or Ground.DeepWater)
                    Flat(floor < 0 ? _sewerWater : _water, pos + Vector3.Down * 0.15f);
                // Each tuft or flower draws from rng for its model, then its scale (0.8 to 1.2),
                // then its yaw.
                if (g == Ground.Tallgrass)
                    batch.Add(ModelLibrary.PathFor("fab_nature", Pick(GrassTufts, rng)), ModelLibrary.Placement(pos, rng.RandfRange(0.8f, 1.2f), rng.Randf() * 360f));
                else if (g == Ground.Wildflower)
                    batch.Add(ModelLibrary.PathFor("fab_nature", Pick(Flowers, rng)), ModelLibrary.Placement(pos, rng.RandfRange(0.8f, 1.2f), rng.Randf() * 360f));

                switch (o)
                {
                    case Obstacle.Wall:
                    {
                        // On a stylized map a plain "wall" style becomes "dungeon" below ground,
                        // or "ashlar" where WallStyleAt says so. Any other style resolves to
                        // procedural "_post" and "_arm" paths.
                        var style = WallMaterial(x, y, floor);
                        if (style == "wall" && stylized)
                            style = floor < 0 ? "dungeon" : WallStyleAt(x, y, floor) == WallStyle.Ashlar ? "ashlar" : "wall";
                        var post = style switch { "wall" => WallPostPath, "dungeon" => DungeonPostPath, _ => $"proc://{style}_post" };
                        var arm = style switch { "wall" => WallArmPath, "dungeon" => DungeonArmPath, _ => $"proc://{style}_arm" };
                        // A wall standing on the wall of the storey below reaches down to it.
                        bool reach = floor > 0 && IsWallAt(x, y, floor - 1);
                        batch.Add(post, ModelLibrary.Placement(pos, 1, 0));
                        if (reach) batch.Add(post + "_ext", ModelLibrary.Placement(pos, 1, 0));
                        // An arm is added toward each neighbouring wall, so lone posts get none
                        // and corners get two.
                        foreach (var (dx, dy, yaw) in sides)
                        {
                            if (!IsWallAt(x + dx, y + dy, floor)) continue;
                            batch.Add(arm, ModelLibrary.Placement(pos, 1, yaw));
                            if (reach) batch.Add(arm + "_ext", ModelLibrary.Placement(pos, 1, yaw));
                        }
                        if (IsWindow(x, y, floor)) AddWindow(batch, pos, x, y, floor, style);
                        break;
                    }
                    case Obstacle.Door or Obstacle.DoorClosed or Obstacle.LockedDoor:
                        AddDoor(batch, pos, x, y, floor);
                        break;
                    case Obstacle.Stairs or Obstacle.StairsDown or Obstacle.StairsUp or Obstacle.ClimbWall:
                    {
                        // The stair's Kind picks its model. A tile without a Stairs entry falls
                        // back on the obstacle type, and it is rotated by -90° per Facing step.
                        _stairKinds.TryGetValue((x, y, floor), out var stair);
                        var model = stair?.Kind switch
                        {
                            "ladder" => LadderPath,
                            "rope" => RopeSpotPath,
                            "hole" => HolePath,
                            "trapdoor" => TrapdoorPath,
                            "grate" => GratePath,
                            "stairsdown" => StairsDownPath,
                            "stairs" => StairsUpPath,
                            _ => o is Obstacle.Stairs or Obstacle.StairsDown ? StairsDownPath : StairsUpPath,
                        };
                        batch.Add(model, ModelLibrary.Placement(pos, 1, -90f * (stair?.Facing ?? 0)));
                        break;
                    }
                    case Obstacle.Rock or Obstacle.Stone:
                        batch.Add(floor >= 0 ? CliffWallPath : CaveWallPath, ModelLibrary.Placement(pos, 1, 0));
                        break;
                    case Obstacle.Tree:
                        // The first draw decides whether the tree is a pine, each with even odds.
                        AddTree(batch, pos, rng.Randf() < 0.5f, rng.RandfRange(0.8f, 1.2f), rng);
                        break;
                    case Obstacle.Bush or Obstacle.Hedge:
                        batch.Add(ModelLibrary.PathFor("fab_nature", Pick(Bushes, rng)), ModelLibrary.Placement(pos, rng.RandfRange(0.8f, 1.2f), rng.Randf() * 360f));
                        break;
                }

                if (g is Ground.Floor or Ground.Deck) AddFloorEdges(batch, ground, x, y);
                // On dry tiles beside water, docks get dock edges. Other tiles get curbs only
                // where they touch built ground.
                if (g is not (Ground.Water or Ground.DeepWater or Ground.Void) && NearWater(ground, x, y))
                {
                    if (g == Ground.Dock) AddDockEdges(batch, ground, x, y);
                    else if (TouchesBuilt(ground, x, y)) AddCurbs(batch, ground, x, y);
                }
                AddRailings(batch, ground, obstacles, x, y, floor);
            }

        layer.Content.TryGetValue(chunk, out var content);
        if (content is not null)
        {
            foreach (var tree in content.Trees)
                AddTree(batch, GameConfig.TileToWorld(new Vector2I(tree.X, tree.Y)), tree.Pine, tree.Scale, rng, tree.Rot);
            foreach (var p in content.Props)
                batch.Add(ModelLibrary.PathFor(p.Kit, p.Model), PropPlacement(p));
        }

        // Patient: nothing is loaded in this frame; what is missing is asked for and the chunk waits.
        if (patient && batch.Paths.Any(p => !ModelLibrary.Ready(p)))
        {
            ModelLibrary.Prefetch(batch.Paths);
            node.Free();
            return false;
        }

        if (content is not null)
        {
            foreach (var p in content.Props)
            {
                // Only props whose model has a fire or a light get extras. Glow starts at the top
                // of the scaled model.
                var fire = FireOn(p.Model);
                var light = PropLight(p.Model);
                if (fire is null && light is null) continue;
                var at = PropPlacement(p).Origin;
                float height = ModelLibrary.Height(ModelLibrary.PathFor(p.Kit, p.Model)) * p.Scale;
                var glow = at + Vector3.Up * height;
                if (fire is not null)
                {
                    // The fire burns at its share of the model's height, as big as it says.
                    var (share, size) = fire.Value;
                    var flame = Flame.Make(size);
                    // When a fire is present, the light moves to the flame's height. For example,
                    // a share of 0.5 on a model 2 units tall puts both of them 1 unit up.
                    flame.Position = glow = at + Vector3.Up * (height * share);
                    flame.Emitting = true;
                    node.AddChild(flame);
                }
                if (light is not null)
                {
                    var (colour, energy, range) = light.Value;
                    node.AddChild(BudgetLight(new OmniLight3D { LightColor = colour, LightEnergy = energy, OmniRange = range, Position = glow }, true));
                }
            }
            foreach (var lamp in content.Lamps) AddLamp(node, batch, lamp);
        }

        batch.Build(node);
        foreach (var (material, spots) in flat)
        {
            var mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = _floorMesh, InstanceCount = spots.Count };
            // Instances keep the identity basis and differ only in position.
            for (int k = 0; k < spots.Count; k++) mm.SetInstanceTransform(k, new Transform3D(Basis.Identity, spots[k]));
            node.AddChild(new MultiMeshInstance3D { Multimesh = mm, MaterialOverride = material, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        }
        // The storey's one terrain, under this chunk.
        var span = to - from;
        // The layer's terrain is laid as one quad per chunk, scaled to the chunk's span and
        // centred on it. A chunk from (32,0) spanning 16 by 16 sits at (40, 0, 8).
        node.AddChild(new MeshInstance3D
        {
            Mesh = _floorMesh,
            MaterialOverride = layer.Terrain,
            Scale = new Vector3(span.X, 1, span.Y),
            Position = new Vector3(from.X + span.X / 2f, 0, from.Y + span.Y / 2f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });
        layer.Root.AddChild(node);
        // The chunk is registered only once it is complete, so the ContainsKey checks in
        // StreamLayer and Prewarm skip it from then on.
        layer.Chunks[chunk] = node;
        return true;
    }

    /// <summary>Where a prop stands: its tile, nudged and lifted, turned, tilted and scaled.</summary>
    static Transform3D PropPlacement(PropDef p) => new(
        Basis.FromEuler(new Vector3(Mathf.DegToRad(p.Pitch), Mathf.DegToRad(p.Rot), Mathf.DegToRad(p.Roll)), EulerOrder.Yxz).Scaled(Vector3.One * p.Scale),
        GameConfig.TileToWorld(new Vector2I(p.X, p.Y)) + new Vector3(p.Ox, p.Lift, p.Oy));
}
