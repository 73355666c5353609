using System.Collections.Generic;
using Godot;

namespace JuegoMmo;

/// <summary>
/// The cast-bar icon of a spell: the icon file where one exists (the pack's folder
/// first, then the game's own) and the painted glyph where none does.
/// </summary>
public static class SpellIcons
{
    const string PackDir = "res://assets/fab/spell_icons/";
    const string OwnDir = "res://assets/ui/spells/";

    /// <summary>The icon files and painted fallbacks by spell words.</summary>
    static readonly Dictionary<string, (string File, string Fallback)> Table = new()
    {
        ["lux sana"] = ("lux_sana", "91_HP"), ["fiat lux"] = ("fiat_lux", "54_star_gold"),
        ["ventus pes"] = ("ventus_pes", "94_energy"), ["ira ferro"] = ("ira_ferro", "13_Sword"),
        ["impetus ferro"] = ("impetus_ferro", "17_Shield"), ["sagitta acris"] = ("sagitta_acris", "20_Bow"),
    };

    static readonly Dictionary<string, Texture2D> Cache = new();

    public static Texture2D Get(string words)
    {
        // Unknown or null words return null and are never cached.
        if (words == null || !Table.TryGetValue(words, out var icon))
            return null;
        // Both loaded and painted icons are cached, so the file check runs once per spell. The
        // cache is never cleared.
        if (Cache.TryGetValue(words, out var cached))
            return cached;
        // The pack folder is checked first, so its icon wins when both folders have one.
        foreach (var dir in new[] { PackDir, OwnDir })
            if (ResourceLoader.Exists(dir + icon.File + ".png"))
                return Cache[words] = GD.Load<Texture2D>(dir + icon.File + ".png");
        return Cache[words] = UiKit.Painted(icon.Fallback);   // no icon file: the painted glyph
    }
}
