/*
 * Plays the game offline as a player would, through the real menu, keys, clicks and drags, and
 * checks the text the HUD shows, the messages the game posts and the settings file it writes.
 * PlayAs writes a save for a test character into the user folder and then enters the game from the
 * menu, so each test starts at a known level, gold, bag and sheet. Every message posted to GameLog
 * is copied into _log, and the list is cleared once the game has loaded, so _log.Last() is the
 * message produced by the test's own last action. Screen() dumps the visible controls as text, and
 * Saved() reads back what the game stored in ajustes.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Elderfalls.Shared;
using Godot;
using Godot.Host;
using JuegoMmo;
using JuegoMmo.Items;

namespace Elderfalls.Tests;

/// <summary>Las ventanas del juego sin conexión, abiertas y usadas como un jugador: su tecla o su botón, y lo que muestran.</summary>
[Collection("GameData")]
public sealed class WindowTests : GameTest, IDisposable
{
    /// <summary>
    /// Receives every GameLog message in order; Play empties it after loading.
    /// </summary>
    private readonly List<string> _log = new();

    /// <summary>
    /// Subscribes before Play runs, so messages posted while the game starts are caught too and
    /// then cleared.
    /// </summary>
    public WindowTests() => GameLog.Posted += Posted;

    void IDisposable.Dispose()
    {
        // The handler is removed before the base Dispose, so a test that ends cannot go on filling
        // this instance's log.
        GameLog.Posted -= Posted;
        Dispose();
    }

    private void Posted(string text, Color color) => _log.Add(text);

    private Player Me => Tree.CurrentScene.GetNode<Player>("View/SubViewport/Player");

    /// <summary>
    /// Takes the first node of that type anywhere under the HUD, so each window type is expected to
    /// appear once.
    /// </summary>
    private T Window<T>() where T : Node => Tree.CurrentScene.GetNode<Node>("Hud").FindChildren("*", "", true, false).OfType<T>().First();

    private string Screen() => Commands.Screen(Tree);

    /// <summary>Una partida sin conexión, entrando por el menú, con una partida guardada de ese nivel, oro y mochila.</summary>
    private void Play(int level = 2, int gold = 0, params string[] bag) => PlayAs(null, level, gold, bag);

    /// <summary>Lo mismo, con la hoja del personaje retocada (vocación, despensa, banco, misiones).</summary>
    private void PlayAs(Action<CharacterSheet> sheet, int level, int gold, params string[] bag)
    {
        // Start runs before the name and the save file are written, and the menu is used only
        // afterwards, so the game reads this save when it enters.
        Start();
        GameSession.PlayerName = "Prueba";
        var hoja = new CharacterSheet();
        sheet?.Invoke(hoja);
        // Every equipment slot is empty and the bag holds only the given items. Experience is
        // exactly the amount for the level, so progress toward the next level shows as 0 %. Every
        // save starts with 2 potions, which later tests count down from.
        File.WriteAllText(Path.Combine(ProjectSettings.UserRoot, "partida_prueba.json"), JsonSerializer.Serialize(new
        {
            Level = level, Experience = Rules.ExperienceForLevel(level), Gold = gold, Potions = 2,
            Inventory = new InventoryData(new string[Inventory.SlotCount], bag), Sheet = hoja.ToData(),
        }));
        Run("press Entrar al juego", "press Jugar sin conexión", "press Jugar sin conexión");
        // Thirty frames let the main scene load and post its start messages before the log is
        // cleared.
        Frames(30);
        _log.Clear();
    }

    /// <summary>
    /// Parsed again on each call, so it always shows what the game has written so far.
    /// </summary>
    private JsonElement Saved() => JsonDocument.Parse(File.ReadAllText(Path.Combine(ProjectSettings.UserRoot, "ajustes.json"))).RootElement;

    /// <summary>
    /// The bag's slots in display order; index 0 is the first item in the bag.
    /// </summary>
    private List<ItemSlot> BagSlots() => Window<BagPanel>().FindChildren("*", "", true, false).OfType<ItemSlot>().ToList();

    /// <summary>Escribe en la línea del chat (con el chat encendido) y pulsa Enter.</summary>
    private void Say(string text) => Run("type Escribe y pulsa Enter · Enter sin texto desactiva el chat para andar con WASD=" + text, "enter");

    /// <summary>Va a esa casilla con la orden sin conexión «/ir x y».</summary>
    private void Go(int x, int y)
    {
        // The text goes through the chat line, so the chat must still have the keyboard; two
        // frames let the move take effect before the next step.
        Say($"/ir {x} {y}");
        Frames(2);
    }

    /// <summary>Dónde se ve una casilla en el HUD (como lo calcula el HUD).</summary>
    private Vector2 ScreenOf(Vector2I tile)
    {
        // The 3D view is drawn into a SubViewport and then stretched by its container, so a tile's
        // screen point must pass through both.
        var view = Tree.CurrentScene.GetNode<SubViewportContainer>("View");
        var camera = view.GetNode<Camera3D>("SubViewport/Camera3D");
        var size = ((SubViewport)camera.GetViewport()).Size;
        // The camera gives a point in SubViewport pixels; dividing by the viewport size turns it
        // into a fraction, and multiplying by the container's size places it on screen. With a
        // 640×360 viewport shown at 1280×720, a tile at (320,180) lands at (640,360) plus the
        // container's position.
        return view.GlobalPosition + camera.UnprojectPosition(GameConfig.TileToWorld(tile)) / (Vector2)size * view.Size;
    }

    /// <summary>Ese punto en coordenadas de la ventana (con la escala de la interfaz), para «click X Y».</summary>
    private string At(Vector2I tile)
    {
        // Click commands take window pixels, while the HUD works in interface units, so the point
        // is scaled by the content scale factor and rounded to whole pixels.
        var at = ScreenOf(tile) * Tree.Root.ContentScaleFactor;
        return $"{at.X:0} {at.Y:0}";
    }

    /// <summary>Lo escrito en una pestaña del chat: 0 Local, 1 Registro, 2 NPCs, y las privadas.</summary>
    private string Chat(int tab) =>
        Tree.CurrentScene.GetNode<Node>("Hud").GetChildren().OfType<PanelContainer>().First().FindChildren("*", "", true, false).OfType<RichTextLabel>().ElementAt(tab).Content;

    /// <summary>
    /// With no match given, the first node of the type is returned; null means nothing matched.
    /// </summary>
    private T Find<T>(Node under, Func<T, bool> match = null) where T : Node =>
        under.FindChildren("*", "", true, false).OfType<T>().Where(n => match?.Invoke(n) ?? true).FirstOrDefault();

    // Personaje
    [Fact]
    public void TheCharacterPanelTakesOffWhatIsClickedAndSetsTheFightModeChaseAndFold()
    {
        // Equipping the blade from the first bag slot moves the shield into that slot, so the
        // second click equips it.
        Play(2, 0, "rusty_blade", "plank_shield");
        Run("key ctrl+b", "key ctrl+c");
        Frames(10); // the windows take their place
        Click(BagSlots()[0]);
        Click(BagSlots()[0]);
        Assert.Contains("Atq 10 · Def 8 · Arm 0", Screen());
        var panel = Window<InventoryPanel>();
        // Clicking the worn blade in the character panel takes it off and puts it back in the bag,
        // and attack drops from 10 to 0.
        Click(Find<ItemSlot>(panel, x => x.TooltipText.StartsWith("Espada oxidada")));
        Assert.Equal(new[] { "rusty_blade" }, Me.Inventory.Bag);
        Assert.Contains("Atq 0 · Def 8 · Arm 0", Screen());
        Run("press Ataque", "press Perseguir");
        Assert.Equal(FightMode.Offensive, Me.Sheet.FightMode);
        Assert.Contains("Button Button4 \"Quieto\"", Screen());
        Click(Find<Button>(panel, x => x.Text == "–"));
        Assert.Contains("Label Label \"Atq 0 · Def 8 · Arm 0 / Cap 410\"", Screen()); // the folded row
        // Pressing Perseguir switched chasing off, and the change is written to the settings file
        // at once.
        Assert.False(Saved().GetProperty("ChaseOnAttack").GetBoolean());
        Assert.Contains("equipo_fijo", Saved().GetProperty("Minimized").EnumerateArray().Select(e => e.GetString()));
        Run("key ctrl+b");
        // Ctrl+B has closed the bag again, so the visible backpack slot in the character panel is
        // what reopens it.
        Click(Find<BackpackSlot>(panel, x => x.IsVisibleInTree()));
        Assert.True(Window<BagPanel>().Visible);
        Assert.Empty(Errors);
    }

    // Mochila
    [Fact]
    public void TheBagEquipsDrinksEatsDropsAndOnlySellsToAMerchant()
    {
        // One cheese and 600 seconds of satiety in the pantry, and three items in the bag.
        PlayAs(hoja => { hoja.SetFood("cheese:1"); hoja.Satiety = 600; }, 2, 0, "rusty_blade", "rope", "scale_armor");
        Click(Find<BagOrb>(Tree.CurrentScene.GetNode<Node>("Hud")));
        Frames(10);
        Assert.Contains("Mochila (3/20)", Screen());
        // The orb shows the free places: 20 − 3 = 17.
        Assert.Contains("BagOrb Control4 \"(17)", Screen());
        Click(BagSlots()[0]);
        Assert.Equal("rusty_blade", Me.Inventory[Slot.Weapon]);
        Click(BagSlots()[1]); // the scale armour took the sword's place in the bag
        Assert.Equal("Necesitas nivel 8 para usarlo.", _log.Last());
        // Right-clicking sells, and with no merchant nearby the sale is refused.
        Click(BagSlots()[0], right: true);
        Assert.Equal("Aquí no hay nadie que te lo compre. Busca a un mercader.", _log.Last());
        var stacks = Window<BagPanel>().FindChildren("*", "", true, false).OfType<StackSlot>().Where(x => x.Visible).ToList();
        Click(stacks.Single(x => x.Kind == StackSlot.Potions));
        // The potion stack drinks one of the save's 2 potions.
        Assert.Equal(1, Me.Potions);
        Click(stacks.Single(x => x.FoodId == "cheese"));
        Assert.Equal("Comes queso.", _log.Last());
        // Only the equipped blade has left the bag: 3 − 1 = 2, because the cheese is kept in the
        // pantry and not in a bag slot.
        Assert.Contains("Mochila (2/20)", Screen());
        var beside = Me.Tile + new Vector2I(1, 0);
        // Dragging the first bag item, the rope, onto the neighbouring tile drops it there.
        Drag(BagSlots()[0], ScreenOf(beside));
        Assert.Equal(new[] { "scale_armor" }, Me.Inventory.Bag);
        Assert.Contains("Mochila (1/20)", Screen());
        // Right-clicking the tile picks the rope up again and appends it after the armour.
        Run("rclick " + At(beside));
        Assert.Equal(new[] { "scale_armor", "rope" }, Me.Inventory.Bag);
        Assert.Empty(Errors);
    }

    // Hechizos
    [Fact]
    public void TheSpellBookCastsAClickedSpellAndShowsTheLockedOnes()
    {
        Play();
        Run("key ctrl+p");
        Assert.Contains("Solo caballero", Screen());
        int mana = Me.Mana;
        Run("press Clic para lanzarlo (o escribe «fiat lux»)", "press Clic para lanzarlo (o escribe «lux sana»)");
        // The first spell costs 15 mana; the second, pressed within the same second, is refused
        // without using mana.
        Assert.Equal("Estás agotado.", _log.Last()); // a second spell within the second
        Assert.Equal(mana - 15, Me.Mana);
        Frames(60);
        // After a second of frames the second spell is cast and costs 20 more, 15 + 20 = 35 in
        // all.
        Run("press Clic para lanzarlo (o escribe «lux sana»)");
        Assert.Equal(mana - 35, Me.Mana);
        Assert.Empty(Errors);
    }

    // Habilidades
    [Fact]
    public void TheSkillsWindowShowsTheVocationAndTogglesWithF4()
    {
        Play();
        Run("key f4");
        Assert.Contains("Novato · elige vocación a nivel 8", Screen());
        Assert.Contains("Rows Control \"Nivel · 2 · Experiencia", Screen());
        Assert.Contains("Espada · 10", Screen());
        // F4 toggles the window closed again, and Ctrl+K opens the same window.
        Run("key f4");
        Assert.DoesNotContain("Novato", Screen());
        Run("key ctrl+k");
        Assert.Contains("Novato", Screen());
        Assert.Empty(Errors);
    }

    // Misiones
    [Fact]
    public void TheJournalFollowsThePracticeHitsOnTheDummy()
    {
        Play(3, 0, "rusty_blade");
        Assert.Contains("Pío, entrenador, al noreste (15 casillas): clic derecho", Screen());
        Run("key ctrl+b");
        Frames(10);
        // Equips the blade before walking to the trainer, so the practice blows are real attacks.
        Click(BagSlots()[0]);
        Go(158, 922);
        // Opening the journal and then right-clicking the trainer opens the quest dialog, and the
        // test expects the journal to be hidden behind it.
        Run("key ctrl+l", "rclick " + At(new Vector2I(157, 921)));
        Frames(30);
        Assert.False(Window<QuestPanel>().Visible);
        Run("press Aceptar");
        Frames(40);
Assert.Contains("Golpes de práctica /   Golpea a muñeco de práctica: 0/10", Screen());
        Run("press Cerrar", "rclick " + At(new Vector2I(159, 921))); // the dialog covers the dummy; each blow that lands counts
        // Waits up to 20 seconds of frames for the first counted blow, because an attack may miss.
        for (int i = 0; i < 20 && !_log.Contains("Golpes de práctica: 1/10."); i++) Frames(60);
        Frames(40);
        Assert.Contains("Golpes de práctica /   Golpea a muñeco de práctica: 1/10", Screen());
        // The journal came back with the quest, so Ctrl+L now closes it.
        Run("key ctrl+l");
        Assert.False(Window<QuestPanel>().Visible);
        Assert.Empty(Errors);
    }

    // Diálogo de misión
    [Fact]
    public void TheQuestDialogOffersLirasQuestAndClosesWhenWalkingAway()
    {
        Play();
        // At the starting tile the guide is close enough for the dialog to open at once.
        Run("rclick " + At(new Vector2I(140, 934)));
        Frames(30);
        Assert.Contains("Label Label \"Despertar\"", Screen());
        Run("press Ahora no");
        Assert.False(QuestDialog.Instance.Visible);
        Go(146, 938); // farther: the click walks up to her first
        Run("rclick " + At(new Vector2I(140, 934)));
        // The click first walks the player up to the guide, so the dialog is polled for up to ten
        // 30-frame steps.
        for (int i = 0; i < 10 && !QuestDialog.Instance.Visible; i++) Frames(30);
        Assert.True(Me.Tile.DistanceTo(new Vector2I(140, 934)) < 2);
        Run("press Aceptar");
        Frames(60);
        Assert.Contains("Nueva misión: Despertar.", _log);
        Assert.Contains("Lira, guía: Has despertado de una cápsula", Chat(2));
        Assert.Contains("•  Habla con Orestes, sabio", Screen());
        // Walking away from the guide closes the dialog on its own.
        Go(150, 936);
        Assert.False(QuestDialog.Instance.Visible);
        Assert.Empty(Errors);
    }

    // Cacería
    [Fact]
    public void TheHuntWindowIsLockedUntilLevelThreeThenTakesAndDropsAHunt()
    {
        Play(2);
        Run("key ctrl+j");
        // Below level 3 the hunt window does not open and only a message is posted.
        Assert.Equal("La cacería se desbloquea a nivel 3.", _log.Last());
        Say("/nivel 3");
        Run("key ctrl+j");
        Assert.Contains("Elige una cacería:", Screen());
        // The first reroll is free; after it, the button shows the 25 gold price.
        Run("press Nuevas ofertas (gratis)");
        Assert.Contains("Nuevas ofertas (25 oro)", Screen());
        // The paid button is found by its prefix, because its full label can carry more than the
        // price. With no gold, the reroll is refused.
        Run("press " + Find<Button>(Window<HuntPanel>(), b => b.Text.StartsWith("Nuevas ofertas (25 oro)")).Text);
        Assert.Equal("Cambiar las ofertas cuesta 25 de oro.", _log.Last());
        Run("press Aceptar");
        Assert.Contains("En curso", Screen());
        Run("press Abandonar");
        Assert.Equal("Has abandonado la cacería.", _log.Last());
        Assert.Contains("Elige una cacería:", Screen());
        Assert.Empty(Errors);
    }

    // Grupo
    [Fact]
    public void ThePartyWindowSaysHowToFormOne()
    {
        Play();
        Run("key ctrl+g");
        Assert.Contains("No perteneces a ningún grupo.", Screen());
        Assert.Contains("Para formar uno, clic derecho sobre otro jugador", Screen());
        Run("key ctrl+g");
        Assert.DoesNotContain("No perteneces", Screen());
        // Calls the same method the party buttons call; offline it only posts a warning.
        PartyInfo.Send("invite", "Marta"); // what every party button does; offline none is shown
        Assert.Equal("Los grupos funcionan conectado a un servidor.", _log.Last());
        Assert.Empty(Errors);
    }

    // Eco
    [Fact]
    public void EcoIsHiredForSixtyGoldAndObeysItsOrderButtons()
    {
        // 59 gold is one short of the 60 needed, so the first hire is refused.
        Play(2, 59);
        Run("key ctrl+y", "press Contratar a Eco · 60 de oro");
        Assert.Equal("Contratar a Eco cuesta 60 de oro.", _log.Last());
        Say("/oro 1");
        Run("press Contratar a Eco · 60 de oro");
        Frames(2);
        // Hiring takes all 60 gold, and after two frames the helper's time shows 7:59 of its 8
        // minutes.
        Assert.Equal(0, Me.Gold);
        Assert.Contains("Eco está contigo · le quedan 7:59", Screen());
        Assert.NotNull(Helper.Current);
        // The heal order is refused while the player is at full health; both answers go to the
        // local chat tab.
        Run("press Curar", "press Sígueme");
        Frames(2);
        Assert.Contains("Eco, tu ayudante: Estás entero, no te hace falta.", Chat(0));
        Assert.Contains("Eco, tu ayudante: Te sigo.", Chat(0));
        Assert.Empty(Errors);
    }

    // Amigos
    [Fact]
    public void FriendsAreAddedByNameAndRemovedFromTheirMenu()
    {
        Play();
        Run("key ctrl+o", "type Añadir amigo (nombre + Enter)=Marta", "enter");
        // A name made only of spaces adds nobody and posts nothing, which is why the log holds
        // exactly one message.
        Run("type Añadir amigo (nombre + Enter)=   ", "enter");
        Assert.Contains("○ Marta", Screen());
        Assert.Equal("Marta está ahora en tu lista de amigos.", _log.Single());
        Assert.Equal(new[] { "Marta" }, Saved().GetProperty("Friends").EnumerateArray().Select(e => e.GetString()));
        // Right-clicking a friend opens a menu instead of a private chat.
        Click(Find<Button>(Window<FriendsPanel>(), b => b.Text == "○ Marta"), right: true);
        Assert.Contains("Mensaje privado | Quitar de amigos", Screen());
        Run("press Quitar de amigos");
        Assert.Contains("Aún no tienes amigos en la lista.", Screen());
        Assert.Empty(Errors);
    }

    // Combate
    [Fact]
    public void TheBattleListTargetsTheRatClickedAndLetsItGo()
    {
        Play();
        // The sewer level below the village holds rats to fill the battle list.
        Say("/ir 140 920 -1"); // the sewers, below Alba
        Frames(5);
        Run("key ctrl+u");
        Frames(10);
        // The rows are matched by type name and visibility, so hidden rows kept for reuse are left
        // out.
        var rows = Window<BattleList>().FindChildren("*", "", true, false).OfType<Control>().Where(c => c.GetType().Name == "Row" && c.Visible).ToList();
        Assert.NotEmpty(rows);
        Assert.DoesNotContain("No ves a nadie.", Screen());
        Click(rows[0]);
        Assert.Equal("Atacas a rata.", _log.Last());
        Assert.Equal("Rata", Me.Target.DisplayName);
        // Clicking the targeted creature's row a second time drops the target.
        Click(rows[0]);
        Assert.Null(Me.Target);
        Assert.Empty(Errors);
    }

    // Atuendo
    [Fact]
    public void TheOutfitWindowPaintsAPartAndKeepsIt()
    {
        Play();
        var output = Run("key ctrl+t", "press Cabeza", "press Ciudadano");
        // The part selected by default keeps that outfit button disabled, and the command output
        // reports it.
        Assert.Contains("El botón «Ciudadano» está desactivado.", output);
        Click((Control)Find<GridContainer>(Window<OutfitWindow>()).GetChild(5));
        // The sixth swatch of the grid writes 5 into the first packed part of the outfit, and the
        // same packed value is saved.
        Assert.Equal(5, Look.Unpack(Me.Sheet.Outfit)[0]);
        Assert.Equal(Me.Sheet.Outfit, Saved().GetProperty("Outfit").GetInt32());
        Assert.Empty(Errors);
    }

    // Compendium
    [Fact]
    public void TheCompendiumFindsCreaturesByNameOrDropAndShowsTheirLoot()
    {
        Play();
        // The list holds toggle buttons that are visible in the tree, so the list helper reads
        // only the current results.
        Run("key ctrl+n", "type Search a creature or an item…=lobo");
        IEnumerable<string> List() => Window<CompendiumWindow>().FindChildren("*", "", true, false).OfType<Button>().Where(b => b.ToggleMode && b.IsVisibleInTree()).Select(b => b.Text);
        Assert.Equal(new[] { "Lobo" }, List());
        // Four backspaces clear «lobo», and «queso» finds the creature that drops cheese.
        Run("key backspace", "key backspace", "key backspace", "key backspace", "type queso", "press Rata"); // a drop finds who drops it
        Assert.Equal(new[] { "Rata" }, List());
        Assert.Contains("20 HP · 5 XP · up to 4 gold · armor 0", Screen());
        Assert.Contains("Label Label \"30%\"", Screen());
        // Five backspaces clear «queso»; a partial name then matches one creature.
        Run("key backspace", "key backspace", "key backspace", "key backspace", "key backspace", "type de chatarra");
        Assert.Equal(new[] { "Cangrejo de chatarra" }, List());
        // Typing adds to the field, so «de chatarrazzz» matches nothing.
        Run("type zzz");
        Assert.Empty(List());
        Assert.Empty(Errors);
    }

    // Mapa
    [Fact]
    public void TheMapOpensWithMWhenTheChatIsOffAndWalksToWhereItIsClicked()
    {
        Play();
        Run("key m");
        // While the chat line has the keyboard, M only types a letter, so the map stays shut.
        Assert.False(Window<MapWindow>().Visible); // the chat line has the keyboard: M is typed
        Click(Find<Control>(Tree.CurrentScene.GetNode<Node>("Hud"), c => c.Name == "mapa")); // the micro menu's map button
        Assert.Contains("Mapa (M)", Screen());
        Run("enter", "key m", "key m"); // with the chat off, M closes and opens it
        Assert.Contains("Mapa (M)", Screen());
        var map = Window<MapWindow>().FindChildren("*", "", true, false).OfType<Control>().First(c => c.GetType().Name == "Map");
        var me = Me.Tile;
        // At the first zoom, 3.5 px is one tile, so 21 px above the centre is 21 / 3.5 = 6 tiles
        // north of the player, who is at the map's centre.
        ClickAt(Centre(map) + new Vector2(0, -21)); // six tiles north, at the map's first zoom (the island fills it: 3.5 px a tile)
        Assert.Equal("Vas andando hacia allí. Mira bien por dónde pasas.", _log.Last());
        Assert.Equal(new Vector2I(me.X, me.Y - 6), Me.WalkGoal);
        Run("press ?");
        Assert.Contains("Cómo viajar con el mapa", Screen());
        Run("press Entendido", "press Maximizar");
        Assert.DoesNotContain("Cómo viajar con el mapa", Screen());
        // After Maximizar the button shows the restore symbol.
        Assert.Contains("Button Button2 \"❐\"", Screen());
        Run("key escape");
        Assert.False(Window<MapWindow>().Visible);
        Assert.Empty(Errors);
    }

    // Ajustes
    [Fact]
    public void SettingsAreAppliedSavedAndTheGameQuitsSaved()
    {
        Play(2, 7);
        // 100 % sets the interface scale to 1; Alta is stored as quality 2.
        Run("key ctrl+comma", "press Mostrar los FPS", "press Alta", "press 100 %");
        Assert.Equal(1f, Tree.Root.ContentScaleFactor);
        // Only the text before the settings window is checked, so the FPS counter is found in the
        // HUD and not in the option's own label.
        Assert.Contains("FPS", Screen().Split("Ajustes")[0]);
        Assert.True(Saved().GetProperty("ShowFps").GetBoolean());
        Assert.Equal(2, Saved().GetProperty("Quality").GetInt32());
        var music = Find<HSlider>(Find<Label>(Tree.CurrentScene.GetNode<Node>("Hud"), l => l.Text == "Música").GetParent());
        // A click at a quarter of the slider's width sets the music volume to 0.25, checked to
        // three decimals.
        ClickAt(music.GetGlobalRect().Position + music.Size * new Vector2(0.25f, 0.5f)); // a click at a quarter of its length
        Assert.Equal(0.25, Saved().GetProperty("MusicVolume").GetDouble(), 3);
        Assert.Contains("Label Label2 \"25 %\"", Screen());
        Run("key escape");
        Assert.DoesNotContain("Ajustes", Screen());
        // Quitting from settings writes the save first, so the 7 gold given by Play is read back
        // from the file.
        Run("key ctrl+comma", "press Salir del juego");
        Assert.True(Tree.QuitRequested);
        Assert.Contains("\"Gold\":7", File.ReadAllText(Path.Combine(ProjectSettings.UserRoot, "partida_prueba.json")));
        Assert.Empty(Errors);
    }

    // Ayuda
    [Fact]
    public void HelpShowsTheControlsAndOpensTheWelcomeAgain()
    {
        Play();
        Run("key ctrl+slash");
        Assert.Contains("Moverte y luchar", Screen());
        Assert.Contains("Label Label2 \"Mochila · Habilidades\"", Screen());
        Run("press Ver la bienvenida otra vez");
        // The welcome replaces the help window instead of opening over it.
        Assert.Contains("BIENVENIDA · 1 DE 5", Screen());
        Assert.DoesNotContain("Moverte y luchar", Screen());
        Run("key ctrl+slash", "press ¡A jugar!");
        Assert.DoesNotContain("Moverte y luchar", Screen());
        Assert.Empty(Errors);
    }

    // Botín
    [Fact]
    public void TheLootWindowGivesWhatARatLeftBehind()
    {
        // Level 6 and the blade let the player kill rats in the sewers quickly.
        Play(6, 0, "rusty_blade");
        Run("key ctrl+b");
        Frames(10);
        Click(BagSlots()[0]);
        Run("key ctrl+comma", "press Recoger el oro de los monstruos automáticamente", "key escape");
        Say("/ir 140 920 -1");
        Frames(5);
        GroundObject corpse = null;
        // Kills up to 20 rats until one leaves a corpse with items or gold; each fight waits up to
        // 30 seconds of frames while the target lives.
        for (int kill = 0; kill < 20 && corpse == null; kill++)
        {
            Run("key space");
            for (int i = 0; i < 30 && Me.Target != null; i++) Frames(60);
            var view = GroundView.Instance;
            // Only corpses with contents count, and each must also have a ground object of type
            // "corpse" on its tile and floor, so the click below finds it.
            corpse = view.Local.Corpses.Values.Where(c => c.Items.Count > 0 || c.Gold > 0)
                .Select(c => view.At(new Vector2I(c.X, c.Y), c.Floor)).FirstOrDefault(g => g?.Type == "corpse");
        }
        Assert.NotNull(corpse);
        var contents = GroundView.Instance.Local.Corpses[corpse.Id];
        var items = contents.Items.ToList();
        int gold = contents.Gold, before = Me.Gold;
        // Heals before opening the corpse, so the player stays alive next to other rats.
        Say("/curar");
        Run("rclick " + At(new Vector2I(corpse.X, corpse.Y)));
        Frames(60);
        Assert.Contains("Restos de rata", Screen());
        if (gold > 0) Assert.Contains($"{gold} de oro", Screen());
        Run("press Coger todo");
        Assert.Equal(before + gold, Me.Gold);
        // Cheese drops are stored as "food:cheese" and, once taken, go to the pantry and not to
        // the bag.
        Assert.Equal(items.Count(i => i == "food:cheese"), Me.Sheet.Food.GetValueOrDefault("cheese"));
        Assert.Contains("Restos de rata (vacío)", Screen());
        // Walking away closes the loot window.
        Go(136, 920);
        Assert.False(Window<LootWindow>().Visible);
        Assert.Empty(Errors);
    }

    // Banco
    [Fact]
    public void TheBankKeepsGoldAndItemsAndSaysWhenThereIsTooLittle()
    {
        Play(2, 50, "rope", "pick");
        Go(137, 941);
        Run("rclick " + At(new Vector2I(136, 942))); // the Nexus safe in the temple

        Frames(30);
        Assert.Contains("Banco del Relé · cámara 0/30", Screen());
        // The bank starts empty with no gold, and Ingresar deposits all 50 carried.
        Assert.Contains("En tu cuenta: 0 de oro", Screen());
        Run("press Ingresar");
        Assert.Equal("Ingresas 50 de oro.", _log.Last());
        Assert.Contains("En tu cuenta: 50 de oro", Screen());
        Click(Find<SpinBox>(Window<BankWindow>()));
        // The field is cleared and set to 80, more than the 50 in the account, so Sacar is
        // refused.
        Run("key backspace", "type 80", "enter", "press Sacar");
        Assert.Equal("No tienes tanto oro en el banco.", _log.Last());
        Run("key ctrl+b");
        Frames(10);
        // The second bag slot is the pick; right-clicking it while the bank is open stores it.
        Click(BagSlots()[1], right: true);
        Assert.Equal("Guardas pico en el banco.", _log.Last());
        Assert.Contains("Banco del Relé · cámara 1/30", Screen());
        Assert.Equal(new[] { "rope" }, Me.Inventory.Bag);
        // Clicking the stored item takes it back, appended after the rope.
        Click(Find<ItemSlot>(Window<BankWindow>()));
        Assert.Equal(new[] { "rope", "pick" }, Me.Inventory.Bag);
        // Dropping a bag item on the bank window's edge also stores it.
        Drag(BagSlots()[1], Window<BankWindow>().GetGlobalRect().Position + new Vector2(3, 3)); // dragged onto the bank's frame
        Assert.Equal(new[] { "rope" }, Me.Inventory.Bag);
        // Forty frames of walking away close the bank window.
        Go(142, 930);
        Frames(40);
        Assert.False(Window<BankWindow>().Visible);
        Assert.Empty(Errors);
    }

    // Comercio
    [Fact]
    public void BrunosShopSellsBuysAndBuysBack()
    {
        Play(2, 40, "rope");
        Go(132, 917);
        Say("hola");
        Frames(60);
        Say("comerciar");
        Frames(60);
        Assert.Contains("Comercio · Bruno, mercader", Screen());
        var shop = Window<TradeWindow>();
        Click(Find<ItemSlot>(shop, s => s.TooltipText.StartsWith("Cuerda")));
        // Rope costs 15, leaving 40 − 15 = 25 gold.
        Assert.Equal("Has comprado una cuerda por 15 de oro.", _log.Last());
        Assert.Equal(25, Me.Gold);
        Click(Find<ItemSlot>(shop, s => s.Placeholder == "una poción de vida"));
        // The second potion purchase is refused for lack of gold.
        Click(Find<ItemSlot>(shop, s => s.Placeholder == "una poción de vida"));
        Assert.Equal("No tienes suficiente oro.", _log.Last());
        // Switches the shop to selling; right-clicking a bag item then sells it for 5 gold.
        Run("press Vender", "key ctrl+b");
        Frames(10);
        Click(BagSlots()[0], right: true);
        Assert.Equal("Vendes cuerda por 5 de oro.", _log.Last());
        Assert.Contains("Cuerda · recomprar por 5 de oro", Screen());
        // The sold rope can be bought back at its selling price of 5, so the bag holds the new
        // rope and the old one.
        Click(Find<ItemSlot>(shop, s => s.TooltipText.StartsWith("Cuerda")));
        Assert.Equal(new[] { "rope", "rope" }, Me.Inventory.Bag);
        Assert.Empty(Errors);
    }

    // Muerte
    [Fact]
    public void DeathListsTheLossesAndAcceptWakesAtTheTemple()
    {
        Play(6, 0, "rope");
        Say("/ir 140 920 -1");
        Frames(5);
        // Any monster on floor −1 serves as the killer; the damage exceeds health by 100, so one
        // hit kills.
        var rat = Creature.All.OfType<Monster>().First(m => m.Floor == -1);
        Me.TakeDamage(Me.Health + 100, rat);
        Frames(2);
        Assert.Contains("Has muerto", Screen());
        Assert.Contains("· Pierdes", Screen());
        // The death screen takes Enter before the chat line, and the player wakes on floor 0 with
        // the chat on again.
        Run("enter"); // Enter accepts, though the chat line has the keyboard
        Frames(2);
        Assert.Equal("Despiertas en el centro de la aldea.", _log.Last());
        Assert.Contains("Chat ON", Screen());
        Assert.False(Me.IsDead);
        Assert.Equal(0, Me.Floor);
        Assert.DoesNotContain("Has muerto", Screen());
        Assert.Empty(Errors);
    }

    // Bienvenida
    [Fact]
    public void TheWelcomeOpensOnceForANewCharacterAndPagesToTheEnd()
    {
        // Level 1 counts as a new character, and the welcome opens by itself within 80 frames.
        Play(1);
        Frames(80);
        Assert.Contains("BIENVENIDA · 1 DE 5", Screen());
        // One step forward, one back, then four forward ends on page 5, which shows the basic
        // controls.
        Run("press Siguiente", "press Anterior", "press Siguiente", "press Siguiente", "press Siguiente", "press Siguiente");
        Assert.Contains("Controles básicos", Screen());
        Run("press ¡A jugar!");
        Assert.DoesNotContain("BIENVENIDA", Screen());
        // Closing the welcome records it in the hint file, so entering the game again does not
        // show it.
        Assert.Contains("bienvenida", File.ReadAllText(Path.Combine(ProjectSettings.UserRoot, "pistas_prueba.txt")));
        Run("key ctrl+comma", "press Desconectar");
        Frames(3);
        Run("press Entrar al juego", "press Jugar sin conexión", "press Jugar sin conexión");
        Frames(120);
        Assert.Equal(Scenes.MainPath, Tree.CurrentScenePath);
        Assert.DoesNotContain("BIENVENIDA", Screen());
        Assert.Empty(Errors);
    }

    // Guía del tutorial
    [Fact]
    public void TheDestinyGuideTicksTheGreetingAndCanBeSkipped()
    {
        Play(1);
        Frames(80);
        Run("press Cerrar");
        Frames(2);
        // Closing the welcome leaves the tutorial guide at step 1, greeting the first NPC.
        Assert.Contains("ISLA DEL DESTINO · PASO 1 DE 5", Screen());
        Assert.Contains("Habla con Eira", Screen());
        Say("hola");
        Frames(100);
        Assert.Contains("ISLA DEL DESTINO · PASO 2 DE 5", Screen());
        Assert.Contains("Sigue el camino", Screen());
        Run("press Saltar tutorial");
        Assert.DoesNotContain("ISLA DEL DESTINO", Screen());
        // Skipping writes the final step, 5, to the tutorial file.
        Assert.Equal("5", File.ReadAllText(Path.Combine(ProjectSettings.UserRoot, "tutorial_destino_prueba.txt")));
        Assert.Empty(Errors);
    }

    // Recompensa
    [Fact]
    public void TheTempleChestShowsItsRewardAndOpensTheBag()
    {
        Play();
        Go(148, 941);
        // The chest holds a shield; a second right-click finds it empty.
        Run("rclick " + At(new Vector2I(149, 942)));
        Frames(30);
        Assert.Contains("¡Has obtenido Escudo de tablas!", Screen());
        Assert.Contains("Para ponértelo: abre la mochila (Ctrl+B) y haz clic sobre él.", Screen());
        Run("press Abrir la mochila");
        Frames(2);
        Assert.True(Window<BagPanel>().Visible);
        Assert.DoesNotContain("¡Has obtenido", Screen());
        Run("rclick " + At(new Vector2I(149, 942)));
        Frames(10);
        Assert.Equal("Está vacío.", _log.Last());
        Assert.Empty(Errors);
    }

    // Barra de acciones
    [Fact]
    public void TheActionBarDrinksWithF1RefusesALockedSpellAndMovesByItsHandle()
    {
        Play();
        Run("key f1");
        // F1 drinks from the save's 2 potions, and the slot label shows the 1 left.
        Assert.Equal(1, Me.Potions);
        Assert.Contains("ActionSlot Control \"F1 · 1\"", Screen());
        Run("key f6");
        Assert.Equal("Solo para caballero.", _log.Last());
        // The handle is the bar's last child; one click unlocks the bar, and the unlock is saved.
        var handle = (Control)Window<ActionBar>().GetChildren().Last(); // hanging from its right side
        Click(handle);
        Assert.False(Saved().GetProperty("ActionBarLocked").GetBoolean());
        Drag(handle, new Vector2(300, 200));
        var at = Saved().GetProperty("FloatingWindows").GetProperty("barra_acciones");
        // The saved position is the window's position in whole pixels.
        Assert.Equal((Vector2I)Window<ActionBar>().Position, new Vector2I(at[0].GetInt32(), at[1].GetInt32())); // kept in whole pixels
        // A double click on the handle removes the saved position.
        Click(handle, twice: true);
        Assert.False(Saved().GetProperty("FloatingWindows").TryGetProperty("barra_acciones", out _));
        Assert.Empty(Errors);
    }

    // Chat y registros
    [Fact]
    public void TheChatSpeaksTurnsOffForWalkingAndSaysNpcKeywordsWhenClicked()
    {
        Play();
        Say("hola");
        Frames(60);
        Assert.Contains("Prueba: hola", Chat(0));
        Assert.Contains("Lira, guía:", Chat(2));
        // Enter on an empty line turns the chat off so WASD walks; a second Enter turns it back
        // on.
        Run("enter");
        Assert.Contains("Button Button \"Chat OFF\"", Screen());
        Assert.Contains("Chat desactivado: WASD y QEZC andan", Screen());
        Run("enter");
        Assert.Contains("Chat ON", Screen());
        // Emitting meta_clicked stands in for clicking the keyword in the guide's reply; the
        // keyword is spoken as if typed.
        Find<RichTextLabel>(Tree.CurrentScene.GetNode<Node>("Hud"), r => r.Content.Contains("Lira, guía:")).EmitSignal("meta_clicked", "misión");
        Frames(60);
        Assert.Contains("Prueba: misión", Chat(0));
        Assert.Contains("Nueva misión: Despertar.", _log);
        Assert.Empty(Errors);
    }

    // Mensajes privados
    [Fact]
    public void APrivateMessageOfflineOnlyWarns()
    {
        Play();
        Run("key ctrl+o", "type Añadir amigo (nombre + Enter)=Marta", "enter");
        Click(Find<Button>(Window<FriendsPanel>(), b => b.Text == "○ Marta"), right: true);
        Run("press Mensaje privado");
        // The private tab opens named after the friend and is selected.
        Assert.Contains("| NPCs | [Marta]\"", Screen());
        Say("¿hola?");
        Assert.Equal("Los mensajes privados necesitan estar conectado al servidor.", _log.Last());
        Assert.Empty(Errors);
    }

    // Órdenes sin conexión
    [Fact]
    public void TheOfflineCommandsChangeLevelGoldHealthAndPlace()
    {
        Play();
        Say("/nivel 5");
        Assert.Contains("Ahora tienes nivel 5.", _log);
        Say("/oro 250");
        Assert.Equal("Ahora tienes 250 de oro.", _log.Last());
        Assert.Contains("250 oro · 2 poc.", Screen());
        Say("/ir 145 936");
        Assert.Equal(new Vector2I(145, 936), Me.Tile);
        // An unknown command posts the list of offline commands.
        Say("/volar");
        Assert.StartsWith("Comandos sin conexión: /nivel N", _log.Last());
        // The level change is written to the save at once.
        Assert.Contains("\"Level\":5", File.ReadAllText(Path.Combine(ProjectSettings.UserRoot, "partida_prueba.json")));
        Assert.Empty(Errors);
    }

    // Minimapa y barras
    [Fact]
    public void TheMinimapWalksWhereItIsClickedAndTheBarsShowTheCharacter()
    {
        Play(2, 12);
        Assert.Contains($"{Me.Health} / {Me.MaxHealth} · {Me.Mana} / {Me.MaxMana} · Nivel 2 · 0 % · 12 oro · 2 poc.", Screen());
        var start = Me.Tile;
        // The minimap: 52 tiles a side in 160 px, in the middle of the 218 px box at the top right, 24 px down;
        // the player in its middle, but for the bottom of the map (the temple is near it).
        var view = Tree.Root.VisibleSize;
        // The minimap shows 52 tiles with the player at row 26, except near the bottom edge, where
        // its top row is clamped to Height − 52.
        int top = Math.Min(start.Y - 26, Me.World.Map.Height - 52);
        // Aims four tiles north of the player. With the player at row 100 of a far taller map, top
        // is 74, so the row inside the minimap is 100 − 4 − 74 + 0.5 = 22.5; at 160/52 ≈ 3.08 px a
        // tile, that is 69.2 px below y 24, and column 26.5 is 81.5 px right of the minimap's left
        // edge.
        var at = new Vector2(view.X - 230 + 29, 24) + new Vector2(26.5f, start.Y - 4 - top + 0.5f) * (160f / 52);
        // The point is in interface units, so it is scaled to window pixels for the click command.
        Run($"click {at.X * Tree.Root.ContentScaleFactor} {at.Y * Tree.Root.ContentScaleFactor}");
        Assert.Equal(new Vector2I(start.X, start.Y - 4), Me.WalkGoal);
        Assert.Empty(Errors);
    }

    // Disposición de las ventanas
    [Fact]
    public void WindowsRememberWherePlayersPutThemAndHowTheyFoldThem()
    {
        Play();
        Run("key ctrl+k");
        Frames(10);
        var skills = Window<SkillsPanel>();
        var title = Find<Label>(skills, l => l.Text == "Habilidades");
        Drag(title, new Vector2(510, 250));
        var placed = skills.Position;
        var grip = Find<ResizeGrip>(skills);
        // Dragging the grip 60 px down makes the window taller, and its saved height is at least
        // 60.
        Drag(grip, Centre(grip) + new Vector2(0, 60));
        Assert.True(Saved().GetProperty("WindowHeights").GetProperty("habilidades").GetInt32() >= 60);
        Click(Find<Button>(skills, b => b.Text == "–"));
        var saved = Saved();
        Assert.Contains("habilidades", saved.GetProperty("Minimized").EnumerateArray().Select(e => e.GetString()));
        var at = saved.GetProperty("FloatingWindows").GetProperty("habilidades");
        Assert.Equal((Vector2I)placed, new Vector2I(at[0].GetInt32(), at[1].GetInt32())); // kept in whole pixels
        Run("key ctrl+comma", "press Desconectar");
        Frames(3);
        // After disconnecting and entering again, the window returns to its saved place; it stays
        // folded, so its text is not shown.
        Run("press Entrar al juego", "press Jugar sin conexión", "press Jugar sin conexión", "key ctrl+k");
        Frames(30);
        Assert.Equal((Vector2)(Vector2I)placed, Window<SkillsPanel>().Position);
        Assert.DoesNotContain("Novato", Screen());
        Assert.Empty(Errors);
    }

    // ---- the rules and refusals the windows rest on ----

    [Fact]
    public void TheEquipmentRefusesWhatCannotBeWornTakenOffOrSold()
    {
        // Nineteen ropes and the spear fill the bag's 20 places; 15 gold is exactly one rope.
        Play(2, 15, Enumerable.Repeat("rope", 19).Append("apprentice_spear").ToArray());
        Run("key ctrl+b", "key ctrl+c");
        Frames(10);
        Click(BagSlots()[0]);
        Assert.Equal("Eso no se puede equipar.", _log.Last());
        Click(Find<ItemSlot>(Window<InventoryPanel>(), x => x.Placeholder == "Casco"));
        Assert.Equal("No llevas nada ahí.", _log.Last());
        Go(132, 917); // Bruno
        // The spear sits in the last slot; it can't be sold, but clicking it equips it and frees a
        // bag place.
        Click(BagSlots()[19], right: true);
        Assert.Equal("Nadie te lo compra: es un regalo del Destino.", _log.Last());
        Click(BagSlots()[19]);
        Say("hola");
        // Buying through the merchant's keywords fills the freed place, so the bag is 20/20 again
        // with no gold left.
        Say("cuerda");
        Say("sí");
        Frames(60);
        Assert.Contains("Has comprado una cuerda por 15 de oro.", _log);
        Assert.Contains("Mochila (20/20)", Screen());
        // With the bag full, the weapon cannot be taken off.
        Click(Find<ItemSlot>(Window<InventoryPanel>(), x => x.Placeholder == "Arma"));
        Assert.Equal("Tu mochila está llena.", _log.Last());
        Assert.Empty(Errors);
    }

    [Fact]
    public void AHuntIsPaidOnceItsKillsAreCounted()
    {
        Play(3, 0);
        Run("key ctrl+j");
        // The hunt card is found by its title label, and its own Aceptar button is pressed.
        var card = Find<Label>(Window<HuntPanel>(), l => l.Text == "Caza 7 × rata").GetParent();
        Click(Find<Button>(card, b => b.Text == "Aceptar"));
        Assert.True(Find<Button>(Window<HuntPanel>(), b => b.Text == "Cobrar").Disabled);
        // Seven HuntKill calls stand in for seven rat deaths and complete the hunt.
        for (int i = 0; i < 7; i++) Me.HuntKill("rat"); // what each rat's death does
        Frames(1);
        Assert.Equal("¡Cacería completada! Ábrela para cobrar la recompensa.", _log.Last());
        Assert.Contains("¡Completada!", Screen());
        Run("press Cobrar");
        Assert.Contains("Cacería cumplida: 30 de oro, 1 poción, 60 de experiencia y 1 puntos de caza.", _log);
        // The reward adds 30 gold and one potion to the save's 2.
        Assert.Equal((30, 3), (Me.Gold, Me.Potions));
        Assert.Contains("Puntos de caza: 1 · Cumplidas: 1", Screen());
        Assert.Empty(Errors);
    }

    [Fact]
    public void TheBankRefusesAFullChamberAndAFullBag()
    {
        // The bank chamber starts with 30 ropes and the bag with 20 picks, so both are full; there
        // is no gold.
        PlayAs(hoja => hoja.Bank.Items.AddRange(Enumerable.Repeat("rope", 30)), 2, 0, Enumerable.Repeat("pick", 20).ToArray());
        Go(137, 941);
        Run("rclick " + At(new Vector2I(136, 942)), "key ctrl+b");
        Frames(30);
        Assert.Contains("Banco del Relé · cámara 30/30", Screen());
        Click(BagSlots()[0], right: true);
        Assert.Equal("Tu cámara del banco está llena.", _log.Last());
        Click(Find<ItemSlot>(Window<BankWindow>()));
        Assert.Equal("Tu mochila está llena.", _log.Last());
        Run("press Ingresar");
        Assert.Equal("No llevas tanto oro.", _log.Last());
        Assert.Empty(Errors);
    }

    [Fact]
    public void TheShopRefusesAFullBagAndClosesWhenTheMerchantIsLeft()
    {
        Play(2, 100, Enumerable.Repeat("pick", 20).ToArray());
        Go(132, 917);
        Say("hola");
        Frames(60);
        Say("comerciar");
        Frames(60);
        Click(Find<ItemSlot>(Window<TradeWindow>(), x => x.Placeholder == "una cuerda"));
        Assert.Equal("Tu mochila está llena.", _log.Last());
        // The refused purchase costs nothing.
        Assert.Equal(100, Me.Gold);
        Go(140, 930);
        Frames(2);
        Assert.False(Window<TradeWindow>().Visible);
        Assert.Empty(Errors);
    }

    [Fact]
    public void DeathCancelledGoesBackToTheMenu()
    {
        Play(2);
        // A null killer is enough to open the death screen; Cancelar returns to the menu instead
        // of waking in the game.
        Me.TakeDamage(Me.Health + 100, null);
        Frames(2);
        Run("press Cancelar");
        Frames(3);
        Assert.Equal(Scenes.MenuPath, Tree.CurrentScenePath);
        Assert.Empty(Errors);
    }

    [Fact]
    public void TheSageTakesTheFinishedTalkQuestAndPays()
    {
        // The talk quest starts active at step 0, and the sage treats it as finished and ready to
        // turn in.
        PlayAs(hoja => hoja.Quests.Active["despertar"] = 0, 2, 0);
        Go(127, 921);
        Run("rclick " + At(new Vector2I(126, 920)));
        Frames(30);
        Assert.Contains("¡Lo has conseguido! Entrégale la misión para cobrar tu recompensa.", Screen());
        Run("press Completar");
        Frames(60);
        Assert.Contains("Misión cumplida: Despertar.", _log);
        Assert.Contains("despertar", Me.Quests.Done);
        Assert.Empty(Errors);
    }
}
