using System.Collections.Generic;
using System.Linq;

namespace Elderfalls.Shared.Map;

/// <summary>Un objeto suelto sobre el mapa: modelo del kit, giro, escala y desplazamientos dentro de la casilla.</summary>
public sealed record PropDef(string Kit, string Model, int X, int Y, float Scale, float Rot, int Level,
    float Ox = 0, float Oy = 0, float Lift = 0, float Pitch = 0, float Roll = 0);

public sealed record TreeDef(int X, int Y, bool Pine, float Scale, float Rot, int Level);

/// <summary>Un farol; sin modelo es el farol de calle.</summary>
public sealed record LampDef(int X, int Y, int Level, string Model = null);

/// <summary>Un mueble de una casa, en coordenadas del mapa.</summary>
public sealed record FurnitureDef(string Model, int X, int Y, float Scale, float Rot, string Kit);

/// <summary>Una casa: su rectángulo (los bordes son muros), su puerta (-1 si no tiene) y sus muebles.</summary>
public sealed record HouseDef(string Name, int X, int Y, int W, int H, int DoorX, int DoorY,
    bool StoneRoof, FurnitureDef[] Furniture, int Level)
{
    public FurnitureDef[] Furniture { get; init; } = Furniture ?? [];
    public bool Private { get; init; }
    public string Style { get; init; }
    public string Roof { get; init; }

    public bool Contains(int x, int y) => x >= X && y >= Y && x < X + W && y < Y + H;

    /// <summary>Casilla del borde que no es la puerta.</summary>
    public bool IsWall(int x, int y) =>
        Contains(x, y) && (x == X || y == Y || x == X + W - 1 || y == Y + H - 1) && (x != DoorX || y != DoorY);
}

/// <summary>Un tejado suelto: pares x, y de las casillas que cubre.</summary>
public sealed record RoofDef(int Level, int[] Tiles, bool StoneRoof, bool Leaves = false)
{
    public int[] Tiles { get; init; } = Tiles ?? [];

    public IEnumerable<(int X, int Y)> Cells() => Pairs(Tiles);

    internal static IEnumerable<(int X, int Y)> Pairs(int[] tiles) =>
        Enumerable.Range(0, tiles.Length / 2).Select(i => (tiles[2 * i], tiles[2 * i + 1]));
}

/// <summary>Estilo de muro (ladrillo, enlucido, "ropezone"…) para las casillas dadas por pares x, y.</summary>
public sealed record WallStyleDef(int Level, string Style, int[] Tiles)
{
    public int[] Tiles { get; init; } = Tiles ?? [];
}

/// <summary>Antorchas de pared de un piso: pares x, y.</summary>
public sealed record TorchDef(int Level, int[] Tiles)
{
    public int[] Tiles { get; init; } = Tiles ?? [];
}

/// <summary>
/// Un paso de planta (escalera, agujero, escala, soga…): su tipo elige el modelo y
/// Facing (una dirección: 0 norte, 1 este…) hacia dónde mira y por dónde se sale al trepar.
/// </summary>
public sealed record StairDef(int X, int Y, int Level, string Kind, int Facing = 0);

/// <summary>Dónde aparece un monstruo o un NPC (Kind es su tipo).</summary>
public sealed record SpawnDef(string Kind, int X, int Y, int Level);

/// <summary>Un vecino de fondo que pasea en su radio.</summary>
public sealed record AmbientDef(string Role, int X, int Y, int Radius, int Level);

/// <summary>Un cofre con premio; los del mismo grupo se marcan hechos juntos.</summary>
public sealed record RewardDef(string Id, int X, int Y, int Level, string Group = "")
{
    public string Group { get; init; } = Group ?? "";
}

/// <summary>
/// Un mecanismo: palanca ("use"), placa ("plate") o casilla que teletransporta ("step").
/// Encendido, aplica sus cambios de casilla; apagado, los deshace. Seconds &gt; 0 lo apaga solo.
/// </summary>
public sealed record MechanismDef(string Id, string Trigger, int X, int Y, int Level, MechanismChange[] Changes)
{
    public MechanismChange[] Changes { get; init; } = Changes ?? [];
    public int[] Teleport { get; init; }
    public string Message { get; init; } = "";
    public string Grants { get; init; }
    public double Seconds { get; init; }
}

/// <summary>Lo que un mecanismo cambia en una casilla: el suelo, el obstáculo o ambos.</summary>
public sealed record MechanismChange(int X, int Y, int Level, Ground? Ground = null, Obstacle? Obstacle = null);

/// <summary>Qué calco sigue el mapa y desde qué casilla del calco empieza.</summary>
public sealed record ReferenceAnchor(string File, int X, int Y);
