namespace Elderfalls.Shared.Map;

/// <summary>
/// El suelo de una casilla. Las piezas del cliente vienen de revisiones distintas y nombran
/// algunos suelos de otra manera: esos nombres son alias (el mismo valor) solo donde el código
/// muestra que son el mismo suelo.
/// </summary>
public enum Ground : byte
{
    Void,
    Grass,
    Tallgrass,
    Wildflower,
    Moss,
    DarkForest,
    Dirt,
    Path,
    // La paleta del editor pinta "Calle" con Street; el cuentagotas llama "Calle" a Path.
    Street = Path,
    Road,
    Plaza,
    Courtyard,
    Compound,
    PavedStone,
    // El terreno subterráneo tiñe Pave con el valor del empedrado (PaveValue = 7 = PavedStone).
    Pave = PavedStone,
    Cobble,
    Flagstone,
    Sand,
    Desert,
    Rock,
    // "Roca": Stone en la paleta, Rock en el cuentagotas.
    Stone = Rock,
    Ruin,
    Snow,
    Swamp,
    Slime,
    Toxic,
    Water,
    DeepWater,
    Spring,
    Reef,
    Lava,
    Wood,
    // "Madera": Dock en la paleta, Wood en el cuentagotas.
    Dock = Wood,
    Planks,
    Deck,
    Bridge,
    HouseFloor,
    // "Suelo casa": House en la paleta, HouseFloor en el cuentagotas.
    House = HouseFloor,
    Floor,
    Hall,
    HousePlaster,
    InteriorStone,
    Rug,
    StoneFloor,
    // "Losas": Tiles en la paleta, StoneFloor en el cuentagotas.
    Tiles = StoneFloor,
    Tile,
    Wall,
    Drop,
}

/// <summary>Lo que hay encima del suelo de una casilla.</summary>
public enum Obstacle : byte
{
    None,
    Wall,
    Rock,
    Stone,
    Sand,
    Bush,
    Tree,
    Hedge,
    Bridge,
    Door,
    DoorOpen,
    DoorClosed,
    LockedDoor,
    Stairs,
    StairsDown,
    StairsUp,
    ClimbWall,
    Workbench,
}
