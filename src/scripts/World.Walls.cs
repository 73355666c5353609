/*
 * Picks how each wall tile looks and places window, door, lintel and timber-frame models for it.
 * Wall styles from the map are flattened once into `_wallMaterials` (tile to style string) and
 * `_ropeZone`, and `WallMaterial`, `RawMaterial` and `IsWindow` all read that shared cache. A
 * generic wall takes its look from nearby styled walls through `HouseMaterialAround`. Failing
 * that, `WallStyleAt` chooses from the ground near the tile. `AddWindow` and `AddDoor` orient
 * their models with `WallFacing`, and `AddTimberFrame` registers procedural beam parts under fixed
 * model keys.
 */
using Elderfalls.Shared;
using Elderfalls.Shared.Map;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JuegoMmo;

public partial class World
{
    /// <summary>
    /// Material de la pared en (x,y,floor). Usa el estilo del mapa y, si es genérico, el de la casa vecina.
    /// Sin estilo en el mapa, usa el de la casa vecina o el enlucido que da el suelo cercano.
    /// </summary>
    string WallMaterial(int x, int y, int floor)
    {
        // With styling off, every wall gets the plain "wall" material and the cache below is never
        // built.
        if (!Stylized)
            return "wall";
        if (_wallMaterials == null)
        {
            // `Tiles` is a flat x,y,x,y… array, so pair i is (Tiles[2i], Tiles[2i+1]), and each
            // pair becomes a (x, y, Level) key with its style.
            var styles = Map.WallStyles
               .SelectMany(w => Enumerable.Range(0, w.Tiles.Length / 2).Select(i => ((w.Tiles[2 * i], w.Tiles[2 * i + 1], w.Level), w.Style)))
               .ToList();
            // "ropezone" entries are kept out of the material map. When one tile has several
            // styles, the first one listed wins.
            _wallMaterials = styles
               .Where(p => p.Item2 != "ropezone")
               .GroupBy(p => p.Item1)
               .ToDictionary(g => g.Key, g => g.First().Item2);
            // The rope-zone tiles are stored apart from the materials; nothing in this method
            // reads them.
            _ropeZone = styles.Where(p => p.Item2 == "ropezone").Select(p => p.Item1).ToHashSet();
        }

        if (_wallMaterials.TryGetValue((x, y, floor), out var raw))
        {
            var material = RawMaterial(x, y, floor);
            // An explicit but generic style ("wall") still borrows the neighbouring house's
            // material. Any other explicit material is used as it is.
            return material == "wall" ? (HouseMaterialAround(x, y, floor) ?? material) : material;
        }
        // A tile with no map style tries the neighbouring house, then falls back to plaster beside
        // a deck and to plain wall elsewhere.
        return HouseMaterialAround(x, y, floor)
            ?? (WallStyleAt(x, y, floor) == WallStyle.Plaster ? "plaster" : "wall");
    }

    string RawMaterial(int x, int y, int floor)
    {
        if (!_wallMaterials.TryGetValue((x, y, floor), out var raw))
            return "wall";
        // Only the part before ':' selects the material, so "brick:window" gives "brick". Both
        // "plaster" and "wood" render as plaster, and unknown styles render as "wall".
        return raw.Split(':')[0] switch
        {
            "brick" => "brick",
            "plaster" or "wood" => "plaster",
            "sandstone" => "sandstone",
            "bark" => "bark",
            "rope" => "rope",
            _ => "wall",
        };
    }

