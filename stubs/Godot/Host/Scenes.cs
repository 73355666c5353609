using System;
using System.Collections.Generic;
using JuegoMmo;
using JuegoMmo.Editor;

namespace Godot.Host;

/// <summary>
/// The game's three scenes, built in code node for node as their .tscn files would hold them: names, order,
/// classes, exported values, and every node but the root owned by the root.
/// </summary>
public static class Scenes
{
    public const string MenuPath = "res://scenes/Menu.tscn";
    public const string MainPath = "res://scenes/Main.tscn";
    public const string EditorPath = "res://scenes/Editor.tscn";

    private static readonly Dictionary<string, Func<Node>> Builders = new()
    {
        [MenuPath] = Menu,
        [MainPath] = Main,
        [EditorPath] = Editor,
    };

    /// <summary>Makes the scenes known to the engine: ChangeSceneToFile/ReloadCurrentScene and GD.Load/ResourceLoader.Exists.</summary>
    public static void Register()
    {
        SceneTree.SceneFactory = path => Builders.TryGetValue(path, out var build) ? build() : null;
        foreach (var (path, build) in Builders) ResourceLoader.AddScene(path, build);
    }

    /// <summary>Menu.tscn: the root Menu, which builds everything else in its _Ready.</summary>
    public static Node Menu() => new Menu { Name = "Menu" };

    /// <summary>Main.tscn: View/SubViewport with World, Player and the camera rig, then Hud and GraphicsSettings.</summary>
    public static Node Main()
    {
        var root = new Node { Name = "Main" };
        var viewport = View(root);
        Add(root, viewport, new World { Name = "World", EditorMode = false });
        Add(root, viewport, new Player { Name = "Player", WorldPath = "../World" });
        Add(root, viewport, new CameraRig { Name = "Camera3D", TargetPath = "../Player", Offset = new Vector3(0f, 15f, 6.5f), FollowSpeed = 8f });
        Add(root, root, new Hud { Name = "Hud", ViewPath = "../View", CameraPath = "../View/SubViewport/Camera3D" });
        Add(root, root, new GraphicsSettings { Name = "GraphicsSettings", ViewPath = "../View" });
        return root;
    }

    /// <summary>Editor.tscn: View/SubViewport with the editor's World, EditorCamera and ReferenceOverlay, then MapEditor.</summary>
    public static Node Editor()
    {
        var root = new Node { Name = "Editor" };
        var viewport = View(root);
        Add(root, viewport, new World { Name = "World", EditorMode = true });
        Add(root, viewport, new EditorCamera { Name = "EditorCamera" });
        Add(root, viewport, new ReferenceOverlay { Name = "ReferenceOverlay" });
        var editor = new MapEditor
        {
            Name = "MapEditor",
            WorldPath = "../View/SubViewport/World",
            CameraPath = "../View/SubViewport/EditorCamera",
            OverlayPath = "../View/SubViewport/ReferenceOverlay",
        };
        editor.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        Add(root, root, editor);
        return root;
    }

    // The stretched, full-window SubViewportContainer "View" and its "SubViewport".
    private static SubViewport View(Node root)
    {
        var view = new SubViewportContainer { Name = "View", Stretch = true };
        view.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        Add(root, root, view);
        var viewport = new SubViewport { Name = "SubViewport" };
        Add(root, view, viewport);
        return viewport;
    }

    private static void Add(Node root, Node parent, Node node)
    {
        parent.AddChild(node);
        node.Owner = root;
    }
}
