/*
 * Builds and runs the game's on-screen interface as one singleton canvas layer. _Ready creates
 * everything in one pass: the overlay, the chat, a fixed-height right sidebar, a full-screen float
 * layer for the managed windows, a micro menu of toggle buttons with hotkeys, the action bar, the
 * toolbar, and the sound and effect nodes. It also subscribes to static events from Creature,
 * GameLog, Settings and FriendsPanel, and _ExitTree removes each of those subscriptions. Every
 * frame, _Process prunes expired speech and floating numbers, checks level unlocks, redraws the
 * overlay and keeps the chat line focused. Whether chat is on is stored in
 * Settings.Current.ChatOn, and SetChat, UpdateChatLook and OnSettingsChanged keep the input's
 * focus and look in step with it.
 */
using System;
using System.Collections.Generic;
using Elderfalls.Shared;
using Godot;
using JuegoMmo.Items;

namespace JuegoMmo;

/// HUD: a draggable chat window, optional minimap, the bag (B or the
/// backpack icon), speech bubbles above creatures and floating damage numbers.
public partial class Hud : CanvasLayer
{
    /// <summary>
    /// Set in _Ready to the newest HUD. _ExitTree clears it only while it still points to this one,
    /// so an older HUD leaving the tree cannot wipe a newer HUD's reference.
    /// </summary>
    public static Hud Instance { get; private set; }

    private SubViewportContainer _view;
    private Camera3D _camera;
    private Overlay _overlay;
    private RichTextLabel _log;
    private RichTextLabel _serverLog;
    private RichTextLabel _npcLog;
    private const int TabLocal = 0, TabLog = 1, TabNpc = 2;
    private TabBar _chatTabs;
    private LineEdit _input;
    private Button _chatToggle;
    private Control _chatPanel;
    private Control _bag;
    private MicroMenu _micro;
    private BagOrb _bagOrb;
    private Control _partyFrames, _partyInvite;
    private HuntPanel _hunts; // host de la ventana, para seguir su descubrimiento
    /// <summary>
    /// Raised by CheckUnlocks when the player reaches HuntLevel and cleared when the hunt window is
    /// toggled from the micro menu. It is passed as the hunt entry's last callback.
    /// </summary>
    private bool _huntNew;
    /// <summary>
    /// The last level CheckUnlocks saw. Zero means no level has been recorded yet, so the first
    /// reading is only stored and posts nothing.
    /// </summary>
    private int _seenLevel;
    /// <summary>
    /// With the minimap, SideTop is 6 + 192 = 198 and SidebarHeader is 198 + 86 + 2 = 286. Without
    /// it, SideTop is 12 and SidebarHeader is 12 + 86 + 2 = 100.
    /// </summary>
    private const float MiniTop = 6f, MiniBlock = 192f, BarsBlock = 86f;
    /// <summary>
    /// Level at which hunts unlock. CheckUnlocks and the hunt entry's lock-text callback both
    /// compare the player's level against it.
    /// </summary>
    private const int HuntLevel = 3;

    /// Top of the sidebar's stack: below the minimap, or the game's own top.
    public static float SideTop =>
        !ShowMinimap ? 12f : MiniTop + MiniBlock;

    /// Fixed height of the sidebar's header: the minimap and the bars. The
    /// bag is anchored to it, so it keeps its place.
    public static float SidebarHeader =>
        SideTop + BarsBlock + 2;

    /// <summary>
    /// Read from the settings on every access, so SideTop and SidebarHeader follow the current
    /// setting. The sidebar's OffsetBottom, however, is computed from it only once, in _Ready.
    /// </summary>
    public static bool ShowMinimap => Settings.Current.ShowMinimap;
    private MapWindow _mapWindow;
    private SettingsPanel _settings;
    private Control _inventory;
    private Control _skills;
    private Control _toolbar;
    private Control _loot;
    private Control _quests;
    private Control _help;
    private Control _sidebar;
    private Control _actionBar;
    private HelperPanel _helperPanel;
    /// <summary>
    /// The sidebar sits this far in from the right edge, and ApplyLayout stops the toolbar at the
    /// same offset so the two do not overlap.
    /// </summary>
    public const int SidebarWidth = 236;
    private Label _fps;

