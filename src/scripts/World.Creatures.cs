/*
 * builds the creature nodes that fill the world and keeps the upper floors hidden while the player
 * stands under a roof. Monsters, townsfolk and NPCs are read from the map's spawn lists, given
 * their model and stats, spawned on their tile, added as children and registered in _sleepers.
 * UpdateAbove calls Covered and only touches the layers when the answer changes, while
 * UpdateOutside moves the plane under the map to match ViewFloor.
 */
using System;
using System.Linq;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;
using Godot;

namespace JuegoMmo;

public partial class World : Node3D
{
	private bool Covered()
	{
		// with no upper layers there is nothing to hide, and a missing player counts as uncovered.
		if (_above.Count == 0) return false;
		if (GetTree()?.GetFirstNodeInGroup("player") is not Player me) return false;
		foreach (var layer in _above)
		{
			var g = Map.GroundAt(me.Tile.X, me.Tile.Y, layer.Floor);
			// any layer counts as a roof when the player's tile on that floor is ground other than
			// house or bridge, or lies inside a house on that floor.
			if (g is not (Ground.House or Ground.Bridge) || Map.Houses.Any(h => h.Level == layer.Floor && h.Contains(me.Tile.X, me.Tile.Y))) return true;
		}
		return false;
	}
	private void UpdateAbove()
	{
		if (_above.Count == 0) return;
		var covered = Covered();
		// layers are only rewritten when the covered state flips, so calling this every frame is
		// cheap.
		if (covered == _aboveHidden) return;
		_aboveHidden = covered;
		foreach (var layer in _above)
		{
			layer.Root.Visible = layer.HouseRoot.Visible = !covered;
			layer.HouseRoot.ProcessMode = covered ? ProcessModeEnum.Disabled : ProcessModeEnum.Inherit;
			// leaving a house puts the upper floor back at the front of the queue
			if (!covered) layer.LastUsed = ++_layerClock;
		}
		// flags that the visibility change must be handled without waiting.
		_urgent = true;
	}
	// the plane under the map follows the view floor down, and below the fourth floor it shows the abyss
	private void UpdateOutside()
	{
		if (_outside is null) return;
		// f is ViewFloor clamped to 0..4, so a ViewFloor of 2 puts the plane at -0.15 - 2 ×
		// StoreyHeight, and anything past 4 stays at the fourth storey's depth.
		var f = Mathf.Min(Mathf.Max(ViewFloor, 0), 4);
		_outside.MaterialOverride = ViewFloor > 3 ? _abyss : _water;
		_outside.Position = new Vector3(0, -0.15f - (f * StoreyHeight), 0);
	}

	public static T CreateMonsterNode<T>(string kind) where T : Creature, new()
	{
		var c = new T();
		if (!Rules.Monsters.TryGetValue(kind, out var def))
		{
			// a kind the catalog does not know still gets a body: the goblin, under its own name
			SetupTripo(c, "goblin", 1.6f);
			c.DisplayName = kind;
			return c;
		}
		// a model string is read as "collection:model"; without exactly one colon the whole string
		// is treated as a tripo model.
		var parts = def.Model.Split(':');
		var (collection, model) = parts.Length == 2 ? (parts[0], parts[1]) : ("tripo", def.Model);
		if (collection == "kaykit")
		{
			c.ModelPath = $"res://assets/characters/{model}.glb";
			c.ModelScale = def.Scale;
		}
		else if (collection == "hover")
		{
			c.ModelPath = $"res://assets/characters/tripo/{model}.glb";
			c.ModelScale = def.Scale;
			// for a scale of 1 this gives a head height of 1.8.
			c.HeadHeight = 1.2f * def.Scale + 0.6f;
			c.Hover = true;
			c.UseQuadrupedAnimations();
		}
		else if (collection == "crawl")
		{
			SetupTripo(c, model, def.Scale);
			c.UseQuadrupedAnimations();
			c.Crawl = true;
			c.HeadHeight = 0.6f * def.Scale;
		}
		else if (collection == "quad")
		{
			SetupTripo(c, model, def.Scale);
			c.UseQuadrupedAnimations();
			c.HeadHeight = 0.6f * def.Scale;
		}
		else if (collection == "dragon")
		{
			var v = model.Split('_');
			// a dragon model without exactly one underscore uses the whole name as the family and
			// "Rd" as the phase.
			var (family, phase) = v.Length == 2 ? (v[0], v[1]) : (model, "Rd");
			c.ModelPath = $"res://assets/fab/stylized_dragons/{family}.fbx";
			c.SkinTexture = $"res://assets/fab/stylized_dragons/{family}/T_{family}_{phase}_D.png";
			c.ModelScale = def.Scale;
			c.UseDragonAnimations(family == "DragonWhelp");
			c.HeadHeight = (family == "DragonWhelp" ? 1.4f : 2.2f) * def.Scale;
		}
		else if (collection != "tripo")
		{
			// any other named collection is resolved through ModelLibrary with a generic head
			// height.
			c.ModelPath = ModelLibrary.PathFor(collection, model);
			c.ModelScale = def.Scale;
			c.HeadHeight = 1.45f * def.Scale;
		}
		else SetupTripo(c, model, def.Scale);
		c.Wobbly = def.Dummy;
		c.DisplayName = def.Name;
		c.ModelYaw = def.Yaw;
		c.MaxHealth = def.MaxHealth;
		c.AttackValue = def.Attack;
		c.SkillValue = def.Skill;
		c.ArmorValue = def.Armor;
		c.DefenseValue = def.Defense;
		c.Speed = def.Speed;
		c.Blood = def.Blood;
		c.Pushable = def.Pushable;
		return c;
	}

