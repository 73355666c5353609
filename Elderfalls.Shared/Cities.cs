using System.Collections.Generic;

namespace Elderfalls.Shared;

/// <summary>Las ciudades: su templo (donde despierta quien vive en ella), su muelle y su círculo de runas.</summary>
public static class Cities
{
    private static Dictionary<string, City> _all = new();

    internal static void Load(string json) => _all = GameData.ById(GameData.ReadList<City>(json), c => c.Id);

    /// <summary>La ciudad de ese id, o null.</summary>
    public static City Get(string id) => id != null ? _all.GetValueOrDefault(id) : null;

    /// <summary>El templo del hogar; el del mapa (x, y) si los datos no traen esa ciudad.</summary>
    public static (int X, int Y) Temple(string home, int x, int y) =>
        Get(home) is { } city ? (city.TempleX, city.TempleY) : (x, y);
}

/// <summary>
/// Una ciudad. Para llegar en barco hace falta su nivel y, si NeedsVocation, tener vocación;
/// el barco deja en el muelle y las runas, en el círculo (que puede estar en otra planta).
/// </summary>
public class City
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public int TempleX { get; init; }
    public int TempleY { get; init; }
    public int DockX { get; init; }
    public int DockY { get; init; }
    public int RuneX { get; init; }
    public int RuneY { get; init; }
    public int RuneLevel { get; init; }
    public int MinLevel { get; init; } = 1;
    public bool NeedsVocation { get; init; }
}
