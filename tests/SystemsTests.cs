/*
 * Checks the shared game rules directly, with no scene running: quest progress and rewards, hunt
 * offers and rerolls, the bank, eating and digestion, logging out, items and corpses on the
 * ground, and pushing furniture. Tests that need catalogue entries first write small JSON files
 * into a fresh temporary folder and load that folder into GameData. They then call the rule
 * classes with explicit times, positions and random seeds, so every case is repeatable. The class
 * belongs to the "GameData" xUnit collection, so it never runs in parallel with other tests in
 * that collection that reload the same static catalogue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;

namespace Elderfalls.Tests;

/// <summary>Los sistemas del mundo: misiones, cacerías, banco, comida, salida, suelo y empujones.</summary>
[Collection("GameData")]
public class SystemsTests
{
    /// <summary>Quien hace misiones en la prueba: apunta el diario y lo cobrado.</summary>
    private sealed class Hero : IQuestHolder
    {
        public int Level { get; set; } = 1;
        public QuestState Quests { get; } = new();
        public Inventory Inventory { get; } = Inventory.Starter();
        public List<string> Log { get; } = new();
        /// <summary>
        /// Gold and experience start at zero and only grow through GiveReward, so a test can
        /// compare them with the reward it expects.
        /// </summary>
        public int Gold, Exp;

        public void QuestLog(string text) => Log.Add(text);

        /// <summary>
        /// Adds each reward to the running totals and ignores the quest name, so paying the same
        /// quest twice would show up as doubled gold and experience.
        /// </summary>
        public void GiveReward(QuestReward reward, string questName)
        {
            Gold += reward.Gold;
            Exp += reward.Exp;
        }
    }

    /// <summary>Lee una carpeta data/ con esos ficheros (nombre y contenido).</summary>
    private static void Load(params (string File, string Json)[] files)
    {
        // Each call gets a new, uniquely named folder, so files written by an earlier test can
        // never mix into this load.
        string dir = Directory.CreateTempSubdirectory("elderfalls-data-").FullName;
        foreach (var (file, json) in files)
            File.WriteAllText(Path.Combine(dir, file), json);
        // GameData is read only after every file has been written, so the loaded catalogue
        // contains exactly the entries passed in.
        GameData.Load(dir);
    }

    /// <summary>Una mochila con una cuerda, que está en el catálogo.</summary>
    private static Inventory BagWithRope()
    {
        // The rope must be in the item catalogue, or Inventory.Add and the bank and ground rules
        // would have no item to work with.
        Load(("items.json", """[ { "id": "rope", "name": "Cuerda" } ]"""));
        var inv = Inventory.Starter();
        inv.Add("rope");
        return inv;
    }

    [Fact]
    public void AQuestIsAcceptedCountsItsKillsAndPaysOnceTurnedIn()
    {
        // Two quests from the same giver: the first asks for three rats and pays 50 gold and 100
        // experience, the second needs level 5, which keeps it out of reach of a level 1 hero.
        Load(("quests.json", """
            [
              { "id": "ratas", "name": "Plaga de ratas", "type": "kill", "giver": "lira", "target": "rat", "count": 3,
                "start": "Mata tres ratas.", "progress": "Aún quedan ratas.", "finish": "¡Gracias!", "reward": { "gold": 50, "exp": 100 } },
              { "id": "lobos", "name": "Lobos", "type": "kill", "giver": "lira", "target": "wolf", "minLevel": 5 }
            ]
            """));
        var hero = new Hero();

        // '!' is the marker the test expects while the giver has a quest the hero can take.
        Assert.Equal('!', Quests.Marker(hero, "lira"));
        // Only the rat quest is offered: the wolf quest's minimum level of 5 filters it out for a
        // level 1 hero.
        Assert.Equal(new[] { "ratas" }, Quests.Offers(hero, "lira").Select(q => q.Id));
        // Accepting a quest above the hero's level returns a refusal that names the required
        // level, not the quest's start text.
        Assert.Contains("nivel 5", Quests.Accept(hero, "lira", "lobos"));
        Assert.Equal("Mata tres ratas.", Quests.Accept(hero, "lira", "ratas"));
        Assert.Equal("Nueva misión: Plaga de ratas.", hero.Log.Single());

        // A kill of a species that no active quest targets changes nothing, so after the next two
        // rats the count is 2 and not 3.
        Quests.OnKill(hero, "wolf");
        Quests.OnKill(hero, "rat");
        Quests.OnKill(hero, "rat");
        // With 2 of 3 kills, turning in returns the quest's progress text and pays nothing.
        Assert.Equal("Aún quedan ratas.", Quests.TurnIn(hero, "lira", "ratas"));
        Assert.Equal("Mata 3 × rat (2/3)", Quests.Objective(Quests.Get("ratas"), hero.Quests));
        Quests.OnKill(hero, "rat");
        // The third rat completes the count, so the giver's marker changes to '?' for a quest that
        // is ready to hand in.
        Assert.Equal('?', Quests.Marker(hero, "lira"));

        Assert.Equal("¡Gracias!", Quests.TurnIn(hero, "lira", "ratas"));
        Assert.Equal((50, 100), (hero.Gold, hero.Exp));
        Assert.Empty(hero.Quests.Active);
        // A quest that has been turned in cannot be taken again, and the giver then shows no
        // marker, because the only other quest still needs level 5.
        Assert.Contains("ya", Quests.Accept(hero, "lira", "ratas"));
        Assert.Null(Quests.Marker(hero, "lira"));
    }

    [Fact]
    public void AHuntIsChosenCountedAndClaimedAndRerollingIsFreeEveryHalfHour()
    {
        // Three hunt kinds: wolves need level 10, and crabs are left out of the species set below,
        // so only rats can be offered at level 1.
        Load(("hunts.json", """
            [
              { "kind": "rat", "goal": 2, "points": 3, "gold": 40, "exp": 60 },
              { "kind": "wolf", "minLevel": 10, "goal": 5 },
              { "kind": "crab", "goal": 5 }
            ]
            """));
        var hunt = new HuntState();
        var species = new HashSet<string> { "rat", "wolf" };
        var rng = new Random(1);

        // At level 1, with the species set {rat, wolf}, exactly one offer survives the filters,
        // and it is the rat hunt.
        Hunts.EnsureOffers(hunt, 1, rng, species);
        Assert.Equal("rat", hunt.Offers.Single().Kind);
        Assert.Equal(0, Hunts.RerollCost(hunt, 1000));
        // A reroll at time 1000 is the free one and starts a 30 minute wait for the next free
        // reroll.
        Hunts.Reroll(hunt, 1, rng, species, 1000);
        // One second before the wait ends, at 1000 + 1800 − 1 = 2799, a reroll costs 25 gold; at
        // exactly 2800 it is free again.
        Assert.Equal(25, Hunts.RerollCost(hunt, 1000 + 30 * 60 - 1));
        Assert.Equal(0, Hunts.RerollCost(hunt, 1000 + 30 * 60));

        // Index 1 does not exist in a one-offer list, so choosing it returns a message instead of
        // starting a hunt.
        Assert.Contains("ya no está", Hunts.Choose(hunt, 1));
        // Choosing a valid offer turns it into the active hunt and empties the offer list.
        Hunts.Choose(hunt, 0);
        Assert.Empty(hunt.Offers);
        // OnKill returns true only when the kill counts toward the active hunt, so the wolf does
        // not count.
        Assert.False(Hunts.OnKill(hunt, "wolf"));
        Assert.True(Hunts.OnKill(hunt, "rat"));
        // With 1 of 2 rats, Claim returns null and pays nothing.
        Assert.Null(Hunts.Claim(hunt));
        Assert.True(Hunts.OnKill(hunt, "rat"));
        // The hunt's goal of 2 is already reached, so a third rat is no longer counted.
        Assert.False(Hunts.OnKill(hunt, "rat"));

        // Claim returns the finished offer, adds its 3 points, counts one completed hunt and
        // clears the active hunt.
        HuntOffer done = Hunts.Claim(hunt);
        Assert.Equal("40 de oro, 60 de experiencia", Hunts.RewardText(done));
        Assert.Equal((3, 1), (hunt.Points, hunt.Completed));
        Assert.Null(hunt.Active);
        // With no active hunt left, EnsureOffers fills the list again from the same filtered
        // kinds.
        Hunts.EnsureOffers(hunt, 1, rng, species);
        Assert.Single(hunt.Offers);
    }

    [Fact]
    public void TheBankKeepsThirtyItemsAndOnlyTheGoldThereIs()
    {
        // Bank.Capacity is the room for items in the bank, and a new BankState starts with no
        // items and no gold.
        var bank = new BankState();
        Inventory inv = BagWithRope();

        // Put moves the bag item at index 0 into the bank, so the one-rope bag ends up empty.
        Assert.StartsWith("Guardas", Bank.Put(inv, bank, 0));
        Assert.Empty(inv.Bag);
        Assert.StartsWith("Sacas", Bank.Take(inv, bank, 0));
        // Filling the bank right up to Capacity makes the next Put refuse and leaves the rope in
        // the bag.
        bank.Items.AddRange(Enumerable.Repeat("rope", Bank.Capacity));
        Assert.Contains("llena", Bank.Put(inv, bank, 0));
        while (!inv.BagFull) inv.Add("rope");
        // With the bag full, Take refuses, and the bank keeps all Capacity items.
        Assert.Contains("mochila", Bank.Take(inv, bank, 0));
        Assert.Equal(Bank.Capacity, bank.Items.Count);

        // Gold moves by reference: 300 is more than the 250 carried and is refused; 200 leaves 50
        // carried and 200 in the bank. Then 201 is refused, and 120 leaves 170 carried and 80 in
        // the bank.
        int gold = 250;
        Assert.Contains("tanto", Bank.PutGold(ref gold, bank, 300));
        Bank.PutGold(ref gold, bank, 200);
        Assert.Contains("tanto", Bank.TakeGold(ref gold, bank, 201));
        Bank.TakeGold(ref gold, bank, 120);
        Assert.Equal((170, 80), (gold, bank.Gold));
    }

    [Fact]
    public void EatingNeedsRoomAndFoodAndDigestingWarnsOnceWhenHungry()
    {
        // Each bread lasts 300 seconds of satiety, and SetFood gives the sheet two of them.
        Load(("food.json", """[ { "id": "bread", "name": "Pan", "seconds": 300 } ]"""));
        var sheet = new CharacterSheet();
        sheet.SetFood("bread:2");

        // The test expects a new sheet to refuse the first bread as full, with a heal of 0 and no
        // bread used.
        Assert.Equal(("Estás lleno.", 0), Food.Eat(sheet, "bread"));
        // Digest returns true only for the call that crosses into hunger: 1000 seconds does not,
        // the next 300 does, and one more second stays false.
        Assert.False(Food.Digest(sheet, 1000));
        Assert.True(Food.Digest(sheet, 300));
        Assert.False(Food.Digest(sheet, 1));
        Assert.False(Food.Fed(sheet));

        // Once hungry, eating heals 30, sets satiety to the bread's 300 seconds and leaves one of
        // the two breads.
        Assert.Equal(("Comes pan.", 30), Food.Eat(sheet, "bread"));
        Assert.Equal((300.0, 1), (sheet.Satiety, sheet.Food["bread"]));
        // A food that isn't in the catalogue or the pantry heals nothing.
        Assert.Equal(0, Food.Eat(sheet, "cheese").Heal);
    }

    [Fact]
    public void LogoutWaitsOutCombatAndIsImmediateIndoors()
    {
        // The refusal reports the seconds left, 70 − 10 = 60, and it disappears once the first
        // value reaches the second.
        Assert.Contains("60 s", Logout.Blocked(10, 70));
        Assert.Null(Logout.Blocked(70, 70));

        var map = new WorldMap(12, 12);
        // A house whose area the test expects to include tile (4,4) on floor 0 but not tile (9,9),
        // so only the first tile counts as a protection zone.
        map.Houses.Add(new HouseDef("Casa", 2, 2, 5, 5, 4, 6, false, null, 0));
        Assert.True(Logout.ProtectionZone(map, 4, 4, 0));
        Assert.False(Logout.ProtectionZone(map, 9, 9, 0));
    }

    [Fact]
    public void GroundItemsAreDroppedInReachPickedUpBesideAndDecay()
    {
        var ground = new GroundState();
        Inventory inv = BagWithRope();

        // Dropping from (5,5) onto (13,5) is refused as too far, returns null and leaves the rope
        // in the bag; the tile (7,5), two away, is accepted.
        Assert.Null(ground.DropFromBag(inv, 0, 5, 5, 0, 13, 5, 0, out string reason));
        Assert.Contains("lejos", reason);
        GroundItem rope = ground.DropFromBag(inv, 0, 5, 5, 0, 7, 5, 0, out _);
        Assert.Empty(inv.Bag);
        // Picking up needs the player on a tile next to the item: (5,5) is two tiles from the rope
        // at (7,5), while (6,5) is next to it.
        Assert.False(ground.PickUp(rope, inv, 5, 5, 0, out reason));
        Assert.True(ground.PickUp(rope, inv, 6, 5, 0, out _));
        Assert.Equal(new[] { "rope" }, inv.Bag);

        // Dropped at time 100, the item is still there at 699 and is removed at 700, so ground
        // items last 600 seconds.
        rope = ground.DropFromBag(inv, 0, 5, 5, 0, 5, 5, 100, out _);
        Assert.Empty(ground.Decay(699));
        Assert.Equal(new[] { rope.Id }, ground.Decay(700));
        Assert.Empty(ground.Items);
    }

    [Fact]
    public void ACorpseIsItsHuntersForAMinuteAndOpensOnlyFromBeside()
    {
        var ground = new GroundState();
        // A rat corpse at (5,5) on floor 0, holding one potion and reserved for player 1, created
        // at time 0.
        Corpse rat = ground.AddCorpse("rat", 5, 5, 0, ["potion"], 3, 1, 0);

        // The hunter can open the corpse at once from the next tile; player 2 is refused at 59
        // seconds and allowed at 60.
        Assert.Null(ground.CanOpen(rat, 1, 6, 6, 0, 1));
        Assert.NotNull(ground.CanOpen(rat, 2, 6, 6, 0, 59));
        Assert.Null(ground.CanOpen(rat, 2, 6, 6, 0, 60));
        // (7,5) is two tiles away, and a tile on another floor also counts as too far, even with
        // the same x and y.
        Assert.Contains("lejos", ground.CanOpen(rat, 1, 7, 5, 0, 1));
        Assert.Contains("lejos", ground.CanOpen(rat, 1, 5, 5, -1, 1));
    }

    [Fact]
    public void PushingGoesFromBesideToAFreeNeighbourAndMovesOnlyMovableProps()
    {
        Load(("furniture.json", """[ { "model": "furn_barrel", "movable": true }, { "model": "furn_well", "water": true } ]"""));
        var map = new WorldMap(10, 10);
        // Only tile (7,5) counts as occupied, standing in for a creature blocking the way.
        bool Occupied(int x, int y) => x == 7 && y == 5;

        // The player stands at (4,5) beside the object at (5,5) and pushes it to (6,5), a free
        // neighbouring tile, so there is no refusal.
        Assert.Null(Push.Check(map, 0, 4, 5, 5, 5, 6, 5, Occupied));
        Assert.Contains("lejos", Push.Check(map, 0, 3, 5, 5, 5, 6, 5, Occupied));
        // (5,7) is not next to the object at (5,5), so the push is refused.
        Assert.NotNull(Push.Check(map, 0, 4, 5, 5, 5, 5, 7, Occupied));
        // The target (7,5) is the occupied tile, so the refusal speaks of the place.
        Assert.Contains("sitio", Push.Check(map, 0, 5, 5, 6, 5, 7, 5, Occupied));

        map.Props.Add(new PropDef("tripo", "furn_barrel", 5, 5, 1, 0, 0));
        map.Props.Add(new PropDef("tripo", "furn_well", 2, 2, 1, 0, 0));
        map.RebuildBlocking();
        // The well is in the furniture catalogue but not marked movable, so MovableAt does not
        // find it.
        Assert.Null(Push.MovableAt(map, 2, 2));
        // MoveProp has to update the blocking grid as well, or the barrel would still block (5,5)
        // and not block (6,5).
        Push.MoveProp(map, Push.MovableAt(map, 5, 5), 6, 5);
        Assert.NotNull(Push.MovableAt(map, 6, 5));
        Assert.True(map.IsBlocked(6, 5));
        Assert.False(map.IsBlocked(5, 5));
    }
}