	private static void SetupTripo(Creature c, string model, float scale)
	{
		c.ModelPath = $"res://assets/characters/tripo/{model}.glb";
		c.ModelScale = scale;
		c.HeadHeight = 0.9f * scale;
		c.UseTripoAnimations();
	}

	private void SpawnMonsters()
	{
		foreach (var def in Map.MonsterSpawns)
		{
			// unknown kinds are skipped here, so the goblin fallback in CreateMonsterNode never
			// applies to map spawns.
			if (!Rules.Monsters.TryGetValue(def.Kind, out var mt)) continue;
			var m = CreateMonsterNode<Monster>(def.Kind);
			m.Kind = def.Kind;
			m.Experience = mt.Experience;
			m.MaxGold = mt.MaxGold;
			m.RespawnSeconds = mt.RespawnSeconds;
			m.PotionChance = mt.PotionChance;
			m.Passive = mt.Passive;
			m.Dummy = mt.Dummy;
			// FreeNear moves the spawn to a free tile near the listed one, unlike townsfolk and
			// NPCs, which use their exact tile.
			m.Spawn(this, FreeNear(new Vector2I(def.X, def.Y), def.Level), def.Level);
			AddChild(m);
			_sleepers.Add(m);
		}
	}

	// the people that make a town: each wanders within its own radius
	private void SpawnTownsfolk()
	{
		foreach (var def in Map.Ambient)
		{
			var t = Townsfolk.Create(def.Role, new Vector2I(def.X, def.Y), def.Radius);
			t.Spawn(this, new Vector2I(def.X, def.Y), def.Level);
			AddChild(t);
			_sleepers.Add(t);
		}
	}

	private void SpawnNpcs()
	{
		foreach (var def in Map.Npcs)
		{
			if (!GameData.Npcs.TryGetValue(def.Kind, out var n)) continue;
			var c = new Npc();
			SetupTripo(c, n.Model, n.Scale);
			c.DisplayName = n.Name;
			c.NpcId = n.Id;
			c.Greeting = n.Greeting;
			c.Farewell = n.Farewell;
			c.BuysItems = n.BuysItems;
			c.Ads = n.Ads ?? [];
			foreach (var (k, v) in n.Topics) c.Topics[k] = v;
			// each keyword of an offer maps to that offer, so a keyword shared by two offers keeps
			// the later one.
			foreach (var o in n.Offers) foreach (var k in o.Keywords) c.Offers[k] = (o.Name, o.Price, o.Item);
			c.Spawn(this, new Vector2I(def.X, def.Y), def.Level);
			AddChild(c);
			_sleepers.Add(c);
		}
	}
}
