using Elderfalls.Shared;
using Godot;

namespace JuegoMmo;

/// <summary>
/// In-game UI: chat log and input, windows and panels, and a FPS counter.
/// </summary>
public partial class Hud : CanvasLayer
{
    /// <summary>
    /// The player this HUD follows.
    /// </summary>
    public Node3D Player { get; set; }

    /// <summary>
    /// The SubViewportContainer that hosts the game.
    /// </summary>
    [Export] public NodePath ViewPath { get; set; }

    /// <summary>
    /// The raycaster's Camera3D.
    /// </summary>
    [Export] public NodePath CameraPath { get; set; }

    SubViewportContainer _view;
    Camera3D         _camera;

    Control _overlay;
    RichTextLabel _log;
    WatcherLog    _serverLog;
    WatcherLog    _npcLog;
    TabContainer  _chatTabs;
    TokenTray     _input;
    CheckButton _chatToggle; // shows or hides the log AND the input together
    Panel _chatPanel;       // whole chat backdrop
    PanelContainer _bag;    // character/inventory panel
    PanelContainer _micro;  // character button panel
    Button _bagOrb;         // bag button that toggles the bag panel
    Control _partyFrames;   // party member frames
    Control _partyInvite;   // local invite popup
    PanelContainer _hunts;  // hunt panel
    Control        _huntNew; // new-hunt notice
    int _seenLevel = 1; // skill level the HUD last announced

    MapWindow       _mapWindow; // the world map
    PreferenceWindow    _settings;  // settings
    InventoryWindow _inventory; // the inventory itself
    SkillsWindow    _skills;    // skills and spells
    PanelContainer  _toolbar;   // inventory quick-slot strip
    ContainerLoot   _loot;      // looting a item container
    QuestWindow     _quests;    // active quests and their stages
    HelpWindow      _help;      // help
    PanelContainer  _sidebar;   // shortcuts
    Panel           _actionBar;
    PanelContainer  _helperPanel;
    Label _fps;

    double _greetReadyAt;

    int         _dragCreature;
    Vector2     _pressAt;
    HoverTarget _pressed = HoverTarget.World;

    RichTextLabel _chatBox;
    int _lastExp;
}
