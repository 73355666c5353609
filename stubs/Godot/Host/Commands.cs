using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using JuegoMmo;

namespace Godot.Host;

/// <summary>
/// The stand-in for the mouse, the keyboard and the screen: one command per line, applied between frames.
/// <c>press TEXT</c> (a button, an item of the menu shown on top, a tab, an item of an option button), <c>type [FIELD=]TEXT</c>, <c>enter</c>, <c>key NAME</c>, <c>click X Y</c>, <c>rclick X Y</c>,
/// <c>wait SECONDS</c>, <c>screen</c>, <c>quit</c>.
/// </summary>
public static class Commands
{
    /// <summary>Applies one command; returns how many seconds to wait before the next one.</summary>
    public static double Run(SceneTree tree, string line, TextWriter output)
    {
        double wait = 0;
        Runtime.OnMainThread(() => wait = Apply(tree, line.Trim(), output)); // a handler that awaits resumes in the frames
        return wait;
    }

    private static double Apply(SceneTree tree, string line, TextWriter output)
    {
        int space = line.IndexOf(' ');
        string verb = space < 0 ? line : line[..space], rest = space < 0 ? "" : line[(space + 1)..].Trim();
        switch (verb)
        {
            case "": break;
            case "press": Press(tree, rest, output); break;
            case "type": Type(tree, rest, output); break;
            case "enter": PressKey(Key.Enter, false); break;
            case "key": PressKey(rest, output); break;
            case "click" or "rclick" when Point(rest) is { } at: Click(at, verb == "click" ? MouseButton.Left : MouseButton.Right); break;
            case "wait" when double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds): return seconds;
            case "screen": output.Write(Screen(tree)); break;
            case "quit": tree.Quit(); break;
            default: output.WriteLine($"? {line}  (press TEXT, type [FIELD=]TEXT, enter, key NAME, click X Y, rclick X Y, wait SECONDS, screen, quit)"); break;
        }
        return 0;
    }

    /// <summary>The visible controls as an indented tree: class, name, and their text (or what they draw) or placeholder; then the player's tile.</summary>
    public static string Screen(SceneTree tree)
    {
        var text = new StringBuilder();
        Describe(tree.Root, 0, text);
        if (tree.GetFirstNodeInGroup("player") is Player player)
            text.AppendLine($"Jugador en la casilla ({player.Tile.X}, {player.Tile.Y}), planta {player.Floor}");
        return text.ToString();
    }

    private static void Describe(Node node, int depth, StringBuilder text)
    {
        if (!Shown(node)) return;
        if (node is Control or CanvasLayer or Window)
        {
            text.Append(' ', depth * 2).Append(node.GetType().Name).Append(' ').Append(node.Name);
            if (Text(node) is { Length: > 0 } label) text.Append(" \"").Append(label).Append('"');
            if (node is LineEdit { PlaceholderText.Length: > 0 } edit) text.Append(" [").Append(edit.PlaceholderText).Append(']');
            if (node is BaseButton { Disabled: true }) text.Append(" (desactivado)");
            text.AppendLine();
            depth++;
        }
        foreach (var child in node.Children.ToArray()) Describe(child, depth, text);
    }

    // Shown on the screen: visible, and not inside a viewport other than a window (a view's 3-D, an icon studio).
    private static bool Shown(Node node) => node switch
    {
        Window window => window.WindowVisible,
        Viewport => false,
        CanvasItem item => item.IsVisibleInTree(),
        CanvasLayer layer => layer.Visible,
        _ => true,
    };

    private static string Text(Node node)
    {
        string text = node switch
        {
            Button button => button.Text.Length > 0 ? button.Text : button.TooltipText,
            Label label => label.Text,
            LineEdit edit => edit.Secret ? new string('*', edit.Text.Length) : edit.Text,
            RichTextLabel rich => Regex.Replace(rich.Content, @"\[/?[a-z_]+(=[^\]]*)?\]", ""), // without its BBCode tags
            TabBar bar => string.Join(" | ", bar.Titles.Select((t, i) => i == bar.CurrentTab ? $"[{t}]" : t)),
            PopupMenu menu => string.Join(" | ", menu.Items.Where(i => !i.Separator).Select(i => i.Disabled ? i.Text + " (desactivado)" : i.Text).Prepend(menu.Title).Where(t => t != "")),
            Window window => window.Title,
            _ => "",
        };
        text = text.Trim().Replace("\n", " / ");
        if (text.Length > 160) return text[..160] + "…";
        return text.Length == 0 && node is CanvasItem item ? string.Join(" · ", item.DrawnText) : text; // else the texts it draws itself, all
    }

    // ---- press: the item of the menu on top, or the visible button with that text (or tooltip), the one on top if several, or a tab, or an item of an option button ----

    private static void Press(SceneTree tree, string label, TextWriter output)
    {
        if (tree.Root.TopPopup() is PopupMenu menu && menu.Items.ToList().FindIndex(i => string.Equals(i.Text, label, StringComparison.OrdinalIgnoreCase)) is int item and >= 0)
        {
            if (menu.Items[item].Disabled) output.WriteLine($"«{label}» está desactivado.");
            else menu.ActivateItem(item);
            return;
        }
        var buttons = Visible<BaseButton>(tree.Root);
        var top = tree.Root.TopPopup();
        var matching = buttons.Where(b => string.Equals((b as Button)?.Text.Trim(), label, StringComparison.OrdinalIgnoreCase) || b.TooltipText == label);
        var button = matching.LastOrDefault(b => top != null && b.GetViewport() == top) ?? matching.LastOrDefault();
        var tabs = Visible<TabBar>(tree.Root).LastOrDefault(t => t.Titles.Any(title => Tab(title, label)));
        if (button == null && tabs != null) // a tab of a tab bar
        {
            tabs.CurrentTab = tabs.Titles.ToList().FindIndex(title => Tab(title, label));
            return;
        }
        if (button == null && Item(tree.Root, label) is { } pick) { pick(); return; }
        if (button == null) { output.WriteLine($"No hay ningún botón visible «{label}»."); return; }
        if (button.Disabled) { output.WriteLine($"El botón «{label}» está desactivado."); return; }
        var root = tree.Root;
        var centre = button.GlobalPosition + button.Size / 2;
        if (button.Size.X > 0 && button.Size.Y > 0 && button.GetViewport() == root && root.ControlAt(centre) == button)
            Click(centre * root.ContentScaleFactor, MouseButton.Left);
        else button.Activate();
    }

    // An item of a shown menu, drop-down or item list, by its text (or its tooltip's first line): picked as a click picks it.
    private static Action Item(Node node, string label)
    {
        if (!Shown(node)) return null;
        bool Is(string text) => string.Equals(text.Split('\n')[0].Trim(), label, StringComparison.OrdinalIgnoreCase);
        int i = node switch
        {
            PopupMenu menu => menu.Items.ToList().FindIndex(m => !m.Separator && Is(m.Text)),
            OptionButton option => Enumerable.Range(0, option.ItemCount).FirstOrDefault(k => Is(option.GetItemText(k)), -1),
            ItemList list => list.Items.ToList().FindIndex(m => Is(m.Text) || Is(m.Tooltip)),
            _ => -1,
        };
        if (i >= 0 && node is Control { FocusMode: not Control.FocusModeEnum.None } control) control.GrabFocus(); // a click takes the keyboard
        if (i >= 0) return node switch { PopupMenu m => () => m.ActivateItem(i), OptionButton o => () => o.SelectByUser(i), _ => () => ((ItemList)node).SelectByUser(i) };
        foreach (var child in node.Children.ToArray()) if (Item(child, label) is { } pick) return pick;
        return null;
    }

    // A tab's title, or the same with the mark of something new (" •").
    private static bool Tab(string title, string label) => string.Equals(title.TrimEnd(' ', '•'), label, StringComparison.OrdinalIgnoreCase);

    // The visible controls of a class, in tree order.
    private static List<T> Visible<T>(Node node, List<T> found = null) where T : Control
    {
        found ??= new();
        if (!Shown(node)) return found;
        if (node is T control) found.Add(control);
        foreach (var child in node.Children.ToArray()) Visible(child, found);
        return found;
    }

    // ---- keyboard ----

    private static void Type(SceneTree tree, string text, TextWriter output)
    {
        int equals = text.IndexOf('=');
        var edits = Visible<LineEdit>(tree.Root);
        var named = equals > 0 ? edits.LastOrDefault(e => e.PlaceholderText == text[..equals]) : null;
        if (named != null)
        {
            named.GrabFocus();
            text = text[(equals + 1)..];
        }
        else if (!edits.Any(e => e.HasFocus()))
        {
            output.WriteLine("Ningún campo de texto tiene el teclado.");
            return;
        }
        foreach (char c in text)
        {
            var code = (Key)char.ToUpperInvariant(c);
            Input.ParseInputEvent(new InputEventKey { Keycode = code, PhysicalKeycode = code, Unicode = c, Pressed = true });
            Input.ParseInputEvent(new InputEventKey { Keycode = code, PhysicalKeycode = code, Unicode = c });
        }
    }

    /// <summary>A key as the game's --keys= names it ("m", "f1", "escape", "ctrl+b"): pressed, then released.</summary>
    private static void PressKey(string name, TextWriter output)
    {
        var parts = name.ToLowerInvariant().Split('+');
        var code = OS.FindKeycodeFromString(parts[^1]);
        if (code == Key.None) { output.WriteLine($"No conozco la tecla «{name}»."); return; }
        PressKey(code, parts.Contains("ctrl"));
    }

    // Ctrl is held as a key too; both are let go a frame later, as a finger holds a key for at least one frame.
    private static void PressKey(Key code, bool ctrl)
    {
        if (ctrl) Input.ParseInputEvent(new InputEventKey { Keycode = Key.Ctrl, PhysicalKeycode = Key.Ctrl, Pressed = true, CtrlPressed = true });
        Input.ParseInputEvent(new InputEventKey { Keycode = code, PhysicalKeycode = code, Pressed = true, CtrlPressed = ctrl });
        Callable.From(() =>
        {
            Input.ParseInputEvent(new InputEventKey { Keycode = code, PhysicalKeycode = code, CtrlPressed = ctrl });
            if (ctrl) Input.ParseInputEvent(new InputEventKey { Keycode = Key.Ctrl, PhysicalKeycode = Key.Ctrl });
        }).CallDeferred();
    }

    // ---- mouse: a move to the point, then the button down and up there (window coordinates) ----

    private static Vector2? Point(string text) =>
        text.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var x, var y]
        && float.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out float px)
        && float.TryParse(y, NumberStyles.Float, CultureInfo.InvariantCulture, out float py) ? new Vector2(px, py) : null;

    private static void Click(Vector2 at, MouseButton button)
    {
        Input.ParseInputEvent(new InputEventMouseMotion { Position = at, GlobalPosition = at });
        Input.ParseInputEvent(new InputEventMouseButton { Position = at, GlobalPosition = at, ButtonIndex = button, Pressed = true });
        Input.ParseInputEvent(new InputEventMouseButton { Position = at, GlobalPosition = at, ButtonIndex = button });
    }
}
