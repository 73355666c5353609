/*
 * Partial of the HUD layer holding the shared state for world overlays: timed speech bubbles,
 * floating numbers, private chat logs and centred messages, plus the colours used to draw them.
 * DropCatcher covers the whole screen to take items dragged from the bag, turn the drop point into
 * a map tile and hand slot and tile to GroundView. It also passes mouse-wheel events on to the
 * camera's viewport. Overlay repaints every marker, label and bar in one _Draw pass, in a fixed
 * order.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace JuegoMmo;

public partial class Hud : CanvasLayer
{
    [Export] public NodePath ViewPath = "../View";
    [Export] public NodePath CameraPath = "../View/SubViewport/Camera3D";

    private long _lastExp = -1;

    /// <summary>
    /// Each bubble keeps the time it expires at, so speech is timed per entry rather than per
    /// creature.
    /// </summary>
    private readonly List<(Creature Who, string Text, double Expires)> _speech = new();
    private readonly List<(Vector3 at, string text, Color color, double born)> _floating = new();
    private readonly List<(string Name, RichTextLabel Log)> _privates = new();
    private readonly List<(string Text, Color Color, double At)> _center = new();

    private static readonly Color PlayerSpeech = new(1f, 1f, 0f);
    private static readonly Color NpcSpeech = new(0.37f, 0.85f, 1f);
    private static readonly Color MonsterSpeech = new(1f, 0.55f, 0.1f);
    private static readonly Color DamageColor = new(0.95f, 0.15f, 0.1f);
    private static readonly Color HealColor = new(0.3f, 1f, 0.4f);
    private static readonly string[] TabNames = { "Local", "Registro", "NPCs" };
    private static readonly Color KeywordColor = new(0.25f, 0.5f, 1f);
    /// <summary>
    /// Static, so its contents are shared by every Hud instance and outlive any single one.
    /// </summary>
    private static readonly HashSet<string> Told = new();
    private static string _levelUpTitle = "";
    private static string _levelUpLine = "";

    /// <summary>Botón plano de la barra, con su ayuda, añadido a la fila.</summary>
    private static Button AddFlatButton(string text, string tip, Action onPress, Node row)
    {
        var button = new Button
        {
            Text = text,
            Flat = true,
            FocusMode = Control.FocusModeEnum.None,
            TooltipText = tip,
        };
        button.AddThemeFontSizeOverride("font_size", 12);
        button.Pressed += onPress;
        row.AddChild(button);
        return button;
    }

    /// <summary>Recibe los objetos que se sueltan desde la bolsa sobre el mapa.</summary>
    private partial class DropCatcher : Control
    {
        public Hud Hud = null!;

        public override void _Ready()
        {
            SetAnchorsPreset(LayoutPreset.FullRect);
            // Pass lets this full-screen control receive drops and wheel events while letting
            // events go on to its parent.
            MouseFilter = MouseFilterEnum.Pass;
        }

        public override bool _CanDropData(Vector2 atPosition, Variant data)
        {
            // Only drag data that starts with "bag:" is accepted, so other drags are refused over
            // the map.
            return data.AsString().StartsWith("bag:");
        }

        /// <summary>La rueda no suelta nada: sigue a la vista del mundo, donde la cámara acerca y aleja.</summary>
        public override void _GuiInput(InputEvent e)
        {
            if (e is InputEventMouseButton { ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown })
                Hud._camera.GetViewport().PushInput(e, true);
        }

        public override void _DropData(Vector2 atPosition, Variant data)
        {
            // Substring(4) skips the "bag:" prefix, so "bag:7" gives slot 7. Text that is not a
            // number ends the drop silently.
            if (!int.TryParse(data.AsString().Substring(4), out int slot)) return;
            // atPosition is local; the canvas transform turns it into a screen point. ScreenToTile
            // returns null when the point maps to no tile.
            Vector2I? tile = Hud.ScreenToTile(GetGlobalTransformWithCanvas() * atPosition);
            if (tile is Vector2I at)
                GroundView.Instance?.Drop(slot, at);
        }
    }

    /// <summary>
    /// La capa de arriba: las marcas de cada personaje y las burbujas de lo
    /// que dicen, en sus posiciones de mundo.
    /// </summary>
    private partial class Overlay : Control
    {
        public Hud Hud = null!;
        public override void _Draw()
        {
            Font font = ThemeDB.FallbackFont;
            DrawHover();
            DrawTargetSquare();
            DrawWalkGoal();
            DrawArcs();
            DrawPartyMarks(font);
            DrawCreatureLabels(font);
            DrawSpeech(font);
            DrawFloating(font);
            DrawLevelUp(font);
            DrawStatus(font);
            if (Hud.ShowMinimap) DrawMinimap(font);
            DrawSideBars(font);
        }

        private Godot.ImageTexture? _minimapTex;
        private Rect2 _miniRect;
        private Godot.Vector2I _miniSrc;
        private float _miniPx;
    }
}
