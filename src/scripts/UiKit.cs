using System.Collections.Generic;
using System.Text.Json;
using Godot;

namespace JuegoMmo;

// The hand drawn texture kit under res://assets/ui/kit/<style>/ (FAB "Medieval
// Fantasy UI Book", Poneti Studios). One open style wins over scattered glyphs:
// this file turns those PNG panels, buttons and bars into StyleBoxTextures.
// Textures past the 9-slice margins are intricate scroll corners, so every box
// is drawn scaled down by 2x (the art works at its authored resolution): 2x is
// where corners and edges stop crowding and the natural padding only grows a
// couple of units on either side. Boxes are built on demand and cached; until
// the assets are imported (or once removed) Available stays false and the panel
// helpers keep their drawn look.
public static class UiKit
{
    /// <summary>
    /// The kit counts as available once its panel texture loads.
    /// </summary>
    public static bool Available => Texture("panel") != null;

    public const string Style = "stone";
    private const string Dir = "res://assets/ui/kit/";
    private const int Scale = 2;
    private static readonly Dictionary<string, Texture2D> Textures = new();
    private static readonly Dictionary<string, StyleBox> Boxes = new();
    private static readonly Dictionary<string, Texture2D> Icons = new();
    private static Dictionary<string, int[]> _borders;
    private static Theme _theme;

    public static Texture2D Texture(string element)
    {
        // Misses are cached as null too, so a missing texture is never looked up again.
        if (Textures.TryGetValue(element, out var cached))
            return cached;
        string path = $"{Dir}{Style}/{element}.png";
        Texture2D tex = null;
        if (ResourceLoader.Exists(path))
        {
            // The image is wrapped in a new texture so the size override halves the drawn size and
            // keeps every pixel. A 256x128 file draws at 128x64, and odd sizes round down.
            var img = GD.Load<Texture2D>(path)?.GetImage();
            if (img != null)
            {
                var scaled = ImageTexture.CreateFromImage(img);
                scaled.SetSizeOverride(new Vector2I(img.GetWidth() / Scale, img.GetHeight() / Scale));
                tex = scaled;
            }
        }
        Textures[element] = tex;
        return tex;
    }

    public static Texture2D Icon(string extra) => Texture("extras/" + extra);

    // Item icons painted by the pack, loaded from icons128/<name>.png and
    // cached; null when the file is not there.
    public static Texture2D Painted(string name)
    {
        if (Icons.TryGetValue(name, out var cached))
            return cached;
        string path = "res://assets/fab/poneti_ui/icons128/" + name + ".png";
        // A missing icon is cached as null and never looked up again.
        return Icons[name] = ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
    }

    // Framed slot behind an inventory tile's item; selected frame is lit.
    public static bool DrawSlot(CanvasItem canvas, Rect2 rect, bool selected = false)
    {
        string el = selected ? "slot-selected" : "slot";
        if (!Boxes.TryGetValue(el, out var box))
            Boxes[el] = box = Box(el, 0f);
        if (box == null)
            return false;
        canvas.DrawStyleBox(box, rect);
        return true;
    }

    // Health/mana/xp bar filled from the hand drawn panel and bar itself, so
    // sizes and proportions stay the art's where the box gets bigger.
    public static bool DrawBar(CanvasItem canvas, Rect2 rect, float pct, string fill)
    {
        var track = Texture("bar-track");
        // A false result tells the caller to draw its own bar.
        if (track == null)
            return false;
        var bar = Texture(fill);
        if (bar == null)
            return false;
        DrawThree(canvas, track, Borders("bar-track"), rect);
        // pct is clamped to 0..1, and a fill narrower than half a unit is skipped.
        float w = rect.Size.X * Mathf.Clamp(pct, 0f, 1f);
        if (w > 0.5f)
            DrawThree(canvas, bar, Borders(fill), new Rect2(rect.Position, new Vector2(w, rect.Size.Y)));
        return true;
    }

