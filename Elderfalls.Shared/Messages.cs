/*
 * Declares every message the client and server exchange, one positional record per kind, all
 * derived from Message. Protocol.Encode writes the record's class name as "type" and then its
 * properties as JSON. Protocol.Decode finds the record again by that name among the non-abstract
 * Message subclasses in this assembly, so renaming a record changes its wire name and an unknown
 * name decodes to null. Enum fields such as Direction travel as their names, while int fields
 * travel as numbers.
 */
using System.Collections.Generic;

namespace Elderfalls.Shared;

/// <summary>Un mensaje de red: viaja como una línea de texto (ver <see cref="Protocol"/>).</summary>
public abstract record Message;

// Del cliente al servidor: cuenta, entrada al mundo y órdenes del jugador.
public record AccountLogin(long Number, string Password, int Version, string Email, string Code) : Message;
/// <summary>
/// Same fields as AccountLogin, so the two are told apart on the wire only by their "type" name.
/// </summary>
public record CreateAccount(long Number, string Password, int Version, string Email, string Code) : Message;
public record CreateCharacter(long Account, string Password, string Name, int Gender, int Body, int Outfit,
    int Version, string Email, string Code) : Message;
public record Hello(string Name, int Version, string Password, long Account) : Message;
public record PlayerOptions(bool AutoLootGold, int Outfit, int Gender, int Body) : Message;
/// <summary>
/// Dir is a plain int here, so it travels as a number. Protocol.DirVector turns each Direction
/// value into a one-tile step and any other number into (0, 0).
/// </summary>
public record MoveRequest(int Dir, int Seq) : Message;
public record TurnRequest(int Dir) : Message;
public record PushRequest(int TargetId, int FromX, int FromY, int ToX, int ToY) : Message;
public record AttackRequest(int TargetId) : Message;
public record FightModeRequest(int Mode) : Message;
/// <summary>
/// A record with no fields encodes to just its "type" property, for example {"type":"UsePotion"}.
/// </summary>
public record UsePotion() : Message;
public record DrinkRequest() : Message;
public record EatRequest(string Food) : Message;
public record BuyRequest(string Item) : Message;
public record SellRequest(int BagIndex) : Message;
public record BuybackRequest(int Index) : Message;
public record EquipRequest(int BagIndex) : Message;
public record UnequipRequest(int Slot) : Message;
public record BankRequest(string Action, int Index, int Amount) : Message;
public record DropItem(int BagIndex, int X, int Y) : Message;
public record MoveItem(int Id, int X, int Y) : Message;
public record PickUp(int Id) : Message;
public record OpenCorpse(int Id) : Message;
public record TakeLoot(int Id, int Index) : Message;
public record OpenChest(int X, int Y) : Message;
public record UseDoor(int X, int Y) : Message;
public record UseLamp(int X, int Y) : Message;
public record UseMechanism(int X, int Y) : Message;
public record MineRequest(int X, int Y) : Message;
public record FishRequest(int X, int Y) : Message;
public record QuestTalk(string Npc, string Text) : Message;
public record QuestAction(string Npc, string Quest, bool TurnIn) : Message;
public record HuntRequest(string Action, int Index) : Message;
public record PartyRequest(string Action, string Name) : Message;
public record FriendsQuery(string[] Names) : Message;
public record LogoutRequest() : Message;
public record RespawnRequest() : Message;

// En los dos sentidos: el cliente los manda y el servidor los reparte a los demás (con el remitente puesto).
public record ChatMessage(int Id, string Text) : Message;
public record PartyChat(string From, string Text) : Message;
public record PartyPing(int CreatureId, string From) : Message;
public record PrivateMessage(string To, string From, string Text) : Message;
public record VoiceData(int Id, string[] Frames) : Message;

// Del servidor al cliente: respuestas de la cuenta y el estado del mundo.
public record AccountError(string Message) : Message;
/// <summary>
/// Nested types such as CharacterInfo are serialized with the same options as the message, so any
/// enum inside them also travels by name.
/// </summary>
public record CharacterList(long Number, CharacterInfo[] Characters, int Max, string Map) : Message;
public record Welcome(int Id, int X, int Y, int Floor, long ServerMs) : Message;
/// <summary>
/// Dir is the Direction enum here, so unlike MoveRequest.Dir it travels by name through the
/// JsonStringEnumConverter in Protocol.
/// </summary>
public record PlayerState(int Id, string Name, int X, int Y, int Floor, Direction Dir, int Seq, bool Snap,
    int Speed, int Hp, int MaxHp, int Level, bool Light, int Gender, int Body, int Outfit, bool Sitting,
    string Weapon, string Shield) : Message;
public record PlayerLeft(int Id) : Message;
public record MonsterState(int Id, string Kind, int X, int Y, int Floor, Direction Dir, int Hp, int MaxHp) : Message;
public record DamageEvent(int AttackerId, int TargetId, int Amount, bool Heal, int HpLeft) : Message;
public record DeathEvent(int Id) : Message;
public record SpellCast(int Who, string Words, int Target) : Message;
public record StatsUpdate(int Level, long Experience, int Gold, int Potions, int Hp, int MaxHp, int Mana, int MaxMana,
    double Satiety, string Food, int Arrows) : Message;
public record SkillsUpdate(int Vocation, int FightMode, int MagicLevel, int MagicPercent, int[] Skills, int[] Percents,
    int Capacity) : Message;
public record InventoryUpdate(string[] Equipped, string[] Bag) : Message;
public record BuybackState(string[] Items, int[] Prices) : Message;
public record BankUpdate(int Gold, string[] Items) : Message;
/// <summary>
/// The Type field serializes as "Type", next to the "type" name that Protocol writes. They stay
/// separate because System.Text.Json matches property names case-sensitively by default, and Decode
/// reads "type" with a case-sensitive lookup.
/// </summary>
public record GroundObject(int Id, string Type, string What, int X, int Y, int Floor) : Message;
public record GroundRemoved(int Id) : Message;
public record CorpseContents(int Id, string[] Items, int Gold) : Message;
public record MechanismState(string Id, bool On) : Message;
public record PropMoved(int FromX, int FromY, int Floor, int ToX, int ToY) : Message;
public record LampState(int X, int Y, int Floor, bool On) : Message;
public record DoorState(int X, int Y, int Floor, bool Open) : Message;
/// <summary>
/// Active has the same shape as QuestState.Active, mapping a quest id to its count, while Done
/// travels as an array rather than a HashSet.
/// </summary>
public record QuestUpdate(Dictionary<string, int> Active, string[] Done) : Message;
public record QuestReply(string Npc, string Text) : Message;
public record HuntUpdate(HuntState State, long Now) : Message;
public record PartyState(PartyMember[] Members, int LeaderId, bool SharingOn, string SharedInfo, string[] Invites,
    bool Shared) : Message;
public record FriendsStatus(string[] Online) : Message;
public record LogoutState(int SecondsLeft) : Message;
public record ServerLog(string Kind, string Text) : Message;