    private double _greetReadyAt;
    private int? _dragging;
    private Creature _dragCreature;
    private Vector2I? _pressTile;
    private Vector2 _pressAt;
    private bool _pressed;
    private VBoxContainer _chatBox;
    private const double GreetInterval = 2;
    public const string PartyTab = "[Grupo]";
    private (string Text, double At)? _bottom;
    private static double? _levelUpAt;

    /// Si la línea del chat tiene el teclado.
    public static bool Typing { get; private set; }

    /// <summary>
    /// Searches the "player" group on each access and is null until a player node exists, so every
    /// caller checks for null.
    /// </summary>
    private Player Player => GetTree().GetFirstNodeInGroup("player") as Player;
    /// <summary>
    /// Engine ticks converted to seconds, for example 2500 ms becomes 2.5. These values timestamp
    /// speech expiry and floating numbers.
    /// </summary>
    private static double Now => Time.GetTicksMsec() / 1000.0;

    /// <summary>
    /// Stretches the world view to the right edge and stops the toolbar at the sidebar. It places
    /// the chat panel's right edge at 42% of the screen width, about 806 px on a 1920 px screen.
    /// </summary>
    private void ApplyLayout()
    {
        _view.OffsetRight = 0;
        // _toolbar may still be null here; in that case only the view and the chat are laid out.
        if (_toolbar != null) _toolbar.OffsetRight = -SidebarWidth;
        _chatPanel.AnchorRight = 0.42f;
        _chatPanel.OffsetRight = 0;
    }

    /// <summary>
    /// Runs every frame and returns at once unless the level changed. A change from 2 to 3, or a
    /// jump from 1 to 4, posts the hunt notice, plays a sound and sets _huntNew. Later level-ups do
    /// nothing because before is already at least 3.
    /// </summary>
    private void CheckUnlocks()
    {
        var player = Player;
        if (player == null || player.Level == _seenLevel) return;
        var before = _seenLevel;
        _seenLevel = player.Level;
        // The first level ever seen, for example loading in at level 5, is only recorded, so an
        // existing character gets no unlock notice.
        if (before == 0) return;
        if (before < HuntLevel && player.Level >= HuntLevel)
        {
            GameLog.Post("Tu cacería está lista. Acepta el primer desafío (botón de la calavera, Ctrl+J).",
                GameLog.Advance);
            Sfx.Play("quest");
            _huntNew = true;
        }
    }

    /// <summary>
    /// The order matters: the chat is built before the settings handlers can touch _input, and the
    /// windows exist before the micro menu lambdas capture them.
    /// </summary>
    public override void _Ready()
    {
        Instance = this;
        _view = GetNode<SubViewportContainer>(ViewPath);
        _camera = GetNode<Camera3D>(CameraPath);
        // The "--nohud" user argument only hides the layer. Every node is still built, so the
        // fields and event handlers stay valid.
        if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--nohud") >= 0)
            Visible = false;
        // The overlay ignores the mouse so clicks reach the world. _Process redraws it every
        // frame.
        _overlay = new Overlay { Hud = this, MouseFilter = Control.MouseFilterEnum.Ignore };
        _overlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_overlay);
        AddChild(new DropCatcher { Hud = this });
        BuildChat();
        ItemIcons.Ensure(this);
        // El mundo topa con la sidebar y el toolbar
        _view.OffsetRight = 0;