    // Paints a 3 part texture (caps on the outer edges, middle stretched)
    // onto dest: the vertical 9-slice for a rect too short for full corners.
    private static void DrawThree(CanvasItem canvas, Texture2D tex, int[] b, Rect2 dest)
    {
        var size = tex.GetSize();
        // Border pixels are scaled to the target height. A cap of 10 on a 32-high texture drawn 16
        // high becomes 5.
        float norm = dest.Size.Y / size.Y;
        float left = b[0] * norm, right = b[2] * norm;
        // When the target is narrower than both caps, the caps shrink in proportion and the middle
        // has no width. Caps of 5+5 in a width of 6 become 3+3.
        if (dest.Size.X < left + right)
        {
            float f = dest.Size.X / (left + right);
            left *= f;
            right *= f;
        }
        canvas.DrawTextureRectRegion(tex,
            new Rect2(dest.Position, new Vector2(left, dest.Size.Y)), new Rect2(0, 0, b[0], size.Y));
        canvas.DrawTextureRectRegion(tex,
            new Rect2(dest.Position.X + left, dest.Position.Y, dest.Size.X - left - right, dest.Size.Y),
            new Rect2(b[0], 0, size.X - b[0] - b[2], size.Y));
        canvas.DrawTextureRectRegion(tex,
            new Rect2(dest.End.X - right, dest.Position.Y, right, dest.Size.Y),
            new Rect2(size.X - b[2], 0, b[2], size.Y));
    }

    // 9-slice insets per element, read from the pack's own slices.json.
    private static int[] Borders(string element)
    {
        if (_borders == null)
        {
            // The map is set before reading, so the file is read at most once. Without the file
            // every lookup falls back to the default.
            _borders = new();
            if (FileAccess.FileExists("res://assets/ui/kit/slices.json"))
            {
                using var doc = JsonDocument.Parse(FileAccess.GetFileAsString("res://assets/ui/kit/slices.json"));
                foreach (var entry in doc.RootElement.GetProperty("elements").EnumerateObject())
                {
                    var b = entry.Value.GetProperty("border");
                    // The order is left, top, right, bottom, which is how callers index b[0..3].
                    _borders[entry.Name] = new[] { b.GetProperty("left").GetInt32(),
                                                 b.GetProperty("top").GetInt32(),
                                                 b.GetProperty("right").GetInt32(),
                                                 b.GetProperty("bottom").GetInt32() };
                }
            }
        }
        // Keys are "<style>/<element>". An unknown element gets 8 on every side.
        return _borders.GetValueOrDefault(Style + "/" + element) ?? new[] { 8, 8, 8, 8 };
    }

    // A 9-slice style box: corners keep their pixels, edges and middle stretch.
    // padding scales the border insets into the content margins; extraPadding
    // is added on every side past that, for content that wants more air than
    // the panel art gives.
    public static StyleBox Box(string element, float padding = 1f, float extraPadding = 0f)
    {
        var tex = Texture(element);
        if (tex == null)
            return null;
        var b = Borders(element);
        var box = new StyleBoxTexture
        {
            Texture = tex,
            TextureMarginLeft = b[0], TextureMarginTop = b[1],
            TextureMarginRight = b[2], TextureMarginBottom = b[3],
        };
        // A border of 12 with padding 0.75 and extraPadding 2 gives a margin of 11.
        box.ContentMarginLeft = b[0] * padding + extraPadding;
        box.ContentMarginTop = b[1] * padding + extraPadding;
        box.ContentMarginRight = b[2] * padding + extraPadding;
        box.ContentMarginBottom = b[3] * padding + extraPadding;
        return box;
    }

