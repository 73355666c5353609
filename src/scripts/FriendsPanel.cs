/*
 * Shows the friend names stored in Settings.Current.Friends as rows, with online friends first,
 * and lets the player add or remove names. The static Add method stores and saves a name, then
 * uses the static Instance to rebuild the list and ask the server. While the panel is visible,
 * _Process sends a FriendsQuery every 5 seconds. SetOnline replaces the lowercase online set and
 * rebuilds the list. Right-clicking a row opens a menu that either raises OpenPrivate or removes
 * that friend.
 */
using System;
using System.Linq;
using Godot;
using Elderfalls.Shared;
using JuegoMmo.Net;

namespace JuegoMmo;

/// <summary>Panel de amigos: lista con conectado/desconectado y opciones
/// (mensaje privado, quitar). Añadir por nombre.</summary>
public partial class FriendsPanel : PanelContainer
{
    public static FriendsPanel Instance { get; private set; }
    public static event Action<string> OpenPrivate;
    private VBoxContainer _list;
    private LineEdit _add;

    /// <summary>
    /// Instance is set on entering the tree so that the static Add can reach the live panel; while
    /// it is null, Add only stores and saves the name.
    /// </summary>
    public override void _EnterTree() => Instance = this;
    public override void _Ready()
    {
        Visible = false;
        AddThemeStyleboxOverride("panel", Hud.Panel(0.55f));
        MouseFilter = MouseFilterEnum.Stop;
        var content = new VBoxContainer();
        AddChild(content);
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 3);
        content.AddChild(WindowChrome.Header("amigos", "Amigos",
            box, () => Visible = false, "Cerrar"));
        content.AddChild(box);
        _list = new VBoxContainer();
        box.AddChild(_list);
        _add = new LineEdit { PlaceholderText = "Añadir amigo (nombre + Enter)", MaxLength = 30 };
        _add.AddThemeFontSizeOverride("font_size", 11);
        // The field is cleared after every submit, even when Add rejects an empty or duplicate
        // name.
        _add.TextSubmitted += name => { Add(name); _add.Clear(); };
        box.AddChild(_add);
        Rebuild();
    }

    public static void Add(string name)
    {
        name = name.Trim();
        // The duplicate check ignores case, so "Ana" is rejected when "ana" is already stored; the
        // trimmed text is what gets stored.
        if (name.Length == 0
            || Settings.Current.Friends.Any(f => f.Equals(name, StringComparison.OrdinalIgnoreCase)))
            return;
        Settings.Current.Friends.Add(name);
        Settings.Save();
        GameLog.Post(name + " está ahora en tu lista de amigos.", GameLog.Info);
        Instance?.Rebuild();
        Instance?.Ask();
    }

    private System.Collections.Generic.HashSet<string> _online = [];

    public void SetOnline(System.Collections.Generic.IEnumerable<string> names)
    {
        // Names are lowercased here, and Rebuild lowercases each friend too, so matching works
        // whatever case the server sends.
        _online = new System.Collections.Generic.HashSet<string>(
            names.Select(n => n.ToLowerInvariant()));
        Rebuild();
    }

    private void Ask() => NetClient.Instance?.Send(
        new FriendsQuery(Settings.Current.Friends.ToArray()));
    private double _ask;
    public override void _Process(double delta)
    {
        // _ask counts down only while the panel is visible and starts at 0, so the first visible
        // frame asks at once and later frames ask every 5 seconds.
        if (!Visible || (_ask -= delta) > 0) return;
        _ask = 5;
        Ask();
    }

    private void Rebuild()
    {
        // QueueFree removes the old rows at the end of the frame, so until then they sit beside
        // the new ones.
        foreach (Node c in _list.GetChildren()) c.QueueFree();
        if (Settings.Current.Friends.Count == 0)
        {
            var empty = new Label { Text = "Aún no tienes amigos en la lista.",
                Modulate = new Color(1, 1, 1, 0.5f) };
            empty.AddThemeFontSizeOverride("font_size", 11);
            _list.AddChild(empty);
        }
        bool connected = NetClient.Instance != null;
        // Online friends sort first because true orders above false, then names go alphabetically;
        // for example, online "Zed" comes before offline "Ana".
        foreach (var friend in Settings.Current.Friends.OrderByDescending(f =>
                     _online.Contains(f.ToLowerInvariant()))
                         .ThenBy(f => f))
        {
            bool online = _online.Contains(friend.ToLowerInvariant());
            var row = new Button
            {
                Text = (online ? "● " : "○ ") + friend,
                Flat = true, FocusMode = FocusModeEnum.None, Alignment = HorizontalAlignment.Left,
                TooltipText = connected ? (online
                    ? "Conectado · clic derecho: opciones" : "Desconectado · clic derecho: opciones")
                    : "Sin conexión al servidor"
            };
            row.AddThemeFontSizeOverride("font_size", 12);
            row.AddThemeColorOverride("font_color",
                online ? new Color(0.45f, 1f, 0.5f) : new Color(0.7f, 0.7f, 0.7f));
            row.GuiInput += e =>
            {
                if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Right })
                    return;
                var menu = new PopupMenu();
                menu.AddItem("Mensaje privado", 0);
                menu.AddItem("Quitar de amigos", 1);
                menu.IdPressed += id =>
                {
                    // The menu acts on friend, the name captured for this row, not on the current
                    // selection.
                    if (id == 0) OpenPrivate?.Invoke(friend);
                    else
                    {
                        // The removal uses the exact stored string taken from the list, so letter
                        // case always matches.
                        Settings.Current.Friends.Remove(friend);
                        Settings.Save();
                        Rebuild();
                    }
                };
                // Freeing the menu when it hides stops popups from piling up as children after
                // repeated right-clicks.
                menu.PopupHide += menu.QueueFree;
                AddChild(menu);
                menu.Popup(new Rect2I((Vector2I)GetGlobalMousePosition(), Vector2I.Zero));
            };
            _list.AddChild(row);
        }
    }
}
