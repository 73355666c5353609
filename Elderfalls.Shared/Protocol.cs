using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elderfalls.Shared;

/// <summary>
/// El formato de la red: cada mensaje es una línea JSON con su clase en "type" y sus campos al lado,
/// p. ej. {"type":"TurnRequest","Dir":2}. Los enumerados viajan por su nombre.
/// </summary>
public static class Protocol
{
    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    // Todas las clases de mensaje de la biblioteca, por su nombre.
    private static readonly Dictionary<string, Type> Kinds = typeof(Message).Assembly.GetTypes()
        .Where(t => t.IsSubclassOf(typeof(Message)) && !t.IsAbstract)
        .ToDictionary(t => t.Name);

    /// <summary>El mensaje como una línea de texto (sin salto de línea).</summary>
    public static string Encode(Message message)
    {
        Type type = message.GetType();
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("type", type.Name);
            foreach (JsonProperty field in JsonSerializer.SerializeToElement(message, type, Options).EnumerateObject())
                field.WriteTo(writer);
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>El mensaje de una línea, o null si no se entiende (vacía, JSON roto o clase desconocida).</summary>
    public static Message Decode(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        try
        {
            using var json = JsonDocument.Parse(line);
            if (json.RootElement.ValueKind != JsonValueKind.Object
                || !json.RootElement.TryGetProperty("type", out JsonElement kind)
                || kind.ValueKind != JsonValueKind.String
                || !Kinds.TryGetValue(kind.GetString(), out Type type))
                return null;
            return (Message)json.RootElement.Deserialize(type, Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>El paso de una casilla en cada dirección (el orden de <see cref="Direction"/>); y crece hacia el sur.</summary>
    public static (int X, int Y) DirVector(int dir) => dir switch
    {
        (int)Direction.North => (0, -1),
        (int)Direction.East => (1, 0),
        (int)Direction.South => (0, 1),
        (int)Direction.West => (-1, 0),
        (int)Direction.NorthEast => (1, -1),
        (int)Direction.SouthEast => (1, 1),
        (int)Direction.SouthWest => (-1, 1),
        (int)Direction.NorthWest => (-1, -1),
        _ => (0, 0),
    };
}
