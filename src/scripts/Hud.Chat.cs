using System.Linq;
using System.Text.RegularExpressions;
using Godot;
using JuegoMmo.Net;

namespace JuegoMmo;

/// <summary>
/// The player's console: bottom log, recent statuses and chat with the server.
/// </summary>
public partial class Hud : CanvasLayer
{
	private void OnSpoke(Creature who, string text)
	{
		// Keep only the latest phrase of each speaker.
		_speech.RemoveAll(s => s.Who == who);
		// A bubble lasts 3 s plus 0.06 s per character, so 50 characters stay for 6 s.
		_speech.Add((who, text, Now + 3.0 + text.Length * 0.06));

		string hex = SpeechColor(who).ToHtml(false);
		if (who is Townsfolk)
			return; // resident quips live only in the speech bubble
		if (who is Npc advertiser && advertiser.Advertising)
		{
			// Advertising lines go to the local log in a fixed yellow. Braces are stripped, so
			// their keywords are not links.
			AddLog($"[color=#ffe14d]{who.DisplayName}: {Clean(text)}[/color]");
			return;
		}
		if (who is Npc npc)
		{
			AddNpcLog($"[color=#{hex}]{who.DisplayName}: {Keywords(text, hex)}[/color]");
			// A speaking NPC within 4 tiles switches the chat to the NPC tab.
			if (Player != null && npc.Tile.DistanceTo(Player.Tile) <= 4f
				&& _chatTabs.CurrentTab != TabNpc)
				_chatTabs.CurrentTab = TabNpc; // spoken greeting: open the NPC tab
			return;
		}
		AddLog($"[color=#{hex}]{who.DisplayName}: {Clean(text)}[/color]");
		// What other players say close to an NPC also goes to the NPC tab.
		if (who is Player && NpcNearby(who))
			AddNpcLog($"[color=#{hex}]{who.DisplayName}: {Clean(text)}[/color]");
	}

	private bool NpcNearby(Creature who)
	{
		foreach (Node node in GetTree().GetNodesInGroup("npc"))
			if (node is Npc npc && npc.Floor == who.Floor
				&& npc.Tile.DistanceTo(who.Tile) <= 4f)
				return true;
		return false;
	}

	/// <summary>
	/// Tab indices at or past TabNames.Length map to _privates in the order the entries were added.
	/// </summary>
	private string TabTitle(int tab) =>
		tab >= TabNames.Length ? _privates[tab - TabNames.Length].Name : TabNames[tab];

	private RichTextLabel LogOf(int tab) => tab switch
	{
		TabLocal => _log,
		TabLog => _serverLog,
		TabNpc => _npcLog,
		_ => _privates[tab - TabNames.Length].Log
	};

	private void ShowChatTab(int tab)
	{
		for (int i = 0; i < _chatTabs.TabCount; i++)
			LogOf(i).Visible = i == tab;
		// Retitling the shown tab drops the unread dot that Append may have added.
		_chatTabs.SetTabTitle(tab, TabTitle(tab));
	}

	private void Append(RichTextLabel log, int tab, string bbcode)
	{
		// Godot's system time string is HH:MM:SS; the first five characters keep the hours and
		// minutes.
		log.AppendText("[color=#888]" + Time.GetTimeStringFromSystem(false)[..5]
			+ "[/color] " + bbcode + "\n");
		if (_chatTabs.CurrentTab != tab)
			_chatTabs.SetTabTitle(tab, TabTitle(tab) + " •");
	}

	public void ShowHunts()
	{
		if (_hunts != null)
			_hunts.Visible = true;
	}

	/// <summary>Opens (creating it) the private-message tab with someone.</summary>
	public void OpenPrivate(string name) => _chatTabs.CurrentTab = PrivateTab(name);