        // Sidebar; la barra de arriba se construye al final, cuando ya existen
        // sus asientos, para repartirse los botones.
        // Altura fija: así la mochila (anclada a la parte de arriba de este
        // bloque) conserva su sitio.
        var sidebar = new Control
        {
            AnchorLeft = 1, AnchorRight = 1, OffsetLeft = -SidebarWidth,
            OffsetBottom = SidebarHeader, MouseFilter = Control.MouseFilterEnum.Ignore
        };
        AddChild(sidebar);
        _sidebar = sidebar;
        // Windows that float over the game are added to its own layer,
        // blocked only where they are drawn.
        var floatLayer = new Control
        {
            Name = "VentanasFlotantes", MouseFilter = Control.MouseFilterEnum.Ignore
        };
        floatLayer.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(floatLayer);
        AddChild(new WindowDrag());
        // Stored before any window is created, so windows can find the shared layer.
        WindowChrome.FloatLayer = floatLayer;
        _inventory = new InventoryPanel();
        Control battle = new BattleList();
        _bag = new BagPanel();
        var trade = new TradeWindow();
        // The trade window is added to the float layer deferred, after _Ready, and is not passed
        // to WindowChrome.Manage like the others.
        Callable.From(() => floatLayer.AddChild(trade)).CallDeferred();
        _loot = new LootWindow();
        _skills = new SkillsPanel();
        _quests = new QuestPanel();
        Control spells = new SpellsPanel();
        Control friends = new FriendsPanel();
        Control party = new PartyPanel();
        Control hunts = new HuntPanel();
        _hunts = (HuntPanel)hunts;
        Control bank = new BankWindow();
        Control outfit = new OutfitWindow();
        Control compendium = new CompendiumWindow();
        Control helper = _helperPanel = new HelperPanel();
        // These four start hidden. Their Ready handler fires after their own _Ready when they are
        // added below, so it overrides any visibility they set for themselves.
        foreach (var closed in new Control[] { _inventory, battle, _bag, _skills })
            closed.Ready += () => closed.Visible = false;
        // Child order inside floatLayer follows this array, so a window listed later draws above
        // one listed earlier.
        foreach (var w in new[]
        {
            _quests, _inventory, hunts, battle, _bag, _loot, _skills, spells, friends,
            party, bank, outfit, helper, compendium
        })
        {
            floatLayer.AddChild(w);
            WindowChrome.Manage(w);
        }
        AddChild(new QuestDialog());
        _partyFrames = new PartyFrames { Position = new Vector2(10, 34) };
        AddChild(_partyFrames);
        _partyInvite = new PartyInviteToast();
        AddChild(_partyInvite);
        var bigMap = new MapWindow();
        AddChild(bigMap);
        _mapWindow = bigMap;
        ((InventoryPanel)_inventory).BackpackClicked += () =>
        {
            _bag.Visible = !_bag.Visible;
            Sfx.Play("bag");
        };
        FriendsPanel.OpenPrivate += OpenPrivate;
        _micro = new MicroMenu
        {
            AnchorLeft = 1, AnchorRight = 1, AnchorTop = 1, AnchorBottom = 1,
            OffsetRight = -10, OffsetTop = -50, OffsetBottom = -10
        };
        AddChild(_micro);
        _bagOrb = new BagOrb
        {
            AnchorLeft = 1, AnchorRight = 1, AnchorTop = 1, AnchorBottom = 1,
            OffsetRight = -10, OffsetLeft = -68, OffsetTop = -114, OffsetBottom = -56,
            IsOpen = () => _bag.Visible
        };
        _bagOrb.Pressed += () =>
        {
            _bag.Visible = !_bag.Visible;
            Sfx.Play("bag");
        };
        AddChild(_bagOrb);
        // Each entry takes an id, a tooltip, a hotkey, a toggle action and an open-state query.
        _micro.Add("personaje", "Personaje: equipo y postura de combate",
            Key.C, () => _inventory.Visible = !_inventory.Visible, () => _inventory.Visible);
        _micro.Add("mochila", "Mochila", Key.B,
            () =>
            {
                _bag.Visible = !_bag.Visible;
                Sfx.Play("bag");
            }, () => _bag.Visible);
        _micro.Add("hechizos", "Libro de hechizos", Key.P,
            () => spells.Visible = !spells.Visible, () => spells.Visible);
        _micro.Add("habilidades", "Habilidades", Key.K,
            () => _skills.Visible = !_skills.Visible, () => _skills.Visible);
        _micro.Add("misiones", "Misiones", Key.L,
            () => _quests.Visible = !_quests.Visible, () => _quests.Visible);
        // This entry also takes a callback that returns either null or a text naming the unlock
        // level, plus the _huntNew flag. Toggling the window clears that flag.
        _micro.Add("caceria", "Cacería: mata N criaturas por oro, pociones y experiencia", Key.J,
            () =>
            {
                hunts.Visible = !hunts.Visible;
                _huntNew = false;
            }, () => hunts.Visible, () =>
            {
                var player = Player;
                // A missing player also yields null, so no lock text is given before a player
                // exists.
                return player == null || player.Level >= HuntLevel ? null
                    : $"La cacería se desbloquea a nivel {HuntLevel}.";
            }, () => _huntNew);
        _micro.Add("grupo", "Grupo", Key.G,
            () => party.Visible = !party.Visible, () => party.Visible);
        _micro.Add("ayudante", "Ayudante: contrata a Eco para que te acompañe",
            Key.Y, () => helper.Visible = !helper.Visible, () => helper.Visible);
        _micro.Add("amigos", "Amigos y mensajes privados", Key.O,
            () => friends.Visible = !friends.Visible, () => friends.Visible);
        _micro.Add("combate", "Lista de combate", Key.U,
            () => battle.Visible = !battle.Visible, () => battle.Visible);
        _micro.Add("atuendo", "Atuendo: los colores de tu personaje", Key.T,
            () => outfit.Visible = !outfit.Visible, () => outfit.Visible);
        _micro.Add("compendio", "Compendium: creatures and what they drop", Key.N,
            () => compendium.Visible = !compendium.Visible, () => compendium.Visible);
        // No hotkey is bound through the menu; the tooltip names M instead.
        _micro.Add("mapa", "Mapa grande (también M)", Key.None, bigMap.Toggle,
            () => bigMap.Visible);
        // _settings and _help are assigned later in _Ready. These lambdas read the fields only
        // when invoked, so they work once _Ready has finished.
        _micro.Add("ajustes", "Ajustes", Key.Comma,
            () => _settings.Toggle(), () => _settings.Visible);
        _micro.Add("ayuda", "Ayuda: controles y primeros pasos", Key.Slash,
            () => ((HelpPanel)_help).Toggle(), () => _help.Visible);
        // Una misión recién aceptada se abre sola para que se vea a dónde ir.
        GameLog.Posted += OpenNewQuest;

