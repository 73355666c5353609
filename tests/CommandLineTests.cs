using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Elderfalls.Server;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;
using Godot;
using Godot.Host;
using JuegoMmo;
using JuegoMmo.Editor;
using JuegoMmo.Items;
using JuegoMmo.Net;

namespace Elderfalls.Tests;

/// <summary>Las ejecuciones por línea de órdenes: el programa como lo arranca el anfitrión con esos
/// argumentos, fotograma a fotograma, y lo que imprime o escribe. Lo impreso se recoge con lo que dicen el registro
/// del juego y las criaturas.</summary>
[Collection("GameData")]
public sealed class CommandLineTests : GameTest, IDisposable
{
    /// <summary>
    /// Never cleared, so it collects the output of every Launch in the test, and each Launch
    /// returns everything captured up to that point.
    /// </summary>
    private readonly StringWriter _printed = new();
    /// <summary>
    /// Stays null unless UseCopy ran, and Dispose uses that to decide whether there is a resource
    /// root to reset and a folder to delete.
    /// </summary>
    private string _copy;

    void IDisposable.Dispose()
    {
        // An explicit interface implementation cannot be called by its simple name, so this call
        // binds to another accessible Dispose instead of recursing.
        Dispose();
        if (_copy == null) return;
        ProjectSettings.ResourceRoot = null;
        Directory.Delete(_copy, true);
    }

