using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;

namespace JuegoMmo;

/// Mapa de la isla con los nombres de los NPC: indica por dónde vas.
/// Pulsa « M » y encuentra el NPC que buscas. La rueda acerca/aleja, arrastrar
/// mueve y clic derecho vuelve a ti. Un clic lleva a tu personaje andando hasta allí.
public partial class MapWindow : PanelContainer
{
    /// Un mapa por el que se puede viajar.
    /// La rueda acerca y aleja con foco en el cursor (los nombres de los NPC mantienen
    /// el tamaño de su letra). Arrastrar mueve.
    /// Al abrir con la « M » se centra en ti hasta que lo muevas, y de fondo va pintado
    /// el terreno real.
    private partial class Map: Control
    {
        private ImageTexture _tex;
        private int _version = -1;

        /// <summary>
        /// At 3, an island 200 tiles wide spans 600 px.
        /// </summary>
        private float _zoom = 3f;               // píxeles de pantalla por casilla
        private Vector2 _center;
        /// <summary>
        /// Off-screen sentinel: no NPC lies within 10 px of it, so no hover box shows until the
        /// pointer enters.
        /// </summary>
        private Vector2 _mouse = new(-1000, -1000);
        private bool _follow = true;            // me sigue hasta que muevo el mapa
        private bool _pressed, _dragging;
        private Vector2 _pressAt;
        /// <summary>
        /// Starts empty (size 0); _Draw takes that as not yet computed and floods the island then.
        /// </summary>
        private Rect2I _island;   // tierra de la isla ajustada a la imagen

        public Map()
        {
            // Stop keeps clicks and wheel events from reaching the world behind the map.
            MouseFilter = MouseFilterEnum.Stop;
            ClipContents = true;
            TextureFilter = TextureFilterEnum.Nearest;   // imagen del mapa en píxel duro
        }

        private Player Me => GetTree().GetFirstNodeInGroup("player") as Player;

        public void CenterOnPlayer()
        {
            _follow = true;
            if (Me is not { } p) return;
            // Adding 0.5 centres the view on the middle of the tile, not its corner.
            _center = p.Tile + Vector2.One * 0.5f;
            // Se recorta a la isla en la que uno está, caiga donde caiga.
            if (!_island.HasPoint(p.Tile)) _island = IslandOf(p.World.Map, p.Tile);
        }

        /// La isla en la que está (o la más cercana si justo pisa agua),
        /// recorrida casilla a casilla por tierra.
        private static Rect2I IslandOf(WorldMap map, Vector2I from)
        {
            // Tiles out of bounds count as water, so the flood never leaves the map.
            bool Land(int x, int y) => map.InBounds(x, y)
                && map.GroundAt(x, y) is not (Ground.Water or Ground.DeepWater);

            // Si pisa agua se arranca en la orilla más próxima.
            if (!Land(from.X, from.Y))
            {
                // Only the four axis points are probed at each radius, out to 39 tiles, so
                // diagonal shores are missed. If nothing is found, the flood starts on the water
                // tile and the result is that tile plus padding.
                for (int r = 1; r < 40 && !Land(from.X, from.Y); r++)
                    foreach (var (dx, dy) in new[] { (r, 0), (-r, 0), (0, r), (0, -r) })
                        if (Land(from.X + dx, from.Y + dy)) { from += new Vector2I(dx, dy); break; }
            }

            int minX = from.X, maxX = from.X, minY = from.Y, maxY = from.Y;
            // Tiles are keyed by the flat index y * Width + x, which is unique for every in-bounds
            // tile.
            var seen = new System.Collections.Generic.HashSet<int> { from.Y * map.Width + from.X };
            var frontier = new System.Collections.Generic.Queue<(int x, int y)>();
            frontier.Enqueue((from.X, from.Y));
            // The 400000-tile cap limits work on huge landmasses. If it is hit, the box covers
            // only what was flooded so far.
            while (frontier.Count > 0 && seen.Count < 400000)
            {
                var (x, y) = frontier.Dequeue();
                minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x);
                minY = Mathf.Min(minY, y); maxY = Mathf.Max(maxY, y);
                foreach (var (x2, y2) in new[] { (x + 1, y), (x - 1, y), (x, y + 1), (x, y - 1) })
                {
                    if (!Land(x2, y2)) continue;
                    if (seen.Add(y2 * map.Width + x2)) frontier.Enqueue((x2, y2));
                }
            }

