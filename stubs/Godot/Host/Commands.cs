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
/// <c>press TEXT</c>, <c>rpress TEXT</c> (a control by its text or tooltip, an item of the menu shown on top, a tab, an item of an
/// option button or list, a link of a rich text), <c>type [FIELD=]TEXT</c>, <c>enter</c>, <c>key NAME</c>, <c>hold NAME</c>,
/// <c>release NAME</c>, <c>click X Y</c>, <c>rclick X Y</c>, <c>dclick X Y</c>, <c>drag X1 Y1 X2 Y2</c>, <c>mdrag X1 Y1 X2 Y2</c>,
/// <c>wheel up|down X Y</c> (the mouse commands after <c>shift+</c>, <c>alt+</c>, <c>ctrl+</c> if held), <c>wait SECONDS</c>,
/// <c>screen</c>, <c>quit</c>.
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
        var held = Modifiers(verb.Split('+')[..^1]);
        if (held != null) verb = verb.Split('+')[^1];
        var points = Numbers(rest);
        switch (verb)
        {
            case "": break;
            case "press" or "rpress" when held is []: Press(tree, rest, verb == "press" ? MouseButton.Left : MouseButton.Right, output); break;
            case "type" when held is []: Type(tree, rest, output); break;
            case "enter" when held is []: PressKey(tree, Key.Enter, []); break;
            case "key" or "hold" or "release" when held is []: KeyCommand(tree, verb, rest, output); break;
            case "click" or "rclick" or "dclick" when held != null && points is [var x, var y]:
                Click(tree, new Vector2(x, y), verb == "rclick" ? MouseButton.Right : MouseButton.Left, held, verb == "dclick");
                break;
            case "drag" or "mdrag" when held != null && points is [var x1, var y1, var x2, var y2]:
                return Drag(tree, new Vector2(x1, y1), new Vector2(x2, y2), verb == "drag" ? MouseButton.Left : MouseButton.Middle, held);
            case "wheel" when held != null && rest.Split(' ', 2) is [var way and ("up" or "down"), var at] && Numbers(at) is [var x, var y]:
                Click(tree, new Vector2(x, y), way == "up" ? MouseButton.WheelUp : MouseButton.WheelDown, held); // a notch: pressed and released at once
                break;
            case "wait" when held is [] && double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds): return seconds;
            case "screen" when held is []: output.Write(Screen(tree)); break;
            case "quit" when held is []: tree.Quit(); break;
            default:
                output.WriteLine($"? {line}  (press TEXT, rpress TEXT, type [FIELD=]TEXT, enter, key NAME, hold NAME, release NAME, "
                                 + "[shift+|alt+|ctrl+]click X Y, rclick X Y, dclick X Y, drag X1 Y1 X2 Y2, mdrag X1 Y1 X2 Y2, wheel up|down X Y, "
                                 + "wait SECONDS, screen, quit)");
                break;
        }
        return 0;
    }

    /// <summary>The visible controls as an indented tree: class, name, and their text (or what they draw) or placeholder; then the
    /// player's tile, and whose voice is playing.</summary>
    public static string Screen(SceneTree tree)
    {
        var text = new StringBuilder();
        Describe(tree.Root, 0, text);
        if (tree.GetFirstNodeInGroup("player") is Player player)
            text.AppendLine($"Jugador en la casilla ({player.Tile.X}, {player.Tile.Y}), planta {player.Floor}");
        foreach (var voice in tree.Root.FindChildren("*", "AudioStreamPlayer3D", true, false).Cast<AudioStreamPlayer3D>())
            if (voice.Playing && voice.Bus?.ToString() == "Voz") // a voice heard: what another player (or --voiceloop) says
                text.AppendLine("Voz: " + (voice.GetParent() is Creature who ? who.DisplayName : voice.GetParent().Name));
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
        return text.Length == 0 && node is CanvasItem item ? string.Join(" · ", item.DrawnText) : text; // else the texts it draws itself, all
    }

    // ---- press: the item of the menu on top, or the visible button with that text (or tooltip), the one on top if several, or a tab,
    // or an item of an option button or list, or a link of a rich text, or any other visible control by its text, drawn text or tooltip ----

    private static void Press(SceneTree tree, string label, MouseButton mouse, TextWriter output)
    {
        bool left = mouse == MouseButton.Left;
        if (left && tree.Root.TopPopup() is PopupMenu menu && menu.Items.ToList().FindIndex(i => string.Equals(i.Text, label, StringComparison.OrdinalIgnoreCase)) is int item and >= 0)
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
        if (button != null)
        {
            if (button.Disabled) output.WriteLine($"El botón «{label}» está desactivado.");
            else ClickOn(tree, button, mouse);
        }
        else if (left && tabs != null) tabs.CurrentTab = tabs.Titles.ToList().FindIndex(title => Tab(title, label)); // a tab of a tab bar
        else if (left && Item(tree.Root, label) is { } pick) pick();
        else if (left && Link(tree.Root, label) is { } follow) follow();
        else if (Labelled(tree.Root, label, top) is { } control) ClickOn(tree, control, mouse);
        else output.WriteLine($"No hay ningún control visible «{label}».");
    }

    // A click at the control's centre through the window, as the mouse gives it, when the control (or what it holds, or the
    // control it lets the mouse through to) is what the mouse finds there. Else (no size or place yet, or inside another
    // window) a button is pressed as before, and another control gets the click itself.
    private static void ClickOn(SceneTree tree, Control control, MouseButton mouse)
    {
        var root = tree.Root;
        var centre = control.GlobalPosition + control.Size / 2;
        var hit = control.GetViewport() == root && control.Size.X > 0 && control.Size.Y > 0 ? root.ControlAt(centre) : null;
        if (hit != null && (hit == control || control.IsAncestorOf(hit) || control.MouseFilter == Control.MouseFilterEnum.Ignore && hit.IsAncestorOf(control)))
            Click(tree, centre * root.ContentScaleFactor, mouse, []);
        else if (control is BaseButton button && mouse == MouseButton.Left) button.Activate();
        else
            foreach (bool pressed in new[] { true, false })
            {
                var click = new InputEventMouseButton { ButtonIndex = mouse, Pressed = pressed, Position = control.Size / 2, GlobalPosition = centre };
                control.EmitSignal("gui_input", click);
                control._GuiInput(click);
            }
    }

    // The visible control that shows that text, draws it, or has it as its tooltip (or the tooltip's first line); the one on top if several.
    private static Control Labelled(Node root, string label, Window top)
    {
        bool Is(string text) => string.Equals(text.Trim(), label, StringComparison.OrdinalIgnoreCase);
        var matching = Visible<Control>(root).Where(c => Is(Text(c)) || c.DrawnText.Any(Is) || Is(c.TooltipText) || Is(Tip(c)));
        return matching.LastOrDefault(c => top != null && c.GetViewport() == top) ?? matching.LastOrDefault();
    }

    // A tooltip's first line.
    private static string Tip(Control control) => control.TooltipText.Split('\n')[0].Trim();

    // A link of a visible rich text label ([url=META]TEXT[/url], or [url]TEXT[/url]) by its text: clicked as the engine clicks
    // it, MetaClicked with its meta.
    private static Action Link(Node root, string label)
    {
        foreach (var rich in Visible<RichTextLabel>(root).AsEnumerable().Reverse())
            foreach (Match link in Regex.Matches(rich.Content, @"\[url(=([^\]]*))?\](.*?)\[/url\]").Reverse())
            {
                string text = Regex.Replace(link.Groups[3].Value, @"\[/?[a-z_]+(=[^\]]*)?\]", "");
                if (string.Equals(text.Trim(), label, StringComparison.OrdinalIgnoreCase))
                    return () => rich.EmitSignal("meta_clicked", link.Groups[2].Success ? link.Groups[2].Value : text);
            }
        return null;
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

    // The field named by its placeholder or by the label just before it gets the keyboard and loses what it held (as a
    // user selecting it all); then each character is a key pressed and released.
    private static void Type(SceneTree tree, string text, TextWriter output)
    {
        int equals = text.IndexOf('=');
        var edits = Visible<LineEdit>(tree.Root);
        var named = equals > 0 ? edits.LastOrDefault(e => e.PlaceholderText == text[..equals]
            || e.GetIndex() > 0 && e.GetParent().GetChild(e.GetIndex() - 1) is Label { Visible: true } label && label.Text.Trim() == text[..equals]) : null;
        if (named != null)
        {
            named.GrabFocus();
            foreach (var key in named.Text.Select(_ => Key.Backspace).Prepend(End))
                foreach (bool pressed in new[] { true, false })
                    Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = pressed });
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

    // Keys the game has no name for: End, and Alt (held as a modifier).
    private const Key End = (Key)4194318, Alt = (Key)4194328;

    /// <summary><c>key</c>, <c>hold</c> or <c>release</c> of a key as the game's --keys= names it ("m", "f1", "escape"), after
    /// the modifiers held with it ("ctrl+b", "alt+up", "shift+q").</summary>
    private static void KeyCommand(SceneTree tree, string verb, string name, TextWriter output)
    {
        var parts = name.ToLowerInvariant().Split('+');
        var code = Modifiers(parts[^1..]) is [var modifier] ? modifier : OS.FindKeycodeFromString(parts[^1]); // "hold shift" too
        var held = Modifiers(parts[..^1]);
        if (code == Key.None || held == null) { output.WriteLine($"No conozco la tecla «{name}»."); return; }
        if (verb == "key") PressKey(tree, code, held);
        else if (verb == "hold") { Hold(held, true); Input.ParseInputEvent(With(new InputEventKey { Keycode = code, PhysicalKeycode = code, Pressed = true }, held)); }
        else { Input.ParseInputEvent(With(new InputEventKey { Keycode = code, PhysicalKeycode = code }, held)); Hold(held, false); }
    }

    // The modifiers are held as keys too; all are let go a frame later, as a finger holds a key for at least one frame.
    private static void PressKey(SceneTree tree, Key code, Key[] held) => OneAFrame(tree,
        () => { Hold(held, true); Input.ParseInputEvent(With(new InputEventKey { Keycode = code, PhysicalKeycode = code, Pressed = true }, held)); },
        () => { Input.ParseInputEvent(With(new InputEventKey { Keycode = code, PhysicalKeycode = code }, held)); Hold(held, false); });

    // The modifier keys named ("shift", "alt", "ctrl"), or null if a name is none of them.
    private static Key[] Modifiers(string[] names)
    {
        var keys = names.Select(n => n.ToLowerInvariant() switch { "shift" => Key.Shift, "alt" => Alt, "ctrl" => Key.Ctrl, _ => Key.None }).ToArray();
        return keys.Contains(Key.None) ? null : keys;
    }

    // The modifier keys pressed (or released) as keys, so that Input.IsKeyPressed sees them held.
    private static void Hold(Key[] held, bool down)
    {
        foreach (var key in held) Input.ParseInputEvent(With(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = down }, down ? held : []));
    }

    // An event with the flags of the modifiers held.
    private static T With<T>(T e, Key[] held) where T : InputEventWithModifiers
    {
        e.ShiftPressed = held.Contains(Key.Shift);
        e.AltPressed = held.Contains(Alt);
        e.CtrlPressed = held.Contains(Key.Ctrl);
        return e;
    }

    // Steps given one a frame: the first now, each next at the start of a following frame (its input is delivered the frame after).
    private static void OneAFrame(SceneTree tree, params Action[] steps)
    {
        steps[0]();
        int next = 1;
        Action step = null;
        step = () =>
        {
            if (next < steps.Length) steps[next++]();
            if (next >= steps.Length) tree.ProcessFrame -= step;
        };
        if (steps.Length > 1) tree.ProcessFrame += step;
    }

    // ---- mouse: window coordinates; a move to the point, then the button down and up there ----

    private static float[] Numbers(string text)
    {
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var numbers = parts.Select(p => float.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out float n) ? n : float.NaN).ToArray();
        return numbers.Any(float.IsNaN) ? [] : numbers;
    }

    private static void Click(SceneTree tree, Vector2 at, MouseButton button, Key[] held, bool twice = false) => OneAFrame(tree, () =>
        {
            Hold(held, true);
            Move(at, held);
            ButtonAt(at, button, true, held);
            ButtonAt(at, button, false, held);
            if (!twice) return;
            ButtonAt(at, button, true, held, doubleClick: true);
            ButtonAt(at, button, false, held);
        },
        () => Hold(held, false));

    // The button pressed at the first point, the mouse moved with it held to the second a few pixels a frame, and let go there;
    // the next command waits until it is let go.
    private static double Drag(SceneTree tree, Vector2 from, Vector2 to, MouseButton button, Key[] held)
    {
        var mask = (MouseButtonMask)(1L << ((int)button - 1));
        int moves = Math.Max(4, (int)Math.Ceiling(from.DistanceTo(to) / 10));
        var steps = new List<Action> { () => { Hold(held, true); Move(from, held); ButtonAt(from, button, true, held); } };
        for (int i = 1; i <= moves; i++)
        {
            Vector2 last = from.Lerp(to, (i - 1f) / moves), at = from.Lerp(to, (float)i / moves);
            steps.Add(() => Move(at, held, mask, at - last));
        }
        steps.Add(() => { ButtonAt(to, button, false, held); Hold(held, false); });
        OneAFrame(tree, [.. steps]);
        return steps.Count / 60.0;
    }

    private static void Move(Vector2 at, Key[] held, MouseButtonMask mask = 0, Vector2 relative = default) =>
        Input.ParseInputEvent(With(new InputEventMouseMotion { Position = at, GlobalPosition = at, ButtonMask = mask, Relative = relative }, held));

    private static void ButtonAt(Vector2 at, MouseButton button, bool pressed, Key[] held, bool doubleClick = false) =>
        Input.ParseInputEvent(With(new InputEventMouseButton { Position = at, GlobalPosition = at, ButtonIndex = button, Pressed = pressed, DoubleClick = doubleClick }, held));
}
