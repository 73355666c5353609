using System;
using System.Linq;
using Godot;
using Elderfalls.Shared;
using JuegoMmo.Dev;

namespace JuegoMmo;

/// <summary>
/// Tutorial por pasos para quien llega NUEVO: al empezar la aventura
/// aparece arriba una guía con los pasos básicos —mover, hablar con Lira,
/// cofre, equipar, bajar a las alcantarillas, pegar, saquear, la primera
/// misión— y cada uno se tacha solo cuando se cumple. Aparece solo la primera
/// vez (lo que ya sabes no se repite) y se deja cerrar.
/// </summary>
public partial class TutorialGuide : PanelContainer
{
    sealed record Step(string Title, string Text, string Image, Func<Player, bool> Done);

    /// <summary>
    /// `_step` indexes this array and is the number written to the save file, so reordering or
    /// inserting steps changes what existing saves point at. The move step measures from `_start`,
    /// the tile where the player was first found: three tiles away is enough.
    /// </summary>
    Step[] Steps => new[]
    {
        new Step("Muévete", "Usa las flechas del teclado o haz clic en el suelo para andar por el templo.", "move",
            p => p.Tile.DistanceTo(_start) >= 3),
        new Step("Habla con Lira", "Haz clic derecho sobre Lira (la del bocadillo blanco) para saludarla.", "talk", p => _talkedToLira),
        new Step("Abre el cofre", "En la esquina del templo hay un cofre. Ponte al lado y haz clic derecho sobre él.", "chest",
            p => p.Quests.Done.Contains("cofre_templo")),
        new Step("Equípate", "Haz clic sobre el escudo en tu mochila (a la derecha) para ponértelo.", "equip",
            p => p.Inventory.ItemAt(Slot.OffHand) != null),
        new Step("Baja a las alcantarillas", "Sal del templo a la plaza y pisa la rejilla iluminada para bajar.", "sewer",
            p => p.Floor < 0),
        new Step("Ataca una rata", "Haz clic derecho sobre una rata. Te pondrás a pelear con ella solo.", "attack",
            p => p.Target is Monster || p.Experience > 0),
        new Step("Recoge el botín", "Cuando caiga, haz clic derecho sobre sus restos para ver qué llevaba.", "loot",
            p => GroundView.Instance is { OpenId: not null }),
        new Step("Tu primera misión", "Vuelve con Lira, salúdala y dile «misión». Te dirá adónde ir.", "quest",
            p => p.Quests.Active.ContainsKey("despertar") || p.Quests.Done.Contains("despertar")),
    };

    /// <summary>Tutorial de la Isla del Destino: habla con Eira, llega al
    /// altar, elige senda abriendo un cofre, empuña el arma y cruza el
    /// portal.</summary>
    Step[] DestinySteps => new[]
    {
        new Step("Habla con Eira", "La guardiana te espera junto a tu cápsula. Haz clic derecho sobre ella: te contará tu futuro, quiénes somos y cómo empieza tu aventura.", "destino_guia",
            p => _talkedToEira),
        new Step("Sigue el camino", "Anda hacia el norte hasta la plaza del altar: con las flechas, WASD o haciendo clic en el suelo.", "destino_camino",
            p => NearestGuide(p) <= 6),
        new Step("Elige tu futuro", "Cuatro guías, cuatro sendas. Escúchalos y abre UNO de los cofres que brillan sobre su pedestal (clic derecho). Solo puedes elegir uno.", "destino_cofre",
            p => p.Quests.Done.Contains("destino_senda")),
        new Step("Empuña tu arma", "Haz clic sobre el arma de tu mochila para ponértela en la mano.", "equip",
            p => p.Inventory.ItemAt(Slot.MainHand) != null),
        new Step("Empieza tu aventura", "Pisa el portal del final de tu senda, entre los dos braseros: despertarás en el templo de Alba.", "destino_portal",
            p => p.Quests.Done.Contains("destino")),
    };

    /// <summary>
    /// Distance to the closest destiny_ NPC other than destiny_guide, truncated to int. With none
    /// present, `DefaultIfEmpty` yields 999, so the path step cannot pass. Example: guides at 8 and
    /// 5 tiles give 5, which meets the &lt;= 6 test.
    /// </summary>
    int NearestGuide(Player p) =>
        GetTree().GetNodesInGroup("npc").OfType<Npc>()
            .Where(n => n.NpcId.StartsWith("destiny_") && n.NpcId != "destiny_guide")
            .Select(n => (int)n.Tile.DistanceTo(p.Tile)).DefaultIfEmpty(999).Min();

