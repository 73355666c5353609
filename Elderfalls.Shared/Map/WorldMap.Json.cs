/*
 * Converts a map to and from its JSON file. ToJson copies the map into a MapFile and turns each
 * level's ground and obstacle arrays into run strings with Runs.Write. FromJson reads a MapFile
 * and builds a new map, using defaults where the size, name or start is missing. It then adds each
 * level, fills it with Runs.Read and appends the lists. Blocking and the stair index are rebuilt
 * last, because both are derived from the layers and lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elderfalls.Shared.Map;

public sealed partial class WorldMap
{
    /// <summary>
    /// ReferenceMap.Load uses these options too. With camelCase writing and case-insensitive
    /// reading, "width" and "Width" bind the same way, and enums are read and written by name.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    // El archivo tal cual: lo que falta se queda en null y toma lo de un mapa nuevo.
    private sealed class MapFile
    {
        public string Name { get; set; }
        /// <summary>
        /// These are nullable so a missing key can be told apart from zero. FromJson then falls
        /// back to the new map's own value.
        /// </summary>
        public int? Width { get; set; }
        public int? Height { get; set; }
        public int? StartX { get; set; }
        public int? StartY { get; set; }
        public int? TempleX { get; set; }
        public int? TempleY { get; set; }
        public ReferenceAnchor Reference { get; set; }
        public List<LevelFile> Levels { get; set; }
        public List<PropDef> Props { get; set; }
        public List<TreeDef> Trees { get; set; }
        public List<LampDef> Lamps { get; set; }
        public List<HouseDef> Houses { get; set; }
        public List<RoofDef> Roofs { get; set; }
        public List<StairDef> Stairs { get; set; }
        public List<SpawnDef> MonsterSpawns { get; set; }
        public List<SpawnDef> Npcs { get; set; }
        public List<AmbientDef> Ambient { get; set; }
        public List<WallStyleDef> WallStyles { get; set; }
        public List<TorchDef> Torches { get; set; }
        public List<RewardDef> Rewards { get; set; }
        public List<MechanismDef> Mechanisms { get; set; }
    }

    // Una planta: el suelo y los obstáculos fila a fila, en tramos "Nombre*cuántos".
    private sealed class LevelFile
    {
        public int Level { get; set; }
        public string[] Ground { get; set; }
        public string[] Obstacles { get; set; }
    }

    /// <summary>
    /// Levels come out in ascending order because the Levels property sorts the keys.
    /// </summary>
    private string ToJson()
    {
        var file = new MapFile
        {
            Name = Name, Width = Width, Height = Height, StartX = StartX, StartY = StartY,
            TempleX = TempleX, TempleY = TempleY, Reference = Reference,
            Levels = Levels.Select(l => new LevelFile
            {
                Level = l, Ground = Runs.Write(_layers[l].Ground), Obstacles = Runs.Write(_layers[l].Obstacles),
            }).ToList(),
            Props = Props, Trees = Trees, Lamps = Lamps, Houses = Houses, Roofs = Roofs, Stairs = Stairs,
            MonsterSpawns = MonsterSpawns, Npcs = Npcs, Ambient = Ambient, WallStyles = WallStyles,
            Torches = Torches, Rewards = Rewards, Mechanisms = Mechanisms,
        };
        return JsonSerializer.Serialize(file, Json);
    }

    private static WorldMap FromJson(string json)
    {
        var file = JsonSerializer.Deserialize<MapFile>(json, Json);
        // The size must be set first, since AddLevel and every layer array are sized from Width *
        // Height. A missing width or height gives DefaultSize, 128.
        var map = new WorldMap(file.Width ?? DefaultSize, file.Height ?? DefaultSize);
        map.Name = file.Name ?? map.Name;
        map.StartX = file.StartX ?? map.StartX;
        map.StartY = file.StartY ?? map.StartY;
        // Temple coordinates are copied as they are, so a file without them leaves the map with no
        // temple and HomeX falls back to StartX.
        map.TempleX = file.TempleX;
        map.TempleY = file.TempleY;
        map.Reference = file.Reference;
        foreach (var level in file.Levels ?? [])
        {
            // AddLevel does nothing for a level that already exists. Level 0 therefore keeps the
            // grass layer the constructor made, and the runs paint over it. Cells the runs don't
            // reach keep the blank fill: Grass on level 0, Void on the others.
            map.AddLevel(level.Level);
            var layer = map._layers[level.Level];
            Runs.Read(level.Ground, layer.Ground);
            Runs.Read(level.Obstacles, layer.Obstacles);
        }
        // Fill appends to the map's get-only lists, and a missing list leaves it empty.
        static void Fill<T>(List<T> into, List<T> from) => into.AddRange(from ?? []);
        Fill(map.Props, file.Props);
        Fill(map.Trees, file.Trees);
        Fill(map.Lamps, file.Lamps);
        Fill(map.Houses, file.Houses);
        Fill(map.Roofs, file.Roofs);
        Fill(map.Stairs, file.Stairs);
        Fill(map.MonsterSpawns, file.MonsterSpawns);
        Fill(map.Npcs, file.Npcs);
        Fill(map.Ambient, file.Ambient);
        Fill(map.WallStyles, file.WallStyles);
        Fill(map.Torches, file.Torches);
        Fill(map.Rewards, file.Rewards);
        Fill(map.Mechanisms, file.Mechanisms);
        // This runs only after every layer and list is filled, because both indexes are built from
        // them. Without ReindexStairs, StairAt would find nothing.
        map.RebuildBlocking();
        map.ReindexStairs();
        return map;
    }
}

/// <summary>Capas de casillas como tramos "Nombre*cuántos" (o "Nombre" si es uno solo).</summary>
internal static class Runs
{
    /// <summary>
    /// Neighbouring equal cells are grouped. For example, [Grass, Grass, Grass, Dirt] gives
    /// "Grass*3" and "Dirt". An empty array gives no runs.
    /// </summary>
    public static string[] Write<T>(T[] cells) where T : struct, Enum
    {
        var runs = new List<string>();
        for (var i = 0; i < cells.Length;)
        {
            var start = i;
            while (i < cells.Length && cells[i].Equals(cells[start])) i++;
            runs.Add(i - start == 1 ? cells[start].ToString() : $"{cells[start]}*{i - start}");
        }
        return runs.ToArray();
    }

    /// Rellena <paramref name="into"/> desde el principio; lo que no cubren los tramos se queda como está.
    public static void Read<T>(string[] runs, T[] into) where T : struct, Enum
    {
        var i = 0;
        foreach (var run in runs ?? [])
        {
            // "Dirt*4" splits into the name Dirt and the count 4. A run without a star counts as
            // 1. A count that isn't a number makes int.Parse throw.
            var star = run.LastIndexOf('*');
            var name = star < 0 ? run : run[..star];
            var count = star < 0 ? 1 : int.Parse(run[(star + 1)..]);
            // An unknown name still moves i forward by its count and leaves those cells as they
            // were, so later runs stay aligned. Runs past the end of into are dropped.
            var known = Enum.TryParse<T>(name, out var value);
            for (var n = 0; n < count && i < into.Length; n++, i++)
                if (known) into[i] = value;
        }
    }
}
