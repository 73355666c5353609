using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elderfalls.Shared;

/// <summary>
/// Los datos del juego: cada catálogo se lee de su fichero JSON de la carpeta data/.
/// Un fichero que falta deja su catálogo vacío.
/// </summary>
public static class GameData
{
    /// <summary>Los ficheros y quién lee cada uno: un catálogo nuevo es una línea más.</summary>
    private static readonly (string File, Action<string> Read)[] Catalogues =
    {
        ("items.json", Items.Load),
        ("monsters.json", Rules.Load),
        ("npcs.json", json => _npcs = ById(ReadList<NpcDef>(json), n => n.Id)),
        ("spells.json", Spells.Load),
        ("vocations.json", Vocations.Load),
    };

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private static Dictionary<string, NpcDef> _npcs = new();

    /// <summary>Los NPC por su id.</summary>
    public static IReadOnlyDictionary<string, NpcDef> Npcs => _npcs;

    /// <summary>La carpeta data/ más cercana subiendo desde la raíz del juego; si no hay, la de la raíz.</summary>
    public static string FindDataDir(string root)
    {
        for (var dir = new DirectoryInfo(Path.GetFullPath(root)); dir != null; dir = dir.Parent)
        {
            string data = Path.Combine(dir.FullName, "data");
            if (Directory.Exists(data))
                return data;
        }
        return Path.Combine(root, "data");
    }

    /// <summary>Lee todos los catálogos de la carpeta (y olvida los de antes).</summary>
    public static void Load(string dir)
    {
        foreach (var (file, read) in Catalogues)
        {
            string path = Path.Combine(dir, file);
            read(File.Exists(path) ? File.ReadAllText(path) : null);
        }
    }

    /// <summary>Una lista JSON de definiciones; sin texto, la lista vacía.</summary>
    internal static List<T> ReadList<T>(string json) =>
        json == null ? new List<T>() : JsonSerializer.Deserialize<List<T>>(json, Options) ?? new List<T>();

    /// <summary>Las definiciones por su id (si se repite, vale la última).</summary>
    internal static Dictionary<TKey, T> ById<TKey, T>(IEnumerable<T> list, Func<T, TKey> id)
    {
        var byId = new Dictionary<TKey, T>();
        foreach (T item in list)
            byId[id(item)] = item;
        return byId;
    }
}
