/*
 * Checks that a WorldMap keeps its content through saving and loading, fills in what an incomplete
 * file leaves out, finds paths and free tiles, sends stairs and climbs to the right floor, undoes
 * and redoes through snapshots, and trims on resize. Each test instance gets its own temporary
 * folder, created in the constructor and deleted with everything in it by Dispose. Only the first
 * two tests touch files; the rest build small maps in memory. Walk turns the direction indices
 * that FindPath and NextStep return into tiles, so assertions can talk about positions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elderfalls.Shared.Map;

namespace Elderfalls.Tests;

public class MapTests : IDisposable
{
    /// <summary>
    /// The "N" format gives the GUID as 32 hex digits without hyphens, so two instances never share
    /// a folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "mapa-" + Guid.NewGuid().ToString("N"));

    public MapTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    // Las direcciones de un camino, en el orden de Direction (el norte es -y).
    private static readonly (int X, int Y)[] Steps =
        [(0, -1), (1, 0), (0, 1), (-1, 0), (1, -1), (1, 1), (-1, 1), (-1, -1)];

    /// <summary>
    /// Each tile after a step is recorded and the starting tile is not. For example, from (2, 5)
    /// the path [2] applies (0, 1) and gives [(2, 6)]. An index outside 0..7 throws from the Steps
    /// lookup.
    /// </summary>
    private static List<(int X, int Y)> Walk(int x, int y, IEnumerable<int> path)
    {
        var tiles = new List<(int, int)>();
        foreach (var d in path)
        {
            x += Steps[d].X;
            y += Steps[d].Y;
            tiles.Add((x, y));
        }
        return tiles;
    }

    [Fact]
    public void SaveThenLoadKeepsEveryKindOfContent()
    {
        // Every collection gets at least one entry, on three levels, so a kind of content or level
        // left out of the save shows up as a failed assertion below.
        var map = new WorldMap(24, 16)
        {
            Name = "Prueba", StartX = 3, StartY = 4, TempleX = 10, TempleY = 11,
            Reference = new ReferenceAnchor("realmap/floor7.ref", 32000, 31000),
        };
        map.AddLevel(-1);
        map.AddLevel(1);
        map.SetGround(5, 5, Ground.Water, 0);
        map.SetGround(6, 5, Ground.Street, 0);
        map.SetGround(2, 2, Ground.Dirt, -1);
        map.SetGround(7, 7, Ground.Floor, 1);
        map.SetObstacle(8, 8, Obstacle.Wall, 0);
        map.SetObstacle(9, 9, Obstacle.Stairs, 0);
        map.Props.Add(new PropDef("tripo", "furn_chest", 1, 1, 0.8f, 90, 0, 0.1f, -0.2f, 0.53f));
        map.Trees.Add(new TreeDef(2, 3, true, 2.8f, 45, 0));
        map.Lamps.Add(new LampDef(4, 4, 0, "crystal"));
        map.Houses.Add(new HouseDef("Casa 1", 12, 2, 5, 4, 14, 5, true,
            [new FurnitureDef("furn_bed", 13, 3, 1, 0, "tripo")], 0) { Private = true, Style = "brick", Roof = "slate" });
        map.Roofs.Add(new RoofDef(1, [7, 7, 8, 7], false, true));
        map.Stairs.Add(new StairDef(9, 9, 0, "hole"));
        map.MonsterSpawns.Add(new SpawnDef("rat", 20, 10, 0));
        map.Npcs.Add(new SpawnDef("bruno", 6, 6, 0));
        map.Ambient.Add(new AmbientDef("farmer", 3, 12, 4, 0));
        map.WallStyles.Add(new WallStyleDef(0, "plaster:window", [12, 2, 13, 2]));
        map.Torches.Add(new TorchDef(0, [16, 2]));
        map.Rewards.Add(new RewardDef("destino_mage", 21, 3, 0, "destino"));
        map.Mechanisms.Add(new MechanismDef("palanca", "use", 10, 1, 0,
            [new MechanismChange(11, 1, 0, Obstacle: Obstacle.DoorOpen)]) { Message = "Se oye un chasquido.", Seconds = 5 });
        var path = Path.Combine(_dir, "mapa.json");

        map.Save(path);
        var loaded = WorldMap.LoadOrCreate(path);

        Assert.Equal((24, 16, "Prueba", 3, 4, (int?)10, (int?)11), (loaded.Width, loaded.Height, loaded.Name, loaded.StartX, loaded.StartY, loaded.TempleX, loaded.TempleY));
        Assert.Equal(map.Reference, loaded.Reference);
        // The levels come back in ascending order even though -1 and 1 were added after 0.
        Assert.Equal(new[] { -1, 0, 1 }, loaded.Levels);
        foreach (var level in map.Levels)
        {
            Assert.True(map.GroundOf(level).SequenceEqual(loaded.GroundOf(level)));
            Assert.True(map.ObstaclesOf(level).SequenceEqual(loaded.ObstaclesOf(level)));
        }
        Assert.Equivalent(map.Props, loaded.Props, strict: true);
        Assert.Equivalent(map.Trees, loaded.Trees, strict: true);
        Assert.Equivalent(map.Lamps, loaded.Lamps, strict: true);
        Assert.Equivalent(map.Houses, loaded.Houses, strict: true);
        Assert.Equivalent(map.Roofs, loaded.Roofs, strict: true);
        Assert.Equivalent(map.Stairs, loaded.Stairs, strict: true);
        Assert.Equivalent(map.MonsterSpawns, loaded.MonsterSpawns, strict: true);
        Assert.Equivalent(map.Npcs, loaded.Npcs, strict: true);
        Assert.Equivalent(map.Ambient, loaded.Ambient, strict: true);
        Assert.Equivalent(map.WallStyles, loaded.WallStyles, strict: true);
        Assert.Equivalent(map.Torches, loaded.Torches, strict: true);
        Assert.Equivalent(map.Rewards, loaded.Rewards, strict: true);
        Assert.Equivalent(map.Mechanisms, loaded.Mechanisms, strict: true);
        // Lo que bloquea y las escaleras se recalculan al cargar.
        Assert.True(loaded.IsBlocked(13, 3, 0));
        Assert.Equal("hole", loaded.StairAt(9, 9, 0)?.Kind);
    }

    [Fact]
    public void LoadOrCreateGivesNewMapDefaultsForWhatIsMissing()
    {
        // A path that does not exist gives a fresh map of DefaultSize covered in grass, with
        // nothing written to disk first.
        var created = WorldMap.LoadOrCreate(Path.Combine(_dir, "no-existe.json"));
        var path = Path.Combine(_dir, "viejo.json");
        // The file has an unknown field, a run-length cell "Water*3", an unknown ground name and
        // only two ground entries for 30 cells; the assertions expect three water tiles and then
        // grass where the name is unknown or the data runs out.
        File.WriteAllText(path, """
            { "width": 6, "height": 5, "otroCampo": 1,
              "levels": [ { "level": 0, "ground": [ "Water*3", "Desconocido" ] } ],
              "houses": [ { "name": "Vieja", "x": 1, "y": 1, "w": 3, "h": 3, "doorX": 2, "doorY": 3 } ] }
            """);

        var old = WorldMap.LoadOrCreate(path);

        Assert.Equal((WorldMap.DefaultSize, WorldMap.DefaultSize), (created.Width, created.Height));
        Assert.All(created.GroundOf(0).ToArray(), g => Assert.Equal(Ground.Grass, g));
        Assert.Equal(new[] { Ground.Water, Ground.Water, Ground.Water, Ground.Grass, Ground.Grass }, old.GroundOf(0)[..5].ToArray());
        // No start is in the file; (3, 2) is half of 6 by 5, rounded down.
        Assert.Equal((3, 2), (old.StartX, old.StartY));
        Assert.Empty(old.Houses[0].Furniture);
        Assert.Null(old.TempleX);
    }

    [Fact]
    public void FindPathGoesRoundWallsAndClosedDoorsAndFailsWhenWalledIn()
    {
        // Un muro en x = 5 con una puerta cerrada en (5, 8) y un hueco en (5, 9).
        var map = new WorldMap(10, 10);
        for (var y = 0; y < 8; y++) map.SetObstacle(5, y, Obstacle.Wall, 0);
        map.SetObstacle(5, 8, Obstacle.DoorClosed, 0);

        // Reaching (8, 5) means crossing x = 5, and the assertion below allows only (5, 9), so the
        // closed door at (5, 8) counts as impassable.
        var path = map.FindPath(2, 5, 8, 5, (_, _) => true, 15000, 0, false);
        var tiles = Walk(2, 5, path);

        Assert.Equal((8, 5), tiles[^1]);
        Assert.Equal(new[] { (5, 9) }, tiles.Where(t => t.X == 5));
        // El primer paso ya baja hacia el hueco; sin alejarse lo bastante no hay paso.
        Assert.Equal(6, Walk(2, 5, [map.NextStep(2, 5, 8, 5, (_, _) => true, 14, 0).Value])[0].Y);
        Assert.Null(map.NextStep(2, 5, 8, 5, (_, _) => true, 3, 0));

        // With the gap filled, x = 5 is closed from y = 0 to 9, so no route exists and the result
        // is null.
        map.SetObstacle(5, 9, Obstacle.Rock, 0);
        Assert.Null(map.FindPath(2, 5, 8, 5, (_, _) => true, 15000, 0, false));
    }

    [Fact]
    public void FreeNearSkipsWhatCannotBeStoodOnOrIsTaken()
    {
        // Un árbol en (3, 3), agua alrededor salvo (4, 4), que está ocupada.
        var map = new WorldMap(7, 7);
        map.Trees.Add(new TreeDef(3, 3, false, 2, 0, 0));
        // The tree is only appended to a list, so blocking is rebuilt for it to occupy (3, 3).
        map.RebuildBlocking();
        for (var y = 2; y <= 4; y++)
            for (var x = 2; x <= 4; x++)
                if ((x, y) is not ((3, 3) or (4, 4))) map.SetGround(x, y, Ground.Water, 0);

        // Every tile one step away is water, the tree, or rejected by the predicate; the expected
        // (1, 1) is a corner of the next ring out, which also fixes the order the search tries
        // tiles.
        var free = map.FreeNear(3, 3, (x, y) => (x, y) != (4, 4), 0);

        Assert.Equal((1, 1), free);
    }

    [Fact]
    public void StairsAndClimbsArriveOnTheOtherFloor()
    {
        var map = new WorldMap(10, 10);
        map.AddLevel(-1);
        map.AddLevel(1);
        // Bajada en (5, 5): abajo hay suelo en (5, 5) y (6, 5).
        map.SetObstacle(5, 5, Obstacle.Stairs, 0);
        map.SetGround(5, 5, Ground.Dirt, -1);
        map.SetGround(6, 5, Ground.Dirt, -1);
        // Escala en (2, 2) mirando al este: arriba solo hay suelo en (3, 2).
        map.SetObstacle(2, 2, Obstacle.ClimbWall, 0);
        map.Stairs.Add(new StairDef(2, 2, 0, "ladder", 1));
        // The ladder is only appended to Stairs, so the index is rebuilt before IsClimb and
        // ClimbArrival can find it.
        map.ReindexStairs();
        map.SetGround(3, 2, Ground.Floor, 1);
        // Index 1 of Steps is (1, 0), east.
        var east = 1;

        Assert.Equal(-1, map.StairsTarget(5, 5, 0));
        // Going down while facing east lands one tile past the stairs at (6, 5); when the
        // predicate refuses x = 6, the next assertion expects the stairs' own tile.
        Assert.Equal((6, 5, -1), map.StairsArrival(5, 5, 0, east, (_, _, _) => true));
        Assert.Equal((5, 5, -1), map.StairsArrival(5, 5, 0, east, (x, _, _) => x != 6));
        Assert.True(map.IsClimb(2, 2, 0));
        Assert.Equal((3, 2, 1), map.ClimbArrival(2, 2, 0, (_, _, _) => true));
        // With no acceptable tile above, the climb has no arrival.
        Assert.Null(map.ClimbArrival(2, 2, 0, (_, _, _) => false));
    }

    [Fact]
    public void SnapshotUndoesAndRedoesAnEdit()
    {
        var map = new WorldMap(12, 12);
        map.Props.Add(new PropDef("tripo", "furn_barrel", 1, 1, 0.8f, 0, 0));

        // Como el editor: instantánea, cambio, deshacer (guardando para rehacer) y rehacer.
        var undo = map.TakeSnapshot(0);
        map.SetGround(4, 4, Ground.Sand, 0);
        map.Props.Clear();
        map.AddLevel(1);
        map.Resize(8, 8);
        // Taking redo at undo's level and then restoring undo follows the editor's order: the
        // current state is kept before it is overwritten.
        var redo = map.TakeSnapshot(undo.Level);
        map.RestoreSnapshot(undo);

        Assert.Equal((12, 12), (map.Width, map.Height));
        Assert.Equal(Ground.Grass, map.GroundAt(4, 4, 0));
        Assert.Single(map.Props);
        Assert.False(map.HasLevel(1));
        // (1, 1) is the barrel's tile, so restoring also rebuilds blocking rather than only the
        // lists.
        Assert.True(map.IsBlocked(1, 1, 0));

        map.RestoreSnapshot(redo);

        Assert.Equal((8, 8), (map.Width, map.Height));
        Assert.Equal(Ground.Sand, map.GroundAt(4, 4, 0));
        Assert.Empty(map.Props);
        Assert.True(map.HasLevel(1));
    }

    [Fact]
    public void ResizeKeepsWhatFits()
    {
        var map = new WorldMap(10, 10);
        map.AddLevel(-1);
        map.SetGround(2, 3, Ground.Sand, 0);
        map.SetObstacle(1, 4, Obstacle.Wall, -1);
        map.Props.Add(new PropDef("tripo", "furn_well", 2, 2, 1.5f, 0, 0));
        map.Props.Add(new PropDef("tripo", "furn_well", 8, 2, 1.5f, 0, 0));
        map.Houses.Add(new HouseDef("Dentro", 1, 1, 4, 4, 2, 4, false, [], 0));
        map.Houses.Add(new HouseDef("Cortada", 4, 4, 4, 4, 5, 7, false, [], 0));
        map.Roofs.Add(new RoofDef(0, [1, 1, 7, 1], false));
        map.StartX = 9;

        // At width 6, the well at x = 8 and "Cortada" (x 4 to 7) no longer fit and are dropped
        // whole, the roof keeps only its (1, 1) pair out of (1, 1) and (7, 1), and StartX 9
        // becomes 5, the last column.
        map.Resize(6, 8);

        Assert.Equal((6, 8), (map.Width, map.Height));
        Assert.Equal(Ground.Sand, map.GroundAt(2, 3, 0));
        Assert.Equal(Obstacle.Wall, map.ObstacleAt(1, 4, -1));
        Assert.Equal(new[] { (2, 2) }, map.Props.Select(p => (p.X, p.Y)));
        Assert.Equal(new[] { "Dentro" }, map.Houses.Select(h => h.Name));
        Assert.Equal(new[] { 1, 1 }, map.Roofs.Single().Tiles);
        Assert.Equal(5, map.StartX);

        // Growing again keeps old cells; new ones are grass on level 0 and void on level -1.
        map.Resize(9, 9);

        Assert.Equal(Ground.Sand, map.GroundAt(2, 3, 0));
        Assert.Equal(Ground.Grass, map.GroundAt(8, 8, 0));
        Assert.Equal(Ground.Void, map.GroundAt(8, 8, -1));
    }
}
