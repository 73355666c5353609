/*
 * Builds a hidden outfit panel holding an OutfitPicker seeded from the saved outfit and a row of
 * body buttons. Each colour change goes to the node in the "player" group, if it is a Player, and
 * is also written to settings and saved. Body buttons call SetBody on that player and then
 * RefreshBody, which disables bodies unavailable for the saved gender and marks the current one.
 * The same refresh runs whenever the window becomes visible.
 */
using Godot;
using System.Collections.Generic;
using Elderfalls.Shared;

namespace JuegoMmo;

// Ventana del atuendo: elige parte y color, y el cuerpo del propio jugador.
public partial class OutfitWindow : PanelContainer
{
    /// <summary>
    /// Looked up on each call, so every handler sees whatever node is in the group at that moment;
    /// null when there is none or it is not a Player.
    /// </summary>
    private static Player CurrentPlayer(Node from) =>
        from.GetTree().GetFirstNodeInGroup("player") as Player;

    public override void _Ready()
    {
        AddThemeStyleboxOverride("panel", Hud.Panel(0.55f));
        // Stop keeps clicks on the panel from passing through to controls underneath.
        MouseFilter = MouseFilterEnum.Stop;
        Visible = false;

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 6);
        AddChild(root);

        var content = new VBoxContainer();
        content.AddThemeConstantOverride("separation", 6);
        root.AddChild(WindowChrome.Header("atuendo", "Atuendo", content, () => Visible = false, "Cerrar"));
        root.AddChild(content);

        var hint = new Label { Text = "Elige la parte y luego su color.", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        hint.AddThemeFontSizeOverride("font_size", 11);
        hint.AddThemeColorOverride("font_color", new Color(0.7f, 0.7f, 0.7f, 1f));
        content.AddChild(hint);

        // Empieza con lo que ya lleva puesto.
        int[] parts = Look.Unpack(Look.IsValid(Settings.Current.Outfit) ? Settings.Current.Outfit : Look.Default);
        var picker = new OutfitPicker(Look.Pack(parts[0], parts[1], parts[2], parts[3]));
        picker.Changed += value =>
        {
            Player player = CurrentPlayer(this);
            if (player != null)
            {
                player.Sheet.Outfit = value;
                player.ApplyOutfit(value);
            }
            // Saved even when no player exists, so the choice persists.
            Settings.Current.Outfit = value;
            Settings.Save();
        };
        content.AddChild(picker);

        // Cuerpos: los que aún no están disponibles para el género se deshabilitan.
        var body = new HBoxContainer();
        body.AddThemeConstantOverride("separation", 4);
        content.AddChild(body);
        var buttons = new List<Button>();
        for (int i = 0; i < CharacterSheet.Bodies.Length; i++)
        {
            int index = i;
            var btn = new Button { Text = CharacterSheet.Bodies[i], ToggleMode = true, FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(92, 30) };
            btn.AddThemeFontSizeOverride("font_size", 13);
            // Refreshing afterwards resets the toggle states, so a click on an unavailable or
            // rejected body does not stay pressed.
            btn.Pressed += () => { CurrentPlayer(this)?.SetBody(index); RefreshBody(); };
            buttons.Add(btn);
            body.AddChild(btn);
        }
        void RefreshBody()
        {
            int gender = Settings.Current.Gender;
            for (int i = 0; i < buttons.Count; i++)
            {
                buttons[i].Disabled = !PlayerLooks.Available(gender, i);
                buttons[i].TooltipText = buttons[i].Disabled ? "Próximamente" : "";
                // Prefers the live player's body, falling back to the saved body;
                // SetPressedNoSignal avoids firing Pressed again.
                buttons[i].SetPressedNoSignal(i == (CurrentPlayer(this)?.Sheet.Body ?? Settings.Current.Body));
            }
        }
        // Gender or body may change while the window is hidden, so the buttons are recomputed each
        // time it is shown.
        VisibilityChanged += () => { if (Visible) RefreshBody(); };
    }
}