	private int PrivateTab(string name)
	{
		// Names that differ only in letter case share one tab.
		int i = _privates.FindIndex(p =>
			p.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase));
		if (i < 0)
		{
			var log = new RichTextLabel
			{
				BbcodeEnabled = true,
				Visible = false,
				ScrollFollowing = true,
				SizeFlagsVertical = Control.SizeFlags.ExpandFill,
				FocusMode = Control.FocusModeEnum.None,
				MouseFilter = Control.MouseFilterEnum.Pass
			};
			log.AddThemeFontSizeOverride("normal_font_size", 13);
			_chatBox.AddChild(log);
			// The input row is the last child, so after AddChild the new log sits one slot before
			// it.
			_chatBox.MoveChild(log, _chatBox.GetChildCount() - 2); // before input row
			_privates.Add((name, log));
			_chatTabs.AddTab(name);
			// The new tab is last, so its index equals TabNames.Length plus its position in
			// _privates. This is the same mapping used below, and it holds only while tabs and
			// _privates grow together.
			return _chatTabs.TabCount - 1;
		}
		return TabNames.Length + i;
	}

	public void ReceiveParty(string from, string text)
	{
		int tab = PrivateTab(PartyTab);
		Append(LogOf(tab), tab, $"[color=#8cf09a]{Clean(from)}: {Clean(text)}[/color]");
	}

	public void ReceivePrivate(string from, string text)
	{
		int tab = PrivateTab(from);
		Append(LogOf(tab), tab, $"[color=#9fd8ff]{Clean(from)}: {Clean(text)}[/color]");
		Sfx.Play("talk");
	}

	private void AddNpcLog(string bbcode) => Append(_npcLog, TabNpc, bbcode);

	private void OnDamaged(Creature who, int amount)
	{
		Sfx.Play(amount > 0 ? "hit" : "block", who.GlobalPosition);
		if (who is Player && amount > 0)
			Append(_serverLog, TabLog, "[color=#dddddd]Pierdes " + amount + " puntos de vida"
				+ (who.LastAttacker != null && who.LastAttacker != who
					? " por el ataque de " + Article(who.LastAttacker.DisplayName) : "")
				+ ".[/color]");
		// A zero amount shows as a grey "bloqueado" instead of a number.
		_floating.Add((who.GlobalPosition + Vector3.Up * who.HeadHeight,
			amount > 0 ? amount.ToString() : "bloqueado",
			amount > 0 ? DamageColor : new Color(0.75f, 0.75f, 0.75f), Now));
	}

	private void OnHealed(Creature who, int amount) => _floating.Add(
		(who.GlobalPosition + Vector3.Up * who.HeadHeight, "+" + amount, HealColor, Now));

	private void OnDied(Creature who, Creature killer)
	{
		if (who is not Npc)
			Sfx.Play("death", who.GlobalPosition);

		if (who is Monster)
			GameLog.Post("Has matado a " + who.DisplayName.ToLowerInvariant() + ".", GameLog.Info);
	}

	private void OnPosted(string text, Color color)
	{
		// Sounds are chosen by message prefix. The gold test comes before the generic pickup test,
		// so gold plays the coins sound.
		if (text.StartsWith("Has subido del nivel"))
			Sfx.Play("levelup");
		else if (text.StartsWith("Nueva misión") || text.StartsWith("Misión cumplida"))
			Sfx.Play("quest");
		else if (text.Contains(" de oro")
			&& (text.StartsWith("Recoges") || text.StartsWith("Recibes")
				|| text.Contains("(a tu mochila)")))
			Sfx.Play("coins");
		else if (text.StartsWith("Recoges") || text.StartsWith("Recibes")
			|| text.StartsWith("Has comprado"))
			Sfx.Play("pickup");
		else if (color == GameLog.Warning)
			Sfx.Play("error");
		// Every post lands in the server log; below, it is also echoed to the local log or shown
		// as a status.
		Append(_serverLog, TabLog, $"[color=#{color.ToHtml(false)}]{Clean(text)}[/color]");
		if (text.StartsWith("Pista:") || text.StartsWith("Bienvenido")
			|| text.StartsWith("Conectado") || text.Contains("ha entrado en el mundo")
			|| text.Contains("ha salido del mundo"))
			AddLog($"[color=#{color.ToHtml(false)}]{Clean(text)}[/color]");
		else
			ShowStatus(text, color);

		// A level up also writes the new totals next to the level.
		Match level = Regex.Match(text, @"al nivel (\d+)");
		// The banner needs both the prefix and a number after "al nivel". The totals are read from
		// the player when the message arrives.
		if (text.StartsWith("Has subido del nivel") && level.Success && Player != null)
		{
			_levelUpAt = Now;
			_levelUpTitle = "¡Nivel " + level.Groups[1].Value + "!";
			_levelUpLine = $"Vida {Player.MaxHealth} · Maná {Player.MaxMana}";
		}
	}

	/// <summary>Recent statuses: bottom over the log, warnings above the character.</summary>
	private void ShowStatus(string text, Color color)
	{
		if (text.StartsWith("Has ganado") && text.Contains("experiencia"))
			return; // shown as flying "+exp" over the character
		if (text.StartsWith("Atacas a") || text.StartsWith("Has matado a"))
			return; // the bottom of the screen shows this; keep it unique there
		if (color == GameLog.Warning)
		{
			_bottom = (text, Now);
			return;
		}
		// Important statuses show bigger and longer on a shared vanishing lane.
		Color shown = color == GameLog.Loot || color == GameLog.Info
			|| color == GameLog.Advance ? Colors.White : color;
		_center.Add((text, shown, Now));
		if (_center.Count > 3)
			_center.RemoveAt(0);
	}

	/// <summary>Experience gained shows as a floating "+exp" over the character.</summary>
	private void TrackExperience(Player p)
	{
		// A negative _lastExp means there is no baseline yet, so the first call only records one.
		// A drop in experience shows nothing.
		if (_lastExp >= 0 && p.Experience > _lastExp)
			_floating.Add((p.GlobalPosition + Vector3.Up * (p.HeadHeight + 0.4f),
				"+" + (p.Experience - _lastExp) + " exp", Colors.White, Now));
		_lastExp = p.Experience;
	}

	private void AddLog(string bbcode) => Append(_log, TabLocal, bbcode);

	/// <summary>
	/// Braces are removed and square brackets become parentheses, so the text cannot open BBCode
	/// tags or keyword links.
	/// </summary>
	private static string Clean(string text) =>
		text.Replace("{", "").Replace("}", "").Replace("[", "(").Replace("]", ")");

	/// <summary>
	/// Las palabras clave que el NPC marca entre llaves («Si quieres, {comerciar}.») se ven en
	/// KeywordColor y son enlaces: el clic en el registro de NPCs las dice (MetaClicked).
	/// Cierra el color de la línea (hex) antes de cada una y lo reabre después.
	/// </summary>
	private static string Keywords(string text, string hex)
	{
		string link = KeywordColor.ToHtml(false);
		// Split with a capture group keeps the keywords: "Si quieres, {comerciar}." gives "Si
		// quieres, ", "{comerciar}" and ".". The link's meta is the word without its braces.
		return string.Concat(Regex.Split(text, @"(\{[^{}]+\})").Select(part =>
			part.Length > 2 && part.StartsWith('{') && part.EndsWith('}')
				? $"[/color][url={Clean(part)}][color=#{link}]{Clean(part)}[/color][/url][color=#{hex}]"
				: Clean(part)));
	}

	private static Color SpeechColor(Creature who) => who switch
	{
		Npc => NpcSpeech,
		JuegoMmo.Player or RemotePlayer => PlayerSpeech,
		_ => MonsterSpeech
	};

	/// <summary>Health bar tint: green above 60 %, yellow 30–60 %, red below.</summary>
	internal static Color HealthColor(float pct) => pct switch
	{
		> 0.95f => new(0f, 0.75f, 0f),
		> 0.6f => new(0.38f, 0.75f, 0.38f),
		> 0.3f => new(0.75f, 0.75f, 0f),
		> 0.1f => new(0.75f, 0.19f, 0.19f),
		_ => new(0.38f, 0f, 0f)
	};

	private bool ToScreen(Vector3 world, out Vector2 screen)
	{
		screen = Vector2.Zero;
		// Points behind the camera are rejected first, because UnprojectPosition would give them a
		// mirrored position.
		if (_camera.IsPositionBehind(world))
			return false;
		var vp = (SubViewport)_camera.GetViewport();
		Vector2 local = _camera.UnprojectPosition(world);
		// The camera renders into a SubViewport, so its pixels are scaled to the size _view is
		// drawn at. For example, a 640×360 viewport shown at 1280×720 maps (320, 180) to (640,
		// 360) before the canvas transform.
		screen = _view.GetGlobalTransformWithCanvas()
			* (local / (Vector2)vp.Size * _view.Size);
		// Returns false for points outside the view, even though screen is still filled in.
		return _view.GetGlobalRect().HasPoint(screen);
	}
}
