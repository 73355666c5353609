using System;
using System.Collections.Generic;
using Elderfalls.Shared.Map;

namespace Elderfalls.Shared;

/// <summary>
/// La comida y el hambre: cada comida alimenta unos segundos, hasta 20 minutos de saciedad, y
/// cura un punto de vida por cada 10 s que alimenta. Sin saciedad no se recupera vida ni maná.
/// En el botín y las recompensas una comida es "food:id"; en la hoja, una cuenta por id.
/// </summary>
public static class Food
{
    public const double MaxSatiety = 1200;
    private const string Prefix = "food:";

    private static Dictionary<string, FoodDef> _all = new();

    internal static void Load(string json) => _all = GameData.ById(GameData.ReadList<FoodDef>(json), f => f.Id);

    public static FoodDef Get(string id) => id != null ? _all.GetValueOrDefault(id) : null;

    /// <summary>La comida de una entrada de botín ("food:bread" da "bread"), o null si no es comida.</summary>
    public static string FromItem(string item) => item.StartsWith(Prefix) ? item[Prefix.Length..] : null;

    /// <summary>Come una ración de la despensa: lo que se dice y la vida que cura (0 si no se pudo).</summary>
    public static (string Log, int Heal) Eat(CharacterSheet sheet, string food)
    {
        if (Get(food) is not { } def) return ("Eso no se come.", 0);
        if (sheet.Food.GetValueOrDefault(food) <= 0) return ($"No te queda {def.Name.ToLowerInvariant()}.", 0);
        if (sheet.Satiety + def.Seconds > MaxSatiety) return ("Estás lleno.", 0);
        sheet.Food[food]--;
        sheet.Satiety += def.Seconds;
        return ($"Comes {def.Name.ToLowerInvariant()}.", Math.Max(1, (int)(def.Seconds / 10)));
    }

    /// <summary>Pasa el tiempo; true justo cuando se acaba la saciedad.</summary>
    public static bool Digest(CharacterSheet sheet, double seconds)
    {
        if (sheet.Satiety <= 0) return false;
        sheet.Satiety = Math.Max(0, sheet.Satiety - seconds);
        return sheet.Satiety == 0;
    }

    public static bool Fed(CharacterSheet sheet) => sheet.Satiety > 0;

    /// <summary>Si de ese modelo (un pozo, una fuente) se bebe.</summary>
    public static bool IsWaterSource(string model) => Furniture.Kind(model)?.Water == true;

    /// <summary>Si hay agua al lado de (x, y): una casilla de agua o una fuente.</summary>
    public static bool WaterNear(WorldMap map, int x, int y, int level)
    {
        for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++)
                if (map.GroundAt(x + dx, y + dy, level) == Ground.Water)
                    return true;
        return Furniture.Near(map, x, y, level, 1, k => k.Water);
    }
}

/// <summary>Una comida: cuántos segundos alimenta y el color de su icono.</summary>
public class FoodDef
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Color { get; init; } = "#c08050";
    public float Seconds { get; init; }
}
