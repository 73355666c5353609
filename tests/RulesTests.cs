/*
 * Tests the shared game rules against catalogues written to a new temporary data folder for each
 * test. The rules covered are the experience curve, melee damage and armour, death loss, equipping
 * and bag capacity, spell lookup and cast checks, loot rolls, catalogue loading and finding the
 * data folder. GameData.Load replaces static catalogues that other tests read too, so the class
 * sits in the "GameData" collection, which xUnit never runs in parallel with other members of that
 * collection. Where randomness is involved, a fixed seed makes each run repeat.
 */
using System;
using System.IO;
using System.Linq;
using Elderfalls.Shared;

namespace Elderfalls.Tests;

/// <summary>Las reglas compartidas; los catálogos se leen de una carpeta data/ hecha en cada prueba.</summary>
[Collection("GameData")]
public class RulesTests
{
    /// <summary>
    /// Added to the bag in this order, these items sit at indexes 0, 1 and 2. The blade has no
    /// level requirement, the axe needs level 5 and is peculiar, and the rope has only a "bags"
    /// slot, so it cannot be worn.
    /// </summary>
    private const string ItemsJson = """
        [
          { "id": "rusty_blade", "name": "Espada oxidada", "kind": "sword", "slot": "weapon", "attack": 10, "defense": 6, "value": 12 },
          { "id": "scrap_axe", "name": "Hacha de chatarra", "kind": "axe", "slot": "weapon", "level": 5, "attack": 14, "rarity": "peculiar" },
          { "id": "rope", "name": "Cuerda", "slot": "bags" }
        ]
        """;

    /// <summary>Una carpeta data/ con esos ficheros (nombre y contenido).</summary>
    private static string DataDir(params (string File, string Json)[] files)
    {
        // A fresh uniquely named subdirectory for each call keeps one test from seeing another
        // test's files.
        string dir = Directory.CreateTempSubdirectory("elderfalls-data-").FullName;
        foreach (var (file, json) in files)
            File.WriteAllText(Path.Combine(dir, file), json);
        return dir;
    }

    [Fact]
    public void ExperiencePerLevelStartsAtZeroAndFromLevelThreeEachCostsMore()
    {
        // Level 1 costs nothing and levels 2 and 3 cost 100 each. From level 3 up to level 100,
        // each step must cost more than the step before it.
        Assert.Equal(0, Rules.ExperienceForLevel(1));
        Assert.Equal(100, Rules.ExperienceForLevel(2));
        Assert.Equal(200, Rules.ExperienceForLevel(3));
        for (int level = 3; level < 100; level++)
            Assert.True(Rules.ExperienceForLevel(level + 1) - Rules.ExperienceForLevel(level)
                > Rules.ExperienceForLevel(level) - Rules.ExperienceForLevel(level - 1));
    }

    [Fact]
    public void FightModeScalesDamageAndArmorStopsPartOfIt()
    {
        // Each mode gets the same seed 7, so the three maxima come from comparable roll sequences,
        // and 2000 rolls reach the top of each range.
        int Highest(FightMode mode)
        {
            var rng = new Random(7);
            return Enumerable.Range(0, 2000).Max(_ => Combat.MeleeDamage(30, 20, mode, rng));
        }
        int offensive = Highest(FightMode.Offensive), balanced = Highest(FightMode.Balanced), defensive = Highest(FightMode.Defensive);
        Assert.True(offensive > balanced && balanced > defensive);
        Assert.Equal(40, balanced);   // 30×20/20 + 20/2

        var dice = new Random(3);
        // With armour 9, every roll stops between 4 and 9 damage.
        Assert.All(Enumerable.Range(0, 500).Select(_ => Combat.ArmorRoll(9, dice)), stopped => Assert.InRange(stopped, 4, 9));
    }

    [Fact]
    public void DeathCostsTenPercentEarlyThenLessAndTakesSkillProgress()
    {
        // At exactly the experience of level 10, the loss is exactly 10%; by level 50 it has
        // fallen to between 5% and 7%.
        Assert.Equal(0.1, Combat.DeathLossPercent(10, Rules.ExperienceForLevel(10)));
        double late = Combat.DeathLossPercent(50, Rules.ExperienceForLevel(50));
        Assert.InRange(late, 0.05, 0.07);

        // 40 sword tries give some progress toward the next skill level. A 0.5 loss halves that
        // percent (integer division) while the sword skill stays at 10, so death removes progress,
        // not levels.
        var sheet = new CharacterSheet();
        sheet.AddTries(Skill.Sword, 40);
        int before = sheet.Percent(Skill.Sword);
        sheet.ApplyDeathLoss(0.5);
        Assert.Equal(before / 2, sheet.Percent(Skill.Sword));
        Assert.Equal(10, sheet.Skills[(int)Skill.Sword]);
    }

