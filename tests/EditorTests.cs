/*
 * Drives the map editor as the host runs it and checks each result through the saved file or the
 * screen text. Covered areas include painting, obstacles, trees, props and the library, lamps,
 * houses, creatures, erase, fill, the eyedropper, selection, area copy and paste, undo, floors,
 * resizing, roofs, the camera, tracings, drafts, saving, play testing, leaving, and the paint
 * self-test. The constructor copies data/ into a fresh temporary root and makes an empty src/
 * there the resource root. Dispose undoes those static settings and deletes the root. Most tests
 * build a WorldMap, open it with Open, act through GameTest's text commands ("press", "key",
 * "click", "drag"), reload the file with Saved, and end by asserting that Errors is empty.
 */
using System;
using System.IO;
using System.Linq;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;
using Godot;
using Godot.Host;
using JuegoMmo;
using JuegoMmo.Editor;

namespace Elderfalls.Tests;

/// <summary>El editor de mapas como lo monta el anfitrión, sobre mapas hechos aquí. La raíz del juego es una copia en una
/// carpeta temporal (data/ con su mapa oficial, y src/ vacío como res://): el mapa oficial y los borradores del editor son copias.</summary>
[Collection("GameData")]
public sealed class EditorTests : GameTest, IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("elderfalls-editor-").FullName;
    /// <summary>
    /// The test map sits at the root, outside data/; the saving test checks it is the only file
    /// written there.
    /// </summary>
    private string MapPath => Path.Combine(_root, "mapa.json");

    public EditorTests()
    {
        string data = GameData.FindDataDir(ProjectSettings.GlobalizePath("res://"));
        // Keeps each file's path relative to data/ and creates each parent folder before copying
        // into it.
        foreach (var file in Directory.GetFiles(data, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(_root, "data", Path.GetRelativePath(data, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        ProjectSettings.ResourceRoot = Directory.CreateDirectory(Path.Combine(_root, "src")).FullName;
    }

    /// <summary>
    /// Runs GameTest's own Dispose first. It then clears the static ResourceRoot and MapOverride so
    /// the next test starts from the defaults, and finally deletes the whole temporary root.
    /// </summary>
    void IDisposable.Dispose()
    {
        Dispose();
        ProjectSettings.ResourceRoot = null;
        GameSession.MapOverride = null;
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// These properties look the nodes up again on each access, so they follow the current scene
    /// after it changes.
    /// </summary>
    private Node Scene => Tree.CurrentScene;
    private World World => Scene.GetNode<World>("View/SubViewport/World");
    private WorldMap Map => World.Map;
    private EditorCamera Camera => Scene.GetNode<EditorCamera>("View/SubViewport/EditorCamera");

    /// <summary>Abre el editor (--editor --editormap=) sobre un mapa de 40×30 de hierba con la salida en el centro.</summary>
    private void Open(WorldMap map = null)
    {
        (map ?? new WorldMap(40, 30)).Save(MapPath);
        // --editormap points the editor at the file saved just above.
        Start("--editor", "--editormap=" + MapPath);
        // Gives the scene three frames before the first command.
        Frames(3);
    }

    /// <summary>
    /// Presses Ctrl+S in the editor and then reads a file back. By default that file is MapPath;
    /// tests working on drafts pass the draft's path.
    /// </summary>
    private WorldMap Saved(string path = null)
    {
        Run("key ctrl+s");
        return WorldMap.LoadOrCreate(path ?? MapPath);
    }

    /// <summary>El centro de la casilla en la ventana.</summary>
    private Vector2 At(int x, int y) => Tree.Root.GetFinalTransform() * Camera.ToWindow(Camera.UnprojectPosition(new Vector3(x + 0.5f, 0, y + 0.5f)));

    /// <summary>
    /// Invariant formatting keeps '.' as the decimal separator whatever the machine's culture, so
    /// the coordinates inside a command stay two numbers separated by a space.
    /// </summary>
    private static string Point(Vector2 p) => FormattableString.Invariant($"{p.X} {p.Y}");

    /// <summary>
    /// Other verbs such as "rclick" use the same tile-to-window conversion.
    /// </summary>
    private void Click(int x, int y, string verb = "click") => Run($"{verb} {Point(At(x, y))}");

    /// <summary>A drag with that button (drag: left, mdrag: middle) from one tile to another, frame by frame until it is let go.</summary>
    private void Drag(int x0, int y0, int x1, int y1, string verb = "drag") => RunDrag($"{verb} {Point(At(x0, y0))} {Point(At(x1, y1))}");

    /// <summary>
    /// A text dump of the UI. Tests look for quoted labels and "Type Name \"text\"" fragments in
    /// it.
    /// </summary>
    private string Screen => Run("screen");

    // ------------------------------------------------------------------

    [Fact]
    public void TheMenuOpensTheEditorOnTheLastDraftWithTheLibraryAndTheTimeStill()
    {
        // The draft exists before the game starts, so the editor can list it.
        Directory.CreateDirectory(World.DraftsDir);
        string draft = Path.Combine(World.DraftsDir, "borrador_a.json");
        new WorldMap(24, 20).Save(draft);
        // With no arguments the game opens on the menu, and the editor is reached through
        // Opciones.
        Start();
        Frames(1);
        Run("press Opciones", "press Editor de mapas");
        // The first time, the editor opens the official map copied into the temporary root, which
        // is 346×948.
        Assert.Equal((346, 948), (Map.Width, Map.Height));
        // Switches to the draft, saves it and leaves, so the draft becomes the one the editor
        // remembers.
        Run("press Borrador: borrador_a", "press Guardar", "press Salir");
        Assert.Equal(Scenes.MenuPath, Tree.CurrentScenePath);

        // Entering the editor again opens the draft instead of the official map.
        Run("press Opciones", "press Editor de mapas");
        Assert.Equal(Scenes.EditorPath, Tree.CurrentScenePath);
        Assert.Equal((24, 20), (Map.Width, Map.Height));
        string screen = Screen;
        Assert.Contains("\"BORRADOR · 24×20\"", screen);
        Assert.Contains("OptionButton OptionButton \"Borrador: borrador_a\"", screen);
        Assert.Contains("\"Biblioteca (20 modelos)\"", screen);
        Assert.Contains("\"20 resultados\"", screen);
        // Inside the editor, time is frozen at 0.45 and every roof is hidden.
        Assert.True(World.FreezeTime);
        Assert.Equal(0.45f, World.TimeOfDay);
        Assert.True(House.HideAllRoofs);
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------

    [Fact]
    public void GroundIsPaintedAlongTheStrokeWithTheBrush()
    {
        Open();
        // The "3" button sets a 3×3 brush.
        Run("press Calle", "press 3");
        // A 3×3 brush dragged from x 16 to 22 on row 15 covers x 15…23 on rows 14…16.
        Drag(16, 15, 22, 15);
        Run("press Agua", "key bracketright");                 // 3 → 5
        Click(20, 18);
        var map = Saved();

        // Range(15, 9) is x 15…23 on row 14, the top row of that stroke.
        Assert.All(Enumerable.Range(15, 9), x => Assert.Equal(Ground.Street, map.GroundAt(x, 14)));
        // Just left of the stroke.
        Assert.Equal(Ground.Grass, map.GroundAt(14, 15));
        // Row 13 lies above rows 14…16.
        Assert.Equal(Ground.Grass, map.GroundAt(19, 13));
        Assert.Equal(Ground.Water, map.GroundAt(18, 16));      // 5×5 around (20, 18): 18…22, 16…20
        Assert.Equal(Ground.Water, map.GroundAt(22, 20));
        Assert.Equal(Ground.Grass, map.GroundAt(23, 18));
        Assert.Equal(Ground.Grass, map.GroundAt(20, 21));
        Assert.Contains("\"Pincel: 5×5", Screen);
        Assert.Empty(Errors);
    }

    [Fact]
    public void TheBrushStaysBetweenOneAndThirtyOneAndIsCutAtTheMapEdge()
    {
        Open(new WorldMap(40, 30) { StartX = 2, StartY = 2 });
        // Three presses are enough to reach the lower limit of 1 whatever size the editor starts
        // with, since the extra presses are ignored.
        for (int i = 0; i < 3; i++) Run("key bracketleft");
        Assert.Contains("\"Pincel: 1×1", Screen);
        // With steps of 2, 17 presses from 1 would reach 35, so the size stops at 31.
        for (int i = 0; i < 17; i++) Run("key bracketright");
        Assert.Contains("\"Pincel: 31×31", Screen);

        // The "9" button sets a 9×9 brush.
        Run("press Arena", "press 9");
        Click(1, 1);                                            // 9×9 around (1, 1): only 0…5 × 0…5 is on the map
        var map = Saved();
        Assert.Equal(Ground.Sand, map.GroundAt(0, 0));
        Assert.Equal(Ground.Sand, map.GroundAt(5, 5));
        Assert.Equal(Ground.Grass, map.GroundAt(6, 5));
        Assert.Equal(Ground.Grass, map.GroundAt(5, 6));
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------

    [Fact]
    public void ObstaclesBlockAndAreNotPutOverObjects()
    {
        Open();
        // The oak goes in first, so the wall stroke later crosses its tile.
        Run("press Roble");
        Click(18, 16);
        Run("press Muro");
        // A wall stroke along row 16 from x 16 to 20, passing over the oak.
        Drag(16, 16, 20, 16);
        Run("press Escalera ↓");
        Click(22, 17);
        var map = Saved();

        Assert.All(new[] { 16, 17, 19, 20 }, x => Assert.Equal(Obstacle.Wall, map.ObstacleAt(x, 16)));
        Assert.Equal(Obstacle.None, map.ObstacleAt(18, 16));    // the oak stays, without a wall under it
        // A wall tile blocks movement.
        Assert.True(map.IsBlocked(17, 16));
        Assert.Equal(Obstacle.StairsDown, map.ObstacleAt(22, 17));
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------

    [Fact]
    public void TreesGrowOnePerTileAndABigBrushLeavesGaps()
    {
        Open();
        Run("press Roble");
        Click(16, 13);
        // A 9×9 pine brush.
        Run("press Pino", "press 9");
        Drag(20, 16, 21, 16);                                   // the tiles under both squares are tried once
        var map = Saved();

        var oak = Assert.Single(map.Trees, t => !t.Pine);
        Assert.Equal((16, 13), (oak.X, oak.Y));
        var pines = map.Trees.Where(t => t.Pine).ToList();
        // Squares centred on x 20 and x 21 span x 16…25 and rows 12…20, which is 10 × 9 = 90
        // tiles.
        Assert.InRange(pines.Count, 1, 90 / 2);                 // about 3 in 10 of the 90 tiles
        // No two pines share a tile.
        Assert.Equal(pines.Count, pines.Select(t => (t.X, t.Y)).Distinct().Count());
        // That range includes the oak's tile (16, 13), yet the oak stays the only non-pine tree.
        Assert.All(pines, t => Assert.InRange(t.X, 16, 25));
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------

    [Fact]
    public void PropsComeFromThePaletteAndTheLibraryTurnedAndScaled()
    {
        Open();
        // The barrel comes straight from the palette. The cart below is found through the
        // library's search field.
        Run("press Barril");
        Click(16, 14);
        // Types "car" into the library search field.
        Run("type Buscar: barrel, torch, tree, pumpkin…=car");
        Assert.Contains("\"1 resultados\"", Screen);
        Run("press Carro", "key q", "key r", "key equal");     // 15° + 90°, ×1.1
        // The total rotation is 15 + 90 + 90 = 195°.
        Run("key shift+q");                                     // +90°
        Click(18, 14);
        Click(18, 14);                                          // one prop a tile
        Run("press Cama");
        Click(20, 14);
        var map = Saved();

        Assert.Equal(3, map.Props.Count);
        // The barrel keeps its palette scale of 0.8 and no rotation.
        Assert.Equal(("tripo", "furn_barrel", 16, 14, 0.8f, 0f), Tuple(map.Props[0]));
        Assert.Equal(("fab", "SM_PROP_cart_01", 18, 14, 0.55f, 195f), Tuple(map.Props[1]));
        // The bed keeps the 195° turned in for the cart but gets scale 1, not the cart's 0.55.
        Assert.Equal(("tripo", "furn_bed", 20, 14, 1f, 195f), Tuple(map.Props[2]));
        // A placed prop blocks its tile.
        Assert.True(map.IsBlocked(18, 14));
        Assert.Empty(Errors);

        // Scale is rounded to three decimals so float products such as ×1.1 compare exactly with
        // the literals.
        static (string, string, int, int, float, float) Tuple(PropDef p) => (p.Kit, p.Model, p.X, p.Y, MathF.Round(p.Scale, 3), p.Rot);
    }

    [Fact]
    public void TheLibraryFiltersByPackAndCategory()
    {
        Open();
        // A pack filter alone leaves 6 models.
        Run("press Fantastic Village");
        Assert.Contains("\"6 resultados\"", Screen);
        // Adding a category narrows the results to 1.
        Run("press Muebles");
        Assert.Contains("\"1 resultados\"", Screen);
        Run("press Caja fuerte");
        // Selecting a model shows its name, pack, category and default scale.
        Assert.Contains("\"Caja fuerte / Fantastic Village · Muebles · escala 0.5\"", Screen);
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------

    [Fact]
    public void LampsStandOnFreeTiles()
    {
        Open();
        Run("press Roble");
        // An oak takes (17, 14), so the lamp clicked there first is refused.
        Click(17, 14);
        Run("press Farol");
        Click(17, 14);
        Click(19, 14);
        var map = Saved();

        var lamp = Assert.Single(map.Lamps);
        Assert.Equal((19, 14, 0), (lamp.X, lamp.Y, lamp.Level));
        // A lamp blocks its tile as well.
        Assert.True(map.IsBlocked(19, 14));
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------

    [Fact]
    public void AHouseIsDraggedWithItsDoorSouthAndTheDoorMovesAlongItsWalls()
    {
        Open();
        Run("press Barril");
        Click(18, 14);
        Run("press Casa (arrastrar)");
        // The house covers x 16…20 and y 12…15, so the barrel at (18, 14) is inside it.
        Drag(16, 12, 20, 15);                                   // 5×4 over the barrel
        Drag(19, 16, 20, 17);                                   // 2×2: too small
        Drag(19, 14, 23, 17);                                   // over the first: refused
        var map = Saved();

        var house = Assert.Single(map.Houses);
        // The door is put in the middle of the south wall: x = 16 + 5 / 2 = 18, y = 12 + 4 − 1 =
        // 15.
        Assert.Equal(("Casa 1", 16, 12, 5, 4, 18, 15), (house.Name, house.X, house.Y, house.W, house.H, house.DoorX, house.DoorY));
        Assert.Equal(Ground.HouseFloor, map.GroundAt(16, 12));
        Assert.Equal(Ground.HouseFloor, map.GroundAt(20, 15));
        // The barrel under the house is gone.
        Assert.Empty(map.Props);
        Assert.True(map.IsBlocked(16, 13));                     // a wall
        Assert.False(map.IsBlocked(18, 13));                    // the room

        Run("press Cama");
        // A bed placed inside the house becomes the house's furniture, not a free prop.
        Click(18, 13);                                          // the house's own
        Click(16, 13);                                          // not on a wall
        Run("press Mover puerta");
        Click(20, 12);                                          // a corner: no
        Click(18, 13);                                          // inside: no
        Click(20, 13);                                          // the east wall
        house = Saved().Houses.Single();
        Assert.Equal((20, 13), (house.DoorX, house.DoorY));
        // FurnitureDef is compared by value: model, position, scale, rotation and kit.
        Assert.Equal(new FurnitureDef("furn_bed", 18, 13, 1, 0, "tripo"), Assert.Single(house.Furniture));
        // The bed is stored only in the house's furniture, not among the free props.
        Assert.Empty(Saved().Props);
        Assert.Empty(Errors);
    }

    [Fact]
    public void EscapeDropsTheHouseBeingDragged()
    {
        Open();
        Run("press Casa (arrastrar)");
        // Raw input events are used here instead of a "drag" command, so that Escape can arrive
        // between the press and the release.
        var from = At(16, 12);
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = from, GlobalPosition = from });
        Frames(1);
        Run("key escape");
        var to = At(20, 15);
        Input.ParseInputEvent(new InputEventMouseMotion { Position = to, GlobalPosition = to, ButtonMask = MouseButtonMask.Left });
        // Pressed is left false, so this is the release at (20, 15), which would otherwise finish
        // a 5×4 house.
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Position = to, GlobalPosition = to });
        Frames(1);

        Assert.Empty(Saved().Houses);
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------

    [Fact]
    public void CreaturesOneATileNpcsOneOfAKindAndTheStartOnTheSurface()
    {
        Open();
        Run("press Agua");
        // Water at (22, 17) makes that tile unfit for creatures and for the start.
        Click(22, 17);
        Run("press Lobo");
        Click(17, 14);
        Run("press Rata");
        Click(17, 14);                                          // replaces the wolf
        Click(22, 17);                                          // not on water
        // The NPC button for Eira places kind destiny_guide.
        Run("press Eira, guardiana");
        Click(18, 16);
        // Placing the same NPC again moves it rather than adding a second one.
        Click(19, 16);                                          // Eira moves
        Run("press Inicio jugador");
        Click(22, 17);                                          // not on water
        // Moves the start to (16, 13).
        Click(16, 13);
        var map = Saved();

        var spawn = Assert.Single(map.MonsterSpawns);
        Assert.Equal(("rat", 17, 14, 0), (spawn.Kind, spawn.X, spawn.Y, spawn.Level));
        var npc = Assert.Single(map.Npcs);
        Assert.Equal(("destiny_guide", 19, 16), (npc.Kind, npc.X, npc.Y));
        Assert.Equal((16, 13), (map.StartX, map.StartY));
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------

    [Fact]
    public void EraseClearsObjectsNotGroundAndAWallTileTakesTheHouse()
    {
        var made = new WorldMap(40, 30);
        // A 4×4 house at x 16…19, y 12…15, with its floor painted below, a bed at (17, 13) and the
        // door on its south side.
        made.Houses.Add(new HouseDef("Casa 1", 16, 12, 4, 4, 17, 15, false, new[] { new FurnitureDef("furn_bed", 17, 13, 1, 0, "tripo") }, 0));
        for (int y = 12; y < 16; y++) for (int x = 16; x < 20; x++) made.SetGround(x, y, Ground.HouseFloor, 0);
        // A tree, a lamp, a wall and a sand tile fill the 3×3 square around (22, 14), so one erase
        // click covers them all.
        made.Trees.Add(new TreeDef(22, 14, false, 2, 0, 0));
        made.Lamps.Add(new LampDef(23, 15, 0));
        made.SetObstacle(22, 15, Obstacle.Wall, 0);
        made.SetGround(23, 14, Ground.Sand, 0);
        Open(made);

        // The "3" button gives the erase tool a 3×3 brush.
        Run("press Borrar (E)", "press 3");
        Click(22, 14);                                          // 21…23 × 13…15
        // A right-click on the bed removes it from the house's furniture, but the house itself
        // stays.
        Click(17, 13, "rclick");                                // the bed
        var map = Saved();
        Assert.Empty(map.Trees);
        Assert.Empty(map.Lamps);
        Assert.Equal(Obstacle.None, map.ObstacleAt(22, 15));
        // Ground under the erased square keeps its own type.
        Assert.Equal(Ground.Sand, map.GroundAt(23, 14));
        Assert.Empty(Assert.Single(map.Houses).Furniture);

        Click(16, 14, "rclick");                                // a wall: the house goes and the grass comes back
        map = Saved();
        Assert.Empty(map.Houses);
        // Inside the removed house the floor turns back to grass.
        Assert.Equal(Ground.Grass, map.GroundAt(17, 13));
        Assert.Empty(Errors);
    }

    [Fact]
    public void FillTakesTheLastGroundUpToOtherGroundsAndHouses()
    {
        var made = new WorldMap(40, 30);
        // The rock column at x = 24 separates the grass east of it from the grass the fill starts
        // on.
        for (int y = 0; y < 30; y++) made.SetGround(24, y, Ground.Rock, 0);   // a rock line cuts the east side off
        // Only the house is added; its inside keeps the map's grass.
        made.Houses.Add(new HouseDef("Casa 1", 16, 12, 4, 4, 17, 15, false, Array.Empty<FurnitureDef>(), 0));
        Open(made);

        Run("press Nieve", "press Rellenar (F)");
        // Snow fills the connected grass west of the rock line. The fill goes around the house's
        // tiles without entering them.
        Click(20, 17);
        // The f key switches to the fill tool, which then uses Pantano, the last ground chosen.
        Run("press Pantano", "key f");
        Click(17, 13);                                          // a house's grass is a field of its own
        Assert.Contains("Herramienta: Rellenar con Pantano", Screen);
        var map = Saved();

        Assert.Equal(Ground.Snow, map.GroundAt(0, 0));
        Assert.Equal(Ground.Snow, map.GroundAt(23, 29));
        // The rock line is itself a different ground, so the fill stops at it.
        Assert.Equal(Ground.Rock, map.GroundAt(24, 5));
        // The grass east of the rock line is never reached.
        Assert.Equal(Ground.Grass, map.GroundAt(30, 5));
        Assert.Equal(Ground.Swamp, map.GroundAt(17, 13));
        Assert.Equal(Ground.Swamp, map.GroundAt(19, 15));
        Assert.Empty(Errors);
    }

    [Fact]
    public void FillStopsAtFortyThousandTiles()
    {
        // 250 × 200 = 50,000 connected grass tiles, more than a fill may change.
        Open(new WorldMap(250, 200));
        Run("press Arena", "key f");
        Click(125, 100);

        var map = Saved();
        int sand = Enumerable.Range(0, 200).Sum(y => Enumerable.Range(0, 250).Count(x => map.GroundAt(x, y) == Ground.Sand));
        // The count of sand tiles must land just under 40,000.
        Assert.InRange(sand, 39_000, 39_999);
        Assert.Empty(Errors);
    }

    [Fact]
    public void TheEyedropperTakesTheObjectOrTheGroundUnderIt()
    {
        var made = new WorldMap(40, 30);
        // The sack has a scale of 2.9 and a rotation of 45°. The eyedropper must carry both values
        // over to the copy.
        made.Props.Add(new PropDef("kaykit", "sack", 17, 14, 2.9f, 45, 0));
        made.SetGround(21, 16, Ground.Lava, 0);
        Open(made);

        // The i key picks the eyedropper tool.
        Run("key i");
        Click(17, 14);
        Click(18, 14);                                          // a sack like it
        // The button picks the eyedropper again, this time to sample ground.
        Run("press Cuentagotas (I)");
        Click(21, 16);
        // Paints the lava taken from (21, 16) onto the tile next to it.
        Click(20, 16);
        Assert.Contains("Herramienta: Lava", Screen);
        var map = Saved();

        Assert.Equal(2, map.Props.Count);
        // The copy matches the original in every field except X.
        Assert.Equal(map.Props[0] with { X = 18 }, map.Props[1]);
        Assert.Equal(Ground.Lava, map.GroundAt(20, 16));
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------

    [Fact]
    public void ASelectedPropIsDraggedNudgedLiftedTurnedScaledAndDeleted()
    {
        var made = new WorldMap(40, 30);
        made.Props.Add(new PropDef("kaykit", "sack", 17, 14, 2, 0, 0));
        made.Props.Add(new PropDef("kaykit", "bucket_water", 21, 14, 1, 0, 0));
        Open(made);

        // The select tool; dragging a prop moves it.
        Run("press Seleccionar (V)");
        // Moves the sack from (17, 14) to (18, 16).
        Drag(17, 14, 18, 16);
        // Ctrl+Right nudges the sack one tile east, from x 18 to 19.
        Run("key ctrl+right");
        // The two Alt keys set Oy and Lift to 0.1 each, and Shift+Q turns the sack 90°.
        Run("key alt+down", "key alt+pageup", "key shift+q");
        // Q adds 15°, for 105° in all. Minus divides the scale by 1.1. Ctrl+C makes the sack the
        // painting tool.
        Run("key q", "key minus", "key ctrl+c");
        Click(22, 17);                                          // Ctrl+C took the sack's tool: one more like it
        var map = Saved();
        Assert.Equal(3, map.Props.Count);
        var sack = map.Props[0];
        Assert.Equal((19, 16, 0.1f, 0.1f, 105f), (sack.X, sack.Y, MathF.Round(sack.Oy, 3), MathF.Round(sack.Lift, 3), sack.Rot));
        // Minus divides by 1.1 instead of taking off 10 %, so 2 becomes 2 / 1.1.
        Assert.Equal(2 / 1.1f, sack.Scale, 0.001f);
        // The painted copy takes the sack's 105° rotation.
        Assert.Equal(("sack", 22, 17, 105f), (map.Props[2].Model, map.Props[2].X, map.Props[2].Y, map.Props[2].Rot));

        Run("press Seleccionar (V)");
        Click(21, 14);
        Run("key delete");
        Assert.DoesNotContain(Saved().Props, p => p.Model == "bucket_water");
        Assert.Empty(Errors);
    }

    [Fact]
    public void ThePropMenuCopiesSelectsTurnsScalesAndDeletes()
    {
        var made = new WorldMap(40, 30);
        made.Props.Add(new PropDef("kaykit", "sack", 17, 14, 2, 0, 0));
        made.Props.Add(new PropDef("kaykit", "bucket_water", 21, 14, 1, 0, 0));
        Open(made);

        // Right-clicking a prop opens its context menu, whose title starts with the model name.
        Click(17, 14, "rclick");
        Assert.Contains("PopupMenu PopupMenu \"sack | ", Screen);
        Run("press Girar 90°");
        Click(17, 14, "rclick");
        // +10 % takes the scale from 2 to 2 × 1.1 = 2.2.
        Run("press Más grande (+10 %)");
        Click(17, 14, "rclick");
        // The menu's copy makes the sack the painting tool, and the next click paints one at (19,
        // 14).
        Run("press Copiar (pintar más como este)");
        Click(19, 14);
        Click(21, 14, "rclick");
        Run("press Borrar");
        var map = Saved();
        // The bucket is gone, and both sacks, the original and the copy, have 90°.
        Assert.Equal(new[] { ("sack", 17, 90f), ("sack", 19, 90f) }, map.Props.Select(p => (p.Model, p.X, p.Rot)));
        Assert.Equal(2.2f, map.Props[0].Scale, 0.001f);

        Click(19, 14, "rclick");
        Run("press Seleccionar (mover con Ctrl+flechas)", "key ctrl+up");
        // Ctrl+Up moves the selected prop from y 14 to y 13, one row north.
        Assert.Equal((19, 13), (Saved().Props[1].X, Saved().Props[1].Y));
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------

    /// <summary>A 3×3 block at (15…17, 12…14): road, a sack, an oak, a lamp, a wall, Eira, and a 3×3 house with a bed.</summary>
    private static WorldMap Block()
    {
        // The road block covers x 15…17 and y 12…14, and the house sits just below it at y 15…17.
        var made = new WorldMap(40, 30);
        for (int y = 12; y < 15; y++) for (int x = 15; x < 18; x++) made.SetGround(x, y, Ground.Road, 0);
        made.Props.Add(new PropDef("kaykit", "sack", 15, 12, 2, 0, 0));
        made.Trees.Add(new TreeDef(16, 12, false, 2, 0, 0));
        made.Lamps.Add(new LampDef(17, 12, 0));
        made.SetObstacle(15, 13, Obstacle.Wall, 0);
        made.Npcs.Add(new SpawnDef("destiny_guide", 16, 13, 0));
        made.Houses.Add(new HouseDef("Casa 1", 15, 15, 3, 3, 16, 17, false, new[] { new FurnitureDef("furn_bed", 16, 16, 1, 0, "tripo") }, 0));
        // The roof's Tiles is a flat list of x, y pairs: (15, 15), (16, 15) and (17, 15).
        made.Roofs.Add(new RoofDef(0, new[] { 15, 15, 16, 15, 17, 15 }, false));
        return made;
    }

    [Fact]
    public void AnAreaIsCopiedAndPastedAtTheMouseWithoutItsNpc()
    {
        Open(Block());
        // The m key selects an area.
        Run("key m");
        // The area is x 15…17 by y 12…17, 3 × 6 tiles, covering the whole block and the house.
        Drag(15, 12, 17, 17);
        Run("key ctrl+c");
        var at = At(20, 12);
        // Only a key-down event for Shift is sent; the key stays held while the mouse moves to
        // (20, 12).
        Input.ParseInputEvent(new InputEventKey { Keycode = Key.Shift, Pressed = true });
        Input.ParseInputEvent(new InputEventMouseMotion { Position = at, GlobalPosition = at });
        Frames(1);                                              // Shift shows where it goes
        // The preview is the only BoxMesh 0.05 high among World's MeshInstance3D children.
        var box = World.FindChildren("*", "MeshInstance3D", false, false).Cast<MeshInstance3D>().Single(m => m.Mesh is BoxMesh { Size.Y: 0.05f });
        // The preview's scale is the 3×6 area size. Its centre is at x = 20 + 3 / 2 = 21.5 and z =
        // 12 + 6 / 2 = 15, so the mouse tile becomes the area's top-left corner.
        Assert.Equal((new Vector3(3, 1, 6), new Vector3(21.5f, 0.1f, 15)), (box.Scale, box.Position));
        // Pressed defaults to false, so this event releases Shift.
        Input.ParseInputEvent(new InputEventKey { Keycode = Key.Shift });
        Run("key ctrl+v");
        var map = Saved();

        // Every pasted item lies 5 tiles east of its source, since the mouse sits at x = 20 and
        // the area starts at 15; here road from (17, 14) lands on (22, 14).
        Assert.Equal(Ground.Road, map.GroundAt(22, 14));
        Assert.Equal(Obstacle.Wall, map.ObstacleAt(20, 13));
        Assert.Equal(new[] { 15, 20 }, map.Props.Select(p => p.X));
        Assert.Equal(new[] { 16, 21 }, map.Trees.Select(t => t.X));
        Assert.Equal(new[] { 17, 22 }, map.Lamps.Select(l => l.X));
        // The NPC is not pasted, so Eira stays single.
        Assert.Single(map.Npcs);
        var copy = map.Houses[1];
        // The copied house moves 5 tiles east, with its door and its bed.
        Assert.Equal((20, 15, 21, 17, 21, 16), (copy.X, copy.Y, copy.DoorX, copy.DoorY, copy.Furniture[0].X, copy.Furniture[0].Y));
        // The roof tiles shift by the same 5 tiles.
        Assert.Equal(new[] { 20, 15, 21, 15, 22, 15 }, map.Roofs[1].Tiles);
        Assert.Empty(Errors);
    }

    [Fact]
    public void CutAndDeleteEmptyTheAreaAndKeepTheGroundAndAHouseCutInTwo()
    {
        Open(Block());
        Run("key m");
        // The area covers x 15…17 by y 12…16 and leaves out the house's last row, y 17.
        Drag(15, 12, 17, 16);                                   // the house's last row stays out
        Run("key delete");
        var map = Saved();
        // Delete keeps the ground, so the road survives.
        Assert.Equal(Ground.Road, map.GroundAt(15, 12));
        Assert.Equal(Obstacle.None, map.ObstacleAt(15, 13));
        Assert.Empty(map.Props);
        Assert.Empty(map.Trees);
        Assert.Empty(map.Lamps);
        // Unlike pasting, delete does take the NPC.
        Assert.Empty(map.Npcs);
        // The house cut in two stays, but its roof, whose tiles lie in row 15 inside the area, is
        // removed.
        Assert.Single(map.Houses);
        Assert.Empty(map.Roofs);

        // The area tool is still active; this drag covers the whole house.
        Drag(15, 15, 17, 17);
        Run("key ctrl+x");
        Assert.Empty(Saved().Houses);
        // Moves the mouse to (20, 20), where Ctrl+V places the house's top-left corner.
        Click(20, 20);
        Run("key ctrl+v");
        Assert.Equal((20, 20), (Saved().Houses.Single().X, Saved().Houses.Single().Y));
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------

    [Fact]
    public void UndoAndRedoGoBackAndForthThroughTheEdits()
    {
        Open();
        Run("press Arena");
        Click(16, 14);
        Run("press Farol");
        Click(18, 14);
        // Undo steps back one edit at a time. Ctrl+Z removes the lamp, and the Deshacer button
        // then removes the sand.
        Run("key ctrl+z");
        Assert.Empty(Saved().Lamps);
        Run("press Deshacer");
        Assert.Equal(Ground.Grass, Saved().GroundAt(16, 14));
        // The key and the button each redo one edit.
        Run("key ctrl+y", "press Rehacer");
        var map = Saved();
        Assert.Equal(Ground.Sand, map.GroundAt(16, 14));
        Assert.Single(map.Lamps);

        Run("key ctrl+z", "press Calle");
        // A new edit after an undo drops what could have been redone, so the lamp cannot come
        // back.
        Click(20, 14);                                          // a new edit: nothing left to redo
        Run("key ctrl+y");
        Assert.Empty(Saved().Lamps);
        Assert.Empty(Errors);
    }

    [Fact]
    public void UndoKeepsTheLastThirtyEdits()
    {
        Open();
        Run("press Arena");
        // Clicks 0…34 go row by row over x 15…24, starting at y 12: i % 10 gives the column and i
        // / 10 the row.
        for (int i = 0; i < 35; i++) Click(15 + i % 10, 12 + i / 10);
        // Forty undos are more than are kept, and the extra presses do nothing.
        for (int i = 0; i < 40; i++) Run("key ctrl+z");
        var map = Saved();

        // 35 edits less the 30 kept leaves the first 5 clicks, at x 15…19 on row 12, as sand.
        Assert.Equal(Enumerable.Range(0, 35).Select(i => i < 5 ? Ground.Sand : Ground.Grass),
            Enumerable.Range(0, 35).Select(i => map.GroundAt(15 + i % 10, 12 + i / 10)));
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------

    [Fact]
    public void ANewFloorIsMadeOnConfirmAndEditedApart()
    {
        Open();
        // Page Down goes to floor −1. That floor does not exist, so the editor asks before making
        // it.
        Run("key pagedown");
        Assert.Contains("La planta «Subsuelo 1» no existe. ¿Crearla?", Screen);
        Run("press Sí");
        Assert.Contains("Label Label4 \"Subsuelo 1\"", Screen);
        Run("press Tierra");
        Click(18, 14);
        Run("press Inicio jugador");
        // The start stays at the 40×30 map's centre, (20, 15), because the click was on floor −1.
        Click(18, 14);                                          // the start is on the surface only
        // The first ▲ returns to the surface. The second asks to make floor 1, and the answer is
        // No.
        Run("press ▲", "press ▲", "press No");                  // floor 1 is not made
        var map = Saved();

        Assert.Equal(new[] { -1, 0 }, map.Levels);
        Assert.Equal(Ground.Dirt, map.GroundAt(18, 14, -1));
        // Tiles left untouched on a new floor are Void.
        Assert.Equal(Ground.Void, map.GroundAt(19, 14, -1));
        // The surface keeps its grass where floor −1 got dirt.
        Assert.Equal(Ground.Grass, map.GroundAt(18, 14, 0));
        Assert.Equal((20, 15), (map.StartX, map.StartY));
        Assert.Contains("Label Label4 \"Superficie\"", Screen);
        Assert.Empty(Errors);
    }

    [Fact]
    public void FloorsGoFromSixBelowToFourAboveAndTheOneBelowShowsInShade()
    {
        var made = new WorldMap(40, 30);
        // Floors −7…5 exist, more than the editor reaches.
        for (int level = -7; level <= 5; level++) made.AddLevel(level);
        Open(made);
        // Seven presses from the surface stop at −6, "Subsuelo 6", because one step is past the
        // lowest floor the editor reaches.
        for (int i = 0; i < 7; i++) Run("key pagedown");
        Assert.Contains("Label Label4 \"Subsuelo 6\"", Screen);
        // Eleven presses from −6 would reach 5, but the view stops at 4, "Piso 4".
        for (int i = 0; i < 11; i++) Run("key pageup");
        Assert.Contains("Label Label4 \"Piso 4\"", Screen);

        Frames(1);
        // While floor 4 is shown, the floor below it is drawn as the "Planta3" node.
        Assert.True(((Node3D)World.FindChild("Planta3", false, false)).Visible);
        Run("press Planta de abajo");
        Frames(1);
        // Turning the lower floor off removes that node.
        Assert.Null(World.FindChild("Planta3", false, false));
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------

    [Fact]
    public void TheMapIsResizedOnConfirmLosingWhatFallsOutUntilUndone()
    {
        var made = new WorldMap(40, 30);
        // A sack at x 35 falls outside a 30-wide map. Sand at y 28 stays inside a 50-tall map.
        made.Props.Add(new PropDef("kaykit", "sack", 35, 5, 2, 0, 0));
        made.SetGround(10, 28, Ground.Sand, 0);
        Open(made);
        // The first two SpinBoxes are the width and the height.
        var sizes = Scene.GetNode<Node>("MapEditor").FindChildren("*", "SpinBox", true, false).Cast<SpinBox>().ToList();
        Click(sizes[0]);                                        // typed in W × H
        Run("type 30", "enter");
        Click(sizes[1]);
        Run("type 50", "enter", "key escape", "press Aplicar");   // Escape leaves the field
        Assert.Contains("¿Cambiar el mapa a 30×50 casillas?", Screen);
        Run("press Sí");
        // A resize counts as an unsaved change.
        Assert.Contains("\"30×50  ● sin guardar\"", Screen);
        var map = Saved();
        Assert.Equal((30, 50), (map.Width, map.Height));
        Assert.Empty(map.Props);
        Assert.Equal(Ground.Sand, map.GroundAt(10, 28));
        // Rows added by the resize come in as grass.
        Assert.Equal(Ground.Grass, map.GroundAt(10, 45));

        // One undo restores the old size and brings the lost sack back.
        Run("key ctrl+z");
        map = Saved();
        Assert.Equal((40, 30), (map.Width, map.Height));
        Assert.Single(map.Props);
        // The width field follows the undone size.
        Assert.Equal(40, sizes[0].Value);
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------

    [Fact]
    public void RoofsAreSeeThroughUntilTurnedOn()
    {
        var made = new WorldMap(40, 30);
        made.Houses.Add(new HouseDef("Casa 1", 16, 12, 4, 4, 17, 15, false, Array.Empty<FurnitureDef>(), 0));
        Open(made);
        Frames(2);
        // Reads the alpha of the material on the single PrismMesh under World, which is the roof.
        float Roof() => World.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>()
            .Where(m => m.Mesh is PrismMesh).Select(m => ((StandardMaterial3D)m.MaterialOverride).AlbedoColor.A).Single();

        // Roofs start see-through at 0.12 alpha.
        Assert.Equal(0.12f, Roof(), 0.001f);
        Run("press Tejados");
        // The fully opaque roof is only checked after 20 frames. Turning it off again is checked
        // at once, without waiting.
        Frames(20);
        Assert.Equal(1f, Roof());
        Run("press Tejados");
        Assert.Equal(0.12f, Roof(), 0.001f);
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------

    [Fact]
    public void TheViewMovesWithKeysWheelMiddleDragMinimapAndGoto()
    {
        // The start at (5, 5) is where the camera first looks. Floor −1 exists so that the goto
        // below can reach it.
        var made = new WorldMap(40, 30) { StartX = 5, StartY = 5 };
        made.AddLevel(-1);
        Open(made);
        // The focus is the centre of the start tile.
        Assert.Equal(new Vector3(5.5f, 0, 5.5f), Camera.Focus);

        // Holds the key for the given number of frames, counting the command's own frame, and then
        // releases it.
        void Hold(string key, int frames)
        {
            Run("hold " + key);
            Frames(frames - 1);
            Run("release " + key);
        }
        Hold("right", 30);                                      // half a second: 16 × 1.2 / 2
        Assert.Equal(5.5f + 9.6f, Camera.Focus.X, 0.01f);
        // Ten frames at three times the speed move 16 × 3 / 6 = 8 tiles.
        Hold("shift+s", 10);                                    // three times as fast
        Assert.Equal(5.5f + 16 * 3f / 6, Camera.Focus.Z, 0.01f);

        Run($"wheel up {Point(At(10, 10))}");
        // One wheel step up multiplies the height by 0.88, here from 16 to 14.08.
        Assert.Equal(16 * 0.88f, Camera.Height, 0.001f);
        var before = Camera.Focus;
        // A middle-button drag from (12, 10) to (10, 10).
        Drag(12, 10, 10, 10, "mdrag");
        Assert.Equal(before.X + 2, Camera.Focus.X, 0.01f);     // the ground under the hand follows it

        // A click in the middle of the minimap.
        Click(Scene.GetNode<Node>("MapEditor").FindChildren("*", "TextureRect", true, false).Cast<TextureRect>().Single());
        Assert.Equal((20.5f, 15.5f), (Camera.Focus.X, MathF.Round(Camera.Focus.Z, 3)));  // 40 × 30 in 208 × 156, 26 below the top

        // Ctrl+G moves the camera to tile (30, 25) on floor −1; the focus is that tile's centre.
        Run("key ctrl+g", "type 30, 25, -1", "enter");
        Assert.Equal((30.5f, 25.5f), (Camera.Focus.X, Camera.Focus.Z));
        Assert.Equal(-1, World.ViewFloor);
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------

    /// <summary>A tracing of the real map at (1000, 2000), 60 × 50: sand, a band of water (rows 2020…2024), a tree and a wall,
    /// around the town "Villa Prueba" (1030, 2025); and one for floor −1: rock with a hall of dirt.</summary>
    private void Tracing()
    {
        string dir = Directory.CreateDirectory(Path.Combine(_root, "reference", "realmap")).FullName;
        // Turns absolute coordinates into an index in the 60-wide grid, read row by row. For
        // example (1030, 2030) gives 30 × 60 + 30 = 1830.
        int Index(int x, int y) => (y - 2000) * 60 + x - 1000;
        void Write(string name, Func<int, string> ground, Func<int, string> obstacles) => File.WriteAllText(Path.Combine(dir, name),
            System.Text.Json.JsonSerializer.Serialize(new { x = 1000, y = 2000, width = 60, height = 50, towns = new[] { new { name = "Villa Prueba", x = 1030, y = 2025 } },
                ground = Enumerable.Range(0, 3000).Select(ground), obstacles = Enumerable.Range(0, 3000).Select(obstacles) }));
        // i / 60 is the row, so rows 20…24 (y 2020…2024) are water. There is one tree at (1030,
        // 2030) and one wall at (1031, 2031).
        Write("floor7.ref", i => i / 60 is >= 20 and < 25 ? "Water" : "Sand",
            i => i == Index(1030, 2030) ? "Tree" : i == Index(1031, 2031) ? "Wall" : "None");
        // A dirt hall at columns 25…34 and rows 20…29 (x 1025…1034, y 2020…2029), with ground type
        // Wall everywhere else.
        Write("floor8.ref", i => i % 60 is >= 25 and < 35 && i / 60 is >= 20 and < 30 ? "Dirt" : "Wall", _ => "None");
    }

    [Fact]
    public void TheTracingIsAnchoredOnATownOrAnOriginAndShownUnderTheMap()
    {
        Tracing();
        Open();
        string screen = Screen;
        Assert.Contains("CheckBox CheckBox \"Calco\"\n", screen);       // on, not disabled
        Assert.Contains("OptionButton OptionButton \"Ciudad…\"", screen);
        var overlay = Scene.GetNode<ReferenceOverlay>("View/SubViewport/ReferenceOverlay");
        Assert.False(overlay.Visible);                          // the map has no anchor yet

        // Picks the town, which sets the anchor, then turns the tracing on.
        Run("press Villa Prueba", "press Calco");
        Assert.True(overlay.Visible);
        var plane = (MeshInstance3D)overlay.GetChild(0);
        var slider = Scene.GetNode<Node>("MapEditor").FindChildren("*", "HSlider", true, false).Cast<HSlider>().Single();
        // Clicks the slider at 0.7 / 0.9 of its width. On a 0.1…1 range that gives 0.1 + 0.9 × 0.7
        // / 0.9 = 0.8.
        ClickAt(slider.GetGlobalRect().Position + slider.Size * new Vector2(0.7f / 0.9f, 0.5f)); // 0.1…1: at 0.8
        Assert.Equal(0.8f, ((StandardMaterial3D)plane.MaterialOverride).AlbedoColor.A, 0.001f);
        Click(20, 15);
        // Anchoring on the town puts it at the map's centre tile (20, 15), which shows tracing
        // tile (1030, 2025).
        Assert.Contains("Casilla 20,15 · Suelo: Grass · Calco 1030,2025", Screen);
        // The stored origin is the town less the centre tile: 1030 − 20 = 1010 and 2025 − 15 =
        // 2010.
        Assert.Equal(new ReferenceAnchor("realmap/floor7.ref", 1010, 2010), Saved().Reference);

        var origin = Scene.GetNode<Node>("MapEditor").FindChildren("*", "SpinBox", true, false).Cast<SpinBox>().ToList();
        Click(origin[2]);                                       // Origen X, Y: their text is selected on focus
        Run("type 1000", "enter");
        Click(origin[3]);
        Run("type 2000", "enter", "key escape", "press Mover calco");
        Assert.Equal(new ReferenceAnchor("realmap/floor7.ref", 1000, 2000), Saved().Reference);
        // Traced through the numbers: x = −96 + 232 / 2 = 20 and z = −96 + 222 / 2 = 15.
        Assert.Equal(new Vector3(-96 + (40 + 192) / 2f, 0.06f, -96 + (30 + 192) / 2f), ((MeshInstance3D)overlay.GetChild(overlay.GetChildCount() - 1)).Position);
        Run("press Calco");
        // Pressing Calco a second time hides the tracing.
        Assert.False(overlay.Visible);
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------

    [Fact]
    public void ANewDraftTakesTheTracingsGroundOnItsFloorsAndCopiesItAgainOnConfirm()
    {
        Tracing();
        Open();
        // Before a town is picked, copying ground from the tracing is disabled.
        Assert.Contains("Button Button3 \"Copiar terreno del calco\" (desactivado)", Screen);
        Run("press Villa Prueba", "press Nuevo borrador");
        Assert.Contains("Crear un borrador de 40×30", Screen);
        Run("press Sí");
        Assert.Contains("¿Cambiar de mapa sin guardar?", Screen); // the tracing moved on the open map
        Run("press Sí");

        // The draft is named after the town, lower case and without the space, and is written
        // under reference/maps.
        string draft = Path.Combine(_root, "reference", "maps", "borrador_villaprueba.json");
        Assert.Contains("\"BORRADOR · 40×30\"", Screen);
        Assert.Contains("OptionButton OptionButton \"Borrador: borrador_villaprueba\"", Screen);
        var map = WorldMap.LoadOrCreate(draft);
        Assert.Equal(new[] { -1, 0 }, map.Levels);               // −2 and 1 have nothing in the tracing
        // Draft tile (x, y) takes tracing tile (1010 + x, 2010 + y). (0, 0) maps to row 10, which
        // is sand.
        Assert.Equal(Ground.Sand, map.GroundAt(0, 0));         // (1010, 2010)
        // (5, 10) maps to (1015, 2020), in the first water row.
        Assert.Equal(Ground.Water, map.GroundAt(5, 10));
        // The tracing's tree at (1030, 2030) would land on (20, 20) but is not copied.
        Assert.Equal(Obstacle.None, map.ObstacleAt(20, 20));    // trees are put by hand
        // The wall at (1031, 2031) lands on (21, 21).
        Assert.Equal(Obstacle.Wall, map.ObstacleAt(21, 21));
        // On floor −1, (15, 10) maps to (1025, 2020), the hall's first corner. (14, 10) falls just
        // outside the hall, on Wall ground.
        Assert.Equal(Ground.Dirt, map.GroundAt(15, 10, -1));
        Assert.Equal(Ground.Wall, map.GroundAt(14, 10, -1));
        Assert.True(map.IsFloor(map.StartX, map.StartY, 0));

        // A street stamp and a lamp make changes that the next ground copy has to deal with.
        Run("press Calle", "press 3");
        Click(20, 15);
        Run("press Farol");
        Click(22, 15);
        Run("press Copiar terreno del calco", "press Sí");
        map = Saved(draft);
        // Copying the ground again overwrites the street with the tracing's sand.
        Assert.Equal(Ground.Sand, map.GroundAt(20, 15));
        // The lamp survives the ground copy.
        Assert.Single(map.Lamps);

        Run("press Nuevo borrador", "press Sí");                // the same town's draft again: not replaced unasked
        Assert.Contains("Ya hay un borrador borrador_villaprueba", Screen);
        Run("press No");
        // The draft on disk still holds its lamp, so answering No left the existing file as it
        // was.
        Assert.Single(WorldMap.LoadOrCreate(draft).Lamps);
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------

    [Fact]
    public void AnotherMapOpensFromTheListAskingFirstIfThereAreChanges()
    {
        Directory.CreateDirectory(World.DraftsDir);
        // A second draft, 30×20, with its start at (3, 4).
        new WorldMap(30, 20) { StartX = 3, StartY = 4 }.Save(Path.Combine(World.DraftsDir, "borrador_b.json"));
        Open();
        Run("press Arena");
        // The sand click makes an unsaved change.
        Click(20, 15);
        Run("press Borrador: borrador_b");
        Assert.Contains("¿Cambiar de mapa sin guardar?", Screen);
        // Answering No keeps the open 40×30 map.
        Run("press No");
        Assert.Equal((40, 30), (Map.Width, Map.Height));
        Run("press Borrador: borrador_b", "press Sí");
        Assert.Equal((30, 20), (Map.Width, Map.Height));
        // The new map opens with the camera on its start tile.
        Assert.Equal(new Vector3(3.5f, 0, 4.5f), Camera.Focus);
        Assert.Contains("\"BORRADOR · 30×20\"", Screen);

        Run("press Mapa oficial");                              // nothing changed: no question
        Assert.Equal((346, 948), (Map.Width, Map.Height));
        // The sand click was never saved, so the test map file still has grass there.
        Assert.Equal(Ground.Grass, WorldMap.LoadOrCreate(MapPath).GroundAt(20, 15));
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------

    [Fact]
    public void SavingWritesTheOpenMapOnlyAndSaysWhere()
    {
        string official = World.OfficialMapPath;
        // The official map's bytes are kept to show later that no save touched them.
        byte[] before = File.ReadAllBytes(official);
        Open();
        Run("press Arena");
        Click(20, 15);
        Assert.Contains("\"40×30  ● sin guardar\"", Screen);
        Run("press Guardar");
        string screen = Screen;
        Assert.Contains("\"40×30\"", screen);
        // Saving the opened file reports that path and says the server will load it on restart.
        Assert.Contains("\"Guardado en " + MapPath + ". El servidor lo cargará al reiniciarse.\"", screen);
        Assert.Equal(Ground.Sand, WorldMap.LoadOrCreate(MapPath).GroundAt(20, 15));

        Directory.CreateDirectory(World.DraftsDir);
        string draft = Path.Combine(World.DraftsDir, "prueba.json");
        new WorldMap(30, 20).Save(draft);
        Run("press Mapa oficial", "press Borrador: prueba", "press Arena");
        // In a 30×20 draft the start is (15, 10), the tile that is checked afterwards.
        Click(Map.StartX, Map.StartY);
        Run("key ctrl+s");
        // A draft save reports its path and says it stays local.
        Assert.Contains("\"Borrador guardado en " + draft + " (solo local).\"", Screen);
        Assert.Equal(Ground.Sand, WorldMap.LoadOrCreate(draft).GroundAt(15, 10));
        Assert.Equal(before, File.ReadAllBytes(official));
        // Nothing besides the test map was written at the root.
        Assert.Equal(new[] { "mapa.json" }, Directory.GetFiles(_root).Select(Path.GetFileName));
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------

    [Fact]
    public void PlayTestSavesAndPlaysTheOpenMapOffline()
    {
        byte[] official = File.ReadAllBytes(World.OfficialMapPath);
        Open(new WorldMap(30, 20) { StartX = 7, StartY = 8 });
        Run("press Arena");
        Click(7, 8);
        GameSession.Server = "127.0.0.1:1";                     // online before: the test is offline
        // Probar saves the open map and switches to the main scene.
        Run("press Probar");
        Frames(2);

        Assert.Equal(Scenes.MainPath, Tree.CurrentScenePath);
        Assert.Null(GameSession.Server);
        // The test map file holds the sand, so the map was saved before play began.
        Assert.Equal(Ground.Sand, WorldMap.LoadOrCreate(MapPath).GroundAt(7, 8));
        Assert.Equal(Ground.Sand, World.Map.GroundAt(7, 8));
        // The player starts on the map's start tile.
        Assert.Equal(new Vector2I(7, 8), Scene.GetNode<Player>("View/SubViewport/Player").Tile);
        // The official map is unchanged.
        Assert.Equal(official, File.ReadAllBytes(World.OfficialMapPath));
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------

    [Fact]
    public void LeavingAsksFirstIfThereAreChanges()
    {
        byte[] official = File.ReadAllBytes(World.OfficialMapPath);
        Start("--editor");                                      // the argument opens it once: leaving, the menu stays
        Frames(3);
        Run("press Arena");
        // Paints sand on the start tile, so leaving has an unsaved change to ask about.
        Click(Map.StartX, Map.StartY);
        Run("press Salir");
        Assert.Contains("Hay cambios sin guardar. ¿Salir sin guardar?", Screen);
        // Answering No stays in the editor.
        Run("press No");
        Assert.Equal(Scenes.EditorPath, Tree.CurrentScenePath);
        Run("press Salir", "press Sí");
        Frames(3);
        Assert.Equal(Scenes.MenuPath, Tree.CurrentScenePath);
        // Leaving turns off the roof hiding that the editor had set.
        Assert.False(House.HideAllRoofs);
        Assert.Equal(official, File.ReadAllBytes(World.OfficialMapPath));
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------ self-test

    [Fact]
    public void ThePaintSelfTestPrintsWhatItPainted()
    {
        var output = new StringWriter();
        var console = Console.Out;
        // Console output is captured, and the finally block puts the previous writer back even if
        // Start throws.
        Console.SetOut(output);
        try
        {
            Start("--editor", "--editortest=paint");
            // Waits up to 180 frames for the self-test's "PRUEBA EDITOR" line to appear.
            for (int i = 0; i < 180 && !output.ToString().Contains("PRUEBA EDITOR"); i++) Frames(1);
        }
        finally { Console.SetOut(console); }

        // The whole summary line must match exactly, including its final newline.
        Assert.Contains("PRUEBA EDITOR | calle=Street agua=Water casas=1 muebles=1 arboles=1 faroles=1 goblins=1 muro=Wall bloqueado(3,24)=True" +
            " puerta=(13,11) arena(20,25)=Sand arena(1,29)=Sand calleIntacta=Street herramienta=Agua\n", output.ToString());
        // The self-test leaves its draft under reference/maps in the temporary root.
        Assert.True(File.Exists(Path.Combine(_root, "reference", "maps", "borrador_prueba_editor.json")));
        Assert.Empty(Errors);
    }
}