    // A Theme carrying the kit's buttons, inputs and popups for any menu
    // subtree. Panels that keep their drawn chrome just ignore it.
    public static Theme Theme()
    {
        // Until the kit is available this returns null and checks again on each call.
        if (_theme != null || !Available)
            return _theme;
        var theme = new Theme();
        foreach (string type in new[] { "Button", "OptionButton", "MenuButton" })
        {
            theme.SetStylebox("normal", type, Box("button", 0.75f));
            theme.SetStylebox("hover", type, Box("button-hover", 0.75f));
            theme.SetStylebox("pressed", type, Box("button-pressed", 0.75f));
            theme.SetStylebox("hover_pressed", type, Box("button-pressed", 0.75f));
            theme.SetStylebox("disabled", type, Box("button-disabled", 0.75f));
            // An empty focus box means no focus frame is drawn over the kit's buttons.
            theme.SetStylebox("focus", type, new StyleBoxEmpty());
            theme.SetColor("font_color", type, new Color(0.93f, 0.95f, 0.96f));
            theme.SetColor("font_hover_color", type, new Color(0.75f, 1f, 0.98f));
            theme.SetColor("font_pressed_color", type, new Color(0.65f, 0.95f, 0.92f));
            theme.SetColor("font_disabled_color", type, new Color(0.6f, 0.62f, 0.64f));
        }
        theme.SetStylebox("normal", "LineEdit", Box("input", 0.7f));
        theme.SetStylebox("focus", "LineEdit", Box("input", 0.7f));
        theme.SetStylebox("read_only", "LineEdit", Box("input", 0.7f));
        theme.SetStylebox("panel", "PopupMenu", Box("tooltip", 0.8f));
        theme.SetStylebox("tab_selected", "TabBar", Box("tab-active", 0.6f));
        theme.SetStylebox("tab_unselected", "TabBar", Box("tab-inactive", 0.6f));
        theme.SetStylebox("tab_hovered", "TabBar", Box("tab-active", 0.6f));
        // Settings tabs: banner tabs peeking over a wooden frame.
        theme.SetStylebox("tab_selected", "TabContainer", Box("tab-active", 0.6f));
        theme.SetStylebox("tab_unselected", "TabContainer", Box("tab-inactive", 0.6f));
        theme.SetStylebox("tab_hovered", "TabContainer", Box("tab-active", 0.6f));
        theme.SetStylebox("panel", "TabContainer", Box("panel-inset", 0.8f));
        theme.SetStylebox("background", "ProgressBar", Box("bar-track", 0.4f));
        theme.SetStylebox("fill", "ProgressBar", Box("bar-fill-xp", 0.4f));
        foreach (string type in new[] { "VScrollBar", "HScrollBar" })
        {
            theme.SetStylebox("scroll", type, Box("scroll-track", 0.3f));
            theme.SetStylebox("grabber", type, Box("scroll-thumb", 0.3f));
            theme.SetStylebox("grabber_highlight", type, Box("scroll-thumb", 0.3f));
            theme.SetStylebox("grabber_pressed", type, Box("scroll-thumb", 0.3f));
        }
        // Volume and text speed sliders: hand drawn track, gem for the grabber.
        theme.SetStylebox("slider", "HSlider", Box("slider-track", 0.5f));
        theme.SetStylebox("grabber_area", "HSlider", Box("slider-fill", 0.5f));
        theme.SetStylebox("grabber_area_highlight", "HSlider", Box("slider-fill", 0.5f));
        var grabber = Icon("slider-handle");
        if (grabber != null)
        {
            theme.SetIcon("grabber", "HSlider", grabber);
            theme.SetIcon("grabber_highlight", "HSlider", grabber);
        }
        var check = Icon("checkbox-on");
        if (check != null)
        {
            theme.SetIcon("checked", "CheckBox", check);
            theme.SetIcon("checked_disabled", "CheckBox", check);
        }
        var box = Icon("checkbox-off");
        if (box != null)
        {
            theme.SetIcon("unchecked", "CheckBox", box);
            theme.SetIcon("unchecked_disabled", "CheckBox", box);
        }
        var toggleOn = Icon("toggle-on");
        if (toggleOn != null)
            theme.SetIcon("checked", "CheckButton", toggleOn);
        var toggleOff = Icon("toggle-off");
        if (toggleOff != null)
            theme.SetIcon("unchecked", "CheckButton", toggleOff);
        theme.SetStylebox("separator", "HSeparator", Box("divider", 0f));
        theme.SetConstant("separation", "HSeparator", 12);
        // The theme is cached, so every caller shares one instance.
        _theme = theme;
        return theme;
    }
}