    [Fact]
    public void EquippingAsksTheLevelAndSwapsWhatWasWorn()
    {
        // Equip(index, level) returns null on success and a non-null refusal otherwise. The bag
        // starts as [blade, axe, rope]. The axe at level 4 and the rope are refused. The blade is
        // then worn, leaving [axe, rope] and giving attack 10.
        GameData.Load(DataDir(("items.json", ItemsJson)));
        var inv = Inventory.Starter();
        inv.Add("rusty_blade");
        inv.Add("scrap_axe");
        inv.Add("rope");

        Assert.NotNull(inv.Equip(1, 4));                 // el hacha pide nivel 5
        Assert.NotNull(inv.Equip(2, 99));                // la cuerda no se lleva puesta
        Assert.Null(inv.Equip(0, 1));
        Assert.Equal("rusty_blade", inv[Slot.Weapon]);
        Assert.Equal(new[] { "scrap_axe", "rope" }, inv.Bag);
        Assert.Equal(10, inv.Attack);

        // The axe is now at index 0. Equipping it swaps the worn blade back into its bag place,
        // giving [blade, rope], and both the Weapon and MainHand lookups report the axe.
        Assert.Null(inv.Equip(0, 5));                    // la espada vuelve al hueco del hacha
        Assert.Equal("scrap_axe", inv.ItemAt(Slot.MainHand).Id);
        Assert.Equal(new[] { "rusty_blade", "rope" }, inv.Bag);
        // The axe's kind maps to the Axe skill.
        Assert.Equal(Skill.Axe, Combat.WeaponSkill(inv.ItemAt(Slot.Weapon)));
    }

    [Fact]
    public void AFullBagTakesNothingMoreNorWhatYouTakeOff()
    {
        GameData.Load(DataDir(("items.json", ItemsJson)));
        var inv = Inventory.Starter();
        inv.Add("rusty_blade");
        inv.Equip(0, 1);
        // Capacity + 1 ropes: the extra one is rejected, so the bag holds exactly Capacity items.
        for (int i = 0; i < Inventory.Capacity + 1; i++)
            inv.Add("rope");

        Assert.True(inv.BagFull);
        Assert.Equal(Inventory.Capacity, inv.Bag.Count);
        // Taking off the weapon with a full bag is refused and the blade stays worn.
        Assert.NotNull(inv.Unequip(Slot.Weapon));
        Assert.Equal("rusty_blade", inv[Slot.Weapon]);

        // Freeing one place lets the unequip succeed, and the blade goes to the end of the bag.
        inv.RemoveAt(0);
        Assert.Null(inv.Unequip(Slot.Weapon));
        Assert.Equal("rusty_blade", inv.Bag[^1]);
    }

    [Fact]
    public void SpellsAreFoundByTheirWordsAndRefusedForVocationThenLevelThenMana()
    {
        // The first spell is knight-only, needing level 3 and 30 mana. The second lists no
        // vocations, so anyone can cast it, even Vocation.None.
        GameData.Load(DataDir(("spells.json", """
            [
              { "words": "ira ferro", "name": "Golpe giratorio", "level": 3, "mana": 30, "vocations": ["knight"] },
              { "words": "lux sana", "name": "Curación ligera", "level": 1, "mana": 20, "effect": "heal", "base": 20, "variation": 10 }
            ]
            """)));
        Assert.Null(Spells.Find("hola"));
        // Find ignores surrounding spaces and letter case.
        SpellDef whirl = Spells.Find("  Ira Ferro ");
        Assert.Equal("Golpe giratorio", whirl.Name);

        // Checks run in order: vocation first (refused even with level 99 and 999 mana), then
        // level (the message names 3), then mana. Exactly 30 mana is enough.
        Assert.Contains("knight", Spells.CanCast(whirl, 99, Vocation.Mage, 999), StringComparison.OrdinalIgnoreCase);
        Assert.Contains("3", Spells.CanCast(whirl, 2, Vocation.Knight, 0));
        Assert.Contains("maná", Spells.CanCast(whirl, 3, Vocation.Knight, 29));
        Assert.Null(Spells.CanCast(whirl, 3, Vocation.Knight, 30));
        Assert.Null(Spells.CanCast(Spells.Find("lux sana"), 1, Vocation.None, 20));
    }

    [Fact]
    public void LootComesOnlyFromTheTableWithItsChancesAndCounts()
    {
        // Cheese (chance 1, count 3) must always drop 1 to 3 times; rat_tail (chance 0.5, no
        // count) drops at most once; crown (chance 0) never drops.
        GameData.Load(DataDir(("monsters.json", """
            [ { "kind": "rat", "name": "Rata", "loot": [
                { "item": "cheese", "chance": 1, "count": 3 },
                { "item": "rat_tail", "chance": 0.5 },
                { "item": "crown", "chance": 0 } ] } ]
            """)));
        var rng = new Random(11);
        var rolls = Enumerable.Range(0, 400).Select(_ => Items.RollLoot(Rules.Monsters["rat"], rng)).ToList();

        Assert.All(rolls, loot => Assert.InRange(loot.Count(i => i == "cheese"), 1, 3));
        Assert.All(rolls, loot => Assert.InRange(loot.Count(i => i == "rat_tail"), 0, 1));
        Assert.DoesNotContain(rolls, loot => loot.Contains("crown"));
        // 400 rolls at chance 0.5 should give about 200 tails; the fixed seed 11 keeps the result
        // inside the 150–250 band on every run.
        Assert.InRange(rolls.Count(loot => loot.Contains("rat_tail")), 150, 250);
        // Counts of 1, 2 and 3 all occur, so "count" sets a random upper bound, not a fixed
        // amount.
        Assert.Equal(new[] { 1, 2, 3 }, rolls.Select(loot => loot.Count(i => i == "cheese")).Distinct().Order());
    }