    /// <summary>
    /// `_destiny` is set only when a player is found, so the list stays fixed for that player node.
    /// </summary>
    Step[] Current => _destiny ? DestinySteps : Steps;

    Vector2I _start;
    /// <summary>
    /// The talk flags live only in memory; they are never saved with the step.
    /// </summary>
    bool _talkedToLira, _destiny, _talkedToEira;
    int _step;
    Player _player;
    Label _title, _text, _count;
    TextureRect _image;
    /// <summary>
    /// Countdowns in seconds. `_check` throttles predicate tests to every 0.25 s. `_doneFlash`,
    /// while positive, holds the check-marked title before moving on.
    /// </summary>
    double _check, _doneFlash;
    /// <summary>
    /// Empty until a player is found; `Save` writes nothing while it is empty.
    /// </summary>
    string _file = "";

    public override void _Ready()
    {
        // Stays hidden until `_Process` finds a player with a step left to show.
        Visible = false;
        // Stop keeps clicks on the panel from reaching the world underneath.
        MouseFilter = MouseFilterEnum.Stop;
        AddThemeStyleboxOverride("panel", UiKit.Box("panel", 0.80f)
            ?? new StyleBoxFlat { BgColor = new Color(0.07f, 0.065f, 0.08f, 0.94f),
                BorderColor = new Color(1f, 0.85f, 0.35f, 0.85f), BorderWidthTop = 2, BorderWidthBottom = 1,
                BorderWidthLeft = 1, BorderWidthRight = 1, CornerRadiusTopLeft = 8, CornerRadiusTopRight = 8,
                CornerRadiusBottomLeft = 8, CornerRadiusBottomRight = 8,
                ContentMarginLeft = 12, ContentMarginRight = 12, ContentMarginTop = 10, ContentMarginBottom = 10,
                ShadowColor = new Color(0f, 0f, 0f, 0.5f), ShadowSize = 10 });

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 12);
        AddChild(row);
        _image = new TextureRect
        {
            CustomMinimumSize = new Vector2(176, 110),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        };
        row.AddChild(_image);
        var col = new VBoxContainer { CustomMinimumSize = new Vector2(250, 0) };
        col.AddThemeConstantOverride("separation", 4);
        row.AddChild(col);
        _count = Label(11, new Color(1f, 0.85f, 0.35f));
        col.AddChild(_count);
        _title = Label(17, Colors.White);
        col.AddChild(_title);
        _text = Label(13, new Color(0.82f, 0.8f, 0.77f));
        _text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _text.CustomMinimumSize = new Vector2(250, 0);
        col.AddChild(_text);
        var skip = new Button { Text = "Saltar tutorial", Flat = true, FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
        skip.AddThemeFontSizeOverride("font_size", 10);
        skip.AddThemeColorOverride("font_color", new Color(0.55f, 0.55f, 0.55f));
        // Skipping saves a step past the end, so later sessions reading this file keep the guide
        // hidden.
        skip.Pressed += () => { _step = Current.Length; Save(); Visible = false; };
        col.AddChild(skip);
        // The event is static, so `_ExitTree` must unsubscribe or a freed guide would still be
        // called.
        Creature.Spoke += OnSpoke;
    }

    public override void _ExitTree() => Creature.Spoke -= OnSpoke;

    /// <summary>Apuntamos que ha saludado a Lira o a Eira estando cerca.</summary>
    void OnSpoke(Creature who, string text)
    {
        // Only player lines that begin with "hola" after trimming and lowercasing count; "  Hola
        // Lira" matches, "buenas" does not.
        if (who is not Player p || !text.Trim().ToLowerInvariant().StartsWith("hola")) return;
        foreach (var node in GetTree().GetNodesInGroup("npc"))
        {
            // The NPC must be within 4 tiles of the speaker when the greeting is said.
            if (node is Npc npc && npc.NpcId == "guide" && npc.Tile.DistanceTo(p.Tile) <= 4)
                _talkedToLira = true;
            if (node is Npc n && n.NpcId == "destiny_guide" && n.Tile.DistanceTo(p.Tile) <= 4)
                _talkedToEira = true;
        }
    }