        // Action bar, bottom left.
        var actionBar = new ActionBar
        {
            AnchorLeft = 0, AnchorTop = 1, AnchorBottom = 1,
            OffsetLeft = 10, OffsetTop = -232, OffsetBottom = -182
        };
        AddChild(actionBar);
        _actionBar = actionBar;
        // Moving these to the front puts the overlay, then the windows, the big map and the quest
        // dialog above the sidebar, menus and action bar. Nodes added after this point still come
        // later in child order.
        _overlay.MoveToFront();
        floatLayer.MoveToFront();
        bigMap.MoveToFront();
        QuestDialog.Instance?.MoveToFront();
        // La disposición del chat y de la barra de arriba se aplica diferida.
        Callable.From(ApplyLayout).CallDeferred();
        // Barra de arriba.
        BuildToolbar();

        Creature.Spoke += OnSpoke;
        Creature.Damaged += OnDamaged;
        Creature.Healed += OnHealed;
        Creature.Died += OnDied;
        GameLog.Posted += OnPosted;

        AddChild(new Tutorial());
        AddChild(new Sfx());
        AddChild(new Ambience());
        AddChild(new Music());
        AddChild(new Voice());
        AddChild(new BloodSplats());
        AddChild(new Vfx());
        AddChild(new TutorialGuide());
        AddChild(new WelcomeWindow());
        AddChild(new RewardWindow());
        AddChild(new DeathWindow());
        _help = new HelpPanel();
        _help.AddToGroup("help");
        AddChild(_help);
        _settings = new SettingsPanel();
        AddChild(_settings);
        Settings.Changed += OnSettingsChanged;
        // Tooltips sin panel de fondo.
        var noTooltip = (UiKit.Theme()?.Duplicate() as Theme) ?? new Theme();
        noTooltip.SetStylebox("panel", "TooltipPanel", new StyleBoxEmpty());
        // Only direct Control children present now get the theme. Their Control descendants
        // inherit it, while children that are not Controls are skipped.
        foreach (var child in GetChildren())
            if (child is Control ui) ui.Theme = noTooltip;
    }

    /// <summary>
    /// Each static subscription made in _Ready is removed here. Otherwise those events would keep
    /// calling handlers on a HUD that has left the tree.
    /// </summary>
    public override void _ExitTree()
    {
        FriendsPanel.OpenPrivate -= OpenPrivate;
        if (Instance == this) Instance = null;
        Creature.Spoke -= OnSpoke;
        Creature.Damaged -= OnDamaged;
        Creature.Healed -= OnHealed;
        Creature.Died -= OnDied;
        GameLog.Posted -= OnPosted;
        GameLog.Posted -= OpenNewQuest;
        Settings.Changed -= OnSettingsChanged;
    }

    /// <summary>
    /// Matches only the text prefix. It opens the quest panel and never closes it.
    /// </summary>
    private void OpenNewQuest(string text, Color _)
    {
        if (text.StartsWith("Nueva misión"))
            _quests.Visible = true;
    }

    private void OnSettingsChanged()
    {
        if (_chatPanel != null) ApplyLayout();
        UpdateChatLook();
        // Apagar el chat devuelve el teclado a la partida al momento: WASD tiene que andar ya.
        if (!Settings.Current.ChatOn) _input.ReleaseFocus();
        _fps.Visible = Settings.Current.ShowFps;
    }

    /// <summary>
    /// Runs every frame: pruning, progression checks, redraw, the FPS label, then chat focus.
    /// </summary>
    public override void _Process(double delta)
    {
        var now = Now;
        // A bubble is dropped once its expiry time Item3 has passed or its creature Item1 has been
        // freed.
        _speech.RemoveAll(s => s.Item3 < now || !GodotObject.IsInstanceValid(s.Item1));
        // A floating number lives 1.2 s after its timestamp Item4.
        _floating.RemoveAll(f => now - f.Item4 > 1.2);
        // Experiencia y desbloqueos del jugador.
        var player = Player;
        if (player != null) TrackExperience(player);
        CheckUnlocks();
        _overlay.QueueRedraw();
        _fps.Text = $"FPS {Engine.GetFramesPerSecond()}";
        // Con el chat encendido, el foco vuelve a la línea de escribir.
        if (Settings.Current.ChatOn && GetViewport().GuiGetFocusOwner() is not LineEdit) _input.GrabFocus();
        // Set after the refocus above, so it reflects this frame's final focus.
        Typing = _input.HasFocus();
    }

    /// Turns the chat on or off. With it off the keyboard is free WASD for
    /// walking and the command line is never taken; the first time, a log line
    /// explains how to turn it back on.
    private void SetChat(bool on)
    {
        Settings.Current.ChatOn = on;
        Settings.Save();
        if (on) _input.GrabFocus();
        else _input.ReleaseFocus();
        UpdateChatLook();
        // Once is true only when Told.Add accepts "chatoff", so the hint is posted a single time.
        if (!on && Once("chatoff"))
            GameLog.Post("Chat desactivado: anda con WASD (y Q, E, Z, C en "
                + "diagonal). Pulsa Enter para volver a escribir.", GameLog.Info);
    }

    /// <summary>
    /// When chat is off, the input is dimmed to 55% alpha and the toggle button is tinted orange.
    /// </summary>
    private void UpdateChatLook()
    {
        var on = Settings.Current.ChatOn;
        _input.PlaceholderText = on
            ? "Escribe y pulsa Enter · Enter sin texto desactiva el chat para andar con WASD"
            : "Chat desactivado: WASD y QEZC andan · Enter para escribir";
        _input.Modulate = on ? Colors.White : new Color(1f, 1f, 1f, 0.55f);
        _chatToggle.Text = on ? "Chat ON" : "Chat OFF";
        _chatToggle.Modulate = on ? Colors.White : new Color(1f, 0.75f, 0.4f, 1f);
    }

    /// <summary>
    /// Returns Told.Add's result for the given key.
    /// </summary>
    private static bool Once(string what) => Told.Add(what);
}
