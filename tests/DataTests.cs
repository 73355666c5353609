/*
 * Loads the shipped game data and world map and checks them for consistency. It checks that the
 * ids the client asks for by name resolve, that the start, the home, the two temples and every
 * placed NPC stand on floor reachable on foot, and that NPC offers, quests, chests and monster
 * loot name only things that exist. Each test calls LoadAll first, so GameData's static tables are
 * filled before any lookup. The xUnit collection attribute keeps these tests from running in
 * parallel with other tests in the "GameData" collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;

namespace Elderfalls.Tests;

/// <summary>Los datos que se entregan (data/ y data/maps/world.json), leídos como los lee el juego.</summary>
[Collection("GameData")]
public class DataTests
{
    /// <summary>
    /// Computed once, when the class is first used. If SrcDir throws, the type fails to initialize
    /// and every test here fails with it.
    /// </summary>
    private static readonly string DataDir = GameData.FindDataDir(SrcDir());

    /// <summary>
    /// Walks up from the test binary's folder, one parent at a time, and stops at the first folder
    /// that holds src/JuegoMmo.csproj. It returns that folder's src subfolder, the same starting
    /// point the game uses to find data/.
    /// </summary>
    private static string SrcDir()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "src", "JuegoMmo.csproj")))
                return Path.Combine(dir.FullName, "src");
        // Reached only after passing the filesystem root without a match.
        throw new DirectoryNotFoundException("src/");
    }

    private static WorldMap LoadAll()
    {
        // Runs in every test, so each test reads the data tables fresh before WorldMap and the
        // lookups below use them.
        GameData.Load(DataDir);
        return WorldMap.LoadOrCreate(Path.Combine(DataDir, "maps", "world.json"));
    }

    [Fact]
    public void EveryIdTheClientNamesIsInTheData()
    {
        WorldMap map = LoadAll();
        string[] items =
        {
            "plasma_edge", "nexus_cleaver", "brass_helm", "scale_armor", "servo_boots", "apprentice_bow", "rope", "pick",
            "copper_nugget", "wolf_pelt", "grim_skull", "nexus_box", "scrap_axe", "barrier_shield", "visor_helmet",
            "alloy_plate", "riveted_legs", "rusty_blade", "bone_mace", "pulse_sword", "plank_shield", "rune_shield",
            "leather_cap", "scrap_mail", "worn_boots", "apprentice_wand",
        };
        // DoesNotContain with a predicate passes only when no id matches, that is, when every item
        // id resolves to a definition.
        Assert.DoesNotContain(items, id => Items.Get(id) == null);
        Assert.DoesNotContain(new[] { "rat", "rabbit", "deer", "sheep", "wolf", "scrap_crab", "ruin_spider" }, k => !Rules.Monsters.ContainsKey(k));
        Assert.DoesNotContain(new[] { "merchant", "guide", "sage", "farmer", "trainer", "destiny_guide" }, id => !GameData.Npcs.ContainsKey(id));
        // Needs at least one NPC key with the "destiny_" prefix besides the guide itself.
        Assert.Contains(GameData.Npcs.Keys, id => id.StartsWith("destiny_") && id != "destiny_guide");
        Assert.DoesNotContain(new[] { "lux sana", "ira ferro", "fiat lux", "ventus pes", "impetus ferro", "sagitta acris" }, w => Spells.Find(w) == null);
        Assert.DoesNotContain(new[] { "despertar", "pio_golpes" }, id => Quests.Get(id) == null);
        Assert.DoesNotContain(new[] { "alba", "cendra" }, id => Cities.Get(id) == null);
        Assert.DoesNotContain(new[] { "bread", "meat", "cheese", "fish" }, id => Food.Get(id) == null);
        // Each Vocation must have a Name in the data that differs from the enum member's own text,
        // so a vocation still showing its enum name fails.
        Assert.All(Enum.GetValues<Vocation>(), v => Assert.NotEqual(v.ToString(), Vocations.Get(v).Name));
        // Lo que el código busca en el mapa por su id.
        Assert.DoesNotContain(new[] { "destino_mage", "destino_paladin", "cofre_templo" }, id => map.Rewards.All(r => r.Id != id));
        Assert.Contains(map.Mechanisms, mech => mech.Id == "destino_portal_mage" && mech.Grants == "destino");
    }

    [Fact]
    public void TheStartTheTempleAndEveryNpcAreOnFloorAndReachedOnFoot()
    {
        WorldMap map = LoadAll();
        // The start and the home come first. The two city temples are appended next and also serve
        // as starting points for the reachability check.
        var hubs = new List<(int X, int Y)> { (map.StartX, map.StartY), (map.HomeX, map.HomeY) };
        foreach (string id in new[] { "alba", "cendra" })
            hubs.Add((Cities.Get(id).TempleX, Cities.Get(id).TempleY));
        Assert.All(hubs, h => Assert.True(map.IsFloor(h.X, h.Y, 0), $"{h} no se pisa"));
        // The home spot must be Alba's temple itself.
        Assert.Equal((map.HomeX, map.HomeY), (Cities.Get("alba").TempleX, Cities.Get("alba").TempleY));

        // Reachability means FindPath returns a path. The predicate admits every tile, and the
        // remaining arguments are passed as given.
        bool Reached((int X, int Y) from, int x, int y, int level) =>
            map.FindPath(from.X, from.Y, x, y, (_, _) => true, 200_000, level, false) != null;
        foreach (SpawnDef npc in map.Npcs)
        {
            Assert.True(GameData.Npcs.ContainsKey(npc.Kind), npc.Kind);
            Assert.True(map.IsFloor(npc.X, npc.Y, npc.Level), $"{npc.Kind} no está en el suelo");
            // Each NPC must be reachable from at least one hub on its own level; no hub has to
            // reach all of them.
            Assert.True(hubs.Any(h => Reached(h, npc.X, npc.Y, npc.Level)), $"no se llega a {npc.Kind}");
        }
        // La isla del Destino se une al templo por el portal que se pisa al final del camino.
        MechanismDef portal = map.Mechanisms.Single(mech => mech.Id == "destino_portal_mage");
        Assert.True(Reached((map.StartX, map.StartY), portal.X, portal.Y, 0));
        // Teleport holds x, y and level, so the portal must land on the home tile at level 0.
        Assert.Equal(new[] { map.HomeX, map.HomeY, 0 }, portal.Teleport);
    }

    [Fact]
    public void OffersQuestsChestsAndLootNameThingsThatExist()
    {
        LoadAll();
        // "potion" and any "arrows:" entry pass without a lookup. Anything else that Food.FromItem
        // maps to a food must exist as that food; otherwise it must be an item.
        bool Exists(string thing) => thing == "potion" || thing.StartsWith("arrows:")
            || (Food.FromItem(thing) is { } food ? Food.Get(food) != null : Items.Get(thing) != null);
        bool Offered(string item)
        {
            // The limit of 2 keeps everything after the first colon together; for example
            // "travel:alba" gives the prefix "travel" and the city id "alba".
            string[] parts = item.Split(':', 2);
            return parts[0] switch
            {
                "vocation" => Vocations.Parse(parts[1]) is { } v && Vocations.Get(v).Name != v.ToString(),
                "travel" or "rune" => Cities.Get(parts[1]) != null,
                _ => Exists(item),
            };
        }
        foreach (NpcDef npc in GameData.Npcs.Values)
            Assert.All(npc.Offers, o => Assert.True(Offered(o.Item), $"{npc.Id}: {o.Item}"));
        foreach (QuestDef q in Quests.All)
        {
            // Both the NPC that gives a quest and the one that finishes it must exist.
            Assert.True(GameData.Npcs.ContainsKey(q.Giver) && GameData.Npcs.ContainsKey(q.FinishedBy), q.Id);
            Assert.True(q.Requires == null || Quests.Get(q.Requires) != null, q.Id);
            // Only "kill" and "hit" quests name a monster in Target; other types skip this check.
            Assert.True(q.Type is not ("kill" or "hit") || Rules.Monsters.ContainsKey(q.Target), q.Id);
            // A quest with no reward items is treated as an empty list.
            Assert.All(q.Reward.Items ?? [], i => Assert.True(Exists(i), $"{q.Id}: {i}"));
        }
        // chests.json is read directly, with JSON property names matched to ChestDef
        // case-insensitively.
        var chests = JsonSerializer.Deserialize<List<ChestDef>>(File.ReadAllText(Path.Combine(DataDir, "chests.json")),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        Assert.All(chests.SelectMany(c => c.Items), i => Assert.True(Exists(i), i));
        Assert.All(Rules.Monsters.Values.SelectMany(m => m.Loot), l => Assert.True(Exists(l.Item), l.Item));
    }
}
