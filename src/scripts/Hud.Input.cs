/*
 * Turns mouse and key events into game actions, and builds the HUD's toolbar and chat panel.
 * _Input tests each event against a fixed chain of handlers and returns after the first one that
 * claims it, usually marking the event handled. Right clicks find what is under the cursor: a
 * creature first, then a ground object, then the tile's features. They pass the work to Player,
 * mostly through UseAt, which walks to the tile first when it is not adjacent. A left press stores
 * _pressAt, _pressTile, _dragCreature and _dragging, and the matching release reads them to choose
 * between a walk and a drag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;
using Godot;
using JuegoMmo.Net;

namespace JuegoMmo;

public partial class Hud : CanvasLayer
{
    /// <summary>
    /// The handler order matters. Chest beacons are checked first for either button, then right
    /// click, minimap, shift-look and plain left click. With no player, only the beacon check can
    /// run.
    /// </summary>
    public override void _Input(InputEvent e)
    {
        // Chest beacons take either mouse button before anything else.
        if (e is InputEventMouseButton press && press.Pressed
            && press.ButtonIndex is MouseButton.Left or MouseButton.Right)
        {
            Player opener = Player;
            // Beacons behind a visible panel are ignored, so a click on the UI never opens a
            // chest.
            if (opener != null && !OverUi(press.Position))
            {
                // The callback turns a world point into a screen point, or into null when ToScreen
                // cannot place it on screen.
                Vector2I? chest = ChestBeacons.Instance?.MarkerAt(press.Position,
                    world => ToScreen(world, out Vector2 onScreen) ? onScreen : null, 30f);
                if (chest is Vector2I chestTile)
                {
                    // The opener and tile are captured here, so the open that runs after any walk
                    // uses the values from the moment of the click.
                    UseAt(opener, chestTile, () => OpenChest(opener, chestTile));
                    GetViewport().SetInputAsHandled();
                    return;
                }
            }
        }

        Player player = Player;
        if (player == null)
            return;

        // Every right click that gets past OverUi is marked handled at the end of this block, even
        // when nothing below applies.
        if (e is InputEventMouseButton right && right.Pressed && right.ButtonIndex == MouseButton.Right
            && !OverUi(right.Position))
        {
            Creature picked = PickCreature(right.Position);
            // Alt+right click pings the creature to the party. This needs party membership, a
            // connection and a known id (IdOf above zero); otherwise the click falls through to
            // the normal actions.
            if (right.AltPressed && picked != null && PartyInfo.InParty && NetClient.Instance is NetClient net)
            {
                int target = net.IdOf(picked);
                if (target > 0)
                {
                    net.Send(new PartyPing(target, ""));
                    GetViewport().SetInputAsHandled();
                    return;
                }
            }

            // The first match wins. A townsperson farther than 6 tiles fails its test and falls
            // through to the later checks.
            if (picked != null && picked.IsHostile)
                player.SetTarget(picked);
            else if (picked is Townsfolk folk && folk.Tile.DistanceTo(player.Tile) <= 6f)
                folk.Chat();
            else if (picked is Helper)
                _helperPanel.Visible = true;
            else if (picked is Npc npc)
            {
                // Beyond 3.5 tiles the player walks over and TalkTo runs on arrival; at 3 tiles it
                // runs at once.
                if (npc.Tile.DistanceTo(player.Tile) > 3.5f)
                    player.WalkTo(npc.Tile, () => TalkTo(player, npc));
                else
                    TalkTo(player, npc);
            }
            else if (ScreenToTile(right.Position) is Vector2I tile)
            {
                // Tile checks run in priority order. A ground object beats a chest, a chest beats
                // climbing, and so on down to UseDoor, which gets the tile when nothing else
                // claims it.
                WorldMap map = player.World.Map;
                GroundObject ground = GroundView.Instance?.At(tile, player.Floor);
                if (ground != null)
                {
                    // Id and type are copied before the closure, so the deferred action only needs
                    // the id after the walk. Corpses are opened; every other ground object is
                    // picked up.
                    int id = ground.Id;
                    bool corpse = ground.Type == "corpse";
                    UseAt(player, tile, () =>
                    {
                        if (corpse)
                            GroundView.Instance?.Open(id);
                        else
                            GroundView.Instance?.PickUp(id);
                    });
                }
                else if (Quests.ChestAt(tile.X, tile.Y, player.Floor) != null
                         || Rewards.At(map, tile.X, tile.Y, player.Floor) != null)
                    UseAt(player, tile, () => UseChest(player, tile));
                else if (map.IsClimb(tile.X, tile.Y, player.Floor))
                    UseAt(player, tile, () => Climb(player, tile));
                else if (IsWaterAt(player, tile))
                    UseAt(player, tile, player.Drink);
                else if (player.World.IsLamp(tile, player.Floor))
                    UseAt(player, tile, () => ToggleLamp(player, tile));
                else if (Bank.IsSafe(map, tile.X, tile.Y, player.Floor))
                    UseAt(player, tile, () => OpenBank(player));
                else if (player.World.Mechanisms.At(tile.X, tile.Y, player.Floor, "use") != null)
                    UseAt(player, tile, () => UseMechanism(player, tile));
                else if (Furniture.At(map, tile.X, tile.Y, player.Floor) != null)
                    UseAt(player, tile, () => UseFurniture(player, tile));
                else if (Mining.IsRock(map, tile.X, tile.Y, player.Floor))
                {
                    // Without a pick the player does not walk; a hint is posted instead.
                    if (Mining.HasPick(player.Inventory))
                        UseAt(player, tile, () => Mine(player, tile));
                    else
                        GameLog.Post("Es roca dura. Con un pico podrías sacarle algo.", GameLog.Info);
                }
                else if (Fishing.HasRod(player.Inventory) && Fishing.IsWater(map, tile.X, tile.Y, player.Floor))
                    player.Fish(tile);
                else
                    player.World.UseDoor(player, tile);
            }
            // Marked handled here so the right click is not also read by other nodes.
            GetViewport().SetInputAsHandled();
            return;
        }

        // The minimap test runs without OverUi. A left press that MinimapTile maps to a tile walks
        // there, with no action on arrival.
        if (e is InputEventMouseButton minimap && minimap.Pressed && minimap.ButtonIndex == MouseButton.Left
            && _overlay.MinimapTile(minimap.Position) is Vector2I miniTile)
        {
            player.WalkTo(miniTile, null);
            GetViewport().SetInputAsHandled();
            return;
        }

        // Shift+left click only describes what is under the cursor; it never moves the player.
        if (e is InputEventMouseButton shiftClick && shiftClick.Pressed && shiftClick.ButtonIndex == MouseButton.Left
            && shiftClick.ShiftPressed && !OverUi(shiftClick.Position))
        {
            Look(player, shiftClick.Position);
            GetViewport().SetInputAsHandled();
            return;
        }

        // A left click is split in two: the press stores state and returns, and the release
        // decides between a walk and a drag.
        if (e is InputEventMouseButton click && click.ButtonIndex == MouseButton.Left && !OverUi(click.Position))
        {
            Vector2I? tile = ScreenToTile(click.Position);
            if (click.Pressed)
            {
                _pressAt = click.Position;
                _pressed = true;
                _pressTile = tile;
                Creature under = PickCreature(click.Position);
                // A creature other than the player is the drag candidate. Only when there is none
                // does an "item" ground object on the pressed tile become one, stored by its id.
                _dragCreature = under != null && under != player ? under : null;
                _dragging = _dragCreature == null && tile is Vector2I at
                            && GroundView.Instance?.At(at, player.Floor) is { Type: "item" } item
                    ? item.Id
                    : null;
                return;
            }
            // _pressed makes sure a release is only acted on when its press was recorded by this
            // handler.
            if (_pressed)
            {
                _pressed = false;
                // Movement under 8 pixels counts as a click. Press at (100,100) and release at
                // (105,104) is about 6.4 pixels, so it walks; a release that hits no tile does
                // nothing.
                bool isClick = click.Position.DistanceTo(_pressAt) < 8f;
                if (!isClick && tile is Vector2I to)
                {
                    // Drag priority is creature, then ground item, then pushing a prop from the
                    // pressed tile. IsInstanceValid skips a creature freed between press and
                    // release.
                    if (_dragCreature is Creature dragged && GodotObject.IsInstanceValid(dragged))
                        player.PushCreature(dragged, to);
                    else if (_dragging is int id)
                        GroundView.Instance?.Move(id, to);
                    else if (_pressTile is Vector2I from)
                        player.PushProp(from, to);
                }
                else if (isClick && tile is Vector2I dest)
                    player.WalkTo(dest, null);
                // Drag state is cleared on every release; _pressTile is simply overwritten on the
                // next press.
                _dragging = null;
                _dragCreature = null;
                return;
            }
        }
        else if (e is InputEventKey key && key.Pressed && !key.Echo)
        {
            // Enter only turns chat on. While chat is on, the LineEdit's own submit handler takes
            // Enter.
            if ((key.Keycode == Key.Enter || key.Keycode == Key.KpEnter) && !Settings.Current.ChatOn)
            {
                SetChat(true);
                GetViewport().SetInputAsHandled();
                return;
            }
            // Escape clears the target and stops walking, but is not marked handled, so other
            // nodes still receive it.
            if (key.Keycode == Key.Escape)
            {
                player.SetTarget(null);
                player.StopWalking();
                return;
            }
            // Space targets the nearest monster only when the chat line is empty and no other
            // LineEdit has focus. With no monster in range, NearestMonster returns null and the
            // target is cleared.
            if (key.Keycode == Key.Space && _input.Text.Length == 0 && (GetViewport().GuiGetFocusOwner() is not LineEdit field || field == _input))
            {
                player.SetTarget(NearestMonster(player));
                GetViewport().SetInputAsHandled();
            }
        }
    }

    /// <summary>
    /// Hidden controls never count as covering a point.
    /// </summary>
    static bool Covers(Control c, Vector2 p) => c.Visible && c.GetGlobalRect().HasPoint(p);

    /// <summary>
    /// A tile counts as water when its ground is Water, or when a prop or house furniture on the
    /// same tile and floor is a water source.
    /// </summary>
    static bool IsWaterAt(Player p, Vector2I t)
    {
        WorldMap map = p.World.Map;
        if (map.GroundAt(t.X, t.Y, p.Floor) == Ground.Water)
            return true;
        return map.Props.Any(pr => pr.X == t.X && pr.Y == t.Y && pr.Level == p.Floor && Food.IsWaterSource(pr.Model))
               || map.Houses.Any(h => h.Level == p.Floor
                                      && h.Furniture.Any(f => f.X == t.X && f.Y == t.Y && Food.IsWaterSource(f.Model)));
    }

    /// <summary>Runs the action at once when the tile is adjacent, otherwise walks there first.</summary>
    static void UseAt(Player player, Vector2I tile, Action use)
    {
        // Adjacency uses the larger of the two axis distances, so diagonals count. With the player
        // at (5,5), tile (6,4) gives 1 and runs now; (7,5) gives 2 and walks first.
        if (Mathf.Max(Mathf.Abs(tile.X - player.Tile.X), Mathf.Abs(tile.Y - player.Tile.Y)) <= 1)
        {
            use();
            return;
        }
        player.WalkTo(tile, use);
    }

    // Lo que hace cada clic derecho sobre el mundo: _Input decide qué hay en la casilla
    // (y anda hasta allí); el trabajo lo hace el Player.

    /// <summary>Clic sobre un NPC: le saluda (un «hola» cada pocos segundos, como escrito en el chat)
    /// y abre su libro de misiones si tiene algo para ti.</summary>
    void TalkTo(Player player, Npc npc)
    {
        // The greeting is rate-limited by _greetReadyAt, but the quest dialog opens on every call.
        player.FaceTowards(npc.Tile);
        if (Now >= _greetReadyAt)
        {
            _greetReadyAt = Now + GreetInterval;
            player.Say("hola");
        }
        QuestDialog.OpenFor(npc);
    }

    /// <summary>La marca dorada de un cofre: abrirlo.</summary>
    static void OpenChest(Player player, Vector2I tile) => player.OpenChest(tile);

    /// <summary>Un cofre de misión o de recompensa en la casilla: abrirlo.</summary>
    static void UseChest(Player player, Vector2I tile) => player.OpenChest(tile);

    static void Climb(Player player, Vector2I tile) => player.Climb(tile);

    static void ToggleLamp(Player player, Vector2I tile) => player.UseLamp(tile);

    /// <summary>La caja fuerte del banco: abre la ventana del banco.</summary>
    static void OpenBank(Player player) => player.BankAction("open");

    static void UseMechanism(Player player, Vector2I tile) => player.UseMechanism(tile);

    /// <summary>Un mueble (armario, barril, caja, estantería): registrarlo.</summary>
    static void UseFurniture(Player player, Vector2I tile) => player.Search(tile);

    static void Mine(Player player, Vector2I tile) => player.Mine(tile);

    /// <summary>
    /// A creature under the cursor takes precedence over a ground object. When neither is found,
    /// nothing is posted.
    /// </summary>
    void Look(Player player, Vector2 screen)
    {
        string text = null;
        Creature picked = PickCreature(screen);
        if (picked != null)
        {
            // The self case must come first, since the player would also match the plain Player
            // pattern.
            text = picked switch
            {
                Player self when self == player => $"Te ves a ti mismo. Nivel {player.Level}.",
                JuegoMmo.Player => "Ves a " + picked.DisplayName + ".",
                Npc => "Ves a " + picked.DisplayName + ".",
                Monster or RemoteMonster => "Ves a " + Article(picked.DisplayName) + ".",
                _ => "Ves a " + picked.DisplayName + "."
            };
        }
        else if (ScreenToTile(screen) is Vector2I tile && GroundView.Instance?.At(tile, player.Floor) is GroundObject ground)
        {
            if (ground.Type == "corpse")
            {
                // A monster corpse uses the monster's name when Rules knows its id, and the raw id
                // otherwise.
                text = ground.What == "player"
                    ? "Ves unos restos humanos."
                    : "Ves los restos de " + Article(Rules.Monsters.TryGetValue(ground.What, out MonsterType type) ? type.Name : ground.What) + ".";
            }
            else if (Elderfalls.Shared.Items.Get(ground.What) is ItemDef def)
            {
                // Only positive stats are listed. Attack 12, Defense 0 and Armor 3 give " (Atq:
                // 12, Arm: 3)".
                var stats = new List<string>();
                if (def.Attack > 0) stats.Add($"Atq: {def.Attack}");
                if (def.Defense > 0) stats.Add($"Def: {def.Defense}");
                if (def.Armor > 0) stats.Add($"Arm: {def.Armor}");
                text = "Ves " + def.Name.ToLowerInvariant()
                       + (stats.Count > 0 ? " (" + string.Join(", ", stats) + ")" : "") + "."
                       + (def.Description.Length > 0 ? " " + def.Description : "");
            }
        }
        if (text != null)
            GameLog.Post(text, new Color(0.55f, 0.95f, 0.55f, 1f));
    }

    /// <summary>
    /// Gender is guessed from the final letter of the original name, case-sensitively. "Rata"
    /// becomes "una rata" and "Lobo" becomes "un lobo".
    /// </summary>
    static string Article(string name) => (name.EndsWith("a") ? "una " : "un ") + name.ToLowerInvariant();

    /// <summary>
    /// Checks the quest dialog, floating windows and the listed panels, then falls back to any
    /// visible PanelContainer anywhere in the HUD tree.
    /// </summary>
    internal bool OverUi(Vector2 p)
    {
        if (QuestDialog.Instance is QuestDialog dialog && dialog.Visible && dialog.GetGlobalRect().HasPoint(p))
            return true;
        return WindowChrome.OverFloating(p) || Covers(_chatPanel, p) || Covers(_inventory, p) || Covers(_bag, p)
               || Covers(_settings, p) || Covers(_mapWindow, p) || Covers(_skills, p) || Covers(_quests, p)
               || Covers(_help, p) || Covers(_loot, p) || Covers(_sidebar, p) || Covers(_actionBar, p)
               || Covers(_micro, p) || Covers(_bagOrb, p) || Covers(_partyFrames, p) || Covers(_partyInvite, p)
               || WindowAt(this, p);
    }

    /// <summary>
    /// Searches depth-first and skips hidden CanvasItems with their whole subtree. Panels set to
    /// MouseFilter Ignore do not count, and SubViewportContainer children are not searched.
    /// </summary>
    static bool WindowAt(Node node, Vector2 p)
    {
        foreach (Node child in node.GetChildren())
        {
            if (child is CanvasItem item && !item.Visible)
                continue;
            if (child is PanelContainer panel && panel.MouseFilter != Control.MouseFilterEnum.Ignore && panel.GetGlobalRect().HasPoint(p))
                return true;
            if (child is not SubViewportContainer && WindowAt(child, p))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Maps a screen point into _view's local space, scales it to the SubViewport's pixel size, and
    /// casts a camera ray down to the plane y = 0. The tile is the floor of the hit's X and Z.
    /// </summary>
    public Vector2I? ScreenToTile(Vector2 screen)
    {
        var viewport = (SubViewport)_camera.GetViewport();
        // The canvas transform inverse gives a point local to _view. Dividing by _view.Size and
        // multiplying by the viewport size converts view pixels to viewport pixels.
        Vector2 local = _view.GetGlobalTransformWithCanvas().AffineInverse() * screen / _view.Size * (Vector2)viewport.Size;
        Vector3 origin = _camera.ProjectRayOrigin(local);
        Vector3 normal = _camera.ProjectRayNormal(local);
        // A ray that is level or points upward, or nearly so, never reaches the ground plane, so
        // no tile is returned.
        if (normal.Y > -0.01f)
            return null;
        // Worked example: origin (10,20,10) with normal (0,-0.8,-0.6) gives t = 25, hit (10,0,-5)
        // and tile (10,-5).
        Vector3 hit = origin + normal * (origin.Y / -normal.Y);
        return new Vector2I(Mathf.FloorToInt(hit.X), Mathf.FloorToInt(hit.Z));
    }

    void BuildToolbar()
    {
        // The bar spans the top of the screen minus the sidebar width and ignores the mouse.
        // Clicks pass through it, and WindowAt does not treat it as a window.
        var bar = new PanelContainer { AnchorLeft = 0f, AnchorRight = 1f, OffsetBottom = 26f, OffsetRight = -SidebarWidth };
        bar.AddThemeStyleboxOverride("panel", new StyleBoxEmpty { ContentMarginLeft = 6f, ContentMarginRight = 8f });
        bar.MouseFilter = Control.MouseFilterEnum.Ignore;
        AddChild(bar);
        _toolbar = bar;

        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 2);
        bar.AddChild(row);
        // This expanding spacer pushes the FPS label to the right end of the row.
        row.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore });

        _fps = new Label { MouseFilter = Control.MouseFilterEnum.Ignore };
        _fps.AddThemeFontSizeOverride("font_size", 11);
        _fps.AddThemeColorOverride("font_color", new Color(0.55f, 0.85f, 0.45f, 1f));
        row.AddChild(_fps);
        _fps.Visible = Settings.Current.ShowFps;
    }

    /// <summary>
    /// Picks the closest living hostile creature on the player's floor, measured by the larger axis
    /// distance. Only distances under 8 qualify, and on a tie the first one found is kept.
    /// </summary>
    Creature NearestMonster(Player player)
    {
        Creature nearest = null;
        int best = 8;
        foreach (Creature creature in Creature.All)
        {
            if (creature == null || !creature.IsHostile || creature.IsDead || creature.Floor != player.Floor)
                continue;
            Vector2I d = creature.Tile - player.Tile;
            int distance = Mathf.Max(Mathf.Abs(d.X), Mathf.Abs(d.Y));
            if (distance < best)
            {
                nearest = creature;
                best = distance;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Returns the creature whose projected mid-body point is closest to the cursor and under 40
    /// pixels away. Creatures must be alive, near the player and on their world's viewed floor;
    /// with no player the nearness check starts from tile (0,0).
    /// </summary>
    Creature PickCreature(Vector2 screen)
    {
        Creature picked = null;
        float best = 40f;
        Vector2I from = Player?.Tile ?? Vector2I.Zero;
        foreach (Creature creature in Creature.All)
        {
            if (creature.IsDead || !creature.Near(from, 22) || creature.Floor != creature.World.ViewFloor)
                continue;
            if (!ToScreen(creature.GlobalPosition + Vector3.Up * creature.HeadHeight * 0.5f, out Vector2 at))
                continue;
            float distance = at.DistanceTo(screen);
            if (distance < best)
            {
                picked = creature;
                best = distance;
            }
        }
        return picked;
    }

    void BuildChat()
    {
        // Builds each log the same way: BBCode on, auto-scroll, and no focus, so clicking a log
        // never steals focus from the chat line.
        RichTextLabel MakeLog() => new RichTextLabel
        {
            BbcodeEnabled = true,
            ScrollFollowing = true,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            FocusMode = Control.FocusModeEnum.None,
            MouseFilter = Control.MouseFilterEnum.Pass,
            MetaUnderlined = false
        };

        // Anchored to the bottom edge. It runs from 10 px from the left to 246 px short of the
        // right edge, and is 169 px tall.
        var panel = new PanelContainer
        {
            AnchorLeft = 0f, AnchorRight = 1f, AnchorTop = 1f, AnchorBottom = 1f,
            OffsetLeft = 10f, OffsetRight = -246f, OffsetTop = -175f, OffsetBottom = -6f
        };
        // PanelStyle builds a new StyleBoxFlat on each call, so lowering the alpha here only
        // affects the chat panel.
        StyleBoxFlat style = PanelStyle();
        Color bg = style.BgColor;
        bg.A = 0.45f;
        style.BgColor = bg;
        Color border = style.BorderColor;
        border.A = 0.5f;
        style.BorderColor = border;
        panel.AddThemeStyleboxOverride("panel", style);
        AddChild(panel);
        _chatPanel = panel;

        var box = new VBoxContainer();
        panel.AddChild(box);
        _chatBox = box;

        // Tabs past the fixed TabNames are private or party conversations kept in _privates.
        _chatTabs = new TabBar { ClipTabs = false, FocusMode = Control.FocusModeEnum.None };
        foreach (string name in TabNames)
            _chatTabs.AddTab(name);
        _chatTabs.AddThemeFontSizeOverride("font_size", 12);
        box.AddChild(_chatTabs);

        _log = MakeLog();
        _log.AddThemeFontSizeOverride("normal_font_size", 13);
        box.AddChild(_log);

        // The server log and NPC log share the space under the tabs. Only one log is shown at a
        // time, chosen by ShowChatTab.
        _serverLog = MakeLog();
        _serverLog.AddThemeFontSizeOverride("normal_font_size", 13);
        _serverLog.Visible = false;
        box.AddChild(_serverLog);

        _npcLog = MakeLog();
        _npcLog.AddThemeFontSizeOverride("normal_font_size", 13);
        _npcLog.Visible = false;
        // Clicking a link in the NPC log makes the player say the link's meta text.
        _npcLog.MetaClicked += meta => Player?.Say(meta.AsString());
        box.AddChild(_npcLog);

        _chatTabs.TabChanged += tab => ShowChatTab((int)tab);

        var inputRow = new HBoxContainer();
        inputRow.AddThemeConstantOverride("separation", 6);
        box.AddChild(inputRow);

        _input = new LineEdit { MaxLength = 200, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _input.AddThemeFontSizeOverride("font_size", 13);
        _input.TextSubmitted += text =>
        {
            // A blank submit toggles chat mode instead of sending anything.
            if (text.Trim().Length == 0)
            {
                SetChat(!Settings.Current.ChatOn);
                return;
            }
            if (_chatTabs.CurrentTab >= TabNames.Length)
            {
                // The tab index is offset by the fixed tabs: with three TabNames, tab 4 reads
                // _privates[1].
                var (name, log) = _privates[_chatTabs.CurrentTab - TabNames.Length];
                NetClient net = NetClient.Instance;
                if (net == null)
                    GameLog.Post("Los mensajes privados necesitan estar conectado al servidor.", GameLog.Warning);
                else if (name == PartyTab)
                    net.Send(new PartyChat("", text.Trim()));
                else
                {
                    net.Send(new PrivateMessage(name, "", text.Trim()));
                    // Sent private messages are echoed locally in yellow. Party chat is not echoed
                    // here.
                    Append(log, _chatTabs.CurrentTab,
                        $"[color=#ffff66]{Clean(Player?.DisplayName ?? "Tú")}: {Clean(text.Trim())}[/color]");
                }
            }
            else if (text.Trim().StartsWith('/'))
            {
                // Slash commands go to the server when connected; offline they run as local
                // DevCommands with the untrimmed text.
                if (NetClient.Instance is NetClient net)
                    net.SendChat(text.Trim());
                else
                    Player?.DevCommand(text);
            }
            else
                Player?.Say(text);

            // The line is cleared after every non-blank submit. With chat off, focus is also
            // released so keys reach the game again.
            _input.Clear();
            if (!Settings.Current.ChatOn)
                _input.ReleaseFocus();
        };
        inputRow.AddChild(_input);

        _chatToggle = new Button
        {
            FocusMode = Control.FocusModeEnum.None,
            TooltipText = "Chat desactivado: WASD y QEZC andan. También con Enter."
        };
        _chatToggle.AddThemeFontSizeOverride("font_size", 11);
        _chatToggle.Pressed += () => SetChat(!Settings.Current.ChatOn);
        inputRow.AddChild(_chatToggle);

        // Sets the toggle's look for the current chat setting before the welcome lines are added.
        UpdateChatLook();
        AddLog("[color=#9be37f]Bienvenido a Elderfalls. ¿Perdido? Pulsa ? (abajo a la derecha, junto a la mochila) o haz clic derecho en Lira.[/color]");
        Append(_serverLog, TabLog, "[color=#888888]Aquí van el botín, la experiencia y los avisos del juego.[/color]");
    }

    /// <summary>
    /// Uses the themed "panel-inset" box when UiKit provides one, and otherwise the flat
    /// PanelStyle.
    /// </summary>
    internal static StyleBox Panel(float padding = 0.55f) => UiKit.Box("panel-inset", padding, 0f) ?? PanelStyle();

    /// <summary>
    /// Returns a new dark, semi-transparent box with a one-pixel gold border on every call, so
    /// callers may change it freely.
    /// </summary>
    internal static StyleBoxFlat PanelStyle()
    {
        var style = new StyleBoxFlat
        {
            BgColor = new Color(0.05f, 0.05f, 0.06f, 0.72f),
            BorderColor = new Color(0.45f, 0.38f, 0.25f, 0.9f),
            BorderWidthTop = 1,
            BorderWidthBottom = 1,
            BorderWidthLeft = 1,
            BorderWidthRight = 1
        };
        style.ContentMarginLeft = 6f;
        style.ContentMarginRight = 6f;
        style.ContentMarginTop = 4f;
        style.ContentMarginBottom = 6f;
        return style;
    }
}
