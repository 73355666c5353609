/*
 * Drives the offline game through the host's command input, sending key presses, clicks, drags and
 * chat lines, then checks the player, the map, the log and the chat. Each test calls Play to start
 * at a chosen tile and floor with chosen bag items. It then advances frames with Frames, Seconds
 * or Until, while handlers on GameLog.Posted and Creature.Spoke fill two lists that the asserts
 * read. Window converts world points into window coordinates for the click and drag commands. One
 * test runs a StandInServer with a second raw Peer to cover party pings online. A second class
 * checks seats, paths, diagonals and shooting directly on small hand-built maps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Elderfalls.Server;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;
using Godot;
using JuegoMmo;
using JuegoMmo.Items;
using JuegoMmo.Net;
using Direction = JuegoMmo.Direction;

namespace Elderfalls.Tests;

/// <summary>
/// Lo que hace el personaje, cada cosa como la hace un jugador en el juego sin conexión:
/// teclas y clics por la entrada del anfitrión, una vez bien y una con un error que el código comprueba. Después, las
/// reglas en que se apoyan: caminos y esquinas, alcance del combate, asientos.
/// </summary>
[Collection("GameData")]
public sealed class ActionTests : GameTest, IDisposable
{
    /// <summary>
    /// _log receives each line posted to the game log and _said each spoken line as "name: text".
    /// Play clears _log once the game is ready.
    /// </summary>
    private readonly List<string> _log = new(), _said = new();
    /// <summary>
    /// The handlers are stored in fields so the same delegate instances can be removed again. These
    /// events are static, so a handler left attached would keep appending into this test's lists
    /// during later tests.
    /// </summary>
    private readonly Action<string, Color> _posted;
    private readonly Action<Creature, string> _spoke;

    public ActionTests()
    {
        _posted = (text, _) => _log.Add(text);
        _spoke = (who, text) => _said.Add($"{who.DisplayName}: {text}");
        GameLog.Posted += _posted;
        Creature.Spoke += _spoke;
    }

    /// <summary>
    /// Unsubscribes both handlers first, then runs the GameTest cleanup.
    /// </summary>
    void IDisposable.Dispose()
    {
        GameLog.Posted -= _posted;
        Creature.Spoke -= _spoke;
        Dispose();
    }

    /// <summary>
    /// Looked up on every access rather than cached. It is null until a node has joined the
    /// "player" group, which Play waits for.
    /// </summary>
    private Player P => (Player)Tree.GetFirstNodeInGroup("player");
    private WorldMap Map => P.World.Map;

    /// <summary>El juego sin conexión con el jugador en esa casilla y esos objetos en la mochila (--goto, --give).</summary>
    private void Play(int x, int y, int floor = 0, params string[] give)
    {
        // The start-up arguments carry the spawn and the bag: Play(141, 920, -1, "rusty_blade")
        // passes --goto=141,920,-1 and --give=rusty_blade.
        var args = new List<string> { $"--goto={x},{y},{floor}" };
        if (give.Length > 0) args.Add("--give=" + string.Join(",", give));
        Start(args.ToArray());
        Frames(1);
        Run("press Entrar al juego", "press Jugar sin conexión", "press Jugar sin conexión");
        // Waits until the player stands on the requested tile and floor with exactly as many bag
        // items as were given, so both arguments have taken effect before any test step.
        Until(() => P != null && P.Floor == floor && P.Tile == new Vector2I(x, y) && P.Inventory.Bag.Count == give.Length);
        Until(() => Godot.Host.Commands.Screen(Tree).Contains("BIENVENIDA"));
        Run("press Cerrar"); // la bienvenida, que se abre al poco y tapa el centro
        // Clearing here keeps start-up messages out of asserts such as _log.Single() and exact
        // list comparisons.
        _log.Clear();
    }

    private void Until(Func<bool> done, double seconds = 5)
    {
        // Steps one frame at a time, counting 60 frames per second, so the default of 5 seconds is
        // at most 300 frames. done is checked before each frame and once more for the assert,
        // whose message carries the log.
        for (int i = 0; i < seconds * 60 && !done(); i++) Frames(1);
        Assert.True(done(), $"Sin cumplirse tras {seconds} s. Registro: {string.Join(" | ", _log)}");
    }

    /// <summary>
    /// Truncates to whole frames: 0.6 s is 36 frames and 1.1 s is 66.
    /// </summary>
    private void Seconds(double seconds) => Frames((int)(seconds * 60));

    /// <summary>El punto de la ventana donde se ve ese punto del mundo.</summary>
    private Vector2 Window(Vector3 world)
    {
        var camera = Tree.CurrentScene.GetNode<Camera3D>("View/SubViewport/Camera3D");
        var view = Tree.CurrentScene.GetNode<SubViewportContainer>("View");
        var local = camera.UnprojectPosition(world);
        // UnprojectPosition gives a point inside the SubViewport. Dividing by its visible size and
        // multiplying by the container size rescales that point to the container. The container's
        // canvas transform then places it in the window, and the root's content scale factor is
        // applied last.
        return view.GetGlobalTransformWithCanvas() * (local / camera.GetViewport().VisibleSize * view.Size)
               * Tree.Root.ContentScaleFactor;
    }

    private Vector2 Window(Vector2I tile) => Window(GameConfig.TileToWorld(tile));

    /// <summary>A media altura de su cuerpo, donde se le hace clic.</summary>
    private Vector2 Window(Creature c) => Window(c.GlobalPosition + Vector3.Up * c.HeadHeight * 0.5f);

    /// <summary>
    /// Invariant culture and zero decimals produce text like "640 360" whatever the machine's
    /// locale.
    /// </summary>
    private static string At(Vector2 point) => FormattableString.Invariant($"{point.X:0} {point.Y:0}");

    private void Click(int x, int y) => Run($"click {At(Window(new Vector2I(x, y)))}");
    private void RightClick(int x, int y) => Run($"rclick {At(Window(new Vector2I(x, y)))}");
    private void RightClick(Creature c) => Run($"rclick {At(Window(c))}");

    /// <summary>Arrastra con el ratón de una casilla a otra, fotograma a fotograma hasta soltar el botón.</summary>
    private void Drag(Vector2I from, Vector2I to) => Drag(Window(from), to);

    /// <summary>Arrastra desde ese punto de la ventana (el cuerpo de una criatura) hasta una casilla.</summary>
    private void Drag(Vector2 from, Vector2I to) => RunDrag($"drag {At(from)} {At(Window(to))}");

    /// <summary>
    /// Depth-first walk that collects every node of type T, including node itself, sharing one list
    /// through the recursion.
    /// </summary>
    private static List<T> All<T>(Node node, List<T> found = null)
    {
        found ??= new();
        if (node is T t) found.Add(t);
        foreach (var child in node.GetChildren()) All(child, found);
        return found;
    }

    /// <summary>
    /// Single throws unless exactly one BagPanel exists in the tree.
    /// </summary>
    private ItemSlot BagSlot(int index) => All<ItemSlot>(All<BagPanel>(Tree.Root).Single())[index];

    /// <summary>
    /// Considers only living creatures on the player's floor and picks the nearest by tile
    /// distance. First throws when none match.
    /// </summary>
    private T Nearest<T>(Func<T, bool> which = null) where T : Creature =>
        Creature.All.OfType<T>().Where(c => c.Floor == P.Floor && !c.IsDead && (which == null || which(c)))
            .OrderBy(c => c.Tile.DistanceTo(P.Tile)).First();

    /// <summary>
    /// Sends the text as a chat line, which is how spell words, NPC keywords and slash commands
    /// reach the game.
    /// </summary>
    private void Say(string text) => Run($"type {text}", "enter");

    // ------------------------------------------------------------ andar ---

    [Fact]
    public void KeysWalkATileAtATimeAndAWallStops()
    {
        Play(142, 943); // en el templo, junto a su muro sur

        // The temple wall lies to the south, so this key leaves the tile unchanged.
        Run("key down");
        Seconds(0.6);
        Assert.Equal(new Vector2I(142, 943), P.Tile);
        Run("key up");
        Seconds(0.6);
        Assert.Equal(new Vector2I(142, 942), P.Tile);
        // kp9 is the north-east diagonal: one step from (142, 942) lands on (143, 941).
        Run("key kp9");
        Seconds(1);
        Assert.Equal(new Vector2I(143, 941), P.Tile);
        Run("key left", "key up"); // la segunda, pulsada a medio paso, espera a que acabe
        Seconds(1.2);
        Assert.Equal(new Vector2I(142, 940), P.Tile);
        Assert.Empty(Errors);
    }

    [Fact]
    public void CtrlAndAnArrowTurnsWithoutAStep()
    {
        Play(142, 936);

        Run("key ctrl+left");
        Seconds(0.5);

        Assert.Equal(Direction.West, P.Facing);
        Assert.Equal(new Vector2I(142, 936), P.Tile);
        Assert.Empty(Errors);
    }

    [Fact]
    public void AClickWalksThereEscapeStopsAndWaterHasNoWay()
    {
        Play(145, 933);

        Click(142, 931);
        // The walk goal is set as soon as the click is handled, before any step is taken.
        Assert.Equal(new Vector2I(142, 931), P.WalkGoal);
        Until(() => P.Tile == new Vector2I(142, 931) && !P.IsMoving);

        Click(148, 933);
        // Waits until the walk toward x = 148 reaches x = 144, then escape must clear the goal and
        // keep the player there.
        Until(() => P.Tile.X == 144);
        Run("key escape");
        Seconds(1);
        Assert.Null(P.WalkGoal);
        Assert.Equal(144, P.Tile.X);

        Run("type /ir 224 905", "enter"); // a la orilla del lago
        // No path leads from the shore to this lake tile, so the click is refused with a log
        // message instead of starting a walk.
        Click(230, 905);
        Assert.Contains("No hay camino.", _log);
        Assert.Empty(Errors);
    }

    // ---------------------------------------------------------- combate ---

    [Fact]
    public void AMeleeFightKillsARatForExperienceAndLeavesItsCorpse()
    {
        // Floor -1 puts the player below ground among rats. The blade from --give is equipped by
        // clicking bag slot 0.
        Play(141, 920, -1, "rusty_blade");
        Click(BagSlot(0)); // equipar
        Monster rat = Nearest<Monster>(m => m.Kind == "rat");
        Vector2I fell = rat.Tile;

        RightClick(rat);
        Assert.Contains("Atacas a rata.", _log);
        // The rat can move during the fight, so its tile is re-read on every check and ends as the
        // tile where it died. The fight may take up to 60 seconds.
        Until(() => { fell = rat.Tile; return rat.IsDead; }, 60);

        Assert.Equal(5, P.Experience);
        Assert.Equal("corpse", GroundView.Instance.At(fell, -1)?.Type);
        Assert.Empty(Errors);
    }

    [Fact]
    public void AWandHitsFromAfarOnlyWithinItsRange()
    {
        Play(164, 921, 0, "apprentice_wand"); // el muñeco, a cinco casillas: la varita llega a cuatro
        Click(BagSlot(0));
        Monster dummy = Nearest<Monster>(m => m.Dummy);
        // Chasing is turned off so the attack cannot walk the player into range. The finally sets
        // it back to true because Settings.Current outlives this test.
        Settings.Current.ChaseOnAttack = false;
        try
        {
            RightClick(dummy);
            Seconds(2.5);
            // At five tiles with a wand range of four, no bolt lands, so health stays full.
            Assert.Equal(dummy.MaxHealth, dummy.Health);

            // One step west cuts the distance to four, within the range.
            Run("key left");
            Seconds(2.5);
            Assert.Equal(new Vector2I(163, 921), P.Tile);
            Assert.InRange(dummy.MaxHealth - dummy.Health, 7, 28); // uno o dos rayos de 7 a 14
        }
        finally { Settings.Current.ChaseOnAttack = true; }
        Assert.Empty(Errors);
    }

    [Fact]
    public void AKnightsStrikeHurtsItsTargetAndNeedsOne()
    {
        Play(160, 921);
        P.Sheet.Vocation = Vocation.Knight;
        Run("type /nivel 5", "enter");

        Say("impetus ferro");
        // Cast with no target selected, the spell is refused before any damage is done.
        Assert.Contains("Elige antes un objetivo.", _log);

        Monster dummy = Nearest<Monster>(m => m.Dummy);
        dummy.Face(Direction.East); // hacia él, como lo gira un servidor
        RightClick(dummy);
        Seconds(2.1); // el agotamiento del primer intento
        Say("impetus ferro");
        Seconds(0.1);

        Assert.True(dummy.MaxHealth - dummy.Health >= 20, $"{dummy.Health}"); // 30 ± 10 y el nivel: mágico, sin defensa
        Assert.Equal(Mathf.Pi / 2, dummy.GetNode<Node3D>("training_dummy").Rotation.Y, 0.05f); // se bambolea sin dejar de mirarle
        Assert.Empty(Errors);
    }

    [Fact]
    public void WordsInTheChatCastTheirSpell()
    {
        Play(142, 936);
        P.Health = 100;

        Say("lux sana");
        Assert.Equal(40, P.Mana);
        Assert.True(P.Health > 100);
        // A second cast straight away is refused by the exhaustion.
        Say("lux sana");
        Assert.Contains("Estás agotado.", _log);
        // Waits out the exhaustion so that the next refusal comes from the level rule and not from
        // the cooldown.
        Seconds(1.1);
        Say("fiat lux");
        Assert.Contains("Necesitas nivel 2 para este hechizo.", _log);
        Assert.False(P.HasOrb);
        Assert.Empty(Errors);
    }

    [Fact]
    public void F1DrinksAPotionAndASecondPressWaitsItsCooldown()
    {
        Play(142, 936);
        P.Health = 40;

        // The second press falls within the cooldown, so it must not drink again.
        Run("key f1", "key f1");

        Assert.Equal(1, P.Potions);
        Assert.InRange(P.Health, 90, 120);
        Assert.Contains(_said, s => s.EndsWith(": Aaaah..."));
        Assert.Empty(Errors);
    }

    // ---------------------------------------------- gente y comercio ---

    [Fact]
    public void BrunoIsGreetedFromAfarAndSellsAPotionOnlyForItsGold()
    {
        Play(136, 919);

        // The merchant stands beyond talking range, so the right-click first walks the player
        // toward it, and the greeting only follows after arriving.
        RightClick(Nearest<Npc>(n => n.NpcId == "merchant")); // lejos: se anda hasta él
        Until(() => _said.Contains("Norvaza: hola"));
        // Ending within 3.5 tiles of the merchant's tile counts as having arrived.
        Assert.True(P.Tile.DistanceTo(new Vector2I(132, 915)) <= 3.5f);
        Say("poción");
        Seconds(0.7);
        Say("sí");
        Seconds(0.7);
        Assert.Contains("Bruno, mercader: Lo siento, no tienes suficiente oro.", _said);

        Say("/oro 40");
        // This offer is left open; "adiós" ends the talk and "hola" starts a new one before the
        // "sí".
        Say("poción");
        Say("adiós");
        Say("hola");
        Say("sí");                                             // a yes in a new talk buys nothing from the last one
        Seconds(0.7);
        Assert.Equal((40, 2), (P.Gold, P.Potions));
        Say("poción");
        Seconds(0.7);
        Say("sí");
        Seconds(0.7);
        // With 40 gold, one potion at 30 is affordable: 40 - 30 leaves 10, and potions go from 2
        // to 3.
        Assert.Equal((10, 3), (P.Gold, P.Potions));
        Assert.Contains("Has comprado una poción de vida por 30 de oro.", _log);
        Assert.Empty(Errors);
    }

    [Fact]
    public void SellingNeedsAMerchantAndWhatIsSoldIsBoughtBack()
    {
        // The pick comes from --give. Right-pressing it in the bag sells it, which needs a
        // merchant nearby.
        Play(138, 920, 0, "pick");
        Run("rpress Pico");
        Assert.Contains("Aquí no hay nadie que te lo compre. Busca a un mercader.", _log);

        // Next to the merchant, the same right-press sells the pick for 15 gold.
        Run("type /ir 133 917", "enter", "rpress Pico");
        Assert.Empty(P.Inventory.Bag);
        Assert.Equal(15, P.Gold);

        Say("hola");
        Seconds(0.7);
        Run("press comerciar"); // el enlace de la palabra clave en la pestaña de NPCs
        // Pressing the pick under "Vender" buys it back for the 15 it sold for, taking gold from
        // 15 to 0 and putting the pick back in the bag.
        Run("press Vender", "press Pico");

        Assert.Equal(new[] { "pick" }, P.Inventory.Bag);
        Assert.Equal(0, P.Gold);
        Assert.Contains("Recompras pico por 15 de oro.", _log);
        Assert.Empty(Errors);
    }

    [Fact]
    public void ABagItemIsWornAndTakenOffAndTooHighALevelIsRefused()
    {
        Play(142, 936, 0, "scrap_axe", "rusty_blade");

        // The axe needs level 2, so pressing it logs a refusal and leaves it in the bag.
        Run("press Hacha de chatarra");
        Assert.Contains("Necesitas nivel 2 para usarlo.", _log);
        Run("press Espada oxidada");
        Assert.Equal("rusty_blade", P.Inventory[Slot.Weapon]);
        Assert.Equal(new[] { "scrap_axe" }, P.Inventory.Bag);

        Run("key ctrl+c", "press Espada oxidada"); // en la ventana del personaje
        Assert.Null(P.Inventory[Slot.Weapon]);
        Assert.Equal(new[] { "scrap_axe", "rusty_blade" }, P.Inventory.Bag);
        Assert.Empty(Errors);
    }

    [Fact]
    public void DraggingPushesTheBarrelAndASheepButOnlyFromBeside()
    {
        Play(148, 924);

        // From (148, 924), the barrel at (150, 924) is two tiles away, too far to push.
        Drag(new(150, 924), new(151, 924));
        Assert.Equal("Está demasiado lejos.", _log.Single());
        // One step east puts the player beside the barrel, and the same drag then moves the prop
        // to (151, 924).
        Run("key right");
        Seconds(0.6);
        Drag(new(150, 924), new(151, 924));
        Assert.Contains(Map.Props, p => p.Model == "furn_barrel" && (p.X, p.Y) == (151, 924));

        Run("type /ir 183 896", "enter");
        Monster sheep = Nearest<Monster>(m => m.Kind == "sheep");
        sheep.WanderRadius = 0; // que se quede quieta donde acabe su paso: ese es ahora su sitio
        Until(() => !sheep.IsMoving);
        // Writes the private _home field through reflection. With a wander radius of 0, this keeps
        // the sheep on its tile until the push.
        typeof(Monster).GetField("_home", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(sheep, sheep.Tile);
        Run($"type /ir {sheep.Tile.X + 1} {sheep.Tile.Y}", "enter");
        Seconds(1); // la cámara llega tras el salto: el arrastre dura varios fotogramas
        // The target continues the line from the player through the sheep: with the player one
        // tile east of it, the sheep is pushed one tile west.
        Vector2I to = sheep.Tile + (sheep.Tile - P.Tile);
        Thread.Sleep(1000); // un empujón por segundo de reloj
        Drag(Window(sheep), to); // desde su cuerpo, donde se la coge
        Until(() => sheep.Tile == to);
        Assert.Empty(Errors);
    }

    [Fact]
    public void AGroundItemIsMovedAndPickedUpAndACorpseOpens()
    {
        Play(143, 930, 0, "rusty_blade"); // en el templo, junto a su muro norte
        GroundView ground = GroundView.Instance;
        ground.Drop(0, new Vector2I(144, 930)); // lo que hace soltar un objeto de la mochila sobre el mundo
        Assert.Empty(P.Inventory.Bag);

        // Moving the blade north, onto the wall beside the player, is refused. Moving it south to
        // (144, 931) is accepted.
        Drag(new(144, 930), new(144, 929));
        Assert.Equal("No puedes moverlo ahí.", _log.Single());
        Drag(new(144, 930), new(144, 931));
        Assert.Equal("rusty_blade", ground.At(new Vector2I(144, 931), 0)?.What);
        RightClick(144, 931);
        Assert.Equal(new[] { "rusty_blade" }, P.Inventory.Bag);

        ground.AddLocalCorpse(Rules.Monsters["wolf"], new Vector2I(146, 930), 0, new Random(1)); // un lobo cae allí
        RightClick(146, 930);
        // Opening the corpse takes frames, so the test waits for OpenId instead of reading it at
        // once.
        Until(() => ground.OpenId != null);
        Assert.Equal("Restos de lobo", ground.OpenTitle);
        Assert.Empty(Errors);
    }

    [Fact]
    public void TheTempleChestGivesItsRewardOnce()
    {
        Play(146, 940);

        RightClick(149, 942);
        // The reward arrives only after some frames, so the test waits for the bag to fill before
        // checking the shield and the potions.
        Until(() => P.Inventory.Bag.Count > 0);
        Assert.Equal(new[] { "plank_shield" }, P.Inventory.Bag);
        Assert.Equal(3, P.Potions);
        RightClick(149, 942);
        // _log[^1] checks only the latest line, the answer to the second right-click.
        Assert.Equal("Está vacío.", _log[^1]);
        Assert.Empty(Errors);
    }

    [Fact]
    public void APrivateDoorStopsStrangersAndOpensForItsOwner()
    {
        Play(172, 910);

        // Both the key press and the right-click log the refusal, so two identical lines are
        // expected and the player stays put.
        Run("key up");
        Seconds(0.6);
        RightClick(172, 909);
        Assert.Equal(new[] { "No estás invitado.", "No estás invitado." }, _log);
        Assert.Equal(new Vector2I(172, 910), P.Tile);

        // Registering the player as owner in the local house table is what lets the same door open
        // on the next right-click.
        P.World.LocalHouses["Casa del camino"] = new HouseAccess { Owner = P.DisplayName };
        RightClick(172, 909);
        Assert.True(P.World.IsDoorOpen(new Vector2I(172, 909), 0));
        // Two steps north pass through the door tile at y 909 and end at y 908.
        Run("key up");
        Seconds(0.6);
        Run("key up");
        Seconds(0.6);
        Assert.Equal(new Vector2I(172, 908), P.Tile);
        Assert.Empty(Errors);
    }

    [Fact]
    public void GrateLadderRopeLeverAndPortalChangeWhereYouStand()
    {
        Play(138, 921);

        Run("key up"); // la rejilla de la plaza
        Until(() => P.Floor == -1);
        RightClick(136, 920); // la escala
        Until(() => P.Floor == 0);
        Assert.Equal(new Vector2I(136, 920), P.Tile);

        Run("type /ir 147 917 -1", "enter");
        // The tunnel tile at (150, 917) blocks walking until the lever is used.
        Assert.False(P.World.IsWalkable(new Vector2I(150, 917), -1));
        RightClick(148, 916); // la palanca abre la reja del túnel
        Assert.Contains("Algo se mueve en el túnel: la reja se abre.", _log);
        Assert.True(P.World.IsWalkable(new Vector2I(150, 917), -1));

        Run("type /ir 165 899 -1", "enter");
        RightClick(165, 898); // la soga, sin cuerda
        Assert.Contains("Necesitas una cuerda en la mochila para subir. Bruno las vende.", _log);
        // With a rope in the bag, the same climb succeeds and lands one tile north on floor 0.
        P.Inventory.Add("rope");
        RightClick(165, 898);
        Assert.Equal((new Vector2I(165, 897), 0), (P.Tile, P.Floor));

        Run("type /ir 323 117", "enter");
        Run("key up"); // el portal de la senda
        Until(() => P.Tile == new Vector2I(142, 936));
        Assert.Contains("Despiertas en el templo de Alba.", _log);
        Assert.Contains("destino", P.Sheet.Quests.Done);
        Assert.Empty(Errors);
    }

    [Fact]
    public void ARightClickTurnsTheLampOffAndOnAgain()
    {
        Play(144, 913);
        var lamp = new Vector2I(144, 912);

        RightClick(lamp.X, lamp.Y);
        // Each right-click flips the lamp, which starts out lit.
        Assert.False(P.World.LampOn(lamp, 0));
        RightClick(lamp.X, lamp.Y);
        Assert.True(P.World.LampOn(lamp, 0));
        Assert.Empty(Errors);
    }

    [Fact]
    public void TheHungryEatFromTheBagAndTheWellQuenchesOnceInAWhile()
    {
        Play(131, 913);
        // Two cheeses are placed straight into the sheet, and health is set to 100 so the gain
        // from eating can be measured.
        P.Sheet.Food["cheese"] = 2;
        P.Health = 100;
        Run("key ctrl+b");
        StackSlot cheese = All<StackSlot>(All<BagPanel>(Tree.Root).Single()).Single(s => s.FoodId == "cheese");

        Click(cheese);
        Assert.Contains("Estás lleno.", _log);
        // At its starting satiety the player is full, so eating is refused; zeroing satiety lets
        // the next click eat.
        P.Sheet.Satiety = 0;
        Click(cheese);
        Assert.Contains("Comes queso.", _log);
        Assert.Equal(1, P.Sheet.Food["cheese"]);
        Assert.InRange(P.Sheet.Satiety, 119, 120);
        // One cheese takes satiety from 0 to about 120 and health from 100 to 112.
        Assert.Equal(112, P.Health);

        RightClick(130, 912);
        Assert.Contains("Bebes agua fresca. Te sientes mejor.", _log);
        RightClick(130, 912);
        // Drinking again at once runs into the well's wait.
        Assert.Equal("Ya has bebido. Espera un poco.", _log[^1]);
        Assert.Empty(Errors);
    }

    [Fact]
    public void APickMinesTheRockAndARodFishesTheDeepWater()
    {
        Play(157, 892, -1);
        RightClick(156, 891);
        // Without a pick the rock only gets a description.
        Assert.Equal("Es roca dura. Con un pico podrías sacarle algo.", _log.Single());

        P.Inventory.Add("pick");
        RightClick(156, 891);
        // A mining attempt either finds nothing or yields a copper nugget, so the last line is
        // matched against both outcomes.
        Assert.Matches("^(Golpeas la roca, pero no sale nada|Encuentras pepita de cobre)\\.$", _log[^1]);

        Run("type /ir 225 905 0", "enter");
        P.Inventory.Add("fishing_rod");
        RightClick(228, 905); // lejos de la orilla el lago es hondo
        Assert.Matches("^(Lanzas el sedal, pero no pica nada|Pescas pescado)\\.$", _log[^1]);
        // The rod reaches (228, 905) from (225, 905) without the player taking a step.
        Assert.Equal(P.Tile, new Vector2I(225, 905));
        Assert.Empty(Errors);
    }

    [Fact]
    public void TheBookshelfIsSearchedFromBeside()
    {
        Play(144, 936);

        RightClick(148, 931);
        Until(() => _log.Contains("Libros viejos sobre las cápsulas y el Nexo."));

        // The right-click walks the player up to the shelf first. A distance under 1.5 tiles also
        // allows a diagonal neighbour, about 1.41 away.
        Assert.True(P.Tile.DistanceTo(new Vector2I(148, 931)) < 1.5f);
        Assert.Empty(Errors);
    }

    [Fact]
    public void TheChairIsWalkedOntoAndSatFacingItsWay()
    {
        Play(139, 933);

        Click(137, 931);
        // Chairs are walkable, so a click on one walks onto it instead of logging "No hay
        // camino.".
        Until(() => P.Tile == new Vector2I(137, 931) && !P.IsMoving);
        Frames(1);

        Assert.Equal(Direction.North, P.Facing); // la silla mira al norte
        Assert.DoesNotContain("No hay camino.", _log);
        Assert.Empty(Errors);
    }

    [Fact]
    public void ShiftClickDescribesWhatIsThere()
    {
        Play(142, 936, 0, "rusty_blade");
        // Drops bag item 0 onto (143, 936) so the third shift-click has an item to describe.
        GroundView.Instance.Drop(0, new Vector2I(143, 936));

        Run($"shift+click {At(Window(Nearest<Npc>(n => n.NpcId == "guide")))}");
        Run($"shift+click {At(Window(P))}");
        Run($"shift+click {At(Window(new Vector2I(143, 936)))}");

        // Exactly these three lines, in click order. A null walk goal shows that shift-click only
        // describes and never starts a walk.
        Assert.Equal(new[] { "Ves a Lira, guía.", "Te ves a ti mismo. Nivel 1.", "Ves espada oxidada (Atq: 10, Def: 6)." }, _log);
        Assert.Null(P.WalkGoal);
        Assert.Empty(Errors);
    }

    [Fact]
    public void AVillagerAnswersOnlyFromNearby()
    {
        Play(134, 921);
        // The villager nearest the player among those within 4 tiles of (130, 922).
        Townsfolk folk = Nearest<Townsfolk>(f => f.Tile.DistanceTo(new Vector2I(130, 922)) < 4);

        RightClick(folk);
        Assert.Single(_said, s => s.StartsWith(folk.DisplayName + ": "));

        // After jumping to (141, 922), about eleven tiles away, the same right-click must get no
        // answer.
        Run("type /ir 141 922", "enter");
        _said.Clear();
        RightClick(folk);
        Assert.DoesNotContain(_said, s => s.StartsWith(folk.DisplayName + ": "));
        Assert.Empty(Errors);
    }

    [Fact]
    public void F7LightsAnOrbAndBelowGroundATorchBurns()
    {
        Play(141, 920, -1);
        Assert.True(All<OmniLight3D>(P).First().Visible); // la antorcha propia bajo tierra

        Run("key f7");
        Assert.Contains("Necesitas nivel 2 para este hechizo.", _log);
        Run("type /nivel 2", "enter");
        // Waits 1.1 s so the exhaustion from the failed attempt is over before F7 is pressed
        // again.
        Seconds(1.1);
        Run("key f7");

        Assert.True(P.HasOrb);
        Assert.Empty(Errors);
    }

    [Fact]
    public void LoggingOutWaitsSeatedOutsideStopsOnAStepAndIsImmediateInTheTemple()
    {
        Play(160, 930);

        Run("key ctrl+comma", "press Desconectar");
        // Outside the temple, logging out starts a 25-second seated wait instead of leaving at
        // once.
        Assert.Contains("Te sientas en el suelo. Saldrás en 25 s si no te mueves ni luchas.", _log);
        Assert.True(P.SittingOnGround);
        Run("key up");
        // Any step cancels the wait, and two frames are enough for both the message and the state
        // change.
        Frames(2);
        Assert.Contains("Te has movido: ya no sales.", _log);
        Assert.False(P.SittingOnGround);

        Run("type /ir 142 936", "enter");
        Run("key ctrl+comma", "press Desconectar");
        Frames(2);
        // In the temple the same logout is immediate: two frames later the menu scene is current.
        Assert.Equal(Godot.Host.Scenes.MenuPath, Tree.CurrentScenePath);
        // Reads the static Posted event field through reflection to list every handler still
        // attached once the game scene is gone.
        var posted = (Delegate)typeof(GameLog).GetField("Posted", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
        // A Godot object whose native instance has been freed fails IsInstanceValid; anything else
        // counts as still alive.
        static bool Freed(object o) => o is GodotObject g && !GodotObject.IsInstanceValid(g);
        Assert.DoesNotContain(posted.GetInvocationList(), h => Freed(h.Target) // the HUD gone listens no more, nor a closure of its
            || h.Target.GetType().GetFields().Any(f => Freed(f.GetValue(h.Target))));
        Assert.Empty(Errors);
    }

    [Fact]
    public void DeathCostsExperienceAndAKnightsBagThenTheTempleWakes()
    {
        Play(141, 920, -1, "leather_cap");
        P.Sheet.Vocation = Vocation.Knight;
        Run("type /nivel 8", "enter");
        // Health 1 lets the rats around this spot kill the player within the ten-second wait.
        P.Health = 1;

        Until(() => P.IsDead, 10); // las ratas
        // Death keeps 90 percent of the experience for level 8, using integer division, which
        // drops the player to level 7.
        Assert.Equal(Rules.ExperienceForLevel(8) * 9 / 10, P.Experience);
        Assert.Equal(7, P.Level);
        // The knight's bag items move into the player corpse instead of being kept.
        Assert.Empty(P.Inventory.Bag);
        var corpse = GroundView.Instance.Local.Corpses.Values.Single(c => c.Kind == "player");
        Assert.Equal(new[] { "leather_cap" }, corpse.Items);

        Run("press Aceptar");
        // Accepting the death dialog respawns the player at (142, 936) on floor 0 with full
        // health.
        Assert.Equal((new Vector2I(142, 936), 0, P.MaxHealth), (P.Tile, P.Floor, P.Health));
        Assert.Contains("Despiertas en el centro de la aldea.", _log);
        Assert.Empty(Errors);
    }

    [Fact]
    public void F11TogglesFullscreenAndTheWheelZooms()
    {
        Play(142, 936);
        var camera = Tree.CurrentScene.GetNode<CameraRig>("View/SubViewport/Camera3D");
        float zoom = camera.Zoom;

        Run("key f11");
        Assert.Equal(DisplayServer.WindowMode.Fullscreen, DisplayServer.WindowGetMode());
        Run("key f11");
        Assert.Equal(DisplayServer.WindowMode.Windowed, DisplayServer.WindowGetMode());
        // Toggling back also stores the windowed choice in the settings.
        Assert.False(Settings.Current.Fullscreen);

        Run("wheel up 640 360", "wheel up 640 360", "wheel down 640 360");
        // Two steps in and one out leave a net of one step, so the zoom must drop by 0.05,
        // compared to three decimals.
        Assert.Equal(zoom - 0.05f, camera.Zoom, 3);
        Assert.Empty(Errors);
    }

    // ---------------------------------------------------------- en línea ---

    [Fact]
    public void AltRightClickPingsACreatureToTheParty()
    {
        // A fresh temporary directory holds the server's data and is deleted in the finally.
        string data = Directory.CreateTempSubdirectory("elderfalls-server-").FullName;
        var server = new StandInServer(0, data);
        server.Start();
        const long account = 7654321;
        const string password = "secreto123";
        // The account and both characters are created through the account client before the game
        // connects.
        Ask(server.Port, new CreateAccount(account, password, 33, "", ""));
        foreach (string name in new[] { "Lorca", "Bruma" })
            Ask(server.Port, new CreateCharacter(account, password, name, 1, 0, 0, 33, "", ""));
        try
        {
            // Starts the game straight online as the first character, using the same account and
            // password.
            Start($"--server=127.0.0.1:{server.Port}", $"--account={account}", "--name=Lorca", $"--password={password}");
            Online(() => NetClient.Instance?.MyId > 0);
            using var bruma = new Peer(server.Port);
            // The second character connects through a raw Peer, steps east so the two end up on
            // different tiles, and invites the first to a party.
            bruma.Send(new Hello("Bruma", 33, password, account));
            bruma.Send(new MoveRequest((int)Direction.East, 1));
            bruma.Send(new PartyRequest("invite", "Lorca"));
            Online(() => Screen().Contains("Unirse"));
            Run("press Unirse");
            // The join counts only once party info reports it and the other character is visible
            // on a different tile.
            Online(() => PartyInfo.InParty && Creature.All.Any(c => c.DisplayName == "Bruma" && c.Tile != P.Tile));

            Online(() => Screen().Contains("BIENVENIDA"));
            Run("press Cerrar"); // la bienvenida tapa el centro
            Creature her = Creature.All.First(c => c.DisplayName == "Bruma");
            Run($"alt+rclick {At(Window(her))}");
            // Pings are keyed by the creature's network id, and the peer must also receive a
            // PartyPing carrying that id.
            int id = NetClient.Instance.IdOf(her);
            Online(() => PartyInfo.Pings.ContainsKey(id) && bruma.Received.Any(m => m is PartyPing p && p.CreatureId == id));

            Assert.Equal("Lorca", PartyInfo.Pings[id].From); // la marca sobre ella, para los dos
            Assert.Empty(Errors);
        }
        finally
        {
            // Resets the statics this run changed (the scene tree, GameSession.Server, party state
            // and pings) so later tests in the collection start offline.
            Tree?.Finish();
            Tree = null;
            GameSession.Server = null;
            PartyInfo.Set(new PartyState([], 0, false, "", [], true));
            PartyInfo.Pings.Clear();
            server.Dispose();
            Directory.Delete(data, true);
        }
    }

    private string Screen() => Godot.Host.Commands.Screen(Tree);

    /// <summary>Fotogramas hasta que se cumpla, con tiempo real de por medio: la red contesta en milisegundos.</summary>
    private void Online(Func<bool> done, [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(done))] string what = "")
    {
        var clock = System.Diagnostics.Stopwatch.StartNew(); // y diez segundos de reloj como poco, si la máquina va cargada
        // Gives up only after both 400 frames and ten wall-clock seconds. The 3 ms sleeps let
        // network replies arrive between frames.
        for (int i = 0; (i < 400 || clock.Elapsed.TotalSeconds < 10) && !done(); i++)
        {
            Frames(1);
            Thread.Sleep(3);
        }
        // The failure message carries the condition's source text, supplied by
        // CallerArgumentExpression, followed by the screen text.
        Assert.True(done(), $"{what}\n{Screen()}");
    }

    /// <summary>
    /// Blocks on the async request and discards the reply, so a failed account call shows up only
    /// in later steps.
    /// </summary>
    private static void Ask(int port, Message request) =>
        AccountClient.RequestAsync($"127.0.0.1:{port}", request).GetAwaiter().GetResult();
}

/// <summary>Las reglas en que se apoyan las acciones: asientos, caminos, esquinas y alcance de un disparo.</summary>
[Collection("GameData")]
public sealed class ActionRuleTests
{
    public ActionRuleTests() => GameData.Load(GameData.FindDataDir(AppContext.BaseDirectory)); // los muebles: la silla es asiento

    [Fact]
    public void ASeatIsStoodOnWhereOtherFurnitureBlocksAndPathsGoRoundIt()
    {
        // Una silla en (3, 2) y un barril en (2, 2), entre (1, 2) y la silla.
        var map = new WorldMap(6, 5);
        map.Props.Add(new PropDef("tripo", "furn_chair", 3, 2, 1, 0, 0));
        map.Props.Add(new PropDef("tripo", "furn_barrel", 2, 2, 1, 0, 0));
        // Blocking is rebuilt after the props are added and before any floor or path query reads
        // it.
        map.RebuildBlocking();

        // The chair counts as floor and the barrel does not, so the path runs north to (1, 1),
        // east to (2, 1) and (3, 1), then south onto the chair at (3, 2).
        Assert.True(map.IsFloor(3, 2, 0));
        Assert.False(map.IsFloor(2, 2, 0));
        // Rodea el barril por arriba, sin cortarle las esquinas, y acaba en la silla.
        Assert.Equal(new[] { (int)Direction.North, (int)Direction.East, (int)Direction.East, (int)Direction.South },
            map.FindPath(1, 2, 3, 2, (_, _) => true, 1000, 0, false));
    }

    [Fact]
    public void ADiagonalStepNeedsBothSidesFreeAndAShotStopsAtItsRangeAndAtWalls()
    {
        // Un árbol en (2, 1): de (1, 1) a (2, 2) se cortaría su esquina.
        var map = new WorldMap(12, 5);
        map.Trees.Add(new TreeDef(2, 1, false, 1, 0, 0));
        map.RebuildBlocking();

        // South-east from (1, 1) would pass the corner of the tree at (2, 1); south-west has no
        // blocked neighbour.
        Assert.False(Movement.DiagonalClear(map, 1, 1, (int)Direction.SouthEast, 0));
        Assert.True(Movement.DiagonalClear(map, 1, 1, (int)Direction.SouthWest, 0));
        // Reaching the diagonal tile (2, 2) therefore takes two straight steps, south and then
        // east.
        Assert.Equal(new[] { (int)Direction.South, (int)Direction.East }, map.FindPath(1, 1, 2, 2, (_, _) => true, 1000, 0, false));

        // Un muro en (5, 3): se dispara hasta el alcance por campo abierto, no a través de él.
        map.SetObstacle(5, 3, Obstacle.Wall, 0);
        // Along row 4, a target four tiles away is in range and one five tiles away is not. Along
        // row 3, the wall at (5, 3) blocks even a nine-tile range.
        Assert.True(Combat.CanShoot(map, 0, 1, 4, 5, 4, 4));
        Assert.False(Combat.CanShoot(map, 0, 1, 4, 6, 4, 4));
        Assert.False(Combat.CanShoot(map, 0, 1, 3, 8, 3, 9));
    }
}
