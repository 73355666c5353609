/*
 * Runs the Godot host end to end. Start launches it with optional command-line arguments, Frames
 * advances the main loop, and Run replays input commands such as pressing a button by label,
 * typing into a named field, clicking and key presses. The tests cover the path from the menu into
 * offline play, the map editor opening on the official map, and a screenshot run that quits by
 * itself. Each test ends by asserting that no errors were recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elderfalls.Shared.Map;
using Godot;
using Godot.Host;
using JuegoMmo;

namespace Elderfalls.Tests;

/// <summary>El arranque: las escenas como las monta el anfitrión y los fotogramas del bucle.</summary>
[Collection("GameData")]
public sealed class StartTests : GameTest
{
    [Fact]
    public void TheMenuShowsItsFiveButtonsAndPlaysOffline()
    {
        Start();
        // The truncated save is written before the first frame, so the game meets it on loading.
        string save = Path.Combine(ProjectSettings.UserRoot, "partida_tomillo.json");
        File.WriteAllText(save, "{\"Level\":7,\"Gold\":"); // a save cut short
        Frames(1);
        // Only buttons visible in the tree count, in scene order, so hidden buttons do not change
        // the expected five.
        var buttons = Tree.CurrentScene.FindChildren("*", "Button", true, false).Cast<Button>().Where(b => b.IsVisibleInTree());
        Assert.Equal(new[] { "Entrar al juego", "Crear cuenta", "Opciones", "Información", "Salir" }, buttons.Select(b => b.Text));

        // "Jugar sin conexión" is pressed before and after naming the character; 30 frames give
        // the main scene time to load.
        Run("press Entrar al juego", "press Jugar sin conexión", "type Nombre del personaje=Tomillo", "press Jugar sin conexión");
        Frames(30);

        Assert.Equal(Scenes.MainPath, Tree.CurrentScenePath);
        var scene = Tree.CurrentScene;
        var world = scene.GetNode<World>("View/SubViewport/World");
        var player = scene.GetNode<Player>("View/SubViewport/Player");
        Assert.Equal("Tomillo", player.DisplayName);
        // A new character starts on the map's start tile.
        Assert.Equal(new Vector2I(world.Map.StartX, world.Map.StartY), player.Tile);
        // Collects the type names of every node under Hud; Subset requires these panels without
        // forbidding others.
        var built = new HashSet<string>(scene.GetNode<Node>("Hud").FindChildren("*", "", true, false).Select(n => n.GetType().Name));
        Assert.Subset(built, new HashSet<string> { "InventoryPanel", "BagPanel", "SkillsPanel", "QuestPanel", "SpellsPanel", "FriendsPanel",
            "PartyPanel", "HuntPanel", "BankWindow", "OutfitWindow", "CompendiumWindow", "HelperPanel", "MapWindow", "SettingsPanel" });

        Run("click 640 220"); // above the player, in the middle of the window (below the tutorial guide): a walk straight north
        // Same X and a smaller Y means a walk north, since y grows southward.
        Assert.Equal(player.Tile.X, player.WalkGoal?.X);
        Assert.True(player.WalkGoal?.Y < player.Tile.Y);
        Run("key ctrl+comma", "press Salir del juego");
        Assert.Equal("{\"Level\":7,\"Gold\":", File.ReadAllText(save)); // what could not be read is not written over
        Assert.Empty(Errors);
    }

    [Fact]
    public void TheEditorOpensOnTheOfficialMap()
    {
        Start("--editor");
        Frames(3);

        Assert.Equal(Scenes.EditorPath, Tree.CurrentScenePath);
        var world = Tree.CurrentScene.GetNode<World>("View/SubViewport/World");
        Assert.True(world.EditorMode);
        // The editor's file selector must preselect this path, and the loaded world must match a
        // fresh load of that file in size.
        string official = World.OfficialMapPath; // data/maps/world.json, found upwards from res://
        Assert.EndsWith(Path.Combine("data", "maps", "world.json"), official);
        var files = Tree.CurrentScene.GetNode<Node>("MapEditor").FindChildren("*", "OptionButton", true, false).Cast<OptionButton>().First();
        Assert.Equal(official, files.GetItemMetadata(files.Selected).AsString());
        var map = WorldMap.LoadOrCreate(official);
        Assert.Equal((map.Width, map.Height), (world.Map.Width, world.Map.Height));
        Assert.Empty(Errors);
    }

    [Fact]
    public void AShotsRunWritesItsPicturesAndQuits()
    {
        // 120 frames give the run time to take both shots, write them to user/shots named after
        // each value, and quit with exit code 0.
        Start("--shots=0.2,0.4");
        Frames(120);

        Assert.True(Tree.QuitRequested);
        Assert.Equal(0, Tree.ExitCode);
        foreach (var name in new[] { "shot_0.2.png", "shot_0.4.png" })
            Assert.True(File.Exists(Path.Combine(ProjectSettings.UserRoot, "shots", name)), name);
        Assert.Empty(Errors);
    }
}