    public override void _Process(double delta)
    {
        // Setup runs again whenever the player node is missing or freed, resetting `_start` and
        // re-reading that player's step file.
        if (_player is null || !GodotObject.IsInstanceValid(_player))
        {
            _player = GetTree().GetFirstNodeInGroup("player") as Player;
            if (_player is null) return;
            _start = _player.Tile;
            // The destiny list applies only when the map has a `TempleX` and `Destiny.Pending`
            // reports the player's destiny as pending.
            _destiny = _player.World.Map.TempleX is not null && Destiny.Pending(_player.Sheet, _player.Level, _player.Experience);
            _file = "user://tutorial_" + (_destiny ? "destino_" : "") + _player.DisplayName.ToLowerInvariant() + ".txt";
            // Sigue donde se quedó; avanza solo por los pasos que ya cumple.
            _step = FileAccess.FileExists(_file) && int.TryParse(FileAccess.GetFileAsString(_file).Trim(), out var s) ? s : 0;
            if (_step == 0 && _player.Level > 2) { _step = Current.Length; Save(); }   // veterano: ya no hay nada que enseñar
            // Not saved, so on the official map the stored progress is still used.
            if (!_destiny && !World.IsOfficialMap) _step = Current.Length;   // fuera del mapa oficial no hay tutorial
            Present(false);
        }

        if (_step >= Current.Length) { Visible = false; return; }
        // Solo cuando el juego está libre: con un diálogo, recompensa o la
        // bienvenida abiertos, la guía se calla (nada se tacha a oscuras).
        if (WelcomeWindow.Instance is { Visible: true } || RewardWindow.Instance is { Visible: true } || QuestDialog.Instance is { Visible: true })
        { Visible = false; return; }
        Visible = true;
        // Centres the panel in the width left of the HUD sidebar, 34 px from the top.
        Position = new Vector2((GetViewportRect().Size.X - Hud.SidebarWidth - Size.X) / 2f, 34);

        if (_doneFlash > 0)
        {
            _doneFlash -= delta;
            // The flash ending is what actually advances the step; `Present` may then skip further
            // steps.
            if (_doneFlash <= 0) { _step++; Save(); Present(true); }
            return;
        }
        _check -= delta;
        if (_check > 0) return;
        _check = 0.25;
        // `_step` is below `Length` here because of the check above, so the indexing is in range.
        if (Current[_step].Done(_player))   // el paso se cumple: se tacha y sigue
        {
            Sfx.Play("quest");
            _title.Text = "✔ " + Current[_step].Title;
            _doneFlash = 1.2;
        }
    }

    void Present(bool fromPrevious)
    {
        // por si un paso ya estaba cumplido cuando apareció
        while (_step < Current.Length && _player is not null && Current[_step].Done(_player)) _step++;
        // Saves even when nothing moved, so the file always matches `_step`.
        Save();
        if (_step >= Current.Length)
        {
            // The completion message appears only after finishing a step live, not when a finished
            // save is loaded.
            if (fromPrevious)
                GameLog.Post(_destiny
                    ? "¡Ya tienes tu senda! Lira te espera en el templo del pueblo: háblale para empezar tu aventura."
                    : "¡Tutorial completado! Ya sabes lo básico. Sigue la ventana de misiones.", GameLog.Advance);
            Visible = false;
            return;
        }
        var s = Current[_step];
        _count.Text = $"{(_destiny ? "ISLA DEL DESTINO" : "TUTORIAL")} · PASO {_step + 1} DE {Current.Length}";
        _title.Text = s.Title;
        _text.Text = s.Text;
        var img = "res://assets/tutorial/" + s.Image + ".png";
        // A missing image clears the texture and hides the picture instead of leaving the previous
        // step's image.
        _image.Texture = ResourceLoader.Exists(img, "") ? GD.Load<Texture2D>(img) : null;
        _image.Visible = _image.Texture != null;
        Visible = true;
    }

    /// <summary>Guarda el paso actual en el archivo del jugador (salvo en la
    /// demo).</summary>
    void Save()
    {
        // Demo runs leave progress files untouched.
        if (_file.Length == 0 || DemoRunner.Active) return;
        // Write mode replaces the file's content; if opening fails, `f` is null and the save is
        // skipped silently.
        using var f = FileAccess.Open(_file, FileAccess.ModeFlags.Write);
        f?.StoreString(_step.ToString());
    }

    /// <summary>
    /// Builds a label with its own font size and colour overrides, so the three text lines differ
    /// only in size and tint.
    /// </summary>
    static Label Label(int size, Color color)
    {
        var l = new Label();
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", color);
        return l;
    }
}