    [Fact]
    public void GameDataReadsEveryCatalogueAndAMissingFileLeavesItsOwnEmpty()
    {
        // One file per catalogue, using camelCase keys and enum names in mixed case ("peculiar",
        // "Mage", "paladin"), to check that every field maps onto its property.
        string dir = DataDir(
            ("items.json", ItemsJson),
            ("monsters.json", """
                [ { "kind": "goblin", "name": "Goblin", "model": "quad:goblin", "scale": 1.2, "maxHealth": 60, "attack": 12,
                    "skill": 15, "armor": 2, "defense": 4, "speed": 180, "experience": 25, "maxGold": 8, "potionChance": 0.1,
                    "respawnSeconds": 30, "blood": "green", "immunities": ["poison"], "ranged": true, "range": 4, "projectile": "fire",
                    "loot": [ { "item": "rusty_blade", "chance": 0.2 } ],
                    "spells": [ { "kind": "wave", "element": "fire", "chance": 0.3, "range": 3, "min": 5, "max": 9 } ] } ]
                """),
            ("npcs.json", """
                [ { "id": "bruno", "name": "Bruno, mercader", "model": "merchant", "scale": 1.1, "greeting": "Hola, {0}.",
                    "farewell": "Adiós.", "buysItems": true, "ads": ["¡Pociones!"], "topics": { "trabajo": "Vendo cosas." },
                    "offers": [ { "keywords": ["poción", "pocion"], "name": "una poción", "price": 30, "item": "potion" } ] } ]
                """),
            ("spells.json", """[ { "words": "fiat lux", "name": "Luz", "level": 2, "mana": 15, "effect": "light", "vocations": ["Mage", "paladin"] } ]"""),
            ("vocations.json", """
                [ { "id": "knight", "name": "Caballero", "hpPerLevel": 15, "manaPerLevel": 5, "capPerLevel": 25,
                    "hpRegen": 3, "hpRegenSeconds": 6, "manaRegen": 1, "manaRegenSeconds": 4 } ]
                """));
        GameData.Load(dir);

        ItemDef axe = Items.Get("scrap_axe");
        Assert.Equal((Slot.Weapon, Rarity.Peculiar, 5), (axe.Slot, axe.Rarity, axe.Level));
        MonsterType goblin = Rules.Monsters["goblin"];
        Assert.Equal((60, 0.1f, "green", 4), (goblin.MaxHealth, goblin.PotionChance, goblin.Blood, goblin.Range));
        Assert.Equal("rusty_blade", goblin.Loot.Single().Item);
        // The words join "monstruo", the spell's kind and element, and the three given numbers in
        // order, separated by colons.
        Assert.Equal("monstruo:wave:fire:4:5:2", MonsterSpells.Words(goblin.Spells.Single(), 4, 5, 2));
        NpcDef bruno = GameData.Npcs["bruno"];
        Assert.Equal(("Vendo cosas.", 30, "potion"), (bruno.Topics["trabajo"], bruno.Offers[0].Price, bruno.Offers[0].Item));
        Assert.Equal(new[] { Vocation.Mage, Vocation.Paladin }, Spells.Find("fiat lux").Vocations);
        var sheet = new CharacterSheet { Vocation = Vocation.Knight };
        // A knight's maximum HP at level 10 is 150 plus 15 for each level above 1: 150 + 135 =
        // 285.
        Assert.Equal((150 + 15 * 9, 6.0), (sheet.MaxHp(10), sheet.Def.HpRegenSeconds));

        // Reloading without monsters.json empties only that catalogue; items still load from their
        // own file.
        File.Delete(Path.Combine(dir, "monsters.json"));
        GameData.Load(dir);
        Assert.Empty(Rules.Monsters);
        Assert.NotNull(Items.Get("rope"));
    }

    [Fact]
    public void TheDataFolderIsFoundAboveTheGameRoot()
    {
        string top = Directory.CreateTempSubdirectory("elderfalls-root-").FullName;
        string root = Directory.CreateDirectory(Path.Combine(top, "src")).FullName;
        string data = Directory.CreateDirectory(Path.Combine(top, "data")).FullName;

        // Starting from top/src, the search climbs to top and finds its data folder.
        Assert.Equal(data, GameData.FindDataDir(root));
    }
}