    /// Material de la casa junto a una pared genérica: recorre hasta cuatro tramos de muro sin estilo; la corteza tiene prioridad.
    string HouseMaterialAround(int x, int y, int floor)
    {
        // This is a breadth-first walk along the wall from the start tile. Only generic walls are
        // walked through. Styled neighbours are counted but never expanded.
        var visited = new HashSet<Vector2I> { new(x, y) };
        var queue = new Queue<Vector2I>(visited);
        var materials = new List<string>();
        // The walk stops once more than four tiles have been visited. Because one pass can add
        // several tiles, the count can go past four, and the check at the end then returns null.
        while (queue.Count > 0 && visited.Count <= 4)
        {
            var t = queue.Dequeue();
            foreach (var d in new[] { Vector2I.Up, Vector2I.Down, Vector2I.Left, Vector2I.Right })
            {
                var neighbor = t + d;
                if (visited.Contains(neighbor) || !IsWallAt(neighbor.X, neighbor.Y, floor))
                    continue;
                var material = RawMaterial(neighbor.X, neighbor.Y, floor);
                if (material is "brick" or "plaster" or "bark")
                {
                    materials.Add(material);
                    continue;
                }
                if (material == "wall")
                {
                    visited.Add(neighbor);
                    queue.Enqueue(neighbor);
                }
            }
        }
        // Bark wins outright. Otherwise the most frequent material is returned, and on a tie the
        // first one met wins because the LINQ ordering is stable. For example, brick, plaster,
        // brick gives "brick".
        if (materials.Contains("bark"))
            return "bark";
        return materials.Count > 0 && visited.Count <= 4
            ? materials.GroupBy(m => m).OrderByDescending(g => g.Count()).First().Key : null;
    }

    bool IsWindow(int x, int y, int floor)
    {
        // This call is made only to build the `_wallMaterials` cache before it is read. Windows
        // are the styles that end in ":window".
        WallMaterial(x, y, floor);
        return _wallMaterials?.TryGetValue((x, y, floor), out var raw) == true && raw.EndsWith(":window");
    }

    /// Los paneles miran de frente a la habitación, es decir, a lo largo del muro mismo.
    float WallFacing(int x, int y, int floor) =>
        IsWallAt(x - 1, y, floor) || IsWallAt(x + 1, y, floor)
        || Map.ObstacleAt(x - 1, y, floor) == Obstacle.Door || Map.ObstacleAt(x + 1, y, floor) == Obstacle.Door
        ? 0 : 90;

    /// <summary>
    /// Houses of plaster, wood, brick or bark get the larger timber window set higher. Other
    /// materials get the stone window. The same model is placed twice, rotated 180°, so it shows on
    /// both faces of the wall.
    /// </summary>
    void AddWindow(InstanceBatch batch, Vector3 pos, int x, int y, int floor, string material)
    {
        var sameAsHouse = material is "plaster" or "wood" or "brick" or "bark";
        var window = sameAsHouse ? WindowTimberPath : WindowStonePath;
        var scale = sameAsHouse ? 1.15f : 1.5f;
        var height = sameAsHouse ? 0.65f : 0.45f;
        batch.Add(window, ModelLibrary.Placement(pos + Vector3.Up * height, scale, WallFacing(x, y, floor)));
        batch.Add(window, ModelLibrary.Placement(pos + Vector3.Up * height, scale, WallFacing(x, y, floor) + 180));
    }

    void AddDoor(InstanceBatch batch, Vector3 pos, int x, int y, int floor)
    {
        bool Indoor(int ax, int ay)
        {
            var g = Map.GroundAt(ax, ay, floor);
            return g is Ground.Deck or Ground.Hall;
        }
        bool Door(int ax, int ay) => Map.ObstacleAt(ax, ay, floor) == Obstacle.Door;
        var facing = WallFacing(x, y, floor);
        // A door that has indoor ground (deck or hall) on both sides is an inner doorway and gets
        // no model.
        if (facing == 0 ? Indoor(x, y - 1) && Indoor(x, y + 1) : Indoor(x - 1, y) && Indoor(x + 1, y))
            return;
        // (dx, dy) steps along the wall. It is vertical in y when the facing is 90 and horizontal
        // in x when the facing is 0.
        var (dx, dy) = facing != 0 ? (0, 1) : (1, 0);
        // A door tile with another door beside it along the wall gets only a lintel. A door tile
        // on its own gets the full door at scale 1.75.
        if (Door(x - dx, y - dy) || Door(x + dx, y + dy))
        {
            batch.Add(LintelPath, ModelLibrary.Placement(pos, 1, facing));
            return;
        }
        batch.Add(DoorPath, ModelLibrary.Placement(pos, 1.75f, facing));
    }

