/*
 * Reads the user command-line arguments and, when any demo option is present, builds one
 * DemoRunner node that drives the game by itself. TryStart turns every option into shared state: a
 * queue of timed steps, screenshot times, performance zones, an output folder and behaviour flags.
 * It then defers adding the node to the root. From then on, each _Process frame advances the
 * clock, saves any screenshot that is due, measures the current perf zone and keeps the automatic
 * behaviours running (refilled health, stair walking, auto-hunting). It also fires at most one
 * queued step, once that step's wait has passed since the previous step ran. Scripts named in
 * --demo are expanded by Build into sequences of the step methods in the second part of the class,
 * which act through the player's own calls and print DEMO lines to the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;
using Godot;
using JuegoMmo.Net;

namespace JuegoMmo.Dev;

/// <summary>Ejecuta un guion y guarda capturas. <c>--demo=chat,menu</c> y <c>--shots=0,0.5,1,2</c>.</summary>
public partial class DemoRunner : Node
{
    /// <summary>
    /// True when any user argument starts with one of these four prefixes. TryStart also creates a
    /// runner for --goto, --spawn, --keys, --give, --fabshow and --out, which this check does not
    /// include.
    /// </summary>
    public static bool Active => OS.GetCmdlineUserArgs().Any(a => a.StartsWith("--demo=") || a.StartsWith("--shots=") || a.StartsWith("--perf=") || a.StartsWith("--lista-export="));

    /// <summary>
    /// Each Wait counts seconds from the moment the previous step ran, because _timer is reset on
    /// every dequeue. Example: Then(1.0, A) followed by Then(2.0, B) runs A about 1 s after start
    /// and B about 3 s after start. Actions may enqueue further steps while running.
    /// </summary>
    private readonly Queue<(double Wait, Action Action)> _steps = new();
    /// <summary>
    /// Screenshot times in seconds of _clock. _Process only compares the first element, so the
    /// times are used in the order given on the command line, and one taken out of order fires as
    /// soon as it reaches the front. Emptying the list quits the program.
    /// </summary>
    private readonly List<double> _shots = new();
    /// <summary>
    /// Folder for screenshots and perf captures. --out= replaces it, and that works in any argument
    /// order because the path is read only when a file is saved.
    /// </summary>
    private string _out = "user://shots";
    /// <summary>
    /// _timer counts seconds since the last step ran, _clock counts total seconds since the node
    /// began processing, and _huntTick is the countdown to the next auto-hunt check, reloaded to
    /// 0.5 s.
    /// </summary>
    private double _timer, _clock, _huntTick;
    private bool _autoHunt, _autoStairs, _immortal, _pingPong, _logSlow;
    /// <summary>
    /// Microsecond timestamp of the previous frame. Zero means no frame yet, so the first frame
    /// reports 0 ms rather than the time since boot.
    /// </summary>
    private ulong _lastUs;
    /// <summary>
    /// Floor seen on the previous ping-pong check. A change of floor triggers a new stair search
    /// after a 1.5 s pause held in _stairsWait.
    /// </summary>
    private int _stairsFloor = 0;
    private double _stairsWait = 0.0;
    /// <summary>
    /// Cached target tile for the stair walker. Null means FindStairs must search again; it is
    /// cleared on a floor change or when no path step exists.
    /// </summary>
    private Vector2I? _stairs;
    /// <summary>
    /// Heal-spell cooldown. It is lowered by 0.5 on each auto-hunt tick where health is below 60 %
    /// and mana is at least 20, and set to 1.5 after a cast. Starting from 0, the first such tick
    /// casts, and the next cast comes three ticks (1.5 s) later.
    /// </summary>
    private double _spellTick;

    /// <summary>
    /// Per-zone accumulators, reset when a zone starts. The load value is the worst frame delta of
    /// the first 2 s. Process, CPU and GPU times are sums divided by the frame count in
    /// ReportPerfZone. Draws and primitives keep the per-frame maximum.
    /// </summary>
    private double _perfLoadWorst = 0, _perfProcess = 0, _perfCpu = 0, _perfGpu = 0;
    private long _perfDraws = 0, _perfPrims = 0;
    /// <summary>
    /// Zones to measure in order. Where (-1,-1) means measure without moving the player. Label is
    /// the raw argument text, so any trailing fields stay readable to TickPerf.
    /// </summary>
    private readonly List<(Vector2I Where, int Floor, string Label)> _perfZones = new();
    /// <summary>
    /// Frame deltas of the measured window of the current zone only; cleared when the next zone
    /// starts.
    /// </summary>
    private readonly List<double> _perfFrames = new();
    /// <summary>
    /// Seconds spent in the current zone and its index. The index is -1 before the first zone,
    /// which makes TickPerf start zone 0 on its first call.
    /// </summary>
    private double _perfZoneClock = -1;
    private int _perfZone = -1;
    /// <summary>Vistas en las que medir el pintado: la raíz y las SubViewport que cuelgan de ella.</summary>
    private IEnumerable<Viewport> PerfViewports() =>
        (_perfViewports ??= GetTree().Root.FindChildren("*", "SubViewport", true, false)
            .Cast<Viewport>().Prepend(GetTree().Root).ToList()).Where(GodotObject.IsInstanceValid);
    /// <summary>
    /// Filled on the first PerfViewports call and kept. Subviewports created afterwards are never
    /// added, while freed ones are filtered out on each call by IsInstanceValid.
    /// </summary>
    private List<Viewport> _perfViewports;

    /// <summary>
    /// One runner is shared by all options. It is created lazily by the first option that needs it,
    /// and options are handled in command-line order. Steps queued by different options therefore
    /// run interleaved in that order, each wait counting from the previous step.
    /// </summary>
    public static void TryStart(SceneTree tree)
    {
        // Stays null when no option matches, in which case nothing is added to the tree.
        DemoRunner runner = null;
        foreach (var arg in OS.GetCmdlineUserArgs())
        {
            // --demo may appear several times; each call to Build appends more steps to the same
            // queue.
            if (arg.StartsWith("--demo="))
            {
                runner ??= new DemoRunner();
                runner.Build(arg.Substring("--demo=".Length));
            }
            else if (arg.StartsWith("--shots="))
            {
                runner ??= new DemoRunner();
                // Values are parsed with the invariant culture, so "0.5" means half a second on
                // any locale. A value that does not parse throws from TryStart.
                foreach (var t in arg.Substring("--shots=".Length).Split(','))
                    runner._shots.Add(double.Parse(t, System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (arg.StartsWith("--goto="))
            {
                // Substring(7) skips the seven characters of "--goto=". Example: --goto=100,200,1
                // gives tile (100,200) on floor 1, while --goto=100,200 uses floor 0. A single
                // value is ignored without creating a runner.
                var v = arg.Substring(7).Split(',');
                if (v.Length >= 2)
                {
                    runner ??= new DemoRunner();
                    var p = new Vector2I(int.Parse(v[0]), int.Parse(v[1]));
                    var floor = v.Length > 2 ? int.Parse(v[2]) : 0;
                    // Runs 0.1 s after the previous queued step. The player is placed on the tile
                    // FreeNear returns for that tile and floor.
                    runner._steps.Enqueue((0.1, () => { runner.Player.Teleport(runner.Player.World.FreeNear(p, floor), floor); }));
                }
            }
            else if (arg.StartsWith("--spawn="))
            {
                // Criaturas delante del jugador, con sus propios tamaños.
                runner ??= new DemoRunner();
                // The kinds and the spawned list are captured by the later closures. The list
                // stays empty until the spawn step actually runs.
                var kinds = arg.Substring("--spawn=".Length).Split(',');
                var spawned = new List<Monster>();
                runner._steps.Enqueue((0.5, () =>
                {
                    var p = runner.Player;
                    for (var i = 0; i < kinds.Length; i++)
                    {
                        // Unknown kinds are warned about and skipped. The loop index still
                        // advances, so the remaining creatures keep their column positions.
                        if (!Rules.Monsters.TryGetValue(kinds[i], out var def)) { GD.PushWarning("--spawn: tipo desconocido " + kinds[i]); continue; }
                        var m = World.CreateMonsterNode<Monster>(kinds[i]);
                        m.Kind = kinds[i]; m.Experience = def.Experience; m.MaxGold = def.MaxGold; m.RespawnSeconds = 600;
                        // Creatures go in a row centred on the player, two tiles apart,
                        // SpawnDistance tiles toward negative Y. Example: three kinds give
                        // kinds.Length / 2 = 1, so X offsets are -2, 0 and +2.
                        m.Spawn(p.World, p.World.FreeNear(p.Tile + new Vector2I((i - kinds.Length / 2) * 2, -SpawnDistance), p.Floor), p.Floor);
                        p.World.AddChild(m);
                        m.Face(Direction.South);
                        spawned.Add(m);
                        GD.Print($"SPAWN {kinds[i]} en {m.Tile} escala={def.Scale} yaw={def.Yaw}");
                    }
                    // Immortality is switched on only when this step runs, so the player keeps
                    // full health for the rest of the run.
                    runner._immortal = true;
                    // The player targets the first spawned creature only when they stand close
                    // (distance 2 or less). If all kinds were unknown, FirstOrDefault gives null.
                    if (SpawnDistance <= 2) p.SetTarget(spawned.FirstOrDefault());
                }));
                // --hechizo is looked up among all arguments, so its position relative to --spawn
                // does not matter. It only takes effect for a --spawn option.
                var castKind = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--hechizo="))?.Substring("--hechizo=".Length);
                if (castKind != null)
                    runner._steps.Enqueue((1.0, () =>
                    {
                        var caster = spawned.FirstOrDefault();
                        // Takes the first spell of the first spawned creature's definition whose
                        // Kind equals the requested one. A missing creature, spell list or match
                        // makes the step do nothing.
                        var sp = caster?.Kind is { } k && Rules.Monsters[k].Spells is { } ss ? ss.FirstOrDefault(x => x.Kind == castKind) : null;
                        if (sp is null) return;
                        var p = runner.Player;
                        // A "wave" is built from the caster's tile and its facing toward the
                        // player. Any other kind is aimed at the player's tile with a facing of 0.
                        var words = castKind == "wave"
                            ? MonsterSpells.Words(sp, caster!.Tile.X, caster.Tile.Y, MonsterSpells.Facing(caster.Tile.X, caster.Tile.Y, p.Tile.X, p.Tile.Y))
                            : MonsterSpells.Words(sp, p.Tile.X, p.Tile.Y, 0);
                        GD.Print("HECHIZO " + words);
                        SpellVisuals.Play(caster!, words, p);
                    }));
                // Six seconds after the previous step, each spawned creature still alive gets
                // damage of its health plus 1000, so it dies in a single hit.
                runner._steps.Enqueue((6.0, () => { foreach (var m in spawned) if (!m.IsDead) m.TakeDamage(m.Health + 1000, runner.Player, true); }));
            }
            else if (arg.StartsWith("--perf="))
            {
                // Zonas con tráfico real: "Player.Tile,planta" separadas por ";". Se mide una a una.
                runner ??= new DemoRunner();
                // Zones are separated by ';' and each zone is "x,y[,floor]". Entries with fewer
                // than two values are skipped. Example: "100,200,0,andar" gives Where (100,200) on
                // floor 0, and its label keeps ",andar", which TickPerf checks. A warm-up zone
                // labelled "inicio" is then put first.
                foreach (var z in arg.Substring("--perf=".Length).Split(';'))
                {
                    var v = z.Split(',');
                    if (v.Length >= 2) runner._perfZones.Add((new Vector2I(int.Parse(v[0]), int.Parse(v[1])), v.Length > 2 ? int.Parse(v[2]) : 0, z));
                }
                // Una previa sin mover al jugador: carga los trozos del mapa antes de medir nada.
                runner._perfZones.Insert(0, (new Vector2I(-1, -1), 0, "inicio"));
            }
            else if (arg.StartsWith("--lista-export="))
            {
                // La lista sale después de crear el mundo.
                runner ??= new DemoRunner();
                // WriteExportList quits the program when done, so steps queued after this one
                // never run.
                var file = arg.Substring("--lista-export=".Length);
                runner._steps.Enqueue((0.5, () => runner.WriteExportList(file)));
            }
            else if (arg.StartsWith("--keys="))
            {
                runner ??= new DemoRunner();
                // Each entry may carry modifiers joined by '+'. Example: "ctrl+b" splits into
                // ["ctrl","b"]: the key comes from the last part, and Ctrl is set if "ctrl"
                // appears anywhere. Other modifiers are ignored, and only press events are sent,
                // never releases.
                var keys = arg.Substring("--keys=".Length).Split(',');
                runner._steps.Enqueue((0.8, () =>
                {
                    foreach (var k in keys)
                    {
                        var parts = k.ToLowerInvariant().Split('+');
                        var code = OS.FindKeycodeFromString(parts[^1]);
                        Input.ParseInputEvent(new InputEventKey { Keycode = code, Pressed = true, CtrlPressed = parts.Contains("ctrl") });
                    }
                }));
            }
            else if (arg.StartsWith("--give="))
            {
                // Objetos iniciales para probar: se añaden y luego se abre la mochila.
                runner ??= new DemoRunner();
                // Ids are added one by one and the inventory change is announced once afterwards.
                // Then a Ctrl+B press is injected, the same shortcut the "mochila llena" script
                // uses.
                var ids = arg.Substring("--give=".Length).Split(',');
                runner._steps.Enqueue((0.5, () =>
                {
                    foreach (var id in ids) runner.Player.Inventory.Add(id);
                    runner.Player.OnInventoryChanged();
                    Input.ParseInputEvent(new InputEventKey { Keycode = Key.B, Pressed = true, CtrlPressed = true });
                }));
            }
            else if (arg.StartsWith("--fabshow="))
            {
                // 'id/clave' separados por comas: los coloca todos juntos delante de ti.
                runner ??= new DemoRunner();
                // Entries are split once here; an entry without exactly one '/' is skipped. The
                // index k still counts it, so later entries keep their grid position.
                var list = arg.Substring("--fabshow=".Length).Split(',');
                runner._steps.Enqueue((0.5, () =>
                {
                    for (var k = 0; k < list.Length; k++)
                    {
                        var parts = list[k].Split('/');
                        if (parts.Length != 2) continue;
                        var cat = parts[0];
                        var id = parts[1];
                        var file = ModelLibrary.PathFor(cat, id);
                        var gapStr = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--fabgap="));
                        // Substring(9) skips the nine characters of "--fabgap=". A missing or
                        // non-numeric value leaves gap at 0, which selects the default grid.
                        var gap = gapStr != null && int.TryParse(gapStr.Substring(9), out var g) ? g : 0;
                        // Con --fabgap=N los coloca en fila separados N casillas (para verlos enteros en un render).
                        var tile = gap > 0 ? runner.Player.Tile + new Vector2I((k % 3 - 1) * gap, -3 - (k / 3) * gap) : runner.Player.Tile + new Vector2I(-6 + (k % 6) * 2 + (k % 6 >= 3 ? 2 : 0), -3 + (k / 6) * 3);
                        // Models are added to the player's parent rather than to the world map, at
                        // the world position of the computed tile.
                        runner.Player.GetParent().AddChild(ModelLibrary.CreateNode(file, GameConfig.TileToWorld(tile)));
                        GD.Print($"FABSHOW {id} altura={ModelLibrary.Height(file):F2}");
                    }
                }));
            }
            else if (arg.StartsWith("--out="))
            {
                runner ??= new DemoRunner();
                // The last --out wins. The folder is created only when the first file is saved.
                runner._out = arg.Substring("--out=".Length);
            }
        }
        // The add is deferred to idle time, so the runner's _Process first runs on a later frame
        // and the steps' clock starts from there.
        if (runner != null) tree.Root.CallDeferred(Node.MethodName.AddChild, runner);
    }

    /// <summary>
    /// Looked up through the "player" group on every access, so steps always act on whatever node
    /// currently holds that group.
    /// </summary>
    private Player Player => (Player)GetTree().GetFirstNodeInGroup("player");

    /// <summary>Casilla de una figura del mapa.</summary>
    private Vector2I NpcTile(string kind) => Player.World.Map.Npcs.Where(n => n.Kind == kind).Select(n => new Vector2I(n.X, n.Y)).First();

    /// <summary>
    /// Appends one step. The wait counts from whenever the previous step runs, not from when this
    /// is called.
    /// </summary>
    private void Then(double wait, Action action) => _steps.Enqueue((wait, action));

    /// <summary>Casillas delante del jugador a las que aparecen las criaturas de <c>--spawn</c>. `--spawndist=0` las deja
    /// encima.</summary>
    private static int SpawnDistance
    {
        // Read from the arguments on every access. The first --spawndist= with a valid integer
        // wins; arg[12..] skips the twelve characters of that prefix.
        get
        {
            foreach (var arg in OS.GetCmdlineUserArgs())
                if (arg.StartsWith("--spawndist=") && int.TryParse(arg[12..], out var d)) return d;
            // Default when no valid --spawndist is given: two tiles, which also allows the
            // automatic target in --spawn.
            return 2;
        }
    }

    /// <summary>Mantiene una tecla de movimiento agarrada un rato.</summary>
    private void Hold(string action, double seconds)
    {
        // Any action name not listed, including typos, falls through to NorthWest.
        var dir = action switch
        {
            "move_up" => Direction.North, "move_down" => Direction.South,
            "move_left" => Direction.West, "move_right" => Direction.East,
            "move_ne" => Direction.NorthEast, "move_se" => Direction.SouthEast,
            "move_sw" => Direction.SouthWest, _ => Direction.NorthWest,
        };
        // Forcing and releasing are two queued steps. The first runs with no extra wait and the
        // second clears the direction after the given seconds, so the key is held for about that
        // long. Example: Hold("move_ne", 1.6) walks north-east for about 1.6 s.
        Then(0, () => MoveKeys.Forced = dir);
        Then(seconds, () => MoveKeys.Forced = null);
    }

    /// <summary>Pone en cola los pasos de cada guion de <c>--demo=nombre[,nombre…]</c>, uno tras otro.
    /// Un nombre que no se conoce se avisa y se salta.</summary>
    private void Build(string names)
    {
        // Names are split on commas and trimmed, and each script's steps are appended after the
        // previous script's. Example: "chat,menu" runs the two chat lines and then the menu steps.
        foreach (var raw in names.Split(','))
        {
            var name = raw.Trim();
            switch (name)
            {
                case "chat":
                    Then(1.0, ChatHello);
                    Then(2.0, ChatForest);
                    break;
                case "bosque":
                    // Pelea a mano contra lo que haya: sin morir, para que se vea entera.
                    _immortal = true;
                    Then(1.0, GoToForest);
                    Then(1.0, HuntNearest);
                    Then(4.0, GoToGnome);
                    Then(1.0, AttackGnome);
                    Then(4.0, BackToForest);
                    Then(1.0, AttackAgain);
                    break;
                case "hechizo":
                    Then(1.0, ChatFerro);
                    Then(2.0, CastHeal);
                    break;
                // The three steps run at about 1 s and 1 s, then 1.5 s, after the previous
                // script's last step. RefreshInventory runs on the frame after FillBag because
                // only one step runs per frame.
                case "mochila llena":
                    // Como --give: se avisa del cambio y se abre la mochila.
                    Then(1.0, FillBag);
                    Then(0, RefreshInventory);
                    Then(0.5, () => PressCtrl(Key.B));
                    break;
                case "mercader":
                    Then(1.0, GoToMerchant);
                    Then(1.0, GreetMerchant);
                    Then(1.5, AskTrade);
                    Then(1.5, LogTrade);
                    Then(1.0, PressSell);
                    break;
                case "tutorial":
                    Then(1.0, GreetTutor);
                    Then(2.0, AskQuest);
                    break;
                case "pocion":
                    // «cazar» enciende _autoHunt: bebe y lanza Sana con poca vida, así que aquí no se es inmortal.
                    Then(1.0, QuaffPotion);
                    Then(1.0, StartAutoHunt);
                    break;
                case "templo":
                    Then(1.0, GoToPortal);
                    Then(1.0, StepIntoPortal);
                    Then(3.0, JumpUnprepared);
                    // Ends with QuitAtEnd, so scripts listed after "templo" in the same --demo
                    // never run.
                    Then(2.0, DieByDamage);
                    Then(3.0, AcceptDeath);
                    Then(3.0, QuitAtEnd);
                    break;
                case "combate dual":
                    // La misión de Pío, aceptada antes de entrenar: cuentan todos los golpes (uno cada 2 s, alguno en
                    // blanco), y se entrega con los diez dados.
                    Then(1.0, GreetFighter);
                    Then(1.5, AskFight);
                    Then(0.5, AcceptPioQuest);
                    Then(1.5, AddSecondAxe);
                    Then(0, RefreshInventory);
                    Then(1.0, TargetNearestOnFloor);
                    Then(3.0, TargetNearest);
                    Then(5.0, LogTraining);
                    Then(26.0, TurnInPioQuest);
                    break;
                case "restos":
                    Then(1.0, OpenCorpse);
                    Then(1.5, DropOnGround);
                    Then(1.0, MoveGroundItem);
                    Then(1.5, SpawnLootCorpse);
                    Then(1.5, TakeOpenItem);
                    break;
                case "caceria":
                    // El panel abierto saca las ofertas; luego se elige la primera.
                    Then(1.0, ShowHunts);
                    Then(1.0, ChooseHunt);
                    Then(1.0, CompleteHunt);
                    break;
                case "misiones":
                    // TurnInQuest depends on whichever NPC currently shows a quest marker, so the
                    // following teleports start from that NPC's tile.
                    Then(1.0, TurnInQuest);
                    Then(2.0, GoToGuide);
                    Then(1.0, GreetGuideAgain);
                    Then(1.5, AskGuideQuest);
                    Then(2.0, GoToSage);
                    Then(1.0, GreetSage);
                    Then(1.5, AskCapsules);
                    Then(2.0, GoToFarmer);
                    Then(1.0, GreetFarmer);
                    Then(1.5, AskFarmerQuest);
                    Then(1.0, KillTenRats);
                    Then(1.0, ReportRats);
                    break;
                case "grupo":
                    Then(1.0, ShowParty);
                    break;
                case "cofre":
                    Then(1.0, OpenTowerChest);
                    Then(6.0, LogChest);   // da tiempo a llegar andando
                    Then(1.0, GoToChest);
                    Then(1.0, OpenNearChest);
                    Then(1.5, OpenNearChestAgain);
                    Then(1.5, OpenDestinyChests);
                    Then(2.0, LogAfterPortal);
                    break;
                case "cerrar sesión":
                    Then(1.0, Logout);
                    break;
                case "edificio":
                    Then(1.0, PlaceBuildings);
                    Then(0.5, PlaceFabProps);
                    Then(0.5, PlaceStairTiles);
                    Then(0.5, LightOn);
                    Then(0.5, SpawnAnimals);
                    break;
                case "barco":
                    // Junto al Oráculo (--goto=): nivel 8 y la vocación; el oro del pasaje, del mercader; el barquero
                    // lleva a Cendra, la capitana de vuelta a Alba, y el barco de prueba otra vez a Cendra.
                    Then(1.0, GainLevels);
                    Then(1.0, GreetGuide);
                    Then(1.5, AskVocation);
                    Then(1.5, ChooseKnight);
                    Then(1.5, ConfirmVocation);
                    Then(1.5, ChatFerroAgain);
                    Then(1.0, GoToMerchant);
                    Then(2.0, GoToLakeIsland);
                    Then(1.0, GreetFerryman);
                    Then(1.5, AskTravel);
                    Then(1.5, ConfirmTravel);
                    Then(2.0, BoostKnight);
                    Then(1.0, GreetFerryman);
                    Then(1.0, AskTravelAgain);
                    Then(1.5, ConfirmTravelAgain);
                    Then(2.0, TakeShip);
                    break;
                case "orbe":
                    Then(1.0, ToggleOrb);
                    break;
                case "mapa":
                    Then(1.0, OpenMapTravel);
                    break;
                case "ayudante":
                    Then(1.0, HireHelper);
                    Then(1.0, ChatLight);
                    Then(1.5, OrderAttack);
                    Then(4.0, LogHelper);
                    break;
                case "efectos":
                    Then(1.0, HealEffect);
                    Then(1.0, WhirlEffect);
                    Then(1.0, LevelUpEffect);
                    Then(1.0, SpawnProjectiles);
                    Then(1.0, HitAndDeathEffects);
                    Then(1.0, HasteEffect);
                    Then(2.0, DieAgain);
                    break;
                case "banco":
                    Then(1.0, OpenBank);
                    Then(1.0, BankItem);
                    Then(1.0, BankGold);
                    break;
                case "farola":
                    Then(1.0, ToggleLamp);
                    break;
                case "fichas":
                    Then(1.0, ShowItemCards);
                    break;
                case "equipo":
                    Then(1.0, EquipGear);
                    Then(1.0, GoToForestAgain);
                    Then(1.0, TargetAnyNearest);
                    Then(3.0, AimWand);
                    Then(3.0, LogAfterShot);
                    Then(1.0, WearPriestOutfit);
                    break;
                case "choza":
                    // Con servidor y otra ventana abierta.
                    Then(1.0, GoToHut);
                    Then(1.0, ChatOtherWindow);
                    break;
                case "casa privada":
                    Then(1.0, GoToPrivateHouse);
                    Then(1.0, OpenOwnDoor);
                    Then(1.0, LogRoofs);
                    break;
                case "palanca":
                    Then(1.0, PullLever);
                    break;
                case "comer":
                    // HalfHealth sets health to half and satiety to 0.5, so the logs after eating
                    // and drinking show the change from that baseline.
                    Then(1.0, HalfHealth);
                    Then(0.5, LogSatiety);
                    Then(1.0, EatBread);
                    Then(1.0, DrinkAtWell);
                    break;
                case "menu":
                    Then(1.0, FoldQuestPanel);
                    Then(1.0, OpenSettings);
                    Then(1.5, PressCtrlT);
                    Then(1.5, () => PressCtrl(Key.B));
                    break;
                case "empujar":
                    Then(1.0, GoToBarracks);
                    Then(1.0, PushBarrel);
                    Then(1.5, PushAnimal);
                    break;
                case "andar":
                    // Teclas, clic y giro; al final, la casilla del cliente contra la del servidor.
                    Then(1.0, LogStart);
                    // Each Hold queues two steps, so this script interleaves movement holds with
                    // log steps at their own waits.
                    Hold("move_ne", 1.6);
                    Then(0.5, LogAfterDiagonal);
                    Hold("move_down", 2.5);
                    Then(0.5, LogAfterSouth);
                    Then(0.5, ClickWalk);
                    Then(1.0, LogClickWalking);
                    Then(4.0, LogAfterClick);
                    Then(0.5, TurnWest);
                    Then(1.0, LogFinal);
                    break;
                case "escaleras":
                    // Sube y baja solo por la escalera más cercana y avisa de los fotogramas lentos.
                    // Con --pingpong va y viene por cualquier paso de planta.
                    _autoStairs = true;
                    _logSlow = true;
                    // --pingpong is read only when "escaleras" is built; without this script it
                    // has no effect.
                    _pingPong = OS.GetCmdlineUserArgs().Contains("--pingpong");
                    break;
                default:
                    // Unknown names only warn, and the remaining names are still built.
                    GD.PushWarning("--demo: guion desconocido " + name);
                    break;
            }
        }
    }

    private Vector2I? FindStairs(WorldMap map)
    {
        // Scans every tile of the map, row by row. Nearest means the shortest Euclidean distance
        // to the player's tile, and a tie keeps the first tile found in row order. Returns null
        // when no tile qualifies.
        Vector2I? best = null;
        var bestDist = float.MaxValue;
        var floor = Player.Floor;
        // In ping-pong mode a tile qualifies on the player's current floor if it has a floor
        // target and is not a climb. Otherwise only ground-floor tiles whose obstacle is Stairs
        // and that have a target qualify.
        for (var y = 0; y < map.Height; y++)
            for (var x = 0; x < map.Width; x++)
                // Con --pingpong vale cualquier paso de planta que no sea de trepar; si no, solo las escaleras de la planta baja.
                if (_pingPong ? map.StairsTarget(x, y, floor) != null && !map.IsClimb(x, y, floor) : map.ObstacleAt(x, y, 0) == Obstacle.Stairs && map.StairsTarget(x, y, 0) != null)
                {
                    var d = new Vector2I(x, y).DistanceTo(Player.Tile);
                    if (d < bestDist) { bestDist = d; best = new Vector2I(x, y); }
                }
        GD.Print($"Escalera más cercana: {best}");
        return best;
    }

    /// <summary>
    /// Nearest hostile, living creature by Euclidean tile distance, on any floor. Returns null when
    /// none exists, and SetTarget receives that null.
    /// </summary>
    private Creature NearestMonster()
    {
        Creature best = null;
        var bestDist = float.MaxValue;
        foreach (var node in GetTree().GetNodesInGroup("creatures"))
            if (node is Creature c && c.IsHostile && !c.IsDead && c.Tile.DistanceTo(Player.Tile) < bestDist)
            { best = c; bestDist = c.Tile.DistanceTo(Player.Tile); }
        return best;
    }

    /// <summary>
    /// Order within a frame matters. The clock advances first, so screenshots and step waits share
    /// it. Perf and screenshots run before the steps, so a step that quits or moves the player
    /// affects only later frames.
    /// </summary>
    public override void _Process(double delta)
    {
        _clock += delta;
        var now = Time.GetTicksUsec();
        // Example: timestamps 16 667 µs apart give 16.7 ms.
        var frameMs = _lastUs == 0 ? 0 : (now - _lastUs) / 1000.0;
        _lastUs = now;
        // Slow-frame reports are suppressed for the first 3 s of loading. Only frames over 25 ms
        // are printed.
        if (_logSlow && _clock > 3 && frameMs > 25) GD.Print($"Fotograma lento: {frameMs:0} ms (t={_clock:0.00}, planta {Player.Floor})");
        if (_perfZones.Count > 0) TickPerf(delta);
        // At most one screenshot per frame. Two times that are already due are saved on
        // consecutive frames.
        if (_shots.Count > 0 && _clock >= _shots[0])
        {
            DirAccess.MakeDirRecursiveAbsolute(_out);
            // One decimal in the name; Replace turns a locale decimal comma into a dot. Example:
            // 0.5 gives "shot_0.5.png".
            var path = $"{_out}/shot_{_shots[0]:0.0}.png".Replace(',', '.');
            GetViewport().GetTexture().GetImage().SavePng(path);
            GD.Print($"Captura: {path} | FPS {Engine.GetFramesPerSecond()} | triángulos {RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.TotalPrimitivesInFrame)}");
            _shots.RemoveAt(0);
            // The last screenshot ends the program even if queued steps remain.
            if (_shots.Count == 0) GetTree().Quit(0);
        }
        // Health is refilled every frame while alive, so only damage larger than the full bar
        // within one frame can kill.
        if (_immortal && !Player.IsDead) Player.Health = Player.MaxHealth;
        // On every floor change in ping-pong mode the cached stairs are dropped and the walker
        // waits 1.5 s before searching on the new floor.
        if (_pingPong && Player.Floor != _stairsFloor)
        {
            GD.Print($"Planta {Player.Floor} (t={_clock:0.00})");
            _stairsFloor = Player.Floor;
            _stairs = null;
            _stairsWait = 1.5;
        }
        // Thanks to short-circuiting, _stairsWait only counts down while the other conditions
        // hold. Without ping-pong, the walker acts only on floor 0, so it stops after going up
        // once.
        if (_autoStairs && (Player.Floor == 0 || _pingPong) && !Player.IsMoving && (_stairsWait -= delta) <= 0)
        {
            var map = Player.World.Map;
            // The search runs once and is then cached until the floor changes or no path is found.
            _stairs ??= FindStairs(map);
            if (_stairs != null)
            {
                var st = _stairs.Value;
                var offset = st - Player.Tile;
                // Adjacency uses the larger of the two offsets, so diagonal neighbours count. For
                // those, the step goes along X first. Example: offset (1,1) steps East, and the
                // next check sees (0,1) and steps South onto the stairs.
                var adyacentes = Mathf.Max(Mathf.Abs(offset.X), Mathf.Abs(offset.Y)) == 1; // en diagonal, primero al lado
                if (adyacentes) Player.TryStep(offset.X > 0 ? Direction.East : offset.X < 0 ? Direction.West : offset.Y > 0 ? Direction.South : Direction.North);
                else if (Player.World.NextStep(Player.Tile, st, Player.Floor) is { } step) Player.TryStep(step);
                else _stairs = null;
            }
        }
        // Checks every 0.5 s. The first check runs on the first frame after _autoHunt is set,
        // because _huntTick starts at 0.
        if (_autoHunt && (_huntTick -= delta) <= 0)
        {
            _huntTick = 0.5;
            if (!Player.IsDead)
            {
                // Con poca vida bebe una poción.
                if (Player.Health < Player.MaxHealth * 0.4f) Player.DrinkPotion();
                // Con poca vida y maná suficiente, lanza Sana.
                if (Player.Health < Player.MaxHealth * 0.6f && Player.Mana >= 20 && (_spellTick -= 0.5) <= 0)
                { _spellTick = 1.5; Player.Say("lux sana"); }
                // Sin blanco, ataca al más cercano.
                if (Player.Target == null) Player.SetTarget(NearestMonster());
            }
        }
        // Only the front step is checked, and at most one runs per frame. _timer is reset before
        // the action, so steps enqueued by the action count from now.
        if (_steps.Count == 0) return;
        _timer += delta;
        var (wait, action) = _steps.Peek();
        if (_timer < wait) return;
        _timer = 0;
        _steps.Dequeue();
        action();
    }

    /// <summary>Recorre las zonas una a una: viaja, espera a que el mapa se estabilice y
    /// mide un tramo. Luego informa de la zona.</summary>
    private void TickPerf(double delta)
    {
        // A new zone starts on the first call or after 8 s in the current one. The finished zone
        // is reported before the index advances.
        if (_perfZone < 0 || _perfZoneClock >= 8)
        {
            if (_perfZone >= 0) ReportPerfZone();
            // Past the last zone the program quits; the list is cleared so _Process stops calling
            // TickPerf.
            if (++_perfZone >= _perfZones.Count) { GetTree().Quit(0); _perfZones.Clear(); return; }
            var z = _perfZones[_perfZone];
            // Si hay servidor, se viaja por él.
            if (z.Where.X >= 0 && NetClient.Instance is { } nc) nc.SendChat($"/ir {z.Where.X} {z.Where.Y} {z.Floor}");
            else if (z.Where.X >= 0) Player.Teleport(Player.World.FreeNear(z.Where, z.Floor), z.Floor);
            // Resetting all accumulators here keeps each zone's report independent of the previous
            // zone.
            _perfZoneClock = 0;
            _perfFrames.Clear();
            _perfLoadWorst = _perfDraws = _perfPrims = 0;
            _perfProcess = _perfCpu = _perfGpu = 0;
            // Render-time measurement must be enabled per viewport before the render-time queries
            // below return values.
            foreach (var v in PerfViewports()) RenderingServer.ViewportSetMeasureRenderTime(v.GetViewportRid(), true);
            return;
        }
        _perfZoneClock += delta;
        // The first 2 s only track the worst frame for the load figure; frames from 2 s to 8 s,
        // about 6 s, are measured.
        if (_perfZoneClock < 2.0) { _perfLoadWorst = Math.Max(_perfLoadWorst, delta); return; }   // carga y un par de vueltas de arranque
        // Zones whose label ends in ",andar" walk east from 2 s to 7.8 s. The force is released
        // before the 8 s switch so the next zone starts standing still.
        if (_perfZones[_perfZone].Label.EndsWith(",andar")) MoveKeys.Forced = _perfZoneClock < 7.8 ? Direction.East : null;
        _perfFrames.Add(delta);
        // The process monitor is in seconds and summed per frame; the report multiplies the
        // average by 1000. CPU and GPU render times are summed over all viewports of each frame.
        _perfProcess += Performance.GetMonitor(Performance.Monitor.TimeProcess);
        foreach (var v in PerfViewports())
        {
            _perfCpu += RenderingServer.ViewportGetMeasuredRenderTimeCpu(v.GetViewportRid());
            _perfGpu += RenderingServer.ViewportGetMeasuredRenderTimeGpu(v.GetViewportRid());
        }
        // Draw calls and primitives keep the largest single-frame value of the window, not an
        // average.
        _perfDraws = Math.Max(_perfDraws, (long)RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.TotalDrawCallsInFrame));
        _perfPrims = Math.Max(_perfPrims, (long)RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.TotalPrimitivesInFrame));
    }

    private void ReportPerfZone()
    {
        // The scene dump happens even when a zone measured no frames.
        if (OS.GetCmdlineUserArgs().Contains("--perfdump")) DumpScene();
        if (_perfFrames.Count == 0) return;
        // A picture of each zone is saved only when --out was given explicitly, named by zone
        // index.
        if (OS.GetCmdlineUserArgs().Any(x => x.StartsWith("--out="))) { DirAccess.MakeDirRecursiveAbsolute(_out); GetViewport().GetTexture().GetImage().SavePng($"{_out}/perf_{_perfZone}.png"); }
        var sorted = _perfFrames.OrderBy(f => f).ToList();
        var avg = _perfFrames.Average();
        // Index of the slow 1 % in ascending frame times. Example: 600 frames give (int)594 - 1 =
        // 593, the sixth slowest; 50 frames give index 49, the slowest frame.
        var slow = sorted[(int)(sorted.Count * 0.99) - (sorted.Count >= 100 ? 1 : 0)];
        // FPS figures are reciprocals of frame time: an average delta of 0.0166 s prints about 60.
        // Memory values are divided by 1 048 576 to give MB.
        GD.Print($"PERF {_perfZones[_perfZone].Label,-14} | FPS medio {1 / avg,5:0} | 1% lento {1 / slow,5:0} FPS | peor carga {_perfLoadWorst * 1000,5:0} ms"
            + $" | dibujos {_perfDraws,5} | triángulos {_perfPrims,8} | nodos {Performance.GetMonitor(Performance.Monitor.ObjectNodeCount),6:0} | proceso {_perfProcess / _perfFrames.Count * 1000,4:0.0} ms | render cpu {_perfCpu / _perfFrames.Count,4:0.0} ms | gpu {_perfGpu / _perfFrames.Count,4:0.0} ms"
            + $" | memoria {Performance.GetMonitor(Performance.Monitor.MemoryStatic) / 1048576,4:0} MB | vídeo {RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.VideoMemUsed) / 1048576,4} MB");
    }

    /// <summary>Escribe la lista de archivos de modelo y recorre la escena para nombrar sus materiales.</summary>
    private void WriteExportList(string file)
    {
        // Materials are gathered in three passes: world content loaded for export, item models
        // built live, and the extra creatures and effects placed by AddEffectsFor. The scene root
        // is collected last.
        var materials = new MaterialCollector();
        Player.World.LoadEverythingForExport(materials.Collect);
        // Los modelos de los objetos se montan aparte y su material se recoge en vivo.
        var live = Elderfalls.Shared.Items.All.Values.Select(JuegoMmo.Items.ItemVisuals.Build).ToList();
        foreach (var node in live) materials.Collect(node);
        AddEffectsFor(materials);

        // Lo que el código nombra entre comillas.
        var claimed = new HashSet<string>();
        foreach (var src in Files("res://scripts").Where(p => p.EndsWith(".cs")))
            foreach (Match m in Regex.Matches(FileAccess.GetFileAsString(src), "\"([^\"\\\\]+)\""))
                claimed.Add(m.Groups[1].Value);
        // También lo que el código pega a mano con ruta concatenada (assets/fab/...+id+".gltf").
        foreach (var src in Files("res://scripts").Where(p => p.EndsWith(".cs")))
            foreach (Match m in Regex.Matches(FileAccess.GetFileAsString(src), @"[\w./:-]+\.(glb|gltf|fbx|png|jpg)"))
            {
                claimed.Add(m.Value);
                claimed.Add(m.Value.GetFile());
            }
        var extra = new HashSet<string>();
        // Candidates come from the three asset folders. Import and uid side files are never
        // listed.
        foreach (var f in Files("res://assets/fab").Concat(Files("res://assets/quaternius")).Concat(Files("res://assets/props/tripo")))
        {
            if (f.EndsWith(".import") || f.EndsWith(".uid")) continue;
            // The id is the file name without extension, matched against the recorded quoted
            // strings as well as the full path and the file name.
            var id = f.GetFile().GetBaseName();
            // Solo entra lo que se pidió, lo que está en caché o lo que el código nombra.
            if (ModelLibrary.Requested.Contains(f) || ResourceLoader.HasCached(f) || claimed.Contains(id) || claimed.Contains(f) || claimed.Contains(f.GetFile())
                || f.StartsWith("res://assets/fab/iconos/") || f.Contains("/T_RoundTiles_BaseColor_")) extra.Add(f);
        }
        // El modelo de cada criatura, por categoría e id.
        foreach (var def in Rules.Monsters.Values)
        {
            // Model must be "category:id"; any other shape is skipped. A path is kept only if it
            // exists.
            var pm = def.Model.Split(':'); if (pm.Length != 2) continue;
            var path = ModelLibrary.PathFor(pm[0], pm[1]);
            if (path != null && FileAccess.FileExists(path)) extra.Add(path);
        }
        // Y las dependencias de todo lo anterior que caen en las mismas carpetas.
        var queue = new Queue<string>(extra);
        while (queue.Count > 0)
            foreach (var child in ResourceLoader.GetDependencies(queue.Dequeue()))
            {
                var at = child.IndexOf("res://", StringComparison.Ordinal);
                if (at < 0) continue;
                var p = child[at..];
                var cut = p.IndexOf("::", StringComparison.Ordinal);
                if (cut >= 0) p = p[..cut];
                if ((p.StartsWith("res://assets/fab") || p.StartsWith("res://assets/quaternius") || p.StartsWith("res://assets/props/tripo")) && extra.Add(p)) queue.Enqueue(p);
            }
        // The item nodes were never in the tree, so they are freed here explicitly.
        foreach (var node in live) node.Free();
        // Paths are written one per line in sorted order, so repeated runs produce comparable
        // files.
        using (var f = FileAccess.Open(file, FileAccess.ModeFlags.Write))
            foreach (var p in extra.Order()) f.StoreLine(p);
        GD.Print($"LISTA-EXPORT: {extra.Count} archivos de Fab en uso, {ModelLibrary.Requested.Count} modelos pedidos");
        // Collecting from the root after the list is written adds everything currently in the
        // scene, including the creatures and effects from AddEffectsFor.
        materials.Collect(GetTree().Root);
        GD.Print($"LISTA-EXPORT: {materials.Count} materiales distintos en {materials.Save("res://assets/precompilar/materiales_" + file.GetFile().GetBaseName() + ".tscn")}");
        GetTree().Quit(0);
    }

    /// <summary>Coloca junto al jugador una copia de lo que aparece durante el juego: criaturas
    /// con su daño, el hechizo, los proyectiles y los efectos, para que sus materiales también se recojan.</summary>
    private void AddEffectsFor(MaterialCollector materials)
    {
        // Places one creature of every kind near the tile three steps diagonally from the player.
        // One damage point on the first creature makes its hit effect appear, and each projectile
        // kind is fired once a few metres forward.
        var world = Player.World;
        var at = Player.Tile;
        Monster first = null;
        foreach (var kind in Rules.Monsters.Keys)
        {
            var m = World.CreateMonsterNode<Monster>(kind);
            m.Kind = kind;
            m.Spawn(world, world.FreeNear(at + new Vector2I(3, 3), Player.Floor), Player.Floor);
            world.AddChild(m);
            first ??= m;
        }
        first?.TakeDamage(1, null, true);
        SpellEffect.Spawn(world, Player.Position, new Color(0.5f, 0.6f, 1f), 0.8f);
        foreach (var kind in new[] { "arrow", "ice", "fire" })
            Projectile.Spawn(world, Player.Position, Player.Position + Vector3.Forward * 3f, kind);
        Vfx.Warm(Player);
        Vfx.Haste(Player, 0.5f);
        Player.AddChild(new LightOrb());
        TeleportFlash.Play(Player);
    }

    /// <summary>Todos los archivos de un árbol, con los de sus subcarpetas.</summary>
    private static IEnumerable<string> Files(string dir)
    {
        // Depth-first: a folder's files come before those of its subfolders. A folder that cannot
        // be opened yields nothing. Each DirAccess is disposed when its part of the enumeration
        // finishes.
        using var d = DirAccess.Open(dir);
        if (d == null) yield break;
        foreach (var f in d.GetFiles())
            yield return $"{dir}/{f}";
        foreach (var sub in d.GetDirectories())
            foreach (var f in Files($"{dir}/{sub}"))
                yield return f;
    }

    /// <summary>
    /// Prints what surrounds the player: visible lights within 30 m, point lights and particles
    /// within 8 m, environment effects, and visible meshes within 24 m grouped by model and ranked
    /// by triangles.
    /// </summary>
    private void DumpScene()
    {
        var root = GetTree().Root;
        var org = Player.GlobalPosition;
        var nearbyLights = 0; var nearbyShadowLights = 0;
        foreach (var l in root.FindChildren("*", "Light3D", true, false).Cast<Light3D>())
        {
            if (!l.IsVisibleInTree()) continue;
            // Directional lights are printed with their shadow settings regardless of distance and
            // are not counted among the nearby lights.
            if (l is DirectionalLight3D sun) { GD.Print($"  sol: sombras={sun.ShadowEnabled} modo={sun.DirectionalShadowMode} distancia={sun.DirectionalShadowMaxDistance}"); continue; }
            if (l.GlobalPosition.DistanceTo(org) > 30) continue;
            nearbyLights++; if (l.ShadowEnabled) nearbyShadowLights++;
        }
        GD.Print($"  luces cerca (30 m): {nearbyLights}, con sombra: {nearbyShadowLights}");
        foreach (var o in root.FindChildren("*", "OmniLight3D", true, false).Cast<OmniLight3D>())
            if (o.IsVisibleInTree() && o.GlobalPosition.DistanceTo(org) < 8) GD.Print($"    luz ({o.GlobalPosition.X:0.0},{o.GlobalPosition.Z:0.0}) alto {o.GlobalPosition.Y:0.0} energía {o.LightEnergy:0.0} sombra={o.ShadowEnabled}");
        foreach (var p in root.FindChildren("*", "GPUParticles3D", true, false).Cast<GpuParticles3D>())
            if (p.GlobalPosition.DistanceTo(org) < 8) GD.Print($"    partículas ({p.GlobalPosition.X:0.0},{p.GlobalPosition.Z:0.0}) alto {p.GlobalPosition.Y:0.0} visibles={p.IsVisibleInTree()} emitiendo={p.Emitting}");
        foreach (var we in root.FindChildren("*", "WorldEnvironment", true, false).Cast<WorldEnvironment>())
            if (we.Environment is { } e) GD.Print($"  entorno: ssao={e.SsaoEnabled} ssil={e.SsilEnabled} sdfgi={e.SdfgiEnabled} glow={e.GlowEnabled} niebla_vol={e.VolumetricFogEnabled} ssr={e.SsrEnabled}");
        var byModel = new Dictionary<string, (int count, int tris, int shadowCasters)>();
        foreach (var m in root.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
        {
            // Hidden meshes and those whose origin is more than 24 m from the player are skipped;
            // distance uses the node origin, not its bounds.
            if (m.Mesh == null || !m.IsVisibleInTree()) continue;
            if (m.GlobalPosition.DistanceTo(org) > 24) continue;
            var tris = 0;
            for (var s = 0; s < m.Mesh.GetSurfaceCount(); s++)
            { var arrays = m.Mesh.SurfaceGetArrays(s); var idx = (int[])arrays[(int)Mesh.ArrayType.Index]; tris += idx.Length > 0 ? idx.Length / 3 : ((Vector3[])arrays[(int)Mesh.ArrayType.Vertex]).Length / 3; }
            // Meshes saved as resources group by path; others group by parent and node name.
            var key = m.Mesh.ResourcePath.Length > 0 ? m.Mesh.ResourcePath : $"{m.GetParent()?.Name}/{m.Name}";
            var prev = byModel.GetValueOrDefault(key);
            // The count and shadow casters accumulate per key, while tris holds the value of the
            // mesh seen last under that key.
            byModel[key] = (prev.count + 1, tris, prev.shadowCasters + (m.CastShadow != GeometryInstance3D.ShadowCastingSetting.Off ? 1 : 0));
        }
        foreach (var m in root.FindChildren("*", "MultiMeshInstance3D", true, false).Cast<MultiMeshInstance3D>())
        {
            var mesh = m.Multimesh?.Mesh;
            if (mesh == null || !m.IsVisibleInTree()) continue;
            var visible = 0;
            // Only instances whose world origin lies within 24 m count, and the triangle total is
            // multiplied by that visible count.
            for (var i = 0; i < m.Multimesh.InstanceCount; i++)
            {
                var xf = m.GlobalTransform * m.Multimesh.GetInstanceTransform(i);
                if (xf.Origin.DistanceTo(org) <= 24) visible++;
            }
            if (visible == 0) continue;
            var tris = 0;
            for (var s = 0; s < mesh.GetSurfaceCount(); s++)
            { var arrays = mesh.SurfaceGetArrays(s); var idx = (int[])arrays[(int)Mesh.ArrayType.Index]; tris += idx.Length > 0 ? idx.Length / 3 : ((Vector3[])arrays[(int)Mesh.ArrayType.Vertex]).Length / 3; }
            var key = "MM " + (mesh.ResourcePath.Length > 0 ? mesh.ResourcePath : mesh.ResourceName);
            var prev = byModel.GetValueOrDefault(key);
            byModel[key] = (prev.count + visible, tris, prev.shadowCasters + (m.CastShadow != GeometryInstance3D.ShadowCastingSetting.Off ? visible : 0));
        }
        GD.Print($"  mallas cerca (24 m): {byModel.Values.Sum(v => v.count)} instancias, {byModel.Values.Sum(v => (long)v.count * v.tris)} triángulos");
        // The 30 entries with the highest count × triangles are printed, largest first.
        foreach (var (key, v) in byModel.OrderByDescending(kv => (long)kv.Value.count * kv.Value.tris).Take(30))
            GD.Print($"    {(long)v.count * v.tris,8} = {v.count,4} × {v.tris,6}  sombra {v.shadowCasters,4}  {key}");
    }
}

/// <summary>Pasos de los guiones de demostración.</summary>
public partial class DemoRunner
{
    private void ChatHello() { // chat hola
        Player.Say("hola");
    }
    private void ChatForest() { // chat bosque
        Player.Say("bosque");
    }
    private void GoToForest() { // bosque
        Player.Teleport(Player.World.FreeNear(new Vector2I(15, 27)));
    }
    private void HuntNearest() { // cazar
        Player.SetTarget(NearestMonster());
    }
    private void GoToGnome() { // gnomo
        Player.Teleport(Player.World.FreeNear(new Vector2I(15, 35)));
    }
    private void AttackGnome() { // atacar
        Player.SetTarget(NearestMonster());
    }
    private void BackToForest() { // bosque 2
        Player.Teleport(Player.World.FreeNear(new Vector2I(15, 27)));
    }
    private void AttackAgain() { // atacar 2
        Player.SetTarget(NearestMonster());
    }
    private void ChatFerro() { // hablar Ferro
        Player.Say("ira ferro");
    }
    private void CastHeal() { // hechizo
        Player.Say("lux sana");
    }
    private void FillBag() { // mochila llena
        foreach (var id in new[] { "plasma_edge", "nexus_cleaver", "brass_helm", "scale_armor", "servo_boots", "apprentice_bow", "rope", "pick", "copper_nugget", "wolf_pelt", "grim_skull", "nexus_box" })
            Player.Inventory.Add(id);
    }
    /// <summary>
    /// Sets gold to 120 and adds two axes so the shop has something to sell. The player stands one
    /// tile south of the merchant's map position.
    /// </summary>
    private void GoToMerchant() { // mercader
        Player.Gold = 120;
        Player.Inventory.Add("scrap_axe"); Player.Inventory.Add("scrap_axe"); Player.OnInventoryChanged();
        Player.Teleport(Player.World.FreeNear(NpcTile("merchant") + new Vector2I(0, 1)));
    }
    private void GreetMerchant() { // chat hola 2
        Player.Say("hola");
    }
    private void AskTrade() { // comerciar
        Player.Say("comerciar");
    }
    private void LogTrade() { // comprar
        GD.Print($"DEMO comercio abierto: oro {Player.Gold} pociones {Player.Potions}");
    }
    /// <summary>
    /// Emitting Pressed directly runs the connected handlers for every toggle button labelled
    /// "Vender" in the tree, without a real click.
    /// </summary>
    private void PressSell() { // vender
        foreach (var node in GetTree().Root.FindChildren("*", "Button", true, false))
            if (node is Button b && b.Text == "Vender" && b.ToggleMode) b.EmitSignal(BaseButton.SignalName.Pressed);
    }
    private void GreetTutor() { // tutorial
        Player.Say("hola");
    }
    private void AskQuest() { // mision
        Player.Say("misión");
    }
    private void QuaffPotion() { // pocion
        Player.DrinkPotion();
    }
    private void StartAutoHunt() { // cazar
        _autoHunt = true;
    }
    private void GoToPortal() { // templo
        // First requires a mechanism with this id. The player is placed one tile south of it, then
        // StepIntoPortal steps north onto it.
        var portal = Player.World.Map.Mechanisms.First(m => m.Id == "destino_portal_mage");
        Player.Teleport(new Vector2I(portal.X, portal.Y + 1));
    }
    private void StepIntoPortal() { // mecanismo
        GD.Print($"Portal (t={_clock:0.00})");
        Player.TryStep(Direction.North);
    }
    private void JumpUnprepared() { // enganchar
        var from = Player.Tile;
        GD.Print($"Salto sin preparar (t={_clock:0.00}), desde {from}");
        Player.Teleport(Player.World.FreeNear(new Vector2I(72, 152)), 0);
    }
    private void DieByDamage() { // muere
        var where = Player.Tile;
        GD.Print($"Muerte (t={_clock:0.00}) en {where}");
        // Damage of current health plus 50 always exceeds the health left, and no attacker is
        // passed.
        Player.TakeDamage(Player.Health + 50, null, true);
    }
    private void AcceptDeath() { // aceptar
        GD.Print($"Aceptar (t={_clock:0.00})");
        // Hides the death window directly before waking at the temple; if no window exists, the
        // player still wakes.
        if (DeathWindow.Instance != null) DeathWindow.Instance.Visible = false;
        Player.WakeAtTemple();
    }
    private void QuitAtEnd() { // fin
        GD.Print($"Fin en {Player.Tile} (t={_clock:0.00})");
        GetTree().Quit(0);
    }
    private void GreetFighter() { // chat hola 3
        Player.Say("hola");
    }
    private void AskFight() { // combate dual
        Player.Say("luchar");
    }
    private void AddSecondAxe() { // mismo arma dual
        Player.Inventory.Add("scrap_axe");
    }
    private void RefreshInventory() {
        Player.OnInventoryChanged();
    }
    /// <summary>
    /// Unlike NearestMonster, this counts any living Monster, hostile or not, but only on the
    /// player's floor. The first found wins ties.
    /// </summary>
    private void TargetNearestOnFloor() { // único blanco: el más cercano de la misma planta
        Monster nearest = null;
        foreach (var node in GetTree().GetNodesInGroup("creatures"))
            if (node is Monster m && !m.IsDead && m.Floor == Player.Floor && (nearest == null || m.Tile.DistanceTo(Player.Tile) < nearest.Tile.DistanceTo(Player.Tile))) nearest = m;
        Player.SetTarget(nearest);
    }
    private void OpenCorpse() { // restos
        var view = GroundView.Instance;
        // Picks the first corpse in the local ground view's dictionary. The player stands on a
        // free tile one south of it, on the corpse's floor.
        var corpse = view.Local.Corpses.Values.FirstOrDefault();
        if (corpse == null) { GD.Print("DEMO sin restos"); return; }
        var stand = Player.World.FreeNear(new Vector2I(corpse.X, corpse.Y + 1), corpse.Floor);
        Player.Teleport(stand, corpse.Floor);
        view.Open(corpse.Id);
        GD.Print($"DEMO restos {corpse.Kind}: {string.Join(",", corpse.Items)} oro {corpse.Gold}");
    }
    private void DropOnGround() { // tirar al suelo
        // Drops entry 0 onto the tile east of the player.
        GroundView.Instance.Drop(0, Player.Tile + new Vector2I(1, 0));
    }
    private void MoveGroundItem() { // mover en el suelo
        var item = GroundView.Instance.Local.Items.Values.FirstOrDefault();
        // Moves the first ground object one tile east; the log still prints when there is none.
        if (item != null) GroundView.Instance.Move(item.Id, new Vector2I(item.X + 1, item.Y));
        GD.Print($"DEMO objeto en el suelo: {item?.Item} -> ({item?.X},{item?.Y}) mochila {Player.Inventory.Bag.Count} oro {Player.Gold}");
    }
    private void ChooseHunt() { // caza elegir
        Player.HuntAction("choose", 0);
    }
    private void CompleteHunt() { // caza matar
        var hunt = Player.Sheet.Hunt;
        GD.Print($"DEMO cacería activa {hunt.Active?.Kind} ofertas {hunt.Offers.Count}");
        // Reports seven kills of the active hunt's kind; with no active hunt nothing is reported.
        if (hunt.Active is { } offer) for (var i = 0; i < 7; i++) Player.HuntKill(offer.Kind);
    }
    private void TurnInQuest() { // entregar mision
        // Only the first NPC with a quest marker is used: the player is placed south of it and its
        // dialog opens.
        foreach (var node in GetTree().GetNodesInGroup("npc"))
            if (node is Npc npc && Quests.Marker(Player, npc.NpcId) != null) { Player.Teleport(Player.World.FreeNear(npc.Tile + new Vector2I(0, 1), npc.Floor), npc.Floor); QuestDialog.OpenFor(npc); GD.Print($"DEMO misión con {npc.NpcId}"); break; }
    }
    private void ShowParty() { // grupo
        var tile = Player.Tile;
        // A fixed three-member party around the player: the second and third members sit far from
        // the player's tile, and each carries a status text.
        PartyInfo.Set(new PartyState([
            new PartyMember(1, Player.DisplayName, 5, 120, 150, 1, true, 30, 40, tile.X, tile.Y, Player.Floor, ""),
            new PartyMember(2, "Anna", 4, 60, 140, 4, true, 50, 60, tile.X + 25, tile.Y - 8, Player.Floor, "Sin luchar últimamente"),
            new PartyMember(3, "Brenda", 6, 140, 160, 2, false, 10, 20, tile.X - 30, tile.Y + 22, Player.Floor, "Lejos del líder"),
        ], 1, true, "+60 % de experiencia", ["Tomás"], true));
    }
    private void OpenTowerChest() { // cofre con llave
        var chest = new Vector2I(338, 133);
        GD.Print($"COFRE pisable={Player.World.IsWalkable(chest)}");
        // Walks to the fixed tile and opens the chest only on arrival through the callback. The
        // "cofre" script waits 6 s before logging.
        Player.WalkTo(chest, () => Player.OpenChest(chest));
    }
    private void LogChest() {
        GD.Print($"COFRE abierto={Player.Quests.Done.Contains("destino_mage")} jugador en {Player.Tile}");
    }
    private void Logout() { // cerrar sesión
        Player.RequestLogout();
    }
    private void TargetNearest() { // pegarle
        Player.SetTarget(NearestMonster());
    }
    private void LogTraining() {
        // Skill indices 2 and 0 are printed under the labels shown. NearestMonster is called twice
        // and may give different creatures if they move.
        GD.Print($"ENTRENO espada={Player.Sheet.Skills[2]} puños={Player.Sheet.Skills[0]} vida muñeco={NearestMonster()?.Health}/{NearestMonster()?.MaxHealth} nivel={Player.Level} exp={Player.Experience}");
    }
    private void AcceptPioQuest() { // PIO aceptar
        // Prints the first 30 characters of the reply, then targets the nearest hostile creature
        // so training hits count.
        GD.Print("PIO aceptar: " + Quests.Accept(Player, "trainer", "pio_golpes")?[..30]);
        Player.SetTarget(NearestMonster());
    }
    private void TurnInPioQuest() {
        GD.Print($"PIO golpes={Player.Quests.Active.GetValueOrDefault("pio_golpes")} objetivo={Quests.Objective(Quests.Get("pio_golpes"), Player.Quests)}");
        GD.Print($"PIO entregar: {Quests.TurnIn(Player, "trainer", "pio_golpes")?[..30]} nivel={Player.Level} exp={Player.Experience} pociones={Player.Potions}");
    }
    private void PlaceBuildings() { // edificio
        var root = Player.GetParent();
        var at = Player.Position;
        // Two buildings side by side, about 11 m apart, 12 m in front of the player in world
        // coordinates.
        BuildBuilding(at.X - 9, at.Z - 12, "Wall_Plaster_Straight", "Wall_Plaster_Door_Round", "Wall_Plaster_Window_Wide_Round");
        BuildBuilding(at.X + 2, at.Z - 12, "Wall_UnevenBrick_Straight", "Wall_UnevenBrick_Door_Round", "Wall_UnevenBrick_Window_Wide_Flat");
        Place("Prop_Wagon", at.X - 2, at.Z - 2, 30);
        Place("Prop_Crate", at.X + 2, at.Z - 2, 0);
        // Models come from the "quat" category. Position is in world units, with an optional
        // height.
        void Place(string model, float x, float z, float rot, float y = 0)
        {
            var path = ModelLibrary.PathFor("quat", model);
            root.AddChild(ModelLibrary.CreateNode(path, new(x, y, z), 1f, rot));
        }
        // Footprint is 6 × 8 from (ox,oz). The front at oz+8 has window, door and window; the back
        // at oz has wall, window and wall. The sides have four pieces at z+1, +3, +5 and +7, with
        // a window at r=1 on the left (z+3) and at r=2 on the right (z+5).
        void BuildBuilding(float ox, float oz, string wall, string door, string window)
        {
            Place(window, ox + 1, oz + 8, 0); Place(door, ox + 3, oz + 8, 0); Place(window, ox + 5, oz + 8, 0);
            Place(wall, ox + 1, oz, 180); Place(window, ox + 3, oz, 180); Place(wall, ox + 5, oz, 180);
            for (var r = 0; r < 4; r++)
            {
                Place(r == 1 ? window : wall, ox, oz + 1 + r * 2, 270);
                Place(r == 2 ? window : wall, ox + 6, oz + 1 + r * 2, 90);
            }
            foreach (var (cx, cz) in new[] { (ox, oz), (ox + 6, oz), (ox, oz + 8), (ox + 6, oz + 8) })
                Place("Corner_Exterior_Wood", cx, cz, 0);
            // Floor pieces form a 3 × 4 grid, 2 m apart, lifted 0.02 above the ground.
            for (var tx = 0; tx < 3; tx++)
                for (var tz = 0; tz < 4; tz++)
                    Place("Floor_WoodDark", ox + 1 + tx * 2, oz + 1 + tz * 2, 0, 0.02f);
            // Tejado y sus dos hastiales.
            Place("Roof_RoundTiles_6x8", ox + 3, oz + 4, 0, 3.12f);
            Place("Roof_Front_Brick6", ox + 3, oz + 8, 0, 3.12f);
            Place("Roof_Front_Brick6", ox + 3, oz, 180, 3.12f);
        }
    }
    private void TakeShip() { // barco
        // Level, vocation and purchase go straight through game calls rather than dialog, then the
        // arrival tile, home and temple are printed.
        Player.DevCommand("/nivel 8");
        Player.Sheet.Vocation = Vocation.Knight;
        Player.Buy("travel:cendra");
        GD.Print($"BARCO llegada a {Player.Tile} planta {Player.Floor} hogar={Player.Sheet.Home} templo={Player.StartTile}");
    }
    private void ToggleOrb() { // orbe
        Player.SetOrb(true);
    }
    private void OpenMapTravel() { // mapa
        // `--demo-destino=x,y`, o un punto lejano cualquiera.
        var arg = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--demo-destino="));
        var es = arg?["--demo-destino=".Length..].Split(',');
        // "--demo-destino=10,20" gives (10,20); any other form, or no argument, uses 40 tiles west
        // and 25 north of the player.
        var destino = es is { Length: 2 } ? new Vector2I(int.Parse(es[0]), int.Parse(es[1])) : Player.Tile + new Vector2I(-40, -25);
        GD.Print($"MAPA viaje a {destino}: {Player.TravelTo(destino)} pasos={Player.PathAhead.Count}");
        // Tutorial and welcome windows are hidden so the map capture is unobstructed.
        foreach (Control c in GetTree().Root.FindChildren("*", "Control", true, false)) // lo que tapa el mapa
            if (c is TutorialGuide || c is WelcomeWindow) c.Visible = false;
        var map = GetTree().Root.FindChildren("*", "PanelContainer", true, false).OfType<MapWindow>().FirstOrDefault();
        map?.Toggle();
        if (OS.GetCmdlineUserArgs().Contains("--mapa-ayuda")) map?.ShowHelp();
    }
    private void HireHelper() { // contratar ayudante
        Player.Gold += 60;
        // Adds 60 gold first, then prints Hire's result and the remaining gold.
        GD.Print($"AYUDANTE contratado={Helper.Hire(Player)} oro={Player.Gold}");
    }
    private void ChatLight() { // chat
        Player.Say("luz");
    }
    private void OrderAttack() { // manda
        Player.SetTarget(NearestMonster()); Player.Say("atacar");
    }
    private void LogHelper() {
        GD.Print($"AYUDANTE objetivo={Helper.Current?.Target?.DisplayName} vida jugador={Player.Health}/{Player.MaxHealth} exp={Player.Experience}");
    }
    private void HealEffect() { // curar
        Vfx.Heal(Player.GetParent(), Player.Position);
    }
    private void WhirlEffect() { // hechizo giro
        Vfx.Whirl(Player.GetParent(), Player.Position);
    }
    private void LevelUpEffect() { // subida
        Vfx.LevelUp(Player.GetParent(), Player.Position);
    }
    private void SpawnProjectiles() { // proyectiles
        var at = Player.Position;
        Projectile.Spawn(Player.GetParent(), at + new Vector3(-4, 0, -3), at, "fire");
        Projectile.Spawn(Player.GetParent(), at + new Vector3(4, 0, -3), at + new Vector3(1.5f, 0, 0), "ice");
        Projectile.Spawn(Player.GetParent(), at + new Vector3(0, 0, -5), at + new Vector3(-1.5f, 0, 0), "arrow");
    }
    private void HitAndDeathEffects() { // muerte
        Vfx.Hit(Player.GetParent(), Player.Position + new Vector3(-1.2f, 1, 0), true);
        Vfx.Death(Player.GetParent(), Player.Position + new Vector3(1.5f, 0, 0));
    }
    private void HasteEffect() { // prisa
        Vfx.Haste(Player, 5);
    }
    private void DieAgain() { // muere
        Player.TakeDamage(Player.Health + 50, null, true);
    }
    private void OpenBank() { // caja fuerte
        // Adds an axe, sets gold to 250 and opens the bank; the next two steps store item 0 and
        // 200 gold.
        Player.Inventory.Add("scrap_axe"); Player.Gold = 250; Player.BankAction("open");
    }
    private void BankItem() { // guardar objeto
        Player.BankAction("put", 0);
    }
    private void BankGold() { // depositar
        Player.BankAction("putgold", -1, 200);
    }
    private void ToggleLamp() { // farola
        var t = Player.Tile;
        // Uses only the first lamp within one tile, diagonals included, on the player's floor,
        // then stops.
        foreach (var lamp in Player.World.Map.Lamps)
            if (lamp.Level == Player.Floor && Mathf.Max(Mathf.Abs(lamp.X - t.X), Mathf.Abs(lamp.Y - t.Y)) <= 1)
            { Player.UseLamp(new Vector2I(lamp.X, lamp.Y)); GD.Print($"FAROLA ({lamp.X},{lamp.Y}) encendida={Player.World.LampOn(new Vector2I(lamp.X, lamp.Y), Player.Floor)}"); return; }
    }
    private void SpawnLootCorpse() { // restos con botín
        var view = GroundView.Instance;
        var tile = Player.Tile + new Vector2I(1, 0);
        // The corpse is created locally on the tile east of the player with a fixed item list,
        // then shown and opened at once.
        var corpse = view.Local.AddCorpse("sheep", tile.X, tile.Y, Player.Floor, ["food:meat", "potion", "arrows:12", "scrap_axe", "food:cheese"], 7, 1, Time.GetTicksMsec() / 1000d);
        view.Show(new GroundObject(corpse.Id, "corpse", corpse.Kind, corpse.X, corpse.Y, corpse.Floor));
        view.Open(corpse.Id);
    }
    private void GainLevels() { // nivel 5
        Player.AddExperience(4300);
    }
    private void GreetGuide() { // guía
        Player.Say("hola");
    }
    private void AskVocation() {
        Player.Say("vocación");
    }
    private void ChooseKnight() {
        Player.Say("caballero");
    }
    private void ConfirmVocation() {
        Player.Say("si");
    }
    private void ChatFerroAgain() {
        Player.Say("ira ferro");
    }
    private void GoToGuide() { // guía
        Player.Teleport(Player.World.FreeNear(NpcTile("guide") + new Vector2I(0, 1)));
    }
    private void GreetGuideAgain() {
        Player.Say("hola");
    }
    private void AskGuideQuest() {
        Player.Say("misión");
    }
    private void GoToSage() { // sabio
        Player.Teleport(Player.World.FreeNear(NpcTile("sage") + new Vector2I(0, 1)));
    }
    private void GreetSage() {
        Player.Say("hola");
    }
    private void AskCapsules() { // cápsulas
        Player.Say("cápsulas");
    }
    private void GoToFarmer() { // granjero
        Player.Teleport(Player.World.FreeNear(NpcTile("farmer") + new Vector2I(0, 1)));
    }
    private void GreetFarmer() {
        Player.Say("hola");
    }
    private void AskFarmerQuest() {
        Player.Say("misión");
    }
    private void KillTenRats() { // 10 ratas
        // Reports ten rat kills directly to the quest tracking, without any creature present.
        for (var i = 0; i < 10; i++) Quests.OnKill(Player, "rat");
    }
    private void ReportRats() { // rata
        Player.Say("ratas");
    }
    private void ShowItemCards() { // fichas de objeto
        // Layer 50 draws the cards above the regular interface. The two cards sit at x 40 and 330.
        var layer = new CanvasLayer { Layer = 50 };
        GetTree().Root.AddChild(layer);
        var card = JuegoMmo.Items.ItemCard.Build(Elderfalls.Shared.Items.Get("plasma_edge"));
        card.Position = new(40, 60);
        layer.AddChild(card);
        var apart = JuegoMmo.Items.ItemCard.Build(Elderfalls.Shared.Items.Get("leather_cap"));
        apart.Position = new(330, 60);
        layer.AddChild(apart);
    }
    private void GoToChest() { // cofre
        Player.Teleport(new(148, 943));
    }
    private void OpenNearChest() {
        Player.OpenChest(new(149, 942));
    }
    private void OpenNearChestAgain() {
        Player.OpenChest(new(149, 942));
    }
    private void GoToLakeIsland() { // isla del lago
        Player.Teleport(Player.World.FreeNear(new Vector2I(241, 915)));
    }
    private void GreetFerryman() {
        Player.Say("hola");
    }
    private void AskTravel() {
        Player.Say("viajar");
    }
    private void ConfirmTravel() {
        Player.Say("si");
    }
    private void BoostKnight() { // subir de nivel como caballero
        Player.AddExperience(4300);
        Player.Sheet.Vocation = Vocation.Knight;
    }
    private void AskTravelAgain() {
        Player.Say("viajar");
    }
    private void ConfirmTravelAgain() {
        Player.Say("si");
    }
    private void PlaceFabProps() { // fab
        foreach (var (model, dx, dz, rot) in new[] {
            ("SM_PROP_market_v01_01", -4, 3, 0f),
            ("SM_PROP_cart_01", 3, 3, 30),
            ("SM_PROP_barrel_01", -2, -2, 0),
            ("SM_PROP_barrel_03", -1, -2, 0),
            ("SM_PROP_streetlamp_v01_01", 2, -2, 0),
            ("SM_PROP_bench_01", 4, 0, 90),
            ("SM_PROP_well", 0, 5, 0f),
            ("SM_BLD_body_v01_01", -6, 0, 0f),
        })
        {
            var path = $"res://assets/fab/fantastic_village/models/{model}.fbx";
            // Building pieces (SM_BLD) use scale 0.25 and all other props 0.5. Offsets are tiles
            // from the player.
            var scale = model.StartsWith("SM_BLD") ? 0.25f : 0.5f;
            var node = ModelLibrary.CreateNode(path, GameConfig.TileToWorld(Player.Tile + new Vector2I(dx, dz)), scale, rot);
            Player.GetParent().AddChild(node);
            GD.Print($"FAB {model} altura={ModelLibrary.Height(path):F2}");
        }
    }
    private void EquipGear() { // equipo
        var inv = Player.Inventory;
        foreach (var id in new[] { "plasma_edge", "barrier_shield", "visor_helmet", "alloy_plate", "riveted_legs", "servo_boots" })
        { inv.Add(id); inv.Equip(inv.Bag.Count - 1, 99); }
        foreach (var id in new[] { "rusty_blade", "scrap_axe", "bone_mace", "pulse_sword", "nexus_cleaver", "plank_shield", "rune_shield", "leather_cap", "scrap_mail", "worn_boots" })
            inv.Add(id);
        Player.OnInventoryChanged();
    }
    private void GoToForestAgain() { // zona
        Player.Teleport(Player.World.FreeNear(new Vector2I(15, 27))); // bosque
    }
    /// <summary>
    /// Includes dead and non-hostile monsters on any floor, unlike NearestMonster.
    /// </summary>
    private void TargetAnyNearest() { // ataque
        // Va a por el monstruo que esté más cerca ahora mismo.
        Monster best = null;
        var bestDist = float.MaxValue;
        foreach (var node in GetTree().GetNodesInGroup("creatures"))
            if (node is Monster m && m.Tile.DistanceTo(Player.Tile) < bestDist) { best = m; bestDist = m.Tile.DistanceTo(Player.Tile); }
        Player.SetTarget(best);
    }
    private void GoToHut() { // choza
        Player.Teleport(new(20, 10));
    }
    private void ChatOtherWindow() {
        Player.Say("¡Hola desde la otra ventana!");
    }
    private void GoToPrivateHouse() { // casa privada
        // First requires a ground-floor house with its door on the bottom row and Y above 800. The
        // player stands two tiles south of the door.
        var house = Player.World.Map.Houses.First(h => h.Level == 0 && h.DoorY == h.Y + h.H - 1 && h.Y > 800);
        _privateHouse = house;
        Player.World.MakePrivateForTest(house.Name);
        Player.Teleport(Player.World.FreeNear(new Vector2I(house.DoorX, house.DoorY + 2)));
    }
    private void OpenOwnDoor() {
        // Registers the player as owner so the door opens; GoToPrivateHouse must have run first to
        // set _privateHouse.
        Player.World.LocalHouses[_privateHouse.Name] = new HouseAccess { Owner = Player.DisplayName };
        Player.World.UseDoor(Player, new Vector2I(_privateHouse.DoorX, _privateHouse.DoorY));
    }

    /// <summary>
    /// Set by GoToPrivateHouse and read by OpenOwnDoor.
    /// </summary>
    private HouseDef _privateHouse;
    private void LogRoofs() {
        var roofs = GetTree().GetNodesInGroup("roofs").Count;
        GD.Print($"DEMO tejados en el mapa {Player.World.Map.Roofs.Count}, dibujados {roofs}");
        // Prints details of the first drawn roof only; Tiles holds two values per tile.
        foreach (TileRoof t in GetTree().GetNodesInGroup("roofs"))
        {
            GD.Print($"DEMO  tejado nivel {t.Def.Level} casillas {t.Def.Tiles.Length / 2} visible {t.Visible} hijos {t.GetChildCount()}");
            break;
        }
    }
    private void PullLever() { // palanca
        var mech = Player.World.Mechanisms;
        // First mechanism triggered by use, on the player's floor and within one tile including
        // diagonals.
        var lever = mech.All.FirstOrDefault(m => m.Trigger == "use" && m.Level == Player.Floor && Mathf.Max(Mathf.Abs(m.X - Player.Tile.X), Mathf.Abs(m.Y - Player.Tile.Y)) <= 1);
        if (lever is null) { GD.Print("DEMO sin palanca al lado de " + Player.Tile); return; }
        var change = lever.Changes.Length > 0 ? lever.Changes[0] : null;
        // Reads the ground and obstacle of the first changed tile, so the same text before and
        // after shows whether pulling changed it.
        string Check() => change is null ? "" : $"{Player.World.Map.GroundAt(change.X, change.Y, change.Level)}/{Player.World.Map.ObstacleAt(change.X, change.Y, change.Level)}";
        GD.Print($"DEMO palanca {lever.Id} antes: {Check()}");
        Player.UseMechanism(new Vector2I(lever.X, lever.Y));
        GD.Print($"DEMO palanca {lever.Id} después: {Check()} activada={mech.IsOn(lever.Id)}");
    }
    private void HalfHealth() { // vida media
        Player.Health = Player.MaxHealth / 2; Player.Sheet.Satiety = 0.5;
    }
    private void LogSatiety() { // saciedad
        // Satiety is printed with no decimals and a suffix of seconds; the pantry is printed as
        // key x count pairs.
        GD.Print($"DEMO saciedad {Player.Sheet.Satiety:F0}s despensa {string.Join(",", Player.Sheet.Food.Select(f => f.Key + "x" + f.Value))} vida {Player.Health}");
    }
    private void EatBread() { // comer
        Player.Eat("bread");
        GD.Print($"DEMO tras comer: saciedad {Player.Sheet.Satiety:F0}s vida {Player.Health} pan {Player.Sheet.Food.GetValueOrDefault("bread")}");
    }
    private void DrinkAtWell() { // pozo
        // El pozo más cercano del mapa entero.
        var well = Player.World.Map.Props
            .Where(p => p.Level == 0 && Food.IsWaterSource(p.Model)).OrderBy(p => Mathf.Abs(p.X - Player.Tile.X) + Mathf.Abs(p.Y - Player.Tile.Y)).FirstOrDefault();
        if (well is null) { GD.Print("DEMO sin pozo"); return; }
        Player.Teleport(Player.World.FreeNear(new Vector2I(well.X, well.Y + 1)));
        var before = Player.Health;
        Player.Drink();
        GD.Print($"DEMO pozo {well.Model} en {well.X},{well.Y}: vida {before} → {Player.Health}");
    }
    private void PlaceStairTiles() { // escalera
        var map = Player.World.Map;
        // Una fila de pasos de planta de cada tipo, a un lado del jugador.
        var tile = Player.Tile + new Vector2I(-7, -1);
        var kinds = new[] { ("ladder", 0, Obstacle.ClimbWall), ("rope", 0, Obstacle.ClimbWall), ("hole", 0, Obstacle.Stairs), ("trapdoor", 0, Obstacle.Stairs), ("grate", 0, Obstacle.Stairs), ("stairsdown", 0, Obstacle.Stairs), ("stairs", 0, Obstacle.ClimbWall), ("stairs", 1, Obstacle.ClimbWall) };
        for (var k = 0; k < kinds.Length; k++)
        {
            var x = tile.X + k * 2; var y = tile.Y;
            map.SetObstacle(x, y, kinds[k].Item3, Player.Floor);
            // Any existing stair record on the same tile and floor is removed before adding, so
            // rerunning does not duplicate entries.
            map.Stairs.RemoveAll(st => st.X == x && st.Y == y && st.Level == Player.Floor);
            map.Stairs.Add(new(x, y, Player.Floor, kinds[k].Item1, kinds[k].Item2));
        }
        // Stair caches are reset and the world rebuilt only after all eight tiles are changed, so
        // the new tiles take effect.
        Player.World.ResetStairCache();
        Player.World.RebuildAll();
    }
    private void LightOn() {
        Player.SetLight(true);
    }
    // Animales en fila delante del jugador, mirando al sur.
    private void SpawnAnimals() {
        // Seven creatures at X -6 to +6 in steps of 2, two tiles north of the player, placed
        // directly without FreeNear.
        var kinds = new[] { "rat", "rabbit", "deer", "sheep", "wolf", "scrap_crab", "ruin_spider" };
        for (var i = 0; i < kinds.Length; i++)
        {
            var monster = World.CreateMonsterNode<RemoteMonster>(kinds[i]);
            monster.Spawn(Player.World, Player.Tile + new Vector2I(-6 + i * 2, -2), Player.Floor);
            Player.World.AddChild(monster);
            monster.Face(Direction.South);
            GD.Print($"QUAD {kinds[i]} yaw={monster.ModelYaw}");
        }
    }
    private void OpenDestinyChests() {
        // Abre los cofres de los dos botines de destino y luego pisa la estación del portal.
        var map = Player.World.Map;
        var destino = map.Rewards.First(r => r.Id == "destino_mage");
        var paladin = map.Rewards.First(r => r.Id == "destino_paladin");
        // Each chest is opened from the tile south of it; the bag and arrow count are printed,
        // then the player steps north onto the portal tile.
        Player.Teleport(new Vector2I(destino.X, destino.Y + 1));
        Player.OpenChest(new Vector2I(destino.X, destino.Y));
        Player.Teleport(new Vector2I(paladin.X, paladin.Y + 1));
        Player.OpenChest(new Vector2I(paladin.X, paladin.Y));
        GD.Print($"DEMO mochila: {string.Join(",", Player.Inventory.Bag)} flechas {Player.Sheet.Arrows}");
        var mech = map.Mechanisms.First(m => m.Id == "destino_portal_mage");
        Player.Teleport(new Vector2I(mech.X, mech.Y + 1));
        Player.TryStep(Direction.North);
    }
    private void LogAfterPortal() { GD.Print($"DEMO tras el portal: {Player.Tile} planta {Player.Floor} destino hecho={Player.Sheet.Quests.Done.Contains("destino")}"); }
    private void AimWand() { // daño arma
        // Equips the wand only if it is in the bag. The nearest living rat by distance is the
        // target, and the player stands three tiles south of it.
        var wand = Player.Inventory.Bag.IndexOf("apprentice_wand");
        if (wand >= 0) Player.Equip(wand);
        // La rata viva más cercana, a tres casillas de distancia.
        var rat = GetTree().GetNodesInGroup("creatures").OfType<Monster>()
            .Where(m => m.Kind == "rat" && !m.IsDead).OrderBy(m => m.Tile.DistanceTo(Player.Tile)).FirstOrDefault();
        if (rat is null) { GD.Print("DEMO sin rata"); return; }
        Player.Teleport(Player.World.FreeNear(rat.Tile + new Vector2I(0, 3), rat.Floor), rat.Floor);
        Player.SetTarget(rat);
        GD.Print($"DEMO arma {Player.Inventory.ItemAt(Slot.Arm)?.Id} contra rata en {rat.Tile} desde {Player.Tile}");
    }
    private void LogAfterShot() { GD.Print($"DEMO tras disparar: experiencia {Player.Experience}"); }
    private void WearPriestOutfit() { // uniforme sacerdote
        Player.ApplyOutfit(2);
    }
    private void FoldQuestPanel() { // mochila
        Player.Gold = 125; Player.Potions = 3;
        Player.Inventory.Add("scrap_axe"); Player.Inventory.Add("leather_cap"); Player.OnInventoryChanged();
        // Presses the "–" button whose parent's first child is a Label reading "Misiones"; every
        // match is pressed.
        foreach (var node in GetTree().Root.FindChildren("*", "Button", true, false))
            if (node is Button b && b.Text == "–" && b.GetParent().GetChild(0) is Label l && l.Text == "Misiones") // plegar el panel
                b.EmitSignal(BaseButton.SignalName.Pressed);
    }
    private void OpenSettings() { // ajustes abrir
        PressCtrl(Key.Comma); // el atajo del micromenú: ningún botón lleva el texto «Ajustes»
    }
    private void GoToBarracks() { // barracón
        Player.Teleport(Player.World.FreeNear(new Vector2I(150, 925)));
    }
    private void PushBarrel() { // empujar barril
        var from = new Vector2I(150, 924);
        var to = from + new Vector2I(1, 0);
        // Pushes the prop from (150,924) one tile east. The log prints the result and whether a
        // movable object now sits at (151,924).
        var ok = Player.PushProp(from, to);
        GD.Print($"DEMO barril desde {Player.Tile}: {ok}, ahora en {to}: {Push.MovableAt(Player.World.Map, to.X, to.Y) != null}");
    }
    private void PushAnimal() { // empujar animal
        // First passive monster on floor 0. The player stands west of it and pushes it one tile
        // south; after 1 s the log compares its tile with the wanted one.
        var animal = GetTree().GetNodesInGroup("creatures").OfType<Monster>()
            .FirstOrDefault(m => m.Passive && m.Floor == 0);
        if (animal is null) { GD.Print("DEMO sin animal"); return; }
        Player.Teleport(Player.World.FreeNear(animal.Tile + new Vector2I(-1, 0)));
        var from = animal.Tile;
        var to = from + new Vector2I(0, 1);
        Player.PushCreature(animal, to);
        GetTree().CreateTimer(1.0).Timeout += () => GD.Print($"DEMO {animal.DisplayName}: de {from} a {animal.Tile} (quería {to})");
    }

    private void LogStep(string what) { GD.Print($"DEMO {what}: casilla {Player.Tile} suelo {Player.World.Map.GroundAt(Player.Tile.X, Player.Tile.Y, Player.Floor)} paso {Player.CurrentStepSeconds:F2}s velocidad {Player.Speed}"); }
    private void LogStart() { LogStep("inicio"); }
    private void LogAfterDiagonal() { LogStep("tras diagonal NE 1,6 s"); }
    private void LogAfterSouth() { LogStep("tras 2,5 s hacia el sur"); }
    /// <summary>
    /// Walks to the tile 8 west and 6 south, then logs while walking and after arriving.
    /// </summary>
    private void ClickWalk() { var t = Player.Tile + new Vector2I(-8, 6); GD.Print($"DEMO clic en {t}"); Player.WalkTo(t); }
    private void LogClickWalking() { LogStep("andando con clic"); }
    private void LogAfterClick() { LogStep("tras el clic"); }
    private void TurnWest() { Player.Turn(Direction.West); GD.Print($"DEMO girado hacia {Player.Facing} sin moverse: {Player.Tile}"); }
    private void LogFinal() { GD.Print($"DEMO final: cliente {Player.Tile} servidor {NetClient.Instance?.LastServerTile}"); }

    private static void TakeOpenItem()
    {
        // Uses only a ground object that is open in the view, with -1 as the second argument.
        if (GroundView.Instance.OpenId is { } id) GroundView.Instance.Take(id, -1);
    }
    private static void ShowHunts() => Hud.Instance?.ShowHunts();
    private static void PressCtrlT() => Input.ParseInputEvent(new InputEventKey { Keycode = Key.T, Pressed = true, CtrlPressed = true });
    /// <summary>
    /// Injects only a key press with Ctrl, no release; PressCtrlT sends the same event for T.
    /// </summary>
    private static void PressCtrl(Key key) => Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = true, CtrlPressed = true });
}