            // La isla y un ribete de agua alrededor: el mapa no necesita verla pegada al borde.
            int pad = 8;
            // Example: with minX 3, the 8-tile pad clamps x0 to 0. With maxX 100 on a map 105
            // wide, the end clamps to 105, giving a width of 105.
            int x0 = Mathf.Max(0, minX - pad), y0 = Mathf.Max(0, minY - pad);
            return new Rect2I(x0, y0, Mathf.Min(map.Width, maxX + pad + 1) - x0,
                Mathf.Min(map.Height, maxY + pad + 1) - y0);
        }

        /// Casilla del mundo que hay bajo un punto de pantalla.
        private Vector2 TileAt(Vector2 screen) => _center + (screen - Size / 2f) / _zoom;
        /// <summary>
        /// Inverse of TileAt: at the same centre and zoom, ScreenOf(TileAt(s)) gives back s.
        /// </summary>
        private Vector2 ScreenOf(Vector2 tile) => Size / 2f + (tile - _center) * _zoom;

        /// El mínimo que deja ver la isla entera en este recuadro (± algo de margen).
        private float MinZoom => _island.Size.X > 0
            ? Mathf.Min(Size.X / _island.Size.X, Size.Y / _island.Size.Y) * 0.95f
            : 0.6f;

        public override void _GuiInput(InputEvent e)
        {
            // Only presses count. The wheel also sends a release for each notch, which would
            // otherwise zoom twice.
            if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown } wheel)
            {
                switch (wheel.ButtonIndex)
                {
                    case MouseButton.WheelUp:
                    case MouseButton.WheelDown:
                    {
                        // Zoom a la casilla bajo el cursor.
                        var point = TileAt(wheel.Position);
                        // 1.25 and 0.8 are reciprocals, so one notch in and one out restore the
                        // zoom unless the clamp cut in. The range is MinZoom to 14 px per tile.
                        _zoom = Mathf.Clamp(_zoom * (wheel.ButtonIndex == MouseButton.WheelUp ? 1.25f : 0.8f), MinZoom, 14);
                        // The centre is recomputed so the tile that was under the cursor stays
                        // under it after zooming.
                        _center = point - (wheel.Position - Size / 2f) / _zoom;
                        _follow = false;
                        AcceptEvent();
                        break;
                    }
                }
            }
            else if (e is InputEventMouseButton btn && btn.ButtonIndex == MouseButton.Left)
            {
                // El botón izquierdo tiene uso doble:
                // si el puntero apenas se movió entre pulsar y soltar es un CLIC, y lleva a
                // andar hasta allí; si se movió, es un ARRASTRE del mapa. Pulsar es un punto
                // neutro: ni se arrastra ni lleva a ninguna parte.
                if (btn.Pressed) { _pressed = true; _dragging = false; _pressAt = btn.Position; }
                else
                {
                    // Travel fires on release, and only if the press never turned into a drag.
                    if (_pressed && !_dragging) Travel(btn.Position);
                    _pressed = false;
                }
                AcceptEvent();
            }
            else if (e is InputEventMouseButton { Pressed: true } right && right.ButtonIndex == MouseButton.Right)
            {
                CenterOnPlayer();
                AcceptEvent();
            }
            else if (e is InputEventMouseMotion mv)
            {
                _mouse = mv.Position;
                // Arrastrar SOLO de verdad: con el botón pulsado y el puntero quieto no se mueve nada.
                if (_pressed)
                {
                    // 5 px of slack keeps a shaky click from becoming a drag.
                    if (!_dragging && mv.Position.DistanceTo(_pressAt) > 5) _dragging = true;
                    if (_dragging)
                    {
                        // Relative is in screen pixels; dividing by zoom turns it into tiles, and
                        // subtracting makes the map follow the pointer.
                        _center -= mv.Relative / _zoom;
                        _follow = false;
                    }
                    AcceptEvent();
                }
            }
        }

        public override void _Notification(int what)
        {
            // Leaving the control moves the hover point off-screen, so the NPC box disappears.
            if (what == NotificationMouseExit) _mouse = new Vector2(-1000, -1000);
        }

        /// Clic en un lugar (o en un NPC): tu personaje va caminando solo hasta allí.
        void Travel(Vector2 screen)
        {
            if (Me is not { } p) return;

            Vector2I to;
            // An NPC within 10 px of the click takes priority over the raw tile under the cursor.
            if (NpcAt(p, screen) is { } npc)
            {
                to = new Vector2I(npc.X, npc.Y);
            }
            else
            {
                var tile = TileAt(screen);
                to = new Vector2I(Mathf.FloorToInt(tile.X), Mathf.FloorToInt(tile.Y));
            }

            // Solo dentro de esta isla.
            if (!p.World.Map.InBounds(to.X, to.Y) || !_island.HasPoint(to)) return;

            if (p.TravelTo(to))
                GameLog.Post("Vas andando hacia allí. Mira bien por dónde pasas.", GameLog.Info);
        }

        /// <summary>
        /// Only NPCs on the floor being viewed and inside the current island box are listed, drawn
        /// or clickable.
        /// </summary>
        IEnumerable<SpawnDef> Npcs(Player p) => p.World.Map.Npcs
            .Where(n => n.Level == p.World.ViewFloor && _island.HasPoint(new Vector2I(n.X, n.Y)));

        /// NPC de esta isla bajo un punto de pantalla (el más cercano; null = ninguno).
        SpawnDef NpcAt(Player p, Vector2 screen)
        {
            SpawnDef best = null;
            // Pick radius in screen pixels. Nothing farther than 10 px is picked, and on a tie the
            // first NPC found is kept.
            float bestDist = 10f;
            foreach (var n in Npcs(p))
            {
                var d = ScreenOf(new Vector2(n.X + 0.5f, n.Y + 0.5f)).DistanceTo(screen);
                if (d < bestDist) { bestDist = d; best = n; }
            }
            return best;
        }

        public override void _Draw()
        {
            // Base del recuadro.
            DrawRect(new Rect2(Vector2.Zero, Size), new Color(0.04f, 0.06f, 0.1f, 1.0f));

            // Without a player or a terrain image, only the dark background is drawn.
            if (Me is not { } p || p.World.MinimapImage is not { } image) return;

            // La imagen del terreno se vuelve a subir solo cuando cambia (MinimapVersion),
            // no cada fotograma.
            if (_version != p.World.MinimapVersion)
            {
                // _version starts at -1, so the first frame always builds the texture.
                _tex = ImageTexture.CreateFromImage(image);
                _version = p.World.MinimapVersion;
            }

            // El recorte se calcula allí donde está el jugador: si aparece en otra isla
            // (un teletransporte, por ejemplo) el mapa se la muestra entera, no a trozos.
            if (_island.Size.X <= 0 || !_island.HasPoint(p.Tile)) _island = IslandOf(p.World.Map, p.Tile);

            // While following, the centre snaps to the player every frame until a drag or zoom
            // clears _follow.
            if (_follow) _center = p.Tile + Vector2.One * 0.5f;
            // Reapplied every frame because the box may have been resized. Example: a 760×540 box
            // over a 200×150 island gives min(3.8, 3.6) × 0.95 = 3.42.
            _zoom = Mathf.Max(_zoom, MinZoom);      // jamás se ve más allá de la isla

            // El centro nunca sale de la isla.
            _center = _center.Clamp(_island.Position, _island.End);

            // The visible area in tile coordinates: Size / zoom tiles across, centred on _center.
            var view = new Rect2(_center - Size / 2f / _zoom, Size / _zoom);

            // Fondo: el mapa real del lugar. Cada casilla abarca su zoom en la pantalla.
            var shown = view.Intersection(new Rect2(_island.Position, _island.Size));
            // The region is given in tile coordinates straight into the image, so one image pixel
            // stands for one tile. Clipping to the image keeps the region inside it.
            var src = shown.Intersection(new Rect2(0, 0, image.GetWidth(), image.GetHeight()));
            // An empty intersection draws no terrain.
            if (src.Size.X > 0 && src.Size.Y > 0)
                DrawTextureRectRegion(_tex, new Rect2(ScreenOf(src.Position), src.Size * _zoom), src);

            // Camino hacia donde vas caminando: la ruta real que sigues paso a paso,
            // con la meta marcada al fondo.
            if (p.WalkGoal is { } goal)
            {
                var stroke = new System.Collections.Generic.List<Vector2>();
                var walk = p.Tile + Vector2.One * 0.5f;
                stroke.Add(ScreenOf(walk));
                // The route is rebuilt by stepping from the current tile along each queued
                // direction, one tile per step.
                foreach (var d in p.PathAhead)
                {
                    walk += Creature.DirectionVector(d);
                    stroke.Add(ScreenOf(walk));
                }
                if (stroke.Count > 1)
                {
                    // The line is at least 3 px wide. The dark stroke is 2.5 px wider and drawn
                    // first, so it shows as an outline.
                    float w = Mathf.Max(3f, _zoom * 0.45f);
                    DrawPolyline(stroke.ToArray(), new Color(0.1f, 0.06f, 0f, 0.8f), w + 2.5f, true);
                    DrawPolyline(stroke.ToArray(), new Color(1f, 0.85f, 0.3f, 1f), w, true);
                }

                // The flag is a 16 px white pole rising from the centre of the goal tile, with a
                // red pennant at its top.
                var dest = ScreenOf(new Vector2(goal.X + 0.5f, goal.Y + 0.5f));
                DrawLine(dest, dest + new Vector2(0, -16), Colors.White, 2);
                DrawColoredPolygon(new[] { dest + new Vector2(0, -16), dest + new Vector2(11, -12), dest + new Vector2(0, -8) },
                    new Color(0.95f, 0.25f, 0.2f, 1f));
            }

            var font = ThemeDB.FallbackFont;

            // NPCs de esta isla: círculo + nombre.
            const int fontSize = 11;                // letra del nombre constante, en pantalla
            foreach (var n in Npcs(p))
            {
                var at = ScreenOf(new Vector2(n.X + 0.5f, n.Y + 0.5f));
                // A 40 px margin keeps NPCs just outside the box drawn, so their labels can slide
                // into view.
                if (at.X < -40 || at.Y < -40 || at.X > Size.X + 40 || at.Y > Size.Y + 40) continue;
                DrawCircle(at, 4.5f, new Color(0.05f, 0.1f, 0.15f, 1));
                DrawCircle(at, 3.5f, new Color(0.4f, 0.8f, 1f, 1));
                // Names appear only from 1.6 px per tile upward; the dots are always drawn.
                if (_zoom >= 1.6f)
                {
                    // Uses the GameData name when the kind is known, otherwise the kind itself,
                    // and keeps only the part before the first comma.
                    var label = (GameData.Npcs.TryGetValue(n.Kind, out var def) ? def.Name : n.Kind).Split(',')[0];
                    Outlined(font, at + new Vector2(7, 4), label, fontSize, new Color(0.85f, 0.95f, 1f));
                }

                // El « ! » de que tiene una misión para cogerle (y el « ? » si ya la tienes):
                // viajando por el mapa también se ve quién quiere algo.
                if (Quests.Marker(p, n.Kind) is { } mark)
                    Outlined(font, at + new Vector2(-4, -8), mark.ToString(), 18, new Color(1f, 0.85f, 0.25f));
            }

            // Resto de criaturas de la isla (monstruos y otros, tenues).
            foreach (var c in Creature.All)
            {
                if (c.Floor != p.World.ViewFloor || c.IsDead) continue;
                // Only these kinds get a dot; any other creature is skipped.
                if (c is not (Monster or Net.RemoteMonster or Townsfolk or Npc)) continue;
                var at = ScreenOf(c.Tile + Vector2.One * 0.5f);
                if (at.X < -20 || at.Y < -20 || at.X > Size.X + 20 || at.Y > Size.Y + 20) continue;
                DrawCircle(at, c == p ? 5 : 3.5f, c == p ? Colors.White : c is Helper ? new Color(0.5f, 0.9f, 1) : Colors.Yellow);
            }

            // Tú, siempre marcado.
            var me = ScreenOf(p.Tile + Vector2.One * 0.5f);
            DrawArc(me, 9, 0, Mathf.Tau, 20, Colors.White, 1.5f);

            // NPC bajo el cursor: su nombre y lo que vende.
            if (NpcAt(p, _mouse) is { } hover && GameData.Npcs.TryGetValue(hover.Kind, out var hoverDef))
            {
                var lines = new System.Collections.Generic.List<string> { hoverDef.Name };
                // Names are deduplicated. At most five are listed, with an ellipsis when there are
                // more.
                var wares = hoverDef.Offers.Select(o => o.Name).Distinct().ToList();
                if (hoverDef.Offers.Length > 0)
                    lines.Add("Vende: " + string.Join(", ", wares.Take(5))
                        + (wares.Count > 5 ? "…" : ""));

                // Qué significa su marca de misión y, si no tiene, que un clic lleva hasta allí.
                var marker = Quests.Marker(p, hover.Kind);
                lines.Add(marker switch
                {
                    '!' => "Tiene una misión para ti.",
                    '?' => "Puedes entregarle una misión.",
                    _ => "Clic: ir hasta allí."
                });
                float w = lines.Max(l => font.GetStringSize(l, fontSize: 12).X) + 16;
                // The box is 16 px per line plus 10, and it is clamped so it stays inside the
                // control.
                var boxTL = (_mouse + new Vector2(14, 10)).Clamp(Vector2.Zero, Size - new Vector2(w, lines.Count * 16 + 10));
                DrawRect(new Rect2(boxTL, new Vector2(w, lines.Count * 16 + 10)), new Color(0.05f, 0.05f, 0.07f, 0.92f));
                DrawRect(new Rect2(boxTL, new Vector2(w, lines.Count * 16 + 10)), new Color(1f, 0.82f, 0.4f, 0.6f), false, 1f);
                for (int i = 0; i < lines.Count; i++)
                    DrawString(font, boxTL + new Vector2(8, 18 + i * 16), lines[i], fontSize: 12,
                        modulate: i == 0 ? new Color(1f, 0.85f, 0.4f) : new Color(0.88f, 0.88f, 0.84f));
            }
        }

        /// Texto a tamaño de pantalla FIJO (el nombre no crece con el zoom).
        private void Outlined(Font font, Vector2 at, string text, int size, Color color)
        {
            // Four 1 px offsets in black, drawn before the text, give it an outline.
            foreach (var shade in new[] { new Vector2(-1, 0), new Vector2(1, 0), new Vector2(0, -1), new Vector2(0, 1) })
                DrawString(font, at + shade, text, fontSize: size, modulate: new Color(0, 0, 0, 0.85f));
            DrawString(font, at, text, fontSize: size, modulate: color);
        }

    }

    private static readonly Vector2 NormalSize = new(760, 540);

    private MapWindow.Map _map;
    private Button _maxButton;
    private Control _help;
    private bool _big;
    private Control _body;

    public override void _Ready()
    {
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop;     // no deja pasar clics al mundo

        // Marco estilo fantasía (panel-inset con banda dorada).
        AddThemeStyleboxOverride("panel",
            UiKit.Box("panel-inset", 0.8f) ?? new StyleBoxFlat
            {
                BgColor = new Color(0.05f, 0.05f, 0.06f, 0.96f),
                BorderColor = new Color(1, 0.82f, 0.4f, 0.8f),
                BorderWidthTop = 2, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
                CornerRadiusTopLeft = 8, CornerRadiusTopRight = 8,
                CornerRadiusBottomLeft = 8, CornerRadiusBottomRight = 8,
                ContentMarginLeft = 10, ContentMarginRight = 10, ContentMarginTop = 8, ContentMarginBottom = 10
            });

        var stack = new VBoxContainer();
        stack.AddThemeConstantOverride("separation", 6);
        AddChild(stack);

        var top = new HBoxContainer();
        var title = new Label { Text = "Mapa (M)", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        title.AddThemeColorOverride("font_color", new Color(1, 0.82f, 0.4f));
        top.AddChild(title);
        var help = new Button { Text = "?", Flat = true, FocusMode = FocusModeEnum.None, TooltipText = "Cómo viajar con el mapa" };
        help.Pressed += () => _help.Visible = !_help.Visible;
        top.AddChild(help);
        _maxButton = new Button { Text = "▢", Flat = true, FocusMode = FocusModeEnum.None, TooltipText = "Maximizar" };
        _maxButton.Pressed += ToggleBig;
        top.AddChild(_maxButton);
        var close = new Button { Text = "×", Flat = true, FocusMode = FocusModeEnum.None, TooltipText = "Cerrar (M o Esc)" };
        close.Pressed += () => Visible = false;
        top.AddChild(close);
        stack.AddChild(top);

        // El recuadro del mapa, con la guía de cómo se viaja en el mismo sitio.
        var body = new Control { CustomMinimumSize = NormalSize };
        _map = new Map();
        _map.SetAnchorsPreset(LayoutPreset.FullRect);
        body.AddChild(_map);
        _help = HelpPanel();
        body.AddChild(_help);
        stack.AddChild(body);
        _body = body;          // ResetSize encoge el contenedor: hay que estirarlo al redimensionar

        var hint = new Label
        {
            Text = "Clic: ir andando hasta allí · Rueda: acercar · Arrastrar: mover · Clic derecho: volver a ti · ! misión · ? entregar misión",
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            CustomMinimumSize = new Vector2(1, 0)
        };
        hint.AddThemeFontSizeOverride("font_size", 11);
        hint.AddThemeColorOverride("font_color", new Color(0.7f, 0.7f, 0.66f));
        stack.AddChild(hint);
    }

    /// Panel de la guía del viaje. « _help.Visible » hace de alternador;
    /// su botón « Entendido » lo cierra.
    private static Control HelpPanel()
    {
        var panel = new PanelContainer { Visible = false, MouseFilter = MouseFilterEnum.Stop };
        panel.SetAnchorsPreset(LayoutPreset.FullRect);
        panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0.05f, 0.05f, 0.07f, 0.94f),
            ContentMarginLeft = 18, ContentMarginRight = 18, ContentMarginTop = 14, ContentMarginBottom = 14
        });

        var split = new HBoxContainer();
        split.AddThemeConstantOverride("separation", 16);
        panel.AddChild(split);

        var text = new RichTextLabel
        {
            BbcodeEnabled = true, FitContent = true, SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(300, 0),
            Text =
                "[color=#ffd86a][b]Cómo viajar con el mapa[/b][/color]\n\n" +
                "1. Pulsa [b]M[/b] (o el botón Mapa) para abrirlo. Solo ves la isla en la que estás.\n\n" +
                "2. Busca adónde ir: la [b]rueda[/b] acerca y aleja; [b]arrastra[/b] para moverte. " +
                "Cada NPC lleva su nombre; pasa el ratón por encima para ver qué vende.\n\n" +
                "3. [color=#ffd84a][b]![/b][/color] encima de un NPC: tiene una misión para ti. " +
                "[color=#ffd84a][b]?[/b][/color]: puedes entregarle una.\n\n" +
                "4. Haz [b]clic[/b] donde quieras ir (o en el NPC): tu personaje va andando solo, " +
                "con el camino en amarillo y una bandera en el destino. [b]Clic derecho[/b]: volver a ti.\n\n" +
                "[color=#ff8a6a]Por el camino nada te para: mira lo que se te cruza. Un lobo o un oso " +
                "pueden matarte, y al morir se pierde la mochila.[/color]"
        };
        text.AddThemeFontSizeOverride("normal_font_size", 13);
        text.AddThemeFontSizeOverride("bold_font_size", 13);
        split.AddChild(text);

        var side = new VBoxContainer();
        side.AddThemeConstantOverride("separation", 4);
        // The picture is optional; without the file the panel shows only the text, the caption and
        // the button.
        if (ResourceLoader.Exists("res://assets/tutorial/mapa_viaje.png"))
            side.AddChild(new TextureRect
            {
                Texture = GD.Load<Texture2D>("res://assets/tutorial/mapa_viaje.png"),
                CustomMinimumSize = new Vector2(330, 250),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered
            });

        var caption = new Label
        {
            Text = "Ejemplo: clic en Bruno (vende las flechas) y allá que vas.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(330, 0)
        };
        caption.AddThemeFontSizeOverride("font_size", 11);
        caption.AddThemeColorOverride("font_color", new Color(0.75f, 0.75f, 0.7f));
        side.AddChild(caption);

        var ok = new Button { Text = "Entendido", FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ShrinkEnd };
        ok.Pressed += () => panel.Visible = false;
        side.AddChild(ok);

        split.AddChild(side);
        return panel;
    }

    public void ShowHelp() => _help.Visible = true;

    public void Toggle()
    {
        Visible = !Visible;
        if (!Visible) return;
        // Centring comes first, so the map opens on the player.
        _map.CenterOnPlayer();
        Place();
    }

    /// Dos tamaños: el de siempre y uno GRANDE que llena casi toda la ventana.
    void ToggleBig()
    {
        _big = !_big;
        _maxButton.Text = _big ? "❐" : "▢";
        _maxButton.TooltipText = _big ? "Tamaño normal" : "Maximizar";
        Place();
    }

    void Place()
    {
        var screen = GetViewportRect().Size;
        const float guide = Hud.SidebarWidth;   // espacio reservado al lado del mapa
        // Big mode leaves room for the sidebar plus 80 px across and 170 px down, and is never
        // smaller than NormalSize. On a 1080 px high screen the body is 910 px high.
        _body.CustomMinimumSize = _big
            ? new Vector2(Mathf.Max(NormalSize.X, screen.X - guide - 80), Mathf.Max(NormalSize.Y, screen.Y - 170))
            : NormalSize;
        ResetSize();                                   // ahora sí cabe su contenido
        // Centred in the space left of the sidebar, but never closer than 8 px to the top or left
        // edge.
        Position = ((screen - new Vector2(guide, 0) - Size) / 2f).Max(Vector2.One * 8);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Echo false stops a held key from toggling again and again. Hud.Typing lets "M" be typed
        // into text fields.
        if (e is InputEventKey { Pressed: true, Echo: false } key && key.Keycode == Key.M && !Hud.Typing)
        {
            Toggle();
            GetViewport().SetInputAsHandled();          // sin esto la « M » también cambia de arma
        }
        else if (Visible && e is InputEventKey { Pressed: true, Echo: false } esc && esc.Keycode == Key.Escape)
        {
            Visible = false;
            GetViewport().SetInputAsHandled();          // el juego no abre el menú de opciones
        }
    }

    public override void _Process(double delta)
    {
        // Redraws every frame while open, so the player mark and the route stay current.
        if (Visible) _map.QueueRedraw();    // sigue al personaje
    }
}