    /// <summary>
    /// Estilo de las paredes según el suelo cercano: sillería junto a un salón, enlucido junto a una cubierta,
    /// si no ladrillo. Con inherit, un muro de ladrillo toma el estilo de un muro vecino que no lo sea.
    /// </summary>
    WallStyle WallStyleAt(int x, int y, int floor, bool inherit = true)
    {
        if (!Stylized)
            return WallStyle.Brick;
        // The non-inheriting call is what ends the recursion. A brick wall takes the first
        // non-brick style found among its four orthogonal wall neighbours, checked in the order N,
        // E, S, W.
        if (inherit && WallStyleAt(x, y, floor, false) == WallStyle.Brick)
        {
            foreach (var (dx, dy) in new[] { (0, -1), (1, 0), (0, 1), (-1, 0) })
            {
                if (!IsWallAt(x + dx, y + dy, floor))
                    continue;
                var other = WallStyleAt(x + dx, y + dy, floor, false);
                if (other != WallStyle.Brick)
                    return other;
            }
            return WallStyle.Brick;
        }
        bool nearDeck = false;
        // The eight tiles checked are the four orthogonal ones at distance 1 and at distance 2.
        // Tiles out of bounds and wall or door tiles are skipped. Any hall gives ashlar at once. A
        // deck gives plaster only when no hall is found.
        foreach (var (dx, dy) in new[] { (0, -1), (1, 0), (0, 1), (-1, 0), (0, -2), (2, 0), (0, 2), (-2, 0) })
        {
            if (!Map.InBounds(x + dx, y + dy) || Map.ObstacleAt(x + dx, y + dy, floor)
                is Obstacle.Wall or Obstacle.Door)
                continue;
            var g = Map.GroundAt(x + dx, y + dy, floor);
            if (g == Ground.Hall) return WallStyle.Ashlar;
            if (g == Ground.Deck) nearDeck = true;
        }
        return nearDeck ? WallStyle.Plaster : WallStyle.Brick;
    }

    static void AddTimberFrame()
    {
        // Dark-tinted plank material that is shared by every beam below.
        var beam = Tint(Styled("res://assets/fab/fantastic_village/models/T_wood_planks_03_BC.png", null, 0.9f),
                        new Color(0.55f, 0.40f, 0.30f));
        var thickness = 0.34f;
        var depth = 0.35f;
        // Two variants are built. The first is a full-height post from the ground up. The "_ext"
        // variant is a 2.3-unit post that runs from -2.3 up to 0, below floor level.
        foreach (var (suffix, elevation, height) in new[] { ("", 0f, WallHeight), ("_ext", -2.3f, 2.3f) })
        {
            var postKey = "proc://plaster_post" + suffix;
            var railKey = "proc://plaster_arm" + suffix;
            // The new beam is appended to whatever parts are already registered under the key, and
            // the combined list is then registered again.
            var post = new List<ModelLibrary.Part>(ModelLibrary.Parts(postKey));
            post.Add(new ModelLibrary.Part(new BoxMesh { Size = new Vector3(thickness, height, thickness), Material = beam },
                                           new Transform3D(Basis.Identity, Vector3.Up * (elevation + height / 2))));
            ModelLibrary.Register(postKey, post);

            var rail = new List<ModelLibrary.Part>(ModelLibrary.Parts(railKey));
            // Rails sit 0.15 + 0.35/2 = 0.325 units toward -z. The base variant gets a rail at the
            // bottom and one at the top. The "_ext" variant gets only a top rail at -2.3 + 2.3 -
            // 0.08 = -0.08.
            var reach = 0.15f + depth / 2;
            if (suffix == "")
                rail.Add(new ModelLibrary.Part(new BoxMesh { Size = new Vector3(thickness, 0.16f, depth), Material = beam },
                                               new Transform3D(Basis.Identity, new Vector3(0, 0.08f, -reach))));
            rail.Add(new ModelLibrary.Part(new BoxMesh { Size = new Vector3(thickness, 0.16f, depth), Material = beam },
                                           new Transform3D(Basis.Identity, new Vector3(0, elevation + height - 0.08f, -reach))));
            ModelLibrary.Register(railKey, rail);
        }
    }
}
