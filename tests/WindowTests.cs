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
    private readonly List<string> _log = new();

    public WindowTests() => GameLog.Posted += Posted;

    void IDisposable.Dispose()
    {
        GameLog.Posted -= Posted;
        Dispose();
    }

    private void Posted(string text, Color color) => _log.Add(text);

    private Player Me => Tree.CurrentScene.GetNode<Player>("View/SubViewport/Player");

    private T Window<T>() where T : Node => Tree.CurrentScene.GetNode<Node>("Hud").FindChildren("*", "", true, false).OfType<T>().First();

    private string Screen() => Commands.Screen(Tree);

    /// <summary>Una partida sin conexión, entrando por el menú, con una partida guardada de ese nivel, oro y mochila.</summary>
    private void Play(int level = 2, int gold = 0, params string[] bag)
    {
        typeof(Settings).GetField("_data", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
        GameSession.PlayerName = "Prueba";
        Start();
        File.WriteAllText(Path.Combine(ProjectSettings.UserRoot, "partida_prueba.json"), JsonSerializer.Serialize(new
        {
            Level = level, Experience = Rules.ExperienceForLevel(level), Gold = gold, Potions = 2,
            Inventory = new InventoryData(new string[Inventory.SlotCount], bag),
        }));
        Run("press Entrar al juego", "press Jugar sin conexión", "press Jugar sin conexión");
        Frames(30);
        _log.Clear();
    }

    /// <summary>Un clic (izquierdo o derecho) sobre un control dibujado a mano, como un test de Godot: su gui_input al pulsar y al soltar.</summary>
    private void Click(Control control, bool right = false)
    {
        var at = control.GlobalPosition + Vector2.One;
        foreach (bool pressed in new[] { true, false })
        {
            var e = new InputEventMouseButton { Position = Vector2.One, GlobalPosition = at, Pressed = pressed, ButtonIndex = right ? MouseButton.Right : MouseButton.Left };
            control.EmitSignal("gui_input", e);
            control._GuiInput(e);
        }
        Frames(1);
    }

    private List<ItemSlot> BagSlots() => Window<BagPanel>().FindChildren("*", "", true, false).OfType<ItemSlot>().ToList();

    /// <summary>Escribe en la línea del chat y pulsa Enter.</summary>
    private void Say(string text) => Run("type " + text, "enter");

    /// <summary>Va a esa casilla con la orden sin conexión «/ir x y».</summary>
    private void Go(int x, int y)
    {
        Say($"/ir {x} {y}");
        Frames(2);
    }

    /// <summary>Dónde se ve una casilla en la ventana (coordenadas de la ventana, con la escala de la interfaz).</summary>
    private string At(Vector2I tile)
    {
        var view = Tree.CurrentScene.GetNode<SubViewportContainer>("View");
        var camera = view.GetNode<Camera3D>("SubViewport/Camera3D");
        var size = ((SubViewport)camera.GetViewport()).Size;
        var local = camera.UnprojectPosition(GameConfig.TileToWorld(tile));
        var at = (view.GlobalPosition + local / (Vector2)size * view.Size) * Tree.Root.ContentScaleFactor;
        return $"{at.X:0} {at.Y:0}";
    }

    /// <summary>Lo escrito en una pestaña del chat: 0 Local, 1 Registro, 2 NPCs, y las privadas.</summary>
    private string Chat(int tab) =>
        Tree.CurrentScene.GetNode<Node>("Hud").GetChildren().OfType<PanelContainer>().First().FindChildren("*", "", true, false).OfType<RichTextLabel>().ElementAt(tab).Content;

    private T Find<T>(Node under, Func<T, bool> match = null) where T : Node =>
        under.FindChildren("*", "", true, false).OfType<T>().Where(n => match?.Invoke(n) ?? true).FirstOrDefault();

    [Fact]
    public void TheBagEquipsWhatIsClickedAndTheCharacterPanelTakesItOff()
    {
        Play(2, 0, "rusty_blade", "plank_shield", "scale_armor");
        Run("key ctrl+b", "key ctrl+c");
        Assert.Contains("Mochila (3/20)", Screen());

        Click(BagSlots()[0]);
        Click(BagSlots()[0]); // the shield moved up to the first slot
        Click(BagSlots()[0]); // scale armour: level 8
        Assert.Equal("Necesitas nivel 8 para usarlo.", _log.Last());
        Assert.Equal(new[] { "scale_armor" }, Me.Inventory.Bag);
        Assert.Contains("Atq 10 · Def 8 · Arm 0", Screen());
        Assert.Contains("Mochila (1/20)", Screen());

        var panel = Window<InventoryPanel>();
        Click(panel.FindChildren("*", "", true, false).OfType<ItemSlot>().First(s => s.TooltipText.StartsWith("Espada oxidada")));
        Assert.Equal(new[] { "scale_armor", "rusty_blade" }, Me.Inventory.Bag);
        Assert.Contains("Atq 0 · Def 8 · Arm 0", Screen());
        Assert.Empty(Errors);
    }

    [Fact]
    public void TheCharacterPanelSetsTheFightModeChaseAndFold()
    {
        Play();
        Run("key ctrl+c", "press Ataque");
        Assert.Equal(FightMode.Offensive, Me.Sheet.FightMode);
        Run("press Perseguir");
        Assert.Contains("Button Button4 \"Quieto\"", Screen());
        var fold = Find<Button>(Window<InventoryPanel>(), b => b.Text == "–");
        fold.EmitSignal(BaseButton.SignalName.Pressed);
        Frames(1);
        Assert.DoesNotContain("Atq 0 · Def 0", Screen().Split("InventoryPanel")[1].Split("Panel")[0]);
        var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(ProjectSettings.UserRoot, "ajustes.json"))).RootElement;
        Assert.False(saved.GetProperty("ChaseOnAttack").GetBoolean());
        Assert.Contains("equipo_fijo", saved.GetProperty("Minimized").EnumerateArray().Select(e => e.GetString()));
        Click(Find<BackpackSlot>(Window<InventoryPanel>(), b => b.IsVisibleInTree()));
        Assert.True(Window<BagPanel>().Visible);
        Assert.Empty(Errors);
    }

    [Fact]
    public void TheSpellBookCastsAClickedSpellAndShowsTheLockedOnes()
    {
        Play();
        Run("key ctrl+p");
        Assert.Contains("Solo caballero", Screen());
        int mana = Me.Mana;
        Run("press Clic para lanzarlo (o escribe «fiat lux»)");
        Frames(5);
        Assert.Equal(mana - 15, Me.Mana);
        Assert.Empty(Errors);
    }

    [Fact]
    public void TheSkillsWindowShowsTheVocationAndTogglesWithF4()
    {
        Play();
        Run("key f4");
        Assert.Contains("Novato · elige vocación a nivel 8", Screen());
        Run("key f4");
        Assert.DoesNotContain("Novato", Screen());
        Run("key ctrl+k");
        Assert.Contains("Novato", Screen());
        Assert.Empty(Errors);
    }

    [Fact]
    public void TheQuestDialogAcceptsLirasQuestAndTheJournalFollowsIt()
    {
        Play();
        Assert.Contains("Lira, guía (aquí al lado): clic derecho", Screen());
        Run("rclick " + At(new Vector2I(140, 934)));
        Frames(30);
        Assert.Contains("Despertar", Screen());
        Run("press Aceptar");
        Frames(60);
        Assert.Contains("Nueva misión: Despertar.", _log);
        Assert.True(Me.Quests.Active.ContainsKey("despertar"));
        Assert.Contains("Habla con Orestes, sabio", Screen());
        Run("key ctrl+l");
        Assert.False(Window<QuestPanel>().Visible);
        Assert.Empty(Errors);
    }

    [Fact]
    public void TheHuntWindowIsLockedUntilLevelThreeThenTakesAndDropsAHunt()
    {
        Play(2);
        Run("key ctrl+j");
        Assert.Equal("La cacería se desbloquea a nivel 3.", _log.Last());
        Say("/nivel 3");
        Run("key ctrl+j");
        Assert.Contains("Elige una cacería:", Screen());
        Run("press Nuevas ofertas (gratis)");
        Assert.Contains("Nuevas ofertas (25 oro)", Screen());
        Run("press " + Find<Button>(Window<HuntPanel>(), b => b.Text.StartsWith("Nuevas ofertas (25 oro)")).Text);
        Assert.Equal("Cambiar las ofertas cuesta 25 de oro.", _log.Last());
        Run("press Aceptar");
        Assert.Contains("En curso", Screen());
        Run("press Abandonar");
        Assert.Equal("Has abandonado la cacería.", _log.Last());
        Assert.Contains("Elige una cacería:", Screen());
        Assert.Empty(Errors);
    }

    [Fact]
    public void ThePartyWindowSaysHowToFormOne()
    {
        Play();
        Run("key ctrl+g");
        Assert.Contains("No perteneces a ningún grupo.", Screen());
        Assert.Contains("Para formar uno, clic derecho sobre otro jugador", Screen());
        Run("key ctrl+g");
        Assert.DoesNotContain("No perteneces", Screen());
        Assert.Empty(Errors);
    }

    [Fact]
    public void EcoIsHiredForSixtyGoldAndObeysItsOrderButtons()
    {
        Play(2, 59);
        Run("key ctrl+y", "press Contratar a Eco · 60 de oro");
        Assert.Equal("Contratar a Eco cuesta 60 de oro.", _log.Last());
        Say("/oro 1");
        Run("press Contratar a Eco · 60 de oro");
        Frames(2);
        Assert.Equal(0, Me.Gold);
        Assert.Contains("Eco está contigo · le quedan 7:59", Screen());
        Assert.NotNull(Helper.Current);
        Run("press Sígueme");
        Frames(2);
        Assert.Contains("Eco, tu ayudante: Te sigo.", Chat(0));
        Assert.Empty(Errors);
    }

    [Fact]
    public void FriendsAreAddedByNameAndRemovedFromTheirMenu()
    {
        Play();
        Run("key ctrl+o", "type Añadir amigo (nombre + Enter)=Marta", "enter");
        Run("type Añadir amigo (nombre + Enter)=   ", "enter");
        Assert.Contains("○ Marta", Screen());
        Assert.Equal("Marta está ahora en tu lista de amigos.", _log.Single());
        var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(ProjectSettings.UserRoot, "ajustes.json"))).RootElement;
        Assert.Equal(new[] { "Marta" }, saved.GetProperty("Friends").EnumerateArray().Select(e => e.GetString()));
        Click(Find<Button>(Window<FriendsPanel>(), b => b.Text == "○ Marta"), right: true);
        Assert.Contains("Mensaje privado | Quitar de amigos", Screen());
        Run("press Quitar de amigos");
        Assert.Contains("Aún no tienes amigos en la lista.", Screen());
        Assert.Empty(Errors);
    }
}