    /// <summary>Arranca con esos argumentos y da tantos fotogramas; devuelve lo impreso (salida y errores) con el
    /// registro del juego ("LOG …") y lo que dicen las criaturas ("SAY quién: …").</summary>
    private string Launch(int frames, params string[] args)
    {
        // The original writers are saved here so the finally block can restore them even when
        // Start or Frames throws.
        var (stdout, stderr) = (Console.Out, Console.Error);
        // Both handlers are kept in locals because removing an event handler needs the same
        // delegate instances that were added; a new lambda in the finally block would not
        // unsubscribe anything. The log colour is ignored.
        Action<string, Color> log = (text, _) => _printed.WriteLine("LOG " + text);
        Action<Creature, string> say = (who, text) => _printed.WriteLine($"SAY {who.DisplayName}: {text}");
        // Output and errors go to one writer, so a "WARNING:" line appears next to the prints
        // around it and tests can search both with one Contains.
        Console.SetOut(_printed);
        Console.SetError(_printed);
        GameLog.Posted += log;
        Creature.Spoke += say;
        try
        {
            // The frame count controls how much game time passes. These tests count 60 frames per
            // second, so eight seconds plus a margin is written as 8 * 60 + 5.
            Start(args);
            Frames(frames);
        }
        finally
        {
            GameLog.Posted -= log;
            Creature.Spoke -= say;
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
        return _printed.ToString();
    }

    /// <summary>Una copia del juego en una carpeta temporal (src/ vacía como res:// y data/ copiada), para las ejecuciones
    /// que escriben junto a los datos (borradores del editor) o en res://.</summary>
    private string UseCopy()
    {
        string data = GameData.FindDataDir(ProjectSettings.GlobalizePath("res://"));
        // Stored in the field so the explicit Dispose deletes the folder at the end of the test.
        _copy = Directory.CreateTempSubdirectory("elderfalls-copia-").FullName;
        foreach (string file in Directory.GetFiles(data, "*", SearchOption.AllDirectories))
        {
            // Keeps the subfolder structure. For example, data/x/y.json ends up at
            // <copy>/data/x/y.json.
            string to = Path.Combine(_copy, "data", Path.GetRelativePath(data, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(file, to);
        }
        Directory.CreateDirectory(Path.Combine(_copy, "src"));
        ProjectSettings.ResourceRoot = Path.Combine(_copy, "src");
        return _copy;
    }

    /// <summary>Un mapa pequeño en una carpeta temporal propia: 40 × 30 de hierba, salida en (5, 5), y una planta −1
    /// con suelo en (30, 20).</summary>
    private static string SmallMap()
    {
        // Each call gets a new temporary folder, and the test removes the whole folder through
        // Path.GetDirectoryName(path).
        string path = Path.Combine(Directory.CreateTempSubdirectory("elderfalls-mapa-").FullName, "pequeno.json");
        var map = new WorldMap(40, 30) { Name = "Pequeño", StartX = 5, StartY = 5 };
        // Floor −1 has to exist before SetGround can pave (30, 20) on it.
        // LookArgumentsDressThePlayerAndStartOnThatFloor expects --planta=-1 to place the player
        // on that tile.
        map.AddLevel(-1);
        map.SetGround(30, 20, Ground.Pave, -1);
        map.Save(path);
        return path;
    }

    private World World => Tree.CurrentScene.GetNode<World>("View/SubViewport/World");
    private Player Player => Tree.CurrentScene.GetNode<Player>("View/SubViewport/Player");
    /// <summary>
    /// Searches the whole tree from the root. Passing false for owned also includes nodes created
    /// at run time without an owner. Returns the first node of type T, or null when there is none.
    /// </summary>
    private T Find<T>() where T : Node => Tree.Root.FindChildren("*", "", true, false).OfType<T>().FirstOrDefault();
    private MapEditor Editor => Tree.CurrentScene.GetNode<MapEditor>("MapEditor");

    // ------------------------------------------------------------------ editor ---

    [Fact]
    public void EditorStartsOnTheOfficialMap()
    {
        Launch(3, "--editor");

        Assert.Equal(Scenes.EditorPath, Tree.CurrentScenePath);
        Assert.True(World.EditorMode);
        // The official map that the editor opens by default measures 346 × 948 tiles.
        Assert.Equal((346, 948), (World.Map.Width, World.Map.Height));
        Assert.Empty(Errors);
    }

    [Fact]
    public void EditorShotSavesThePictureAfterEightSecondsAndQuits()
    {
        // Eight seconds at 60 frames per second plus five spare frames, so the timed picture has
        // been saved and the quit requested before the checks run.
        Launch(8 * 60 + 5, "--editorshot=user://editor.png");

        Assert.Equal(Scenes.EditorPath, Tree.CurrentScenePath);
        Assert.True(Tree.QuitRequested);
        Assert.True(File.Exists(ProjectSettings.GlobalizePath("user://editor.png")));
        Assert.Empty(Errors);
    }

    [Fact]
    public void EditorMapOpensThatFile()
    {
        string path = SmallMap();
        Launch(3, "--editor", "--editormap=" + path);

        Assert.Equal((40, 30), (World.Map.Width, World.Map.Height));
        // Assert.Contains on a sequence looks for an element equal to "40×30", so one label's
        // whole text must be exactly that, not just contain it.
        Assert.Contains("40×30", Editor.FindChildren("*", "Label", true, false).Cast<Label>().Select(l => l.Text)); // el título
        Directory.Delete(Path.GetDirectoryName(path), true);
        Assert.Empty(Errors);
    }

    [Fact]
    public void EditorPaintTestPaintsADraftAndPrintsWhatItHas()
    {
        string copy = UseCopy();
        // Runs 120 frames, enough for the scripted painting to finish and print its summary line,
        // which is matched as one substring.
        string printed = Launch(120, "--editor", "--editortest=paint");

        Assert.Contains("PRUEBA EDITOR | calle=Street agua=Water casas=1 muebles=1 arboles=1 faroles=1 goblins=1 muro=Wall "
            + "bloqueado(3,24)=True", printed);
        Assert.Contains("arena(20,25)=Sand", printed);
        // The draft is written under the copy's reference/maps folder, not under data/. That is
        // why this test needs UseCopy.
        var draft = WorldMap.LoadOrCreate(Path.Combine(copy, "reference", "maps", "borrador_prueba_editor.json"));
        Assert.Equal((40, 30, Ground.Street), (draft.Width, draft.Height, draft.GroundAt(20, 15)));
        Assert.Empty(Errors);
    }

    [Fact]
    public void EditorTownTestMakesADraftOfThatTownFromTheTracing()
    {
        string copy = UseCopy();
        Directory.CreateDirectory(Path.Combine(copy, "reference", "realmap"));
        // A tracing 200 × 200 tiles in size with origin (1000, 1000) and the town Alba at its
        // centre. Each 40000 count equals 200 × 200, one entry per tile for ground and for
        // obstacles.
        File.WriteAllText(Path.Combine(copy, "reference", "realmap", "floor7.ref"), """
            { "x": 1000, "y": 1000, "width": 200, "height": 200, "towns": [ { "name": "Alba", "x": 1100, "y": 1100 } ],
              "ground": [ "Grass*40000" ], "obstacles": [ "None*40000" ] }
            """);
        // The value "Alba:64:50" gives the town name, then the size and camera height that the
        // asserts below expect: a 64 × 64 draft viewed from a height of 50.
        Launch(5, "--editor", "--editortest=Alba:64:50");

        string path = Path.Combine(copy, "reference", "maps", "borrador_alba.json");
        var draft = WorldMap.LoadOrCreate(path);
        Assert.Equal((64, 64, "Borrador Alba", Ground.Grass), (draft.Width, draft.Height, draft.Name, draft.GroundAt(10, 10)));
        Assert.Equal((64, 64), (World.Map.Width, World.Map.Height));
        // The editor switches to the new draft and moves its camera, so both the loaded map and
        // the camera height are checked, not just the file.
        Assert.Equal(50f, Tree.CurrentScene.GetNode<EditorCamera>("View/SubViewport/EditorCamera").Height);
        Assert.Empty(Errors);
    }

    [Fact]
    public void EditorZoomPutsTheCameraAtThatHeight()
    {
        Launch(3, "--editor", "--editorzoom=30");

        Assert.Equal(30f, Tree.CurrentScene.GetNode<EditorCamera>("View/SubViewport/EditorCamera").Height);
        Assert.Empty(Errors);
    }

    // -------------------------------------------------------------------- menu ---

    [Fact]
    public void MenuShotSavesTheMenuAndQuits()
    {
        Launch(100, "--menushot=user://menu.png");

        Assert.Equal(Scenes.MenuPath, Tree.CurrentScenePath);
        Assert.True(Tree.QuitRequested);
        Assert.True(File.Exists(ProjectSettings.GlobalizePath("user://menu.png")));
        Assert.Empty(Errors);
    }

    [Theory]
    [InlineData("login", "Entrar al juego")]
    [InlineData("cuenta", "Crear cuenta")]
    [InlineData("personaje", "Tu personaje · sin conexión")]
    [InlineData("personajes", "Cuenta 1 234 567")]
    [InlineData("opciones", "Opciones")]
    [InlineData("info", "Información")]
    public void MenuPageOpensThatDialog(string page, string shown)
    {
        // Each data row pairs a page name with text that must exactly match one label that is
        // visible in the tree once that page is open.
        Launch(3, "--menupage=" + page);

        var labels = Tree.CurrentScene.FindChildren("*", "Label", true, false).Cast<Label>().Where(l => l.IsVisibleInTree());
        Assert.Contains(shown, labels.Select(l => l.Text));
        Assert.Empty(Errors);
    }

    [Fact]
    public void MenuPageCharactersNamesTheVocationsFromTheCatalogue()
    {
        // Loading from a folder that is not there leaves the catalogue empty, as at startup. The
        // character rows must still show vocation names such as Caballero and Novato.
        GameData.Load(Path.Combine(Path.GetTempPath(), "elderfalls-sin-datos")); // como al abrir el juego: nada leído aún
        Launch(3, "--menupage=personajes");

        var rows = Tree.CurrentScene.FindChildren("*", "Button", true, false).Cast<Button>().Select(b => b.Text).ToList();
        Assert.Contains("Juan Del Bosque   ·   nivel 12   ·   Caballero", rows);
        Assert.Contains("Lira Sombra   ·   nivel 3   ·   Novato", rows);
        Assert.Empty(Errors);
    }

    // ------------------------------------------------------------------ partida ---

    [Fact]
    public async Task ServerArgumentsEnterTheGameOnlineWithThatCharacter()
    {
        string accounts = Directory.CreateTempSubdirectory("elderfalls-servidor-").FullName;
        // Created on port 0, and the real port is read from server.Port after Start, so the
        // address uses whatever port the server ended up listening on.
        using var server = new StandInServer(0, accounts, World.OfficialMapPath);
        server.Start();
        string address = "127.0.0.1:" + server.Port;
        await AccountClient.RequestAsync(address, new CreateAccount(1234567, "secreto123", 33, "", ""));
        // The account has to exist before a character can be created. The reply to CreateCharacter
        // must be a CharacterList for the login below to find "Juan".
        Assert.IsType<CharacterList>(await AccountClient.RequestAsync(address,
            new CreateCharacter(1234567, "secreto123", "Juan", 0, 0, Look.Default, 33, "", "")));

        Launch(2, "--server=" + address, "--account=1234567", "--name=Juan", "--password=secreto123");
        // Polls up to 500 times, each time sleeping 10 ms and then advancing one frame, until a
        // client exists with MyId above zero. The pattern `is not { MyId: > 0 }` is also true
        // while Instance is still null.
        for (int i = 0; i < 500 && NetClient.Instance is not { MyId: > 0 }; i++) { Thread.Sleep(10); Frames(1); }

        Assert.Equal(Scenes.MainPath, Tree.CurrentScenePath);
        Assert.True(NetClient.Instance.MyId > 0);
        // The player shown must be "Juan", and the server must count exactly one connected player.
        Assert.Equal(("Juan", 1), (Player.DisplayName, server.PlayerCount));
        server.Dispose();
        Directory.Delete(accounts, true);
        Assert.Empty(Errors);
    }

    [Fact]
    public void NoHudEntersTheGameWithTheHudHidden()
    {
        Launch(5, "--nohud");

        Assert.Equal(Scenes.MainPath, Tree.CurrentScenePath);
        Assert.False(Tree.CurrentScene.GetNode<Hud>("Hud").Visible);
        // With no --goto or --map the player starts at (338, 143) on the official map.
        Assert.Equal(new Vector2I(338, 143), Player.Tile);
        Assert.Empty(Errors);
    }

    /// <summary>Cada guion de DemoRunner.Build hasta su último paso, con lo que el README pone delante (--goto= los que
    /// ocurren en un sitio, --give= y --spawn= lo que no traen): hace lo que muestra (sus líneas DEMO, o lo que sus pasos
    /// hacen decir o anotar) y sin excepciones. Queda fuera escaleras, que no acaba (su --pingpong se prueba aparte).</summary>
    [Theory]
    [InlineData("chat", null, 260, "SAY Eira, guardiana: Aquí no hay bosques")]
    [InlineData("bosque", null, 820, "LOG Atacas a lobo.")]
    [InlineData("hechizo", null, 260, "SAY Norvaza: lux sana")]
    [InlineData("mochila llena", null, 180, null)]
    [InlineData("mercader", null, 480, "DEMO comercio abierto: oro 120 pociones 2")]
    [InlineData("tutorial", null, 260, "SAY Eira, guardiana: Elige tu senda")]
    [InlineData("pocion", "--goto=15,24", 210, "SAY Norvaza: Aaaah...")]
    [InlineData("templo", null, 1060, "Fin en (142, 936)")]
    [InlineData("combate dual", "--goto=157,922", 2400, "PIO entregar: ¡Eso es pegar!")]
    [InlineData("restos", "--give=scrap_axe --spawn=rat", 830, "LOG Coges 7 monedas de oro.")]
    [InlineData("caceria", null, 260, "LOG ¡Cacería completada!")]
    [InlineData("misiones", null, 1140, "LOG Misión cumplida: Las ratas del granero.")]
    [InlineData("grupo", null, 140, null)]
    [InlineData("cofre", null, 930, "DEMO tras el portal: (142, 936) planta 0 destino hecho=True")]
    [InlineData("cerrar sesión", null, 140, "LOG Saldrás del juego en 25 s.")]
    [InlineData("edificio", null, 260, "QUAD ruin_spider yaw=0")]
    [InlineData("barco", "--goto=146,933", 1400, "SAY Marco, barquero: ¡Leven anclas! Agárrate fuerte.")]
    [InlineData("orbe", null, 140, null)]
    [InlineData("mapa", null, 140, "MAPA viaje a (298, 118): True")]
    [InlineData("ayudante", "--goto=15,24", 540, "AYUDANTE objetivo=")]
    [InlineData("efectos", null, 620, "LOG Has muerto.")]
    [InlineData("banco", "--goto=137,942", 260, "LOG Ingresas 200 de oro.")]
    [InlineData("farola", null, 140, "FAROLA (337,144) encendida=False")]
    [InlineData("fichas", null, 140, null)]
    [InlineData("equipo", "--give=apprentice_wand", 800, "DEMO arma apprentice_wand contra rata")]
    [InlineData("choza", null, 200, "SAY Norvaza: ¡Hola desde la otra ventana!")]
    [InlineData("casa privada", null, 260, "DEMO tejados en el mapa 0, dibujados 0")]
    [InlineData("palanca", "--goto=148,917,-1", 140, "DEMO palanca palanca_alcantarillas después: Pave/None activada=True")]
    [InlineData("misiones,comer", null, 1360, "LOG Comes pan.")]
    [InlineData("menu", null, 380, null)]
    [InlineData("empujar", null, 360, "DEMO Oveja: de")]
    [InlineData("andar", null, 860, "DEMO final: cliente")]
    public void DemoRunsToItsEnd(string name, string place, int frames, string last)
    {
        // The optional place string is split on spaces, so "--give=scrap_axe --spawn=rat" becomes
        // two arguments, and a null place adds none. --demo always comes last.
        string printed = Launch(frames, [.. place?.Split(' ') ?? [], "--demo=" + name]);

        Assert.Equal(Scenes.MainPath, Tree.CurrentScenePath);
        // Rows with a null expected text rely only on the extra checks in the switch below and on
        // the "ERROR" check.
        if (last != null) Assert.Contains(last, printed);
        // Adds checks for demos whose result is a state of the scene or the player rather than, or
        // as well as, a printed line.
        switch (name)
        {
            case "mochila llena": Assert.Equal(12, Player.Inventory.Bag.Count); Assert.True(Find<BagPanel>().IsVisibleInTree()); break;
            case "grupo": Assert.Equal(3, PartyInfo.State.Members.Length); break;
            case "orbe": Assert.NotNull(Find<LightOrb>()); break;
            case "fichas": Assert.Contains("Filo de plasma", Tree.Root.FindChildren("*", "Label", true, false).Cast<Label>().Select(l => l.Text)); break;
            case "menu": Assert.True(Find<SettingsPanel>().IsVisibleInTree()); break;
            case "templo": Assert.True(Tree.QuitRequested); break;
            case "restos": Assert.Contains("DEMO restos rat:", printed); Assert.Contains("DEMO objeto en el suelo: scrap_axe", printed); break;
            case "barco": Assert.Contains("LOG Ahora eres caballero.", printed); Assert.Contains("BARCO llegada a (80, 150) planta 0 hogar=cendra", printed); break;
        }
        // Searches all captured text, including LOG and SAY lines, so "ERROR" anywhere in it fails
        // the demo.
        Assert.DoesNotContain("ERROR", printed);
        Assert.Empty(Errors);
    }

    [Fact]
    public void AnUnknownDemoIsWarnedAndSkipped() // el error que el código mira
    {
        // Demo names are separated by commas. The unknown "dragones" only produces a warning, and
        // "chat" after it still runs to its line.
        string printed = Launch(240, "--demo=dragones,chat");

        Assert.Contains("WARNING: --demo: guion desconocido dragones", printed);
        Assert.Contains("SAY Norvaza: bosque", printed);
        Assert.Empty(Errors);
    }

    [Fact]
    public void ShotsSaveEachPictureInTheOutFolderAndQuit()
    {
        // Shots at 0.2 s and 0.5 s fit within the 60 frames. Each picture is named after its time
        // in seconds inside the --out folder, and the run must end with exit code 0.
        string printed = Launch(60, "--shots=0.2,0.5", "--out=user://fotos");

        Assert.True(Tree.QuitRequested);
        Assert.Equal(0, Tree.ExitCode);
        Assert.Contains("Captura: user://fotos/shot_0.2.png", printed);
        foreach (var name in new[] { "shot_0.2.png", "shot_0.5.png" })
            Assert.True(File.Exists(Path.Combine(ProjectSettings.UserRoot, "fotos", name)), name);
        Assert.Empty(Errors);
    }

    [Fact]
    public void GotoPutsThePlayerThereOnThatFloor()
    {
        // The third number of --goto chooses the floor, here −1.
        Launch(30, "--goto=140,920,-1", "--shots=0.4");

        Assert.Equal((new Vector2I(140, 920), -1), (Player.Tile, Player.Floor));
        Assert.Empty(Errors);
    }

    [Fact]
    public void SpawnPutsTheCreaturesAheadCastsTheirSpellAndKillsThemLater()
    {
        // 480 frames cover the shot at 7.9 s. With the start tile (338, 143) and --spawndist=3,
        // the wolf appears three rows ahead at (338, 140). The asserts below check the spell line,
        // both kills and that the player has full health.
        string printed = Launch(60 * 8, "--spawn=scrap_crab,wolf", "--spawndist=3", "--hechizo=wave", "--shots=7.9");

        Assert.Contains("SPAWN scrap_crab en (336, 140)", printed);
        Assert.Contains("SPAWN wolf en (338, 140)", printed);
        Assert.Contains("HECHIZO monstruo:wave:physical:", printed);
        Assert.Contains("LOG Has matado a cangrejo de chatarra.", printed);
        Assert.Contains("LOG Has matado a lobo.", printed);
        Assert.Equal(Player.MaxHealth, Player.Health); // inmortal mientras tanto
        Assert.Empty(Errors);
    }

    [Fact]
    public void SpawnOfAnUnknownKindIsWarnedAndSkipped() // el error que el código mira
    {
        string printed = Launch(60, "--spawn=dragon,wolf", "--shots=0.9");

        // The unknown kind prints a warning and produces no SPAWN line, while the next kind in the
        // list is still spawned.
        Assert.Contains("WARNING: --spawn: tipo desconocido dragon", printed);
        Assert.DoesNotContain("SPAWN dragon", printed);
        Assert.Contains("SPAWN wolf en", printed);
        Assert.Empty(Errors);
    }

    [Fact]
    public void KeysArePressedAfterAMoment()
    {
        Launch(60, "--keys=ctrl+b,ctrl+k", "--shots=0.9"); // con el chat encendido, una letra sola se escribe en él

        Assert.True(Find<BagPanel>().IsVisibleInTree());
        Assert.True(Find<SkillsPanel>().IsVisibleInTree());
        Assert.Empty(Errors);
    }

    [Fact]
    public void GiveAddsTheItemsAndOpensTheBag()
    {
        Launch(50, "--give=scrap_axe,rope", "--shots=0.7");

        // The bag must hold exactly these two items, in the order they were given.
        Assert.Equal(new[] { "scrap_axe", "rope" }, Player.Inventory.Bag);
        Assert.True(Find<BagPanel>().IsVisibleInTree());
        Assert.Empty(Errors);
    }

    [Fact]
    public void FabShowPlacesTheModelsAndPrintsTheirHeight()
    {
        string printed = Launch(50, "--fabshow=quat/Prop_Crate,fab/SM_PROP_well", "--fabgap=3", "--shots=0.7");

        Assert.Contains("FABSHOW Prop_Crate altura=", printed);
        Assert.Contains("FABSHOW SM_PROP_well altura=", printed);
        Assert.Empty(Errors);
    }

    [Fact]
    public void PerfTourReportsEachZoneDumpsTheSceneAndQuits()
    {
        // 1500 frames are 25 s of game time. --perf lists zones separated by ';', and an extra
        // first zone "inicio" is reported before them, which makes three PERF lines.
        string printed = Launch(60 * 25, "--perf=142,936;150,923,0,andar", "--perfdump", "--out=user://perf");

        Assert.True(Tree.QuitRequested);
        var zones = printed.Split('\n').Where(l => l.StartsWith("PERF ")).ToList();
        // l[5..] drops the five characters "PERF ", and the zone name is the trimmed text before
        // the first '|'. For example, "PERF 142,936 | …" gives "142,936".
        Assert.Equal(new[] { "inicio", "142,936", "150,923,0,andar" }, zones.Select(l => l[5..].Split('|')[0].Trim()));
        // Each zone line must report a node count that starts with a digit from 1 to 9, so a count
        // of zero or a missing count fails.
        Assert.All(zones, l => Assert.Matches(@"\| nodos +[1-9]\d* \|", l));
        Assert.Contains("  entorno: ssao=", printed);
        Assert.True(Player.Tile.X > 150); // la última zona anda hacia el este
        // One picture per zone, numbered 0 to 2 in the order the zones were reported.
        foreach (int zone in new[] { 0, 1, 2 })
            Assert.True(File.Exists(Path.Combine(ProjectSettings.UserRoot, "perf", $"perf_{zone}.png")));
        Assert.Empty(Errors);
    }

    [Fact]
    public void ExportListWritesTheListAndTheMaterialSceneInTheCopy()
    {
        string copy = UseCopy();
        string printed = Launch(60, "--lista-export=user://lista.txt");

        Assert.True(Tree.QuitRequested);
        Assert.Contains("LISTA-EXPORT: 0 archivos de Fab en uso", printed);
        Assert.True(File.Exists(Path.Combine(ProjectSettings.UserRoot, "lista.txt")));
        string scene = File.ReadAllText(Path.Combine(copy, "src", "assets", "precompilar", "materiales_lista.tscn"));
        Assert.Contains("[node name=\"MaterialesPrecompilados\" type=\"Node\"]", scene);
        // The number of distinct materials is read from the printed summary. The regex below
        // counts nodes named M followed by digits, with parent ".", an optional mesh line, and
        // then a material, material_override or draw_pass1 plus process_material assignment. That
        // count must equal the printed number.
        int cards = int.Parse(Regex.Match(printed, @"(\d+) materiales distintos").Groups[1].Value);
        Assert.Equal(cards, Regex.Matches(scene, @"\[node name=""M\d+"" type=""\w+"" parent=""\.""\]\n(mesh = SubResource\(""\d+""\)\n)?(material|material_override|draw_pass1 = SubResource\(""\d+""\)\nprocess_material) = SubResource").Count);
        Assert.Contains("shader = ExtResource(", scene); // una tarjeta por material, con él
        Assert.Empty(Errors);
    }

    [Fact]
    public void MapPlaysThatFile()
    {
        string path = SmallMap();
        Launch(30, "--map=" + path, "--shots=0.4");

        Assert.Equal((40, 30), (World.Map.Width, World.Map.Height));
        Assert.Equal(new Vector2I(5, 5), Player.Tile);
        Directory.Delete(Path.GetDirectoryName(path), true);
        Assert.Empty(Errors);
    }

    [Fact]
    public void TimeAndPerfSwitchesFixTheHourAndTurnOffShadowsGlowAndSsao()
    {
        Launch(30, "--calidad=3", "--time=0.9", "--perf-sinsombras", "--perf-singlow", "--perf-sinssao", "--shots=0.4");

        // The fixed hour and the current time of day must both be 0.9.
        Assert.Equal(0.9f, World.FixedTime);
        Assert.Equal(0.9f, World.TimeOfDay);
        // Single requires exactly one DirectionalLight3D and one WorldEnvironment among World's
        // direct children.
        var sun = World.GetChildren().OfType<DirectionalLight3D>().Single();
        var env = World.GetChildren().OfType<WorldEnvironment>().Single().Environment;
        Assert.Equal((false, false, false), (sun.ShadowEnabled, env.GlowEnabled, env.SsaoEnabled));
        Assert.Empty(Errors);
    }

    [Fact]
    public void QualityAndPixelSetTheGraphicsLevel()
    {
        Launch(30, "--calidad=3", "--pixel=3", "--shots=0.4");

        Assert.Equal(3, GraphicsSettings.Quality);
        var view = Tree.CurrentScene.GetNode<SubViewportContainer>("View");
        // --pixel=3 becomes a stretch shrink of 3 on the container that holds the 3D view.
        Assert.Equal(3, view.StretchShrink);
        var sun = World.GetChildren().OfType<DirectionalLight3D>().Single();
        Assert.Equal(DirectionalLight3D.ShadowMode.Parallel4Splits, sun.DirectionalShadowMode); // la sombra de Ultra
        Assert.Empty(Errors);
    }

    [Fact]
    public void CamAndZoomFrameTheCamera()
    {
        Launch(30, "--cam=4,8,8", "--zoom=0.5", "--shots=0.4");

        var camera = Tree.CurrentScene.GetNode<CameraRig>("View/SubViewport/Camera3D");
        // --cam sets the camera offset to (4, 8, 8), and --zoom sets its zoom to 0.5.
        Assert.Equal((new Vector3(4, 8, 8), 0.5f), (camera.Offset, camera.Zoom));
        Assert.Empty(Errors);
    }

    [Fact]
    public void LookArgumentsDressThePlayerAndStartOnThatFloor()
    {
        string path = SmallMap();
        Launch(30, "--map=" + path, "--mujer", "--body=1", "--look=1,2,3,4", "--luz", "--planta=-1", "--shots=0.4");

        // --mujer gives gender 1, --body=1 gives body 1, and the four --look numbers are packed
        // into the outfit with Look.Pack.
        Assert.Equal((1, 1, Look.Pack(1, 2, 3, 4)), (Player.Sheet.Gender, Player.Sheet.Body, Player.Sheet.Outfit));
        Assert.Contains(Player.GetChildren().OfType<OmniLight3D>(), light => light.OmniRange == 28f); // la antorcha grande
        // --planta=-1 on the small map places the player on (30, 20), the tile SmallMap paved on
        // floor −1.
        Assert.Equal((new Vector2I(30, 20), -1), (Player.Tile, Player.Floor));
        Directory.Delete(Path.GetDirectoryName(path), true);
        Assert.Empty(Errors);
    }

    [Fact]
    public void DiagnosticsLogWindowsAndSoundsShowTheWelcomeAndHelpTheMapDemo() // --animlog: los modelos en blanco no traen animaciones
    {
        // Turns on the window and sound logs, opens the welcome window, and runs the map demo
        // towards (330, 125) with the map help shown, so the travel steps appear as "[sfx] step_"
        // lines.
        string printed = Launch(120, "--winlog", "--sfxlog", "--bienvenida", "--demo=mapa", "--demo-destino=330,125", "--mapa-ayuda");

        Assert.Contains("[ventana] ", printed);
        Assert.Contains("[sfx] step_", printed); // los pasos del viaje
        Assert.True(Find<WelcomeWindow>().IsVisibleInTree());
        Assert.Contains("MAPA viaje a (330, 125): True", printed);
        Assert.True(Find<MapWindow>().IsVisibleInTree());
        Assert.Empty(Errors);
    }

    [Fact]
    public void StairsDemoWithPingPongGoesDownAndUpAgain() // --pingpong
    {
        // Starting at (150, 923), the nearest stair found is (152, 921). With --pingpong the
        // player goes down to floor −1 and back to floor 0, and each change prints a "Planta …
        // (t=" line.
        string printed = Launch(300, "--goto=150,923", "--demo=escaleras", "--pingpong");

        Assert.Contains("Escalera más cercana: (152, 921)", printed);
        Assert.Contains("Planta -1 (t=", printed);
        Assert.Contains("Planta 0 (t=", printed);
        Assert.Empty(Errors);
    }
}
