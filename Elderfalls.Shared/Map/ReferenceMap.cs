using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Elderfalls.Shared.Map;

/// <summary>Una ciudad del calco, para situar el mapa sobre ella.</summary>
public sealed record ReferenceTown(string Name, int X, int Y);

/// <summary>
/// Un calco (.ref) de una planta del mapa real: el suelo y los obstáculos de un rectángulo
/// que empieza en (x, y), y sus ciudades. Es JSON, con las capas en tramos como las del mapa:
/// <c>{ "x", "y", "width", "height", "towns": [{ "name", "x", "y" }], "ground": [...], "obstacles": [...] }</c>.
/// </summary>
public sealed class ReferenceMap
{
    private sealed class RefFile
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public List<ReferenceTown> Towns { get; set; }
        public string[] Ground { get; set; }
        public string[] Obstacles { get; set; }
    }

    private int _x, _y, _width, _height;
    private Ground[] _ground;
    private Obstacle[] _obstacles;

    public IEnumerable<ReferenceTown> Towns { get; private set; }

    public static ReferenceMap Load(string path)
    {
        var file = JsonSerializer.Deserialize<RefFile>(File.ReadAllText(path), WorldMap.Json);
        var map = new ReferenceMap
        {
            _x = file.X, _y = file.Y, _width = file.Width, _height = file.Height,
            _ground = new Ground[file.Width * file.Height],
            _obstacles = new Obstacle[file.Width * file.Height],
            Towns = file.Towns ?? [],
        };
        System.Array.Fill(map._ground, Ground.Drop);
        Runs.Read(file.Ground, map._ground);
        Runs.Read(file.Obstacles, map._obstacles);
        return map;
    }

    /// <summary>Suelo y obstáculo del calco en esas coordenadas; fuera de él, Drop (nada).</summary>
    public (Ground, Obstacle) At(int x, int y)
    {
        int cx = x - _x, cy = y - _y;
        if (cx < 0 || cy < 0 || cx >= _width || cy >= _height) return (Ground.Drop, Obstacle.None);
        return (_ground[cy * _width + cx], _obstacles[cy * _width + cx]);
    }
}
