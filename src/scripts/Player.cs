/*
 * Runs the character the local user controls in a Godot scene. It turns keys, clicks and spoken
 * spell words into steps, attacks, trades, gathering and quest actions, and it keeps level, gold,
 * mana, inventory and the character sheet. Most actions branch on the network client: when one
 * exists the request is sent and server updates (ApplyNetStats, ApplyNetInventory, ApplyNetSkills,
 * ApplyHunt) rewrite local state; without one the shared game rules are applied here and progress
 * is saved to a JSON file. Each frame _Process runs the logout countdown, the base creature
 * update, timers and regeneration, then picks the next step from held keys, a queued key, a
 * planned path or a chase target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Elderfalls.Shared;
using Godot;
using JuegoMmo.Dev;
using JuegoMmo.Items;
using JuegoMmo.Net;

namespace JuegoMmo;

public partial class Player : Creature, IQuestHolder
{
    /// <summary>
    /// Resolved in _Ready to the World node that hosts the map; the default expects World to be a
    /// sibling of this node.
    /// </summary>
    [Export] public NodePath WorldPath = "../World";

    /// <summary>
    /// Returns the temple tile of the current home city, and offline it is where the character
    /// wakes, revives and returns on load. The map's HomeX/HomeY are passed along with the home id,
    /// and Cities.Temple decides which of them to use.
    /// </summary>
    public Vector2I HomeTemple()
    {
        var (x, y) = Cities.Temple(Sheet.Home, World.Map.HomeX, World.Map.HomeY);
        return new Vector2I(x, y);
    }

    /// <summary>
    /// Map start tile. It is set in _Ready and replaced by the new home temple after a boat trip;
    /// --planta= places the character near it on another floor.
    /// </summary>
    public Vector2I StartTile;

    /// <summary>
    /// Level, Experience and Mana are written only inside this class: offline by leveling, death
    /// and loading, online by ApplyNetStats.
    /// </summary>
    public int Level { get; private set; } = 1;
    public long Experience { get; private set; }
    public int Gold { get; set; }
    /// <summary>
    /// A plain counter rather than bag items: buying a potion increments it, DrinkPotion spends
    /// one, and saves keep it as its own field.
    /// </summary>
    public int Potions { get; set; } = 2;
    public int Mana { get; private set; }
    /// <summary>
    /// Starts at 60 and is replaced by Sheet.MaxMana(Level) on the first ApplyLevelStats or by the
    /// server's value in ApplyNetStats.
    /// </summary>
    public int MaxMana { get; private set; } = 60;
    /// <summary>Cuánto adelanta/atrasa el reloj del servidor sobre el de este
    ///aparato: el TurnLeftMs que llega por red se corrige con él, o la cuenta
    ///atrás se pasea sola respecto al servidor.</summary>
    public long HuntClockOffset;
    /// <summary>
    /// Replaced by a fresh starter inventory again in _Ready before LoadGame fills it from the
    /// save.
    /// </summary>
    public Inventory Inventory { get; private set; } = Inventory.Starter();
    /// <summary>Cómo es tu personaje: la hoja del tibiano.</summary>
    public CharacterSheet Sheet { get; } = new();
    /// <summary>
    /// Snapshot the skills window reads; offline it is rebuilt by RefreshSkillsView, online it is
    /// the server's packet as received.
    /// </summary>
    public SkillsUpdate SkillsView { get; private set; }
    /// <summary>
    /// Lets the base creature take stairs when it steps onto them.
    /// </summary>
    protected override bool UsesStairs => true;
    public event Action? InventoryChanged;
    public event Action? HuntChanged;
    public event Action? SkillsChanged;
    public event Action? BuybackChanged;
    /// <summary>
    /// Assigned in _Ready; OnInventoryChanged uses it, so that method must not run before _Ready.
    /// </summary>
    private EquipmentLook _look = null!;
    private OmniLight3D _torch = null!;
    /// <summary>Cuándo aprendiste la luz: solo se anuncia cuando la lección es
    ///nueva, no en cada vida en la que ya la tienes.</summary>
    private const string LightLearned = "Ya puedes lanzar «fiat lux» (F7): bajo tierra, tendrás luz a tu alrededor.";

    /// <summary>El conjuro que ilumina a uno mismo: el nivel donde se aprende.</summary>
    private static int LightLevel => Spells.Find("fiat lux")?.Level ?? 2;

    /// <summary>
    /// Set only inside Place, so Teleport skips its sounds and flash for silent placements such as
    /// loading a game.
    /// </summary>
    private bool _quiet;

    private double _regenTimer, _manaRegenTimer, _spellCooldown, _hasteUntil;
    private double _potionCooldown, _doorWarned;
    /// <summary>
    /// Seconds left until the next offline autosave; the first save comes 30 s after start.
    /// </summary>
    private double _autosaveTimer = 30;

    /// <summary>
    /// A direction pressed while a step was still playing; Walk consumes it once, so only the
    /// latest press survives.
    /// </summary>
    private Direction? _queued;
    /// <summary>
    /// Path-following state: _repathed allows one immediate replan after a failed step,
    /// _pathRetries counts the delayed retries (up to 3), _pathRetryAt holds the time before which
    /// FollowPath waits, and _stepsSincePlan triggers a periodic replan.
    /// </summary>
    private bool _repathed;
    private Action? _onArrive;
    private readonly int _gender;
    private int _pathRetries;
    private int _stepsSincePlan;
    private double _pathRetryAt;
    /// <summary>
    /// _farTravel widens the path search budget and stops the periodic replan; _beside asks the
    /// path finder to end next to the goal instead of on it. StopWalking clears both.
    /// </summary>
    private bool _farTravel;
    private bool _beside;
    private double _pushReadyAt;
    private double _drinkReadyAt;
    private double _lightUntil;
    private double _mineReadyAt;
    private double _fishReadyAt;
    /// <summary>
    /// Toggled by the /rapido dev command; doubles walking speed in TryStep.
    /// </summary>
    private bool _devFast;
    // La partida guardada no se pudo leer: no se escribe encima.
    private bool _unreadSave;
    /// <summary>
    /// Toggled by /gm: triples speed in TryStep and refills health and mana when switched.
    /// </summary>
    public bool GodMode;
    /// <summary>
    /// Speed reported by the server; TryStep uses it only online and only when it is faster than
    /// the locally computed speed.
    /// </summary>
    public int ServerSpeed;

    public Buyback Buyback { get; } = new();
    private readonly Queue<Direction> _path = new();
    /// <summary>
    /// Absolute time until which the character counts as in combat, -1 before the first fight;
    /// MarkCombat extends it to 60 s ahead and Logout.Blocked reads it.
    /// </summary>
    private double _combatUntil = -1;
    /// <summary>
    /// Time the pending logout completes, or -1 when none is pending; _logoutAnnounced remembers
    /// the last whole second posted so each countdown value is logged at most once.
    /// </summary>
    private double _logoutAt = -1;
    private int _logoutAnnounced = -1;
    /// <summary>
    /// Separate random sources for hunt offers and for mining; Fish also draws from _mineRng.
    /// </summary>
    private readonly Random _huntRng = new();
    private readonly Mining _mining = new();
    private readonly Random _mineRng = new();
    private readonly Fishing _fishing = new();

    public bool Online => NetClient.Instance != null;

    /// <summary>
    /// Body and gender are fixed before the node enters the tree because they choose the model. The
    /// --mujer argument forces gender 1 over the saved setting, and --body=N overrides the saved
    /// body; "--body=" is 7 characters, so arg[7..] is the number, and text that does not parse
    /// leaves the setting in place.
    /// </summary>
    public Player()
    {
        int gender = Array.IndexOf(OS.GetCmdlineUserArgs(), "--mujer") >= 0 ? 1 : Settings.Current.Gender;
        int body = Settings.Current.Body;
        foreach (string arg in OS.GetCmdlineUserArgs())
            if (arg.StartsWith("--body=") && int.TryParse(arg[7..], out int b))
                body = b;
        _gender = gender;
        Sheet.Gender = gender;
        Sheet.Body = body;
        ModelPath = PlayerLooks.ModelFor(gender, body);
        AnimationDonor = "res://assets/characters/tripo/hero_knight.glb";
        ModelScale = PlayerLooks.ScaleFor(gender, body);
        HeadHeight = PlayerLooks.HeadFor(gender, body);
        DisplayName = GameSession.PlayerName;
        // Level-1 health as a placeholder; ApplyLevelStats or ApplyNetStats replaces it once the
        // real level is known.
        MaxHealth = Sheet.MaxHp(1);
        UseTripoAnimations();
    }

    public override void Teleport(Vector2I tile, int floor)
    {
        // A move counts as a blink when either axis changes by more than 3 tiles (the larger of
        // the two distances): moving from (10,10) to (14,12) gives 4, so a portal sound, flash and
        // camera snap follow, while a 3-tile move glides normally.
        bool blink = Mathf.Max(Mathf.Abs(tile.X - Tile.X), Mathf.Abs(tile.Y - Tile.Y)) > 3;
        if (!_quiet && IsInsideTree())
        {
            // The floor check comes first, so a floor change plays the stairs sound even when it
            // is also a blink.
            if (floor != Floor)
                Sfx.Play("stairs");
            else if (blink)
                Sfx.Play("portal");
        }
        if (blink && !_quiet && IsInsideTree())
            TeleportFlash.Play(this);

        base.Teleport(tile, floor);
        // The camera snap runs after base.Teleport so it jumps to the new position instead of
        // sliding across the map; unlike the sound and flash, it also runs for quiet placements.
        if (blink && IsInsideTree())
        {
            CameraRig? cam = GetViewport().GetCamera3D() as CameraRig;
            cam?.Snap();
        }
        if (World != null)
        {
            World.ViewFloor = floor;   // la planta que se mira sigue a la que se pisa
            World.StreamNow();         // y los mundos se muestran al instante
        }
    }

    /// <summary>
    /// Teleport without sound or flash, used when the character is being put into place rather than
    /// travelling. _quiet is cleared right after, so any later Teleport is audible again.
    /// </summary>
    public void Place(Vector2I tile, int floor)
    {
        _quiet = true;
        Teleport(tile, floor);
        _quiet = false;
    }

    /// <summary>
    /// Order matters here: Spawn needs the World before base._Ready, LoadGame must run after the
    /// starter inventory is created so saved items replace it, and the network client starts last,
    /// once the character is placed and dressed.
    /// </summary>
    public override void _Ready()
    {
        AddToGroup("player");
        TeleportFlash.Warm(this);
        // Deferred to the end of the frame so the effect warm-up runs after the node has finished
        // entering the tree.
        Callable.From(() => Vfx.Warm(this)).CallDeferred();
        World world = GetNode<World>(WorldPath);
        StartTile = new Vector2I(world.Map.StartX, world.Map.StartY);
        Spawn(world, StartTile, 0);
        base._Ready();

        _torch = new OmniLight3D
        {
            LightColor = new Color(1f, 0.86f, 0.68f),
            LightEnergy = 0.85f,
            OmniRange = 4.5f,
            Position = Vector3.Up * 2.2f,
            Visible = false,
        };
        AddChild(_torch);
        // The --luz argument turns the underground torch into a wide, bright overhead light.
        if (Array.IndexOf(OS.GetCmdlineUserArgs(), "--luz") >= 0)
        {
            _torch.OmniRange = 28f;
            _torch.LightEnergy = 2.2f;
            _torch.Position = Vector3.Up * 9f;
            _torch.OmniAttenuation = 0.4f;
        }

        Mana = MaxMana;
        Creature.Spoke += OnSpoke;
        _look = new EquipmentLook(this);
        Inventory = Inventory.Starter();

        LoadGame();
        // Al volver, a tu aldea: el continente no es donde despiertas cada vez.
        if (Sheet.Home != "alba")
            Place(World.FreeNear(HomeTemple()), 0);
        else if (World.Map.TempleX is not null && !Destiny.Pending(Sheet, Level, Experience))
            Place(World.FreeNear(HomeTemple()), 0);
        // --planta=N places the character near the start tile on floor N; "--planta=" is 9
        // characters, hence arg[9..].
        foreach (string arg in OS.GetCmdlineUserArgs())
            if (arg.StartsWith("--planta=") && int.TryParse(arg[9..], out int floor))
                Place(World.FreeNear(StartTile, floor), floor);
        // Runs once after loading so stats, the weapon and shield look, and listeners reflect the
        // loaded inventory.
        OnInventoryChanged();
        Sheet.Outfit = Look.IsValid(Settings.Current.Outfit) ? Settings.Current.Outfit : Look.Default;
        // --look=a,b,c,d overrides the outfit with four numbers packed by Look.Pack; exactly four
        // comma parts are required, and int.Parse throws if any part is not a number.
        foreach (string arg in OS.GetCmdlineUserArgs())
            if (arg.StartsWith("--look=") && arg.Substring(7).Split(',') is { Length: 4 } l)
                Sheet.Outfit = Look.Pack(int.Parse(l[0]), int.Parse(l[1]), int.Parse(l[2]), int.Parse(l[3]));
        ApplyOutfit(Sheet.Outfit); // y lo viste de verdad

        DemoRunner.TryStart(GetTree());       // autopiloto: --demo
        NetClient.TryStart(GetParent());      // hilo de red: todo pasa por Godot
    }

    /// <summary>
    /// Throttles the reaction to walking into a locked door. Online it resends a move in the facing
    /// direction; offline it posts the reason if there is one. Every call pushes the quiet window
    /// 1.5 s ahead, so bumps repeated faster than that stay silent after the first.
    /// </summary>
    protected override void OnDoorBlocked(Vector2I door, string why)
    {
        if (NetClient.Instance is { } net)
        {
            if (Time.GetTicksMsec() / 1000.0 > _doorWarned)
                net.SendMove(Facing);
        }
        else if (why.Length > 0)
        {
            if (Time.GetTicksMsec() / 1000.0 > _doorWarned)
                GameLog.Post(why, GameLog.Warning);
        }
        _doorWarned = Time.GetTicksMsec() / 1000.0 + 1.5;
    }

    public override bool TryStep(Direction dir)
    {
        // Recomputed before every step so haste, /rapido and /gm take effect right away, and the
        // factors multiply: with both dev toggles on, speed is six times the level-based value.
        Speed = Movement.PlayerSpeed(Level, _hasteUntil > 0) * (_devFast ? 2 : 1) * (GodMode ? 3 : 1);
        if (NetClient.Instance != null && ServerSpeed > Speed)
            Speed = ServerSpeed;
        // The move is sent to the server only after the local step succeeds, and quest movement
        // triggers fire here only offline.
        if (!base.TryStep(dir)) return false;
        NetClient.Instance?.SendMove(dir);
        if (NetClient.Instance == null)
            Elderfalls.Shared.Quests.OnMove(this, Tile.X, Tile.Y, Floor);
        return true;
    }

    public void SetTarget(Creature? target)
    {
        Target = target;
        // Chasing follows the user setting; the attack request is sent even when target is null,
        // which tells the server to stop attacking.
        Chasing = target != null && Settings.Current.ChaseOnAttack;
        NetClient.Instance?.SendAttack(target);
        if (target != null)
            GameLog.Post($"Atacas a {target.DisplayName.ToLowerInvariant()}.", GameLog.Info);
    }

    /// <summary>
    /// The event handler is removed before saving so this node is not called by speech events after
    /// leaving the tree.
    /// </summary>
    public override void _ExitTree()
    {
        base._ExitTree();
        Creature.Spoke -= OnSpoke;
        SaveGame();
    }

    private string SavePath => JuegoMmo.World.IsOfficialMap
        ? $"user://partida_{DisplayName.ToLowerInvariant()}.json"
        : $"user://partida_{DisplayName.ToLowerInvariant()}_{System.IO.Path.GetFileNameWithoutExtension(JuegoMmo.World.MapPath)}.json";

    /// <summary>
    /// Local saves are skipped while a server session exists, while the demo autopilot runs, or
    /// when a --server= argument was given.
    /// </summary>
    private static bool SavingEnabled()
    {
        if (GameSession.Server != null || DemoRunner.Active) return false;
        foreach (string arg in OS.GetCmdlineUserArgs())
            if (arg.StartsWith("--server="))
                return false;
        return true;
    }

    /// <summary>
    /// Reads the save if one exists. Level is raised to at least 1, and after ApplyLevelStats
    /// health and mana are refilled to the new maximums. Any exception during parsing or loading is
    /// logged and marks the save as unreadable.
    /// </summary>
    private void LoadGame()
    {
        if (!SavingEnabled() || !FileAccess.FileExists(SavePath)) return;
        try
        {
            SaveData? data = JsonSerializer.Deserialize<SaveData>(FileAccess.GetFileAsString(SavePath));
            if (data is null) return;
            Level = Mathf.Max(1, data.Level);
            Experience = data.Experience;
            Gold = data.Gold;
            Potions = data.Potions;
            if (data.Inventory is not null)
                Inventory.Load(data.Inventory);
            Sheet.Load(data.Sheet);
            ApplyLevelStats();
            Health = MaxHealth;
            Mana = MaxMana;
            GameLog.Post($"Partida cargada: nivel {Level}, {Gold} de oro.", GameLog.Info);
        }
        catch (Exception e)
        {
            GD.PushWarning("No se pudo cargar la partida: " + e.Message);
            _unreadSave = true;
        }
    }

    /// <summary>
    /// Serializes level, experience, gold, potions, inventory and sheet into one JSON document,
    /// writing over the file; if the file cannot be opened nothing is written.
    /// </summary>
    public void SaveGame()
    {
        if (!SavingEnabled() || _unreadSave) return;
        using FileAccess? file = FileAccess.Open(SavePath, FileAccess.ModeFlags.Write);
        if (file is null) return;
        file.StoreString(JsonSerializer.Serialize(new SaveData(Level, Experience, Gold, Potions, Inventory.ToData(), Sheet.ToData())));
    }

    /// <summary>
    /// Recomputes maximum health and mana from the sheet at the current level and clamps current
    /// values down to them. It never raises current values, so callers that want a refill set
    /// Health and Mana afterwards.
    /// </summary>
    private void ApplyLevelStats()
    {
        MaxHealth = Sheet.MaxHp(Level);
        MaxMana = Sheet.MaxMana(Level);
        Health = Mathf.Min(Health, MaxHealth);
        Mana = Mathf.Min(Mana, MaxMana);
        // Online the server sends skills, so the local view is not rebuilt.
        if (!Online)
            RefreshSkillsView();
    }

    private void RefreshSkillsView()
    {
        // The skills array is cloned so later training does not silently change a view that
        // listeners already received; percents are read for every Skill value in enum order.
        SkillsView = new SkillsUpdate((int)Sheet.Vocation, (int)Sheet.FightMode, Sheet.MagicLevel, Sheet.MagicPercent,
            (int[])Sheet.Skills.Clone(), Enum.GetValues<Skill>().Select(Sheet.Percent).ToArray(), Sheet.Capacity(Level));
        SkillsChanged?.Invoke();
    }

    /// <summary>
    /// Only vocation and fight mode are copied into the sheet; skill levels stay in the server's
    /// snapshot.
    /// </summary>
    public void ApplyNetSkills(SkillsUpdate u)
    {
        SkillsView = u;
        Sheet.Vocation = (Vocation)u.Vocation;
        Sheet.FightMode = (FightMode)u.FightMode;
        SkillsChanged?.Invoke();
    }

    /// <summary>
    /// Online the new mode is sent and the view waits for the server's skills update; offline the
    /// view is rebuilt right away.
    /// </summary>
    public void SetFightMode(FightMode mode)
    {
        Sheet.FightMode = mode;
        if (Online)
        {
            NetClient.Instance!.SendFightMode(mode);
            return;
        }
        RefreshSkillsView();
    }

    /// <summary>
    /// Adds skill tries offline only and posts a message when AddTries reports at least one level
    /// gained.
    /// </summary>
    private void Train(Skill skill, int tries)
    {
        if (Online) return;
        if (Sheet.AddTries(skill, tries) > 0)
            GameLog.Post($"Has avanzado en {Vocations.SkillName(skill).ToLowerInvariant()} a {Sheet.Skills[(int)skill]}.", GameLog.Advance);
        RefreshSkillsView();
    }

    /// <summary>
    /// The equipped weapon when it is ranged, otherwise null; melee attack, chasing and hit checks
    /// use this to choose their path.
    /// </summary>
    private ItemDef? RangedWeapon
    {
        get
        {
            ItemDef? weapon = Inventory.ItemAt(Slot.Weapon);
            return weapon is null || !weapon.IsRanged ? null : weapon;
        }
    }

    protected override string ProjectileKind => RangedWeapon?.Projectile ?? "";
    protected override bool MagicAttack => RangedWeapon?.IsMagic ?? false;

    /// <summary>
    /// Melee needs an adjacent target. A ranged weapon needs arrows when it uses them, the same
    /// floor, and a clear shot within its range.
    /// </summary>
    protected override bool CanHit(Creature t)
    {
        ItemDef? ranged = RangedWeapon;
        if (ranged is null) return IsAdjacent(t);
        if (ranged.UsesArrows && Sheet.Arrows <= 0) return false;
        return t.Floor == Floor && Combat.CanShoot(World.Map, Floor, Tile.X, Tile.Y, t.Tile.X, t.Tile.Y, ranged.Range);
    }

    /// <summary>
    /// Offline, an arrow is spent on every ranged attack; at 0 the user is warned and
    /// InventoryChanged refreshes the arrow count. Magic ranged weapons skip distance training.
    /// Melee trains the weapon's skill, and an empty hand attacks with 7.
    /// </summary>
    protected override int RollAttack()
    {
        ItemDef? ranged = RangedWeapon;
        if (ranged is not null)
        {
            if (ranged.UsesArrows && !Online)
            {
                Sheet.Arrows = Mathf.Max(0, Sheet.Arrows - 1);
                if (Sheet.Arrows == 0)
                    GameLog.Post("Te has quedado sin flechas. Bruno las vende.", GameLog.Warning);
                InventoryChanged?.Invoke();
            }
            if (!ranged.IsMagic)
                Train(Skill.Distance, 1);
            return Combat.RangedDamage(ranged, Sheet.Skills[(int)Skill.Distance], Sheet.FightMode, Creature.Rng);
        }
        ItemDef? weapon = Inventory.ItemAt(Slot.Weapon);
        Skill skill = Combat.WeaponSkill(weapon);
        Train(skill, 1);
        return Combat.MeleeDamage(Sheet.Skills[(int)skill], weapon?.Attack ?? 7, Sheet.FightMode, Creature.Rng);
    }

    /// <summary>
    /// Defense comes from the shield if one is worn, else from the weapon's skill and defense, else
    /// from fist skill with defense 5. Only a shield trains its skill on each roll.
    /// </summary>
    protected override int RollDefense()
    {
        ItemDef? shield = Inventory.ItemAt(Slot.Shield);
        ItemDef? weapon = Inventory.ItemAt(Slot.Weapon);
        (Skill skill, int defense) = shield is not null ? (Skill.Shielding, shield.Defense)
            : weapon is not null ? (Combat.WeaponSkill(weapon), weapon.Defense)
            : (Skill.Fist, 5);
        if (shield is not null)
            Train(Skill.Shielding, 1);
        return Combat.DefenseRoll(Sheet.Skills[(int)skill], defense, Sheet.FightMode, Creature.Rng);
    }

    protected override int Armor => Inventory.Armor;

    /// <summary>
    /// Central refresh after any inventory change: chest rewards are checked first against the
    /// snapshot, then level stats, then the held weapon and shield models, then listeners.
    /// </summary>
    internal void OnInventoryChanged()
    {
        ShowChestRewards();
        ApplyLevelStats();
        _look.Show(Inventory[Slot.Weapon], Inventory[Slot.Shield]);
        InventoryChanged?.Invoke();
    }

    /// <summary>
    /// Server inventory replaces local equipped and bag contents wholesale.
    /// </summary>
    public void ApplyNetInventory(InventoryUpdate inv)
    {
        Inventory.Load(new InventoryData(inv.Equipped, inv.Bag));
        OnInventoryChanged();
    }

    /// <summary>
    /// Dead characters cannot equip. Offline, a returned reason (for example a level requirement)
    /// is posted and nothing else changes.
    /// </summary>
    public void Equip(int bagIndex)
    {
        if (IsDead) return;
        if (Online)
        {
            NetClient.Instance!.SendEquip(bagIndex);
            return;
        }
        string? why = Inventory.Equip(bagIndex, Level);
        if (why is not null)
        {
            GameLog.Post(why, GameLog.Warning);
            return;
        }
        OnInventoryChanged();
    }

    public void Unequip(Slot slot)
    {
        if (IsDead) return;
        if (Online)
        {
            NetClient.Instance!.SendUnequip(slot);
            return;
        }
        string? why = Inventory.Unequip(slot);
        if (why is not null)
        {
            GameLog.Post(why, GameLog.Warning);
            return;
        }
        OnInventoryChanged();
    }

    /// <summary>
    /// True when any NPC that buys items stands on this floor within 3 tiles on both axes.
    /// </summary>
    public bool NearBuyer()
    {
        foreach (Creature c in Creature.All)
            if (c is Npc npc && npc.BuysItems && npc.Floor == Floor
                && Mathf.Max(Mathf.Abs(npc.Tile.X - Tile.X), Mathf.Abs(npc.Tile.Y - Tile.Y)) <= 3)
                return true;
        return false;
    }

    /// <summary>
    /// Offline selling requires a buyer nearby and an item that is not marked NoSell. Bounds are
    /// checked before the NoSell lookup, and RemoveAt returning null ends the sale. The sold item
    /// goes into the buyback list at its full value.
    /// </summary>
    public void Sell(int bagIndex)
    {
        if (IsDead) return;
        if (Online)
        {
            NetClient.Instance!.SendSell(bagIndex);
            return;
        }
        if (!NearBuyer())
        {
            GameLog.Post("Aquí no hay nadie que te lo compre. Busca a un mercader.", GameLog.Warning);
            return;
        }
        if (bagIndex >= 0 && bagIndex < Inventory.Bag.Count
            && Elderfalls.Shared.Items.Get(Inventory.Bag[bagIndex]) is { NoSell: true })
        {
            GameLog.Post("Nadie te lo compra: es un regalo del Destino.", GameLog.Warning);
            return;
        }
        string? sold = Inventory.RemoveAt(bagIndex);
        if (sold is null) return;
        ItemDef def = Elderfalls.Shared.Items.Get(sold)!;
        Gold += def.Value;
        Buyback.Add(sold, def.Value);
        BuybackChanged?.Invoke();
        GameLog.Post($"Vendes {def.Name.ToLowerInvariant()} por {def.Value} de oro.", GameLog.Loot);
        OnInventoryChanged();
    }

    /// <summary>
    /// Gold is copied into a local because a property cannot be passed by ref; Buyback.Take adjusts
    /// the copy and it is written back. A result starting with "Recompras" counts as success,
    /// anything else as a warning.
    /// </summary>
    public void BuyBack(int index)
    {
        if (IsDead) return;
        if (NetClient.Instance is { } net)
        {
            net.Send(new BuybackRequest(index));
            return;
        }
        if (!NearBuyer())
        {
            GameLog.Post("Aquí no hay ningún mercader.", GameLog.Warning);
            return;
        }
        int gold = Gold;
        string result = Buyback.Take(index, Inventory, ref gold);
        Gold = gold;
        if (result.Length > 0)
            GameLog.Post(result, result.StartsWith("Recompras") ? GameLog.Loot : GameLog.Warning);
        OnInventoryChanged();
        BuybackChanged?.Invoke();
    }

    /// <summary>
    /// Replaces the buyback list with the server's, pairing names and prices up to the shorter
    /// array; extra entries in the longer one are ignored.
    /// </summary>
    public void SetBuyback(string[] items, int[] prices)
    {
        Buyback.Entries.Clear();
        for (int i = 0; i < items.Length && i < prices.Length; i++)
            Buyback.Entries.Add((items[i], prices[i]));
        BuybackChanged?.Invoke();
    }

    /// <summary>
    /// Applies a full stats packet from the server. Health is left alone while dead so the death
    /// state is not overwritten. The arrow count only raises InventoryChanged when it really
    /// changed.
    /// </summary>
    public void ApplyNetStats(StatsUpdate s)
    {
        int before = Level;
        Level = s.Level;
        Experience = s.Experience;
        Gold = s.Gold;
        Potions = s.Potions;
        MaxHealth = s.MaxHp;
        MaxMana = s.MaxMana;
        Mana = s.Mana;
        Sheet.Satiety = s.Satiety;
        if (s.Food != null)
            Sheet.SetFood(s.Food);
        if (Sheet.Arrows != s.Arrows)
        {
            Sheet.Arrows = s.Arrows;
            InventoryChanged?.Invoke();
        }
        if (!IsDead)
            Health = s.Hp;
        if (Level > before)
            Vfx.LevelUp(GetParent(), Position);
        // The light lesson is posted when the level crosses LightLevel: with LightLevel 2, going
        // from 1 to 3 in one packet still posts it, while going from 3 to 4 does not.
        if (before < LightLevel && Level >= LightLevel && before > 0)
            GameLog.Post(LightLearned, GameLog.Advance);
    }

    public override void _Process(double delta)
    {
        // The logout check runs before the base update so a step started this frame cancels the
        // countdown on the next frame.
        TickLogout();
        base._Process(delta);
        if (_torch != null)
            _torch.Visible = Floor < 0;   // luz propia bajo tierra
        UpdateTimers(delta);
        // A new step is chosen only between steps; while a tile move plays, keys are queued by
        // _Input instead.
        if (!IsMoving && !IsDead)
            Walk();
    }

    public bool Chasing { get; set; }

    /// <summary>
    /// Destination of the current path, null when no path is followed; FollowPath uses it to
    /// replan.
    /// </summary>
    public Vector2I? WalkGoal { get; private set; }

    /// <summary>
    /// Offline, a floor tile with a 3-number teleport (x, y, floor) moves the character on arrival.
    /// Its quest grant is added to finished quests and saved only when Add reports it as new, its
    /// message is posted, and the current path is dropped.
    /// </summary>
    protected override void OnStepFinished()
    {
        if (IsDead) return;
        if (!Online && World.Mechanisms.StepDef(Tile.X, Tile.Y, Floor) is { } st
            && st.Teleport is { Length: 3 } std)
        {
            if (st.Grants is { } g && Sheet.Quests.Done.Add(g)) SaveGame();
            if (st.Message.Length > 0) GameLog.Post(st.Message, GameLog.Advance);
            StopWalking();
            Teleport(World.FreeNear(new Vector2I(std[0], std[1]), std[2]), std[2]);
            SpellEffect.Spawn(GetParent(), Position, new Color(0.5f, 0.6f, 1f), 0.8f);
            return;
        }
        Walk();
    }

    /// <summary>
    /// Offline climbing works only from at most 1 tile away. Rope spots need "rope" in the bag, and
    /// the arrival tile must be walkable as reported by ClimbArrival.
    /// </summary>
    public void Climb(Vector2I tile)
    {
        if (IsDead) return;
        if (NetClient.Instance is { } net)
        {
            net.Send(new UseMechanism(tile.X, tile.Y));
            return;
        }
        if (Mathf.Max(Mathf.Abs(tile.X - Tile.X), Mathf.Abs(tile.Y - Tile.Y)) > 1)
        {
            GameLog.Post("Está demasiado lejos.", GameLog.Warning);
            return;
        }
        // La soga pide una cuerda en la mochila.
        if (World.Map.StairAt(tile.X, tile.Y, Floor) is { Kind: "rope" }
            && !Inventory.Bag.Contains("rope"))
        {
            GameLog.Post("Necesitas una cuerda en la mochila para subir. Bruno las vende.", GameLog.Warning);
            return;
        }
        if (World.Map.ClimbArrival(tile.X, tile.Y, Floor, (x, y, f) => World.IsWalkable(new Vector2I(x, y), f)) is not { } at)
        {
            GameLog.Post("No puedes subir: arriba no hay sitio.", GameLog.Warning);
            return;
        }
        StopWalking();
        Teleport(new Vector2I(at.Item1, at.Item2), at.Item3);
    }

    /// <summary>
    /// Keeps the combat window at least 60 s ahead of now without shortening a longer one, and
    /// interrupts any pending logout.
    /// </summary>
    public void MarkCombat()
    {
        _combatUntil = Mathf.Max(_combatUntil, Time.GetTicksMsec() / 1000.0 + 60);
        CancelLogout("Estás en combate: ya no sales.");
    }

    /// <summary>
    /// Offline logout is refused while Logout.Blocked gives a reason; in a protection zone it is
    /// instant. Elsewhere the character sits for 25 s, and a second request during that time does
    /// not restart the countdown.
    /// </summary>
    public void RequestLogout()
    {
        if (NetClient.Instance is { } net) { net.Send(new LogoutRequest()); return; }

        double now = Time.GetTicksMsec() / 1000.0;
        if (Logout.Blocked(now, _combatUntil) is { } why)
        { GameLog.Post(why, GameLog.Warning); return; }

        // En una zona protegida te vas al momento.
        if (Logout.ProtectionZone(World.Map, Tile.X, Tile.Y, Floor))
        { LeaveToMenu(); return; }

        if (_logoutAt >= 0) return;          // ya descansas: el tiempo sigue contando
        StopWalking();
        _logoutAt = now + 25;
        _logoutAnnounced = -1;
        SittingOnGround = true;             // esperarás sentado: a la vista de quien pase
        GameLog.Post("Te sientas en el suelo. Saldrás en 25 s si no te mueves ni luchas.", GameLog.Info);
    }

    /// <summary>Cancela la salida: te has movido o has recibido un golpe.</summary>
    private void CancelLogout(string why)
    {
        // Does nothing when no logout is pending, so callers such as MarkCombat can call it
        // freely.
        if (_logoutAt < 0) return;
        _logoutAt = -1;
        SittingOnGround = false;
        GameLog.Post(why, GameLog.Warning);
    }

    /// <summary>
    /// Counts in whole seconds rounded up: 24.3 s left shows as 25. At 0 or less the logout
    /// completes; Logout.Announce decides which seconds get a message.
    /// </summary>
    private void TickLogout()
    {
        if (_logoutAt < 0) return;
        if (IsMoving) { CancelLogout("Te has movido: ya no sales."); return; }
        int left = (int)Mathf.Ceil((float)(_logoutAt - Time.GetTicksMsec() / 1000.0));
        if (left <= 0) { _logoutAt = -1; LeaveToMenu(); return; }
        if (left != _logoutAnnounced && Logout.Announce(left))
            GameLog.Post($"Saldrás del juego en {left} s.", GameLog.Info);
        _logoutAnnounced = left;
    }

    /// <summary>Vuelve al menú principal guardando antes todo.</summary>
    public void LeaveToMenu()
    {
        SittingOnGround = false;
        // Online the network client handles leaving and no local save is written.
        if (NetClient.Instance is { } net) { net.Leave(); return; }
        SaveGame();
        GetTree().ChangeSceneToFile("res://scenes/Menu.tscn");
    }

    /// <summary>
    /// Stores the new body in both the sheet and the user settings, rebuilds the model, and saves
    /// the settings.
    /// </summary>
    public void SetBody(int body)
    {
        Sheet.Body = body;
        Settings.Current.Body = body;
        ChangeModel(PlayerLooks.ModelFor(_gender, body), PlayerLooks.ScaleFor(_gender, body), PlayerLooks.HeadFor(_gender, body));
        Settings.Save();
    }

    /// <summary>
    /// The character turns toward the lamp first, even online. Offline the lamp must be within 1
    /// tile and its state is flipped.
    /// </summary>
    public void UseLamp(Vector2I tile)
    {
        if (IsDead) return;                 // un cadáver no enciende luces por mucho que lo intentes
        FaceTowards(tile);
        if (NetClient.Instance is { } net)
        {
            net.Send(new UseLamp(tile.X, tile.Y));
            return;
        }
        if (Mathf.Max(Mathf.Abs(tile.X - Tile.X), Mathf.Abs(tile.Y - Tile.Y)) > 1)
        {
            GameLog.Post("Está demasiado lejos.", GameLog.Warning);
            return;
        }
        World.SetLamp(tile, Floor, !World.LampOn(tile, Floor));
    }

    /// <summary>
    /// Offline banking needs to be next to a vault or banker. Gold moves through a local copy
    /// because ref cannot take a property. Results starting with "Guardas", "Sacas" or "Ingresas"
    /// count as success. Unknown actions such as "open" give an empty result, skip the inventory
    /// refresh, and only redraw the bank window.
    /// </summary>
    public void BankAction(string action, int index = -1, int amount = 0)
    {
        if (IsDead) return;
        if (NetClient.Instance is { } net)
        {
            net.Send(new BankRequest(action, index, amount));
            return;
        }
        if (!Bank.Near(World.Map, Tile.X, Tile.Y, Floor))
        {
            GameLog.Post("El banco se usa junto a una caja fuerte del Nexo o hablando con el banquero.", GameLog.Warning);
            return;
        }
        BankState bank = Sheet.Bank;
        int gold = Gold;
        string result = action switch
        {
            "put" => Bank.Put(Inventory, bank, index),
            "take" => Bank.Take(Inventory, bank, index),
            "putgold" => Bank.PutGold(ref gold, bank, amount),
            "takegold" => Bank.TakeGold(ref gold, bank, amount),
            _ => "",
        };
        if (result.Length > 0)
            GameLog.Post(result, result.StartsWith("Guardas") || result.StartsWith("Sacas") || result.StartsWith("Ingresas")
                ? GameLog.Loot : GameLog.Warning);
        if (gold != Gold)
            Gold = gold;
        if (action != "open")
            OnInventoryChanged();
        BankWindow.Instance?.Show(bank.Gold, bank.Items.ToArray());
    }

    public void UseMechanism(Vector2I tile)
    {
        if (IsDead) return;
        FaceTowards(tile);
        if (NetClient.Instance is { } net)
        {
            net.Send(new UseMechanism(tile.X, tile.Y));
            return;
        }
        // Offline the mechanism gets the target tile, the user's tile and the current time;
        // results starting with "Está" are shown as warnings.
        string? result = World.Mechanisms.Use(tile.X, tile.Y, Floor, Tile.X, Tile.Y, Floor, Time.GetTicksMsec() / 1000.0);
        if (!string.IsNullOrEmpty(result))
            GameLog.Post(result, result.StartsWith("Está") ? GameLog.Warning : GameLog.Info);
    }

    /// <summary>
    /// Chooses the next step in priority order: a held or queued direction cancels any path and
    /// chase; otherwise the planned path continues; when the path is empty, a pending arrival
    /// action runs once; then a chase step; otherwise idle.
    /// </summary>
    private void Walk()
    {
        Direction? step = MoveKeys.Held(!Hud.Typing) ?? _queued;
        _queued = null;
        if (step is { } dir)
        {
            StopWalking();
            Chasing = false;
            if (!TryStep(dir))
                PlayAnimation(AnimIdle);
            return;
        }
        if (_path.Count > 0)
        {
            FollowPath();
            return;
        }
        if (_onArrive is { } then)
        {
            _onArrive = null;
            then();
        }
        if (Target is not null && Chasing)
        {
            // With a ranged weapon the character only closes in while the target cannot be hit, so
            // an archer stops at range.
            if (RangedWeapon is null || !CanHit(Target))
            {
                if (StepTowards(Target))
                    return;
            }
        }
        PlayAnimation(AnimIdle);
    }

    /// <summary>
    /// Steps along the queued path. After 20 successful steps on a short walk it replans toward the
    /// same goal. When a step fails, it first replans once right away; after that it makes up to 3
    /// delayed retries waiting 0.2, 0.3 and 0.4 s, and then gives up and stops.
    /// </summary>
    private void FollowPath()
    {
        double now = Time.GetTicksMsec() / 1000.0;
        if (now < _pathRetryAt) return;
        if (TryStep(_path.Peek()))
        {
            _path.Dequeue();
            if (_path.Count == 0)
                WalkGoal = null;
            _repathed = false;
            _pathRetries = 0;
            // Far travel keeps its original route instead of replanning, which would restart the
            // large search.
            if (++_stepsSincePlan >= 20 && !_farTravel && WalkGoal is { } ahead)
                PlanPath(ahead);
            return;
        }
        if (!_repathed && WalkGoal is { } goal && PlanPath(goal))
        {
            _repathed = true;
            return;
        }
        if (WalkGoal is { } retry && _pathRetries < 3)
        {
            _pathRetries++;
            _pathRetryAt = now + 0.1 + 0.1 * _pathRetries;
            _repathed = false;
            PlanPath(retry);
            return;
        }
        _pathRetries = 0;
        StopWalking();
        PlayAnimation(AnimIdle);
    }

    /// <summary>
    /// Exposes the remaining steps read-only.
    /// </summary>
    public IReadOnlyCollection<Direction> PathAhead => _path;

    /// <summary>
    /// Long-distance walk: the goal is moved to a free tile nearby and the search gets a 300 000
    /// budget. On failure walking stops and the user is told there is no route on foot.
    /// </summary>
    public bool TravelTo(Vector2I goal)
    {
        if (IsDead) return false;
        goal = World.FreeNear(goal, Floor);
        _farTravel = true;
        _beside = false;
        if (!PlanPath(goal))
        {
            StopWalking();
            GameLog.Post("No hay camino andando hasta allí (¿agua de por medio? Hará falta un barco).", GameLog.Warning);
            return false;
        }
        _repathed = false;
        _onArrive = null;
        Chasing = false;
        return true;
    }

    /// <summary>
    /// Short walk with an optional arrival action. When an action is given and the goal itself
    /// cannot be walked on (a chest, a lever), the path ends beside it instead.
    /// </summary>
    public void WalkTo(Vector2I goal, Action? then = null)
    {
        if (IsDead) return;
        _farTravel = false;
        _beside = then != null && !World.IsWalkable(goal, Floor);
        if (!PlanPath(goal))
        {
            StopWalking();
            GameLog.Post("No hay camino.", GameLog.Warning);
            return;
        }
        _repathed = false;
        _onArrive = then;
        Chasing = false;
    }

    /// <summary>
    /// Replaces the queue only when a path is found; on failure the old path stays. An empty path
    /// means the goal is already reached, so WalkGoal becomes null.
    /// </summary>
    private bool PlanPath(Vector2I goal)
    {
        _stepsSincePlan = 0;
        var path = World.FindPath(Tile, goal, Floor, _beside, _farTravel ? 300_000 : 15_000);
        if (path is null) return false;
        _path.Clear();
        foreach (Direction d in path) _path.Enqueue(d);
        WalkGoal = _path.Count > 0 ? goal : null;
        return true;
    }

    /// <summary>
    /// Clears the path, goal, arrival action and search flags; it does not touch Chasing or the
    /// current step.
    /// </summary>
    public void StopWalking()
    {
        _beside = false;
        _farTravel = false;
        _path.Clear();
        WalkGoal = null;
        _onArrive = null;
    }

    /// <summary>
    /// Push cooldown of 1 s; it is taken only when a push is actually ready, so a refused call does
    /// not restart it.
    /// </summary>
    private bool PushReady()
    {
        double now = Time.GetTicksMsec() / 1000.0;
        if (IsDead || now < _pushReadyAt) return false;
        _pushReadyAt = now + 1;
        return true;
    }

    /// <summary>El mapa es ley: donde no se puede andar, no se empuja nada.</summary>
    private bool Occupied(int x, int y) => !World.IsWalkable(new Vector2I(x, y), Floor);

    /// <summary>
    /// Empuja a otro un tile. El servidor es el que manda; el cliente
    /// repite la misma ley de <see cref="Elderfalls.Shared.Push"/> para
    /// que el gesto se responda al instante aunque la orden aún viaje.
    /// </summary>
    public void PushCreature(Creature who, Vector2I to)
    {
        // Validation runs before the cooldown so an impossible push posts its reason without
        // spending the cooldown.
        if (who == this || who.Floor != Floor) return;
        if (!who.Pushable || who.IsDead)
        {
            GameLog.Post("No es posible.", GameLog.Warning);
            return;
        }
        Vector2I from = who.Tile;
        string? why = Push.Check(World.Map, Floor, Tile.X, Tile.Y, from.X, from.Y, to.X, to.Y, Occupied);
        if (why is not null)
        {
            GameLog.Post(why, GameLog.Warning);
            return;
        }
        if (!PushReady()) return;
        FaceTowards(from);
        if (NetClient.Instance is { } net)
        {
            net.SendPush(net.IdOf(who), from, to);
            return;
        }
        // Offline the push lands after 0.25 s, and only if the creature still exists, is alive,
        // has not moved off its tile and the destination is still walkable.
        GetTree().CreateTimer(0.25, processAlways: true, processInPhysics: false, ignoreTimeScale: false)
            .Timeout += () =>
            {
                if (GodotObject.IsInstanceValid(who) && !who.IsDead && !who.IsMoving
                    && who.Tile == from && World.IsWalkable(to, Floor))
                    who.Pushed(to);
            };
    }

    /// <summary>
    /// Returns false only when no movable prop is at the source, so the caller can handle the click
    /// another way. A blocked or cooling-down push still returns true because the click was meant
    /// for the prop. Online, id 0 marks a prop push.
    /// </summary>
    public bool PushProp(Vector2I from, Vector2I to)
    {
        if (Push.MovableAt(World.Map, from.X, from.Y, Floor) is null) return false;
        string? why = Push.Check(World.Map, Floor, Tile.X, Tile.Y, from.X, from.Y, to.X, to.Y, Occupied);
        if (why is not null)
        {
            GameLog.Post(why, GameLog.Warning);
            return true;   // era un trasto, solo que no cabe
        }
        if (!PushReady()) return true;
        FaceTowards(from);
        if (NetClient.Instance is { } net) net.SendPush(0, from, to);
        else World.MoveProp(from, Floor, to);
        return true;
    }

    /// <summary>Gira el cuerpo a un lado sin andar (como el Shift de Tibia).</summary>
    public void Turn(Direction dir)
    {
        // Turning toward the side already faced sends nothing.
        if (IsDead || Facing == dir) return;
        Face(dir);
        NetClient.Instance?.SendTurn(dir);
    }

    public override void _Input(InputEvent e)
    {
        // Key releases are ignored. MoveKeys.Note sees every press, even echoes and while dead, so
        // its held-key state stays current.
        if (e is not InputEventKey key || !key.Pressed) return;

        MoveKeys.Note(key);
        if (key.Echo || IsDead) return;

        // Shift+flecha: giras a ese lado sin dar un paso.
        if (MoveKeys.TurnModifier)
        {
            // With the turn modifier held, a straight direction key only turns and the event is
            // marked handled so nothing else reacts to it.
            if (MoveKeys.Straight(key, !Hud.Typing) is { } turn) { Turn(turn); GetViewport().SetInputAsHandled(); return; }
        }

        // Te guarda la tecla y arrancas en cuanto terminas el tile.
        if (IsMoving && !MoveKeys.TurnModifier && MoveKeys.FromKey(key, !Hud.Typing) is { } direction)
            _queued = direction;
    }

    /// <summary>
    /// Online every purchase is sent to the server. Offline the item id's prefix chooses the
    /// branch: vocation, travel, rune, food or arrows, otherwise a potion or a bag item.
    /// </summary>
    public void Buy(string item, int price = 0)
    {
        if (NetClient.Instance is { } net) { net.SendBuy(item); return; }
        if (item.StartsWith("vocation:"))
        {
            // A vocation is granted only without one and from level 8; unknown vocation names
            // return silently.
            if (Vocations.Parse(item["vocation:".Length..]) is not { } vocation) return;
            if (Sheet.Vocation != Vocation.None) { GameLog.Post("Ya tienes vocación.", GameLog.Warning); return; }
            if (Level < 8) { GameLog.Post("Vuelve cuando tengas nivel 8.", GameLog.Warning); return; }
            Sheet.Vocation = vocation;
            ApplyLevelStats();
            GameLog.Post($"Ahora eres {Vocations.Get(vocation).Name.ToLowerInvariant()}. Tu destino está en el continente.",
                GameLog.Advance);
            SaveGame();
            return;
        }
        // Viaje: subes al barco y vas a la otra aldea, que pasa a ser tu hogar.
        if (item.StartsWith("travel:"))
        {
            string dest = item["travel:".Length..];
            // Boarding rules come from Travel.CanBoard and gold is checked next. Then the fare is
            // paid, the home changes, the start tile follows the new temple, and the character
            // lands near the destination dock on floor 0.
            if (Travel.CanBoard(dest, Sheet.Home, Level, Sheet.Vocation) is { } travelBlock)
            {
                GameLog.Post(travelBlock, GameLog.Warning);
                return;
            }
            if (Gold < price)
            {
                GameLog.Post("No tienes suficiente oro para el pasaje.", GameLog.Warning);
                return;
            }
            City to = Cities.Get(dest);
            Gold -= price;
            Sheet.Home = dest;
            StartTile = HomeTemple();
            Teleport(World.FreeNear(new Vector2I(to.DockX, to.DockY)), 0);
            GameLog.Post($"Tras una larga travesía llegas a {to.Name}. Desde hoy, este es tu hogar.", GameLog.Advance);
            SaveGame();
            return;
        }
        // Las runas te llevan al Círculo de otra aldea sin cambiar tu hogar.
        if (item.StartsWith("rune:"))
        {
            string dest = item["rune:".Length..];
            // Runes teleport to the destination's circle, which can be on another floor, and leave
            // the home unchanged.
            if (Travel.CanRune(dest, Sheet.Home) is { } runeBlock)
            {
                GameLog.Post(runeBlock, GameLog.Warning);
                return;
            }
            if (Gold < price)
            {
                GameLog.Post("No tienes suficiente oro para despertar las runas.", GameLog.Warning);
                return;
            }
            City to = Cities.Get(dest);
            Gold -= price;
            Teleport(World.FreeNear(new Vector2I(to.RuneX, to.RuneY), to.RuneLevel), to.RuneLevel);
            GameLog.Post($"Las runas se encienden y el mundo se dobla. Llegas al Círculo de {to.Name}.", GameLog.Advance);
            SaveGame();
            return;
        }
        // Food and arrows do not check for bag space; Rewards.Give puts them in place.
        if (Food.FromItem(item) is not null || item.StartsWith("arrows:"))
        {
            if (Gold < price) { GameLog.Post("No tienes suficiente oro.", GameLog.Warning); return; }
            Gold -= price;
            int potions = Potions;
            Rewards.Give(item, Inventory, Sheet, ref potions);
            InventoryChanged?.Invoke();
            return;
        }
        if (Gold < price) { GameLog.Post("No tienes suficiente oro.", GameLog.Warning); return; }
        // A missing item definition also produces the full-bag message. Potions skip both checks
        // and only raise the counter.
        if (item != "potion" && (Elderfalls.Shared.Items.Get(item) is null || Inventory.BagFull))
        { GameLog.Post("Tu mochila está llena.", GameLog.Warning); return; }
        Gold -= price;
        if (item == "potion")
        {
            Potions++;
            return;
        }
        Inventory.Add(item);
        OnInventoryChanged();
    }

    /// <summary>Come algo del menú.</summary>
    public void Eat(string food)
    {
        if (IsDead) return;                   // un muerto no come
        if (NetClient.Instance is { } net)
        {
            net.Send(new EatRequest(food));
            Sfx.Play("eat");
            return;
        }

        // Food.Eat returns the log text and the heal; a heal of 0 or less means nothing was eaten,
        // and it is posted as a warning.
        var (log, heal) = Food.Eat(Sheet, food);
        GameLog.Post(log, heal > 0 ? GameLog.Info : GameLog.Warning);
        if (heal <= 0) return;
        Heal(heal);
        Sfx.Play("eat");
        Say("Ñam.");
        InventoryChanged?.Invoke();
    }

    /// <summary>Bebes de la fuente o la charca de al lado: cuánto y cuándo lo manda la
    /// misma ley de <see cref="Food"/> que usa el servidor; aquí solo mira si tienes agua al
    /// lado.</summary>
    public void Drink()
    {
        if (IsDead) return;
        if (NetClient.Instance is { } net)
        {
            net.Send(new DrinkRequest());
            Sfx.Play("drink");
            return;
        }
        // Offline drinking needs water next to the character and has a 20 s cooldown; each drink
        // restores 10 health and 10 mana, capped at the maximum.
        double now = Time.GetTicksMsec() / 1000.0;
        if (!Food.WaterNear(World.Map, Tile.X, Tile.Y, Floor))
        { GameLog.Post("Aquí no hay agua para beber.", GameLog.Warning); return; }
        if (now < _drinkReadyAt)
        { GameLog.Post("Ya has bebido. Espera un poco.", GameLog.Warning); return; }
        _drinkReadyAt = now + 20;
        Heal(10);
        Mana = Mathf.Min(MaxMana, Mana + 10);
        Sfx.Play("drink");
        GameLog.Post("Bebes agua fresca. Te sientes mejor.", GameLog.Info);
    }

    public void DrinkPotion()
    {
        // The 1 s cooldown and the effects start before the online check, so the user gets
        // immediate feedback while the server decides the heal.
        if (IsDead || _potionCooldown > 0) return;
        if (Potions <= 0)
        {
            GameLog.Post("No te quedan pociones de vida. Bruno, el mercader, las vende.", GameLog.Warning);
            return;
        }
        _potionCooldown = 1;
        SpellEffect.Spawn(GetParent(), Position, new Color(1f, 0.3f, 0.35f), 0.6f);
        Sfx.Play("potion");
        Say("Aaaah...");
        if (NetClient.Instance is { } net)
        {
            net.SendPotion();
            return;
        }
        Potions--;
        // Offline a potion heals a random 50 to 80.
        Heal(GD.RandRange(50, 80));
    }

    private void UpdateTimers(double delta)
    {
        _spellCooldown -= delta;
        _potionCooldown -= delta;
        // Light expiry is handled here only offline, where _lightUntil is set by SetLight.
        if (_lightUntil > 0 && NetClient.Instance is null && Time.GetTicksMsec() / 1000.0 > _lightUntil)
        {
            _lightUntil = 0;
            SetLight(false);
            GameLog.Post("Tu luz se apaga.", GameLog.Info);
        }
        if (_hasteUntil > 0 && Time.GetTicksMsec() / 1000.0 > _hasteUntil)
        {
            _hasteUntil = 0;
            GameLog.Post("El efecto de rapidez se ha terminado.", GameLog.Info);
        }

        // Digestion runs both online and offline; only offline does it post the hunger warning,
        // autosave and regenerate.
        bool hungry = Food.Digest(Sheet, delta);
        if (NetClient.Instance is not null) return;
        if (hungry)
            GameLog.Post("Tienes hambre: come algo para recuperar vida y maná.", GameLog.Warning);

        _autosaveTimer -= delta;
        if (_autosaveTimer <= 0)
        {
            _autosaveTimer = 30;            // si te matan o cierra, no pierdes más allá de esto
            SaveGame();
        }

        if (IsDead) return;                 // sin regeneración muerto

        VocationDef voc = Sheet.Def;
        // Regeneration stops while not fed. Each timer restarts from the vocation's interval: with
        // HpRegenSeconds 6 and HpRegen 5, health rises by 5 every 6 s up to the maximum.
        if (!Food.Fed(Sheet)) return;       // con hambre, la salud ya no vuelve sola
        if ((_regenTimer -= delta) <= 0)
        {
            _regenTimer = voc.HpRegenSeconds;
            Health = Mathf.Min(MaxHealth, Health + voc.HpRegen);
        }
        if ((_manaRegenTimer -= delta) <= 0)
        {
            _manaRegenTimer = voc.ManaRegenSeconds;
            Mana = Mathf.Min(MaxMana, Mana + voc.ManaRegen);
        }
    }

    /// <summary>
    /// Subscribed to every creature's speech; only this character's own words are treated as spell
    /// attempts, and text that is not a known spell is ignored.
    /// </summary>
    private void OnSpoke(Creature speaker, string text)
    {
        if (speaker != this || IsDead) return;
        if (Spells.Find(text) is not { } spell) return;

        if (_spellCooldown > 0)
        {
            GameLog.Post("Estás agotado.", GameLog.Warning);
            return;
        }

        if (Spells.CanCast(spell, Level, Sheet.Vocation, Mana) is { } blocked)
        {
            GameLog.Post(blocked, GameLog.Warning);
            return;
        }

        // The cooldown is set before the online check so casting too fast is blocked locally even
        // online: 2 s after aggressive spells, 1 s after others.
        _spellCooldown = spell.Aggressive ? 2 : 1;
        if (NetClient.Instance is not null) return;   // el servidor aplica y cobra el maná

        Mana -= spell.Mana;
        if (Sheet.AddManaSpent(spell.Mana) > 0)
            GameLog.Post($"Has avanzado al nivel mágico {Sheet.MagicLevel}.", GameLog.Advance);
        RefreshSkillsView();
        // Spells with an Effect go through the generic handler; the rest are matched here by their
        // words.
        if (spell.Effect.Length > 0)
        { CastGenericLocal(spell); return; }
        SpellVisuals.Play(this, spell.Words, null);
        switch (spell.Words)
        {
            case "lux sana":
                Heal(Combat.SpellValue(Level, Sheet.MagicLevel, 20, 10, Creature.Rng, 100)); break;
            case "ira ferro":
            {
                ItemDef? weapon = Inventory.ItemAt(Slot.Weapon);
                int skill = Sheet.Skills[(int)Combat.WeaponSkill(weapon)];
                // Offline the melee area spell hits each living adjacent monster with 1.3 times
                // the weapon attack (7 unarmed, so 9 after truncation), rolled separately per
                // monster.
                int attack = (int)((weapon?.Attack ?? 7) * 1.3);
                foreach (Monster m in Creature.All.OfType<Monster>().ToArray())
                    if (!m.IsDead && IsAdjacent(m))
                        m.TakeDamage(Combat.MeleeDamage(skill, attack, Sheet.FightMode, Creature.Rng), null);
                break;
            }
            case "fiat lux":
                SetLight(true); break;
            case "ventus pes":
                _hasteUntil = Time.GetTicksMsec() / 1000.0 + 30; break; // doble velocidad
        }
    }

    /// <summary>
    /// Called for spells the server confirms; a haste-effect spell sets its own duration (30 s if
    /// Seconds is 0), overriding the fixed 30 s set just above.
    /// </summary>
    public void OnSpellCast(string words, Creature target)
    {
        SpellVisuals.Play(this, words, target);
        if (words == "ventus pes")
            _hasteUntil = Time.GetTicksMsec() / 1000.0 + 30; // doble velocidad
        if (Spells.Find(words) is { Effect: "haste" } spell)
            _hasteUntil = Time.GetTicksMsec() / 1000.0 + (spell.Seconds > 0 ? spell.Seconds : 30);
    }

    /// <summary>
    /// Roll is a local function so each heal or hit gets a fresh random value. Strike and wave need
    /// a living monster target; wave aims toward it and area centers on the caster.
    /// </summary>
    private void CastGenericLocal(SpellDef spell)
    {
        int Roll() => Combat.SpellValue(Level, Sheet.MagicLevel, spell.Base, spell.Variation, Creature.Rng, 100);
        var target = Target as Monster;
        if (spell.Effect is "strike" or "wave" && (target is null || target.IsDead))
        { GameLog.Post("Elige antes un objetivo.", GameLog.Warning); return; }

        SpellVisuals.Play(this, spell.Words, target);
        var area = spell.Effect switch
        {
            "wave" => MonsterSpells.Wave(World.Map, Floor, Tile.X, Tile.Y,
                      MonsterSpells.Facing(Tile.X, Tile.Y, target!.Tile.X, target.Tile.Y)),
            "area" => MonsterSpells.Ball(World.Map, Floor, Tile.X, Tile.Y),
            _ => null
        };
        switch (spell.Effect)
        {
            case "heal":
                Heal(Roll()); break;
            case "haste":
                _hasteUntil = Time.GetTicksMsec() / 1000.0 + (spell.Seconds > 0 ? spell.Seconds : 30); break;
            case "light":
                SetLight(true); break;
            case "strike":
                target!.TakeDamage(Roll(), this, true); break;
            case "wave":
            case "area":
                // The monster list is copied with ToArray first because TakeDamage may remove a
                // killed monster from the live collection.
                foreach (Monster m in Creature.All.OfType<Monster>().ToArray())
                    if (!m.IsDead && m.Floor == Floor && area!.Contains((m.Tile.X, m.Tile.Y)))
                        m.TakeDamage(Roll(), this, true);
                break;
        }
    }

    public void SetLight(bool on)
    {
        // Lighting lasts 300 s; turning it off does not reset the timer, but UpdateTimers sets it
        // to 0 when it expires.
        if (on) _lightUntil = Time.GetTicksMsec() / 1000.0 + 300; // dura, pero no para siempre
        SetOrb(on);
    }

    public static long ExperienceForLevel(int level) => Rules.ExperienceForLevel(level);

    public QuestState Quests => Sheet.Quests;
    public void QuestLog(string text) => GameLog.Post(text, GameLog.Advance);

    private List<string>? _beforeChest;
    private double _chestAt;

    /// <summary>Lo que llevas encima y en la mochila.</summary>
    private List<string> Belongings()
    {
        // Every item carried, bag first and then equipped slots, with duplicates kept so counts
        // can be compared.
        var all = new List<string>(Inventory.Bag);
        foreach (string? item in Inventory.Equipped)
            if (item is not null) all.Add(item);
        return all;
    }

    /// <summary>
    /// Shows a reward card for each item carried now that was not in the snapshot taken by
    /// OpenChest. Duplicates are matched one by one: with one sword before and two now, one card
    /// appears. The snapshot expires after 4 s, and it is dropped once something new is found.
    /// </summary>
    private void ShowChestRewards()
    {
        if (_beforeChest is null) return;
        if (Time.GetTicksMsec() / 1000.0 - _chestAt > 4)
        {
            _beforeChest = null;
            return;
        }
        var remaining = new List<string>(_beforeChest);
        bool any = false;
        foreach (string item in Belongings())
        {
            if (remaining.Remove(item)) continue;
            if (Elderfalls.Shared.Items.Get(item) is not { } got) continue;
            RewardWindow.Show(got);          // un cartel por objeto
            any = true;
        }
        if (any)
        {
            _beforeChest = null;
            Vfx.LevelUp(GetParent(), Position);
        }
    }

    /// <summary>
    /// The snapshot is taken before opening, so the server's later inventory update can reveal the
    /// rewards through OnInventoryChanged. Offline, a reward chest at the tile is opened directly;
    /// otherwise the request goes to the server or to quest chests.
    /// </summary>
    public void OpenChest(Vector2I tile)
    {
        _beforeChest = Belongings();
        _chestAt = Time.GetTicksMsec() / 1000.0;
        if (Rewards.At(World.Map, tile.X, tile.Y, Floor) is { } chest && !Online)
        {
            int potions = Potions;
            string result = Rewards.Open(chest, Inventory, Sheet, ref potions, Tile.X, Tile.Y, Floor);
            Potions = potions;
            GameLog.Post(result, result.Contains("Recibes") ? GameLog.Loot : GameLog.Warning);
            if (result.Contains("Recibes"))
            {
                Sfx.Play("quest");
                SpellEffect.Spawn(GetParent(), Position, new Color(1f, 0.85f, 0.4f), 1.4f);
            }
            OnInventoryChanged();
            SaveGame();
            return;
        }
        if (NetClient.Instance is { } net)
        {
            net.Send(new OpenChest(tile.X, tile.Y));
            return;
        }
        string? why = Elderfalls.Shared.Quests.OpenChest(this, tile.X, tile.Y, Floor, Tile.X, Tile.Y, Floor);
        if (why is not null)
            GameLog.Post(why, why.StartsWith("Está") || why.StartsWith("Tu mochila") ? GameLog.Warning : GameLog.Loot);
    }

    /// <summary>
    /// Wall-clock seconds, not game time; hunt timers use it and compare it with the server's
    /// clock.
    /// </summary>
    public static long UnixNow => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Offline hunt actions. Possible species come from the map's monster spawns. Rerolling offers
    /// costs gold and is ignored while a hunt is active. Whatever the action, offers are refilled,
    /// the game is saved and listeners are notified.
    /// </summary>
    public void HuntAction(string action, int index = -1)
    {
        if (NetClient.Instance is { } net) { net.Send(new HuntRequest(action, index)); return; }
        var h = Sheet.Hunt;
        long now = UnixNow;
        var species = new HashSet<string>(World.Map.MonsterSpawns.Select(m => m.Kind));
        switch (action)
        {
            case "choose": GameLog.Post(Hunts.Choose(h, index), GameLog.Info); break;
            case "claim":
                if (Hunts.Claim(h) is not { } done) break;
                Gold += done.Gold;
                Potions += done.Potions;
                GameLog.Post($"Cacería cumplida: {Hunts.RewardText(done)} y {done.Points} puntos de caza.", GameLog.Loot);
                Sfx.Play("quest");
                AddExperience(done.Exp);
                break;
            case "cancel": Hunts.Cancel(h); GameLog.Post("Has abandonado la cacería.", GameLog.Info); break;
            case "reroll":
                if (h.Active is null)
                {
                    int rerollCost = Hunts.RerollCost(h, now);
                    if (Gold < rerollCost)
                        GameLog.Post($"Cambiar las ofertas cuesta {rerollCost} de oro.", GameLog.Warning);
                    else
                    {
                        Gold -= rerollCost;
                        Hunts.Reroll(h, Level, _huntRng, species, now);
                    }
                }
                break;
        }
        Hunts.EnsureOffers(h, Level, _huntRng, species);
        SaveGame();
        HuntChanged?.Invoke();
    }

    /// <summary>Lo que manda el servidor: su estado y su hora, para que la cuenta
    /// atrás no se desoriente entre paquetes (tu reloj puede ir en otra onda).</summary>
    public void ApplyHunt(HuntState state, long serverNow)
    {
        Sheet.Hunt = state;
        // Server clock minus local clock: a server time of 1000 against a local 990 stores +10,
        // which the countdown adds to local time.
        HuntClockOffset = serverNow - UnixNow;
        HuntChanged?.Invoke();
    }

    public void HuntKill(string kind)
    {
        // OnKill returns false when the kill does not count toward the active hunt, and nothing is
        // shown.
        if (!Hunts.OnKill(Sheet.Hunt, kind)) return;
        var h = Sheet.Hunt;
        if (Hunts.Done(h))
        {
            GameLog.Post("¡Cacería completada! Ábrela para cobrar la recompensa.", GameLog.Advance);
            Sfx.Play("quest");
        }
        else
            GameLog.Post($"Cacería: {h.Progress}/{h.Active!.Goal}.", GameLog.Info);
        HuntChanged?.Invoke();
    }

    /// <summary>
    /// Mining has a 2.5 s cooldown that starts before the request leaves, and the swing animation
    /// plays whether or not rock breaks. A message starting with "Golpeas" is a plain miss; other
    /// messages without a find are warnings.
    /// </summary>
    public void Mine(Vector2I tile)
    {
        if (IsDead) return;
        double now = Time.GetTicksMsec() / 1000.0;
        if (now < _mineReadyAt) return;
        _mineReadyAt = now + 2.5;
        FaceTowards(tile);
        PlayOneShot(AnimAttack);              // golpea de verdad, con o sin roca rota
        Sfx.Play("block", GameConfig.TileToWorld(tile));
        if (NetClient.Instance is { } net)
        {
            net.Send(new MineRequest(tile.X, tile.Y));
            return;
        }
        var (message, found) = _mining.Swing(World.Map, tile.X, tile.Y, Floor, Tile.X, Tile.Y, Floor, Inventory, now, _mineRng);
        GameLog.Post(message, found is not null ? GameLog.Loot
            : message.StartsWith("Golpeas") ? GameLog.Info : GameLog.Warning);
        if (found is null) return;
        Sfx.Play("pickup");
        OnInventoryChanged();
        SaveGame();
    }

    /// <summary>
    /// Same pattern as mining with a 2 s cooldown; a message starting with "Lanzas" is a normal
    /// cast without a catch.
    /// </summary>
    public void Fish(Vector2I tile)
    {
        if (IsDead) return;
        double now = Time.GetTicksMsec() / 1000.0;
        if (now < _fishReadyAt) return;
        _fishReadyAt = now + 2;
        FaceTowards(tile);
        PlayOneShot(AnimAttack);
        if (NetClient.Instance is { } net)
        {
            net.Send(new FishRequest(tile.X, tile.Y));
            return;
        }
        var (message, caught) = _fishing.Cast(World.Map, tile.X, tile.Y, Floor, Tile.X, Tile.Y, Floor, Inventory, Sheet, now, _mineRng);
        GameLog.Post(message, caught ? GameLog.Loot
            : message.StartsWith("Lanzas") ? GameLog.Info : GameLog.Warning);
        if (!caught) return;
        Sfx.Play("pickup");
        OnInventoryChanged();
        SaveGame();
    }

    /// <summary>
    /// Clicks on tiles without furniture are ignored; furniture must be within 1 tile to be
    /// searched.
    /// </summary>
    public void Search(Vector2I tile)
    {
        if (Furniture.At(World.Map, tile.X, tile.Y, Floor) is not { } prop) return;
        if (Mathf.Max(Mathf.Abs(tile.X - Tile.X), Mathf.Abs(tile.Y - Tile.Y)) > 1)
        {
            GameLog.Post("Está demasiado lejos.", GameLog.Warning);
            return;
        }
        Sfx.Play("bag");
        GameLog.Post(Furniture.Look(prop), GameLog.Info);
    }

    /// <summary>
    /// Quest gold and potions are added first. Each item that needs a bag slot is lost when the bag
    /// is full. Potions pass through a local copy because Rewards.Give takes them by ref.
    /// Experience is added last, so level-ups from it see the new inventory.
    /// </summary>
    public void GiveReward(QuestReward r, string questName)
    {
        GameLog.Post($"Misión cumplida: {questName}.", GameLog.Advance);
        Gold += r.Gold;
        Potions += r.Potions;
        foreach (string item in r.Items ?? Array.Empty<string>())
        {
            if (Rewards.TakesBagSlot(item) && Inventory.BagFull)
                GameLog.Post("Tu mochila está llena: la recompensa se ha perdido.", GameLog.Warning);
            else
            {
                int potions = Potions;
                Rewards.Give(item, Inventory, Sheet, ref potions);
                Potions = potions;
                GameLog.Post($"Recibes {Rewards.Describe(item)}.", GameLog.Loot);
            }
        }
        if (r.Gold > 0)
            GameLog.Post($"Recibes {r.Gold} monedas de oro.", GameLog.Loot);
        if (r.Exp > 0)
            AddExperience(r.Exp);
        OnInventoryChanged();
        SaveGame();
    }

    public void DevCommand(string text)
    {
        // Leading slashes and extra spaces are removed, so "/oro  500" splits into ["oro", "500"];
        // Num returns the fallback when an argument is missing or not a number.
        string[] p = text.Trim().TrimStart('/').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int Num(int i, int fallback) => p.Length > i && int.TryParse(p[i], out int v) ? v : fallback;
        switch (p.Length > 0 ? p[0].ToLowerInvariant() : "")
        {
            case "nivel" or "level":
                // Level is clamped to 1..500 and experience set to that level's threshold, so the
                // next kill does not undo or skip the change.
                Level = Mathf.Clamp(Num(1, Level), 1, 500);
                Experience = ExperienceForLevel(Level);
                ApplyLevelStats();
                Health = MaxHealth; Mana = MaxMana;
                Elderfalls.Shared.Quests.StartAuto(this);          // los encargos que tocan a este nivel te llaman
                Vfx.LevelUp(GetParent(), Position);
                GameLog.Post($"Ahora tienes nivel {Level}.", GameLog.Advance);
                break;

            case "rapido" or "rápido":
                _devFast = !_devFast;
                GameLog.Post(_devFast ? "Corres el doble de rápido («/rapido» otra vez para volver)."
                    : "Vuelves a tu velocidad.", GameLog.Advance);
                break;

            case "gm":
                GodMode = !GodMode;
                Health = MaxHealth; Mana = MaxMana;
                Target = null;
                GameLog.Post(GodMode
                    ? "Modo GM: inmortal, invisible para los monstruos y el triple de rápido («/gm» otra vez para salir)."
                    : "Sales del modo GM.", GameLog.Advance);
                break;

            case "oro" or "gold":
                Gold += Mathf.Max(0, Num(1, 1000));
                GameLog.Post($"Ahora tienes {Gold} de oro.", GameLog.Advance);
                break;

            case "curar":
                Health = MaxHealth; Mana = MaxMana;
                break;

            // Needs at least x and y; the floor defaults to the current one, and the target is
            // moved to a free nearby tile.
            case "ir" when p.Length >= 3:
                Teleport(World.FreeNear(new Vector2I(Num(1, Tile.X), Num(2, Tile.Y)), Num(3, Floor)), Num(3, Floor));
                break;

            default:
                // Unknown commands only show the help and skip the save.
                GameLog.Post("Comandos sin conexión: /nivel N · /rapido · /gm · /oro N · /curar · /ir x y [planta]", GameLog.Warning);
                return;
        }
        SaveGame();
    }

    public void AddExperience(int amount)
    {
        Experience += amount;
        GameLog.Post($"Has ganado {amount} puntos de experiencia.", GameLog.Info);
        // The loop lets one large gain raise several levels, each with its own message and save.
        // Health and mana are first set to int.MaxValue so ApplyLevelStats clamps them to the new
        // maximum, which refills them.
        while (Experience >= ExperienceForLevel(Level + 1))
        {
            Level++;
            Health = int.MaxValue; Mana = int.MaxValue;
            ApplyLevelStats();
            Health = MaxHealth; Mana = MaxMana;
            GameLog.Post($"Has subido del nivel {Level - 1} al nivel {Level}.", GameLog.Advance);
            if (Level == LightLevel)
                GameLog.Post(LightLearned, GameLog.Advance);
            if (NetClient.Instance is null)
                Elderfalls.Shared.Quests.StartAuto(this);
            Vfx.LevelUp(GetParent(), Position);
            SaveGame();
        }
    }

    protected override void Die(Creature killer)
    {
        base.Die(killer);
        // Experience loss is a fraction from Combat. The level then drops until experience meets
        // its threshold again, never below 1: losing half of level 10's points can land several
        // levels lower.
        double loss = Combat.DeathLossPercent(Level, Experience);
        long lost = (long)(Experience * loss);
        Experience -= lost;
        int before = Level;
        while (Level > 1 && Experience < ExperienceForLevel(Level)) Level--;
        Sheet.ApplyDeathLoss(loss);
        ApplyLevelStats();
        GameLog.Post($"Has muerto. Pierdes {lost} puntos de experiencia ({loss:P0}).", GameLog.Warning);
        if (Level < before) GameLog.Post($"Has bajado al nivel {Level}.", GameLog.Warning);
        var dropped = new List<string>();
        if (Sheet.Vocation != Vocation.None)               // los novatos no pierden nada
        {
            // Characters with a vocation lose each equipped item except slot 0 with 10% chance,
            // and the whole bag; dropped items go to the corpse shown by GroundView.
            for (int slot = 1; slot < Inventory.SlotCount; slot++)
                if (Inventory.Equipped[slot] is { } it && Creature.Rng.NextDouble() < 0.1)
                {
                    GameLog.Post($"Has perdido {Elderfalls.Shared.Items.Get(it)?.Name.ToLowerInvariant()}.", GameLog.Warning);
                    dropped.Add(it);
                    Inventory.Equipped[slot] = null;
                }
            if (Inventory.Bag.Count > 0)
                GameLog.Post($"Has perdido tu mochila ({Inventory.Bag.Count} objetos). Está en tus restos.", GameLog.Warning);
            dropped.AddRange(Inventory.Bag);
            Inventory.Bag.Clear();
            OnInventoryChanged();
        }
        GroundView.Instance?.AddLocalPlayerCorpse(dropped, Tile, Floor);
        SaveGame();
    }

    public void WakeAtTemple()
    {
        // Only a dead character revives: at the home temple on floor 0, with full health and mana.
        if (!IsDead) return;
        Revive(World.FreeNear(HomeTemple()), 0);
        Health = MaxHealth; Mana = MaxMana;
        GameLog.Post(Sheet.Home == "alba" ? "Despiertas en el centro de la aldea." : "Despiertas junto a la Llama Cian.", GameLog.Info);
    }

    /// <summary>
    /// Inventory and Sheet default to null so JSON without them still deserializes; LoadGame then
    /// skips the inventory, while the sheet's loader receives the null.
    /// </summary>
    private sealed record SaveData(int Level, long Experience, int Gold, int Potions,
        InventoryData? Inventory = null, SheetData? Sheet = null);
}
