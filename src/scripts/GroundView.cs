/*
 * Keeps one 3D node per ground object, either a dropped item or a corpse, keyed by id, and shows
 * only the ones on the floor being viewed. Each player action (open, take, drop, pick up, move)
 * only sends a request when a NetClient exists. Offline, the action runs against the local
 * GroundState, posts any returned reason to the log, and updates the nodes itself. Offline, each
 * frame also removes decayed objects. In both modes the open corpse is closed once the player is
 * gone, changes floor or stands more than one tile away. SetContents and Close raise
 * ContentsChanged so listeners can redraw the open contents.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Godot;
using Elderfalls.Shared;
using JuegoMmo.Items;
using JuegoMmo.Net;

namespace JuegoMmo;

/// <summary>
/// Lo que hay en el suelo: objetos tirados y restos de los caídos. Los restos son una
/// calavera tumbada y, salvo los de un jugador, un saco al lado.
/// El mismo código en offline y en línea.
/// </summary>
public partial class GroundView : Node3D
    {
        /// <summary>
        /// Passed as the opener's id to Local.CanOpen when opening a corpse offline.
        /// </summary>
        public const int LocalPlayerId = 1;

        /// <summary>
        /// Cleared on exit only if it still points here, so a newer view that entered first keeps
        /// its reference.
        /// </summary>
        public static GroundView Instance { get; private set; }

        /// <summary>
        /// Holds the data and scene node for each shown object; Show overwrites an entry with the
        /// same id.
        /// </summary>
        private readonly Dictionary<int, (GroundObject obj, Node3D node)> _objects = new Dictionary<int, (GroundObject, Node3D)>();

        public override void _EnterTree() => Instance = this;

        public override void _ExitTree()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // Lo que está abierto ahora mismo.
        public int? OpenId { get; private set; }
        public string[] OpenItems { get; private set; } = Array.Empty<string>();
        public int OpenGold { get; private set; }
        public string OpenTitle { get; private set; } = "";

        /// <summary>Lo que hay en el suelo sin red.</summary>
        public readonly GroundState Local = new GroundState();

        public event Action ContentsChanged;

        /// <summary>
        /// Requires this node to be a direct child of a World node.
        /// </summary>
        private World World => GetParent<World>();
        private Player Player => GetTree().GetFirstNodeInGroup("player") as Player;
        private static bool Online => NetClient.Instance != null;
        /// <summary>
        /// Seconds since engine start; the time base for local decay and for every offline rule
        /// call.
        /// </summary>
        private static double Now => Godot.Time.GetTicksMsec() / 1000.0;

        public override void _Process(double delta)
        {
            if (!Online)
            {
                // Decay yields the ids that have expired, and Remove frees each node and closes
                // the panel if it was the open one.
                foreach (var expired in Local.Decay(Now))
                {
                    Remove(expired);
                }
            }

            foreach (var entry in _objects.Values)
            {
                // Objects on other floors stay in the dictionary but are hidden.
                entry.node.Visible = entry.obj.Floor == World.ViewFloor;
            }

            if (OpenId is int id)
            {
                // Uses the larger of the two axis distances, so diagonal tiles count as adjacent:
                // player at (5,5) and corpse at (6,7) gives max(1,2)=2, which closes.
                if (!_objects.TryGetValue(id, out var o) || Player == null || Player.Floor != o.obj.Floor ||
                    Mathf.Max(Mathf.Abs(Player.Tile.X - o.obj.X), Mathf.Abs(Player.Tile.Y - o.obj.Y)) > 1)
                {
                    Close();
                }
            }
        }

        public void Show(GroundObject o)
        {
            // Freeing the old node first lets Move re-show an item at new coordinates without
            // leaving a duplicate behind.
            if (_objects.Remove(o.Id, out var old))
            {
                old.node.QueueFree();
            }

            var at = GameConfig.TileToWorld(new Vector2I(o.X, o.Y));
            Node3D node;
            if (o.Type == "corpse")
            {
                node = new Node3D { Position = at };
                // The rotation comes from the id, so the same corpse keeps the same angle when
                // shown again: id 5 gives 365 % 360 = 5 degrees.
                var yaw = (o.Id * 73) % 360;
                node.AddChild(ModelLibrary.CreateNode(ModelLibrary.PathFor("tripo", "cave_bones"), Vector3.Zero, 0.55f, yaw));
                // Player remains get only the bones, with no sack.
                if (o.What != "player")
                {
                    node.AddChild(ModelLibrary.CreateNode(ModelLibrary.PathFor("kaykit", "sack"), new Vector3(0.18f, 0, 0.10f), 1.8f, yaw + 40));
                }
            }
            else
            {
                // Lifted slightly above the tile.
                node = new Node3D { Position = at + Vector3.Up * 0.05f };
                var def = Elderfalls.Shared.Items.Get(o.What);
                // An unknown item id still gets an empty node and a dictionary entry, so At,
                // Remove and PickUp keep working.
                if (def != null)
                {
                    var visual = ItemVisuals.Build(def);
                    // Lays the model flat with -π/2 on X. Yaw is id*37 mod 360 in degrees, turned
                    // into radians: id 10 gives 370 % 360 = 10°.
                    visual.Rotation = new Vector3(-Mathf.Pi / 2, (o.Id * 37 % 360) * Mathf.Pi / 180, 0);
                    visual.Scale = Vector3.One * 0.7f;
                    node.AddChild(visual);
                }
            }

            AddChild(node);
            _objects[o.Id] = (o, node);
        }

        public void Remove(int id)
        {
            if (_objects.Remove(id, out var old))
            {
                old.node.QueueFree();
            }

            if (OpenId == id)
            {
                Close();
            }
        }

        /// <summary>Lo que hay en una casilla y plano: primero objetos, luego restos;
        /// a igualdad, el más reciente.</summary>
        public GroundObject At(Vector2I tile, int floor) => _objects.Values
            .Select(v => v.obj)
            .Where(i => i.X == tile.X && i.Y == tile.Y && i.Floor == floor)
            .OrderBy(i => i.Type == "item" ? 0 : 1).ThenByDescending(i => i.Id)
            .FirstOrDefault();

        /// <summary>
        /// When the id has no shown object, the title falls back to the generic one.
        /// </summary>
        public void SetContents(int id, string[] items, int gold)
        {
            OpenId = id;
            OpenItems = items;
            OpenGold = gold;
            OpenTitle = _objects.TryGetValue(id, out var o) ? TitleFor(o.obj.What) : "Restos";
            ContentsChanged?.Invoke();
        }

        public void Close()
        {
            // Returns early so ContentsChanged fires only when a panel was really open.
            if (OpenId == null)
            {
                return;
            }

            OpenId = null;
            ContentsChanged?.Invoke();
        }

        /// <summary>
        /// Monster kinds use the lowercased name from Rules.Monsters; any other kind gets the
        /// generic title.
        /// </summary>
        private static string TitleFor(string kind) =>
            kind == "player" ? "Tus restos"
            : Rules.Monsters.TryGetValue(kind, out var t) ? $"Restos de {t.Name.ToLowerInvariant()}"
            : "Restos";

        // --- Acciones ---

        public void Open(int id)
        {
            if (Online)
            {
                // Online, nothing local changes here; only the request is sent.
                NetClient.Instance.Send(new OpenCorpse(id));
                return;
            }

            // Offline, silently does nothing for an unknown corpse id or a missing player.
            if (!Local.Corpses.TryGetValue(id, out var c) || Player is not { } p)
            {
                return;
            }

            var error = Local.CanOpen(c, LocalPlayerId, p.Tile.X, p.Tile.Y, p.Floor, Now);
            if (error != null)
            {
                GameLog.Post(error, GameLog.Warning);
                return;
            }

            // Passes a copy of the corpse items to the panel.
            SetContents(id, c.Items.ToArray(), c.Gold);
        }

        public void Take(int id, int index)
        {
            if (Online)
            {
                NetClient.Instance.Send(new TakeLoot(id, index));
                return;
            }

            if (!Local.Corpses.TryGetValue(id, out var c) || Player is not { } p)
            {
                return;
            }

            // Gold and potions are copied so Local.Take can change them by ref. They are written
            // back to the player only when a message comes back.
            var gold = p.Gold;
            var potions = p.Potions;
            var message = Local.Take(c, index, p.Inventory, ref gold, ref potions, out var reason, p.Sheet);
            // A reason is logged even when the take also succeeded.
            if (reason != null)
            {
                GameLog.Post(reason, GameLog.Warning);
            }

            if (message == null)
            {
                return;
            }

            p.Gold = gold;
            p.Potions = potions;
            GameLog.Post(message, GameLog.Loot);
            p.OnInventoryChanged();
            // Reopens with the corpse's new contents so the panel shows what remains.
            SetContents(id, c.Items.ToArray(), c.Gold);
        }

        public void Drop(int bagIndex, Vector2I tile)
        {
            if (Online)
            {
                NetClient.Instance.Send(new DropItem(bagIndex, tile.X, tile.Y));
                return;
            }

            if (Player is not { } p)
            {
                return;
            }

            // The target tile must be walkable floor on the player's own floor.
            if (!World.IsFloor(tile, p.Floor))
            {
                GameLog.Post("No puedes tirarlo ahí.", GameLog.Warning);
                return;
            }

            // Passes both the player's tile and the target, so Local decides range and other
            // limits. A null result means nothing was dropped.
            var dropped = Local.DropFromBag(p.Inventory, bagIndex, p.Tile.X, p.Tile.Y, p.Floor,
                tile.X, tile.Y, Now, out var reason);
            if (reason != null)
            {
                GameLog.Post(reason, GameLog.Warning);
            }

            if (dropped == null)
            {
                return;
            }

            // The dropped item is given a node right away, since no server will announce it
            // offline.
            Show(new GroundObject(dropped.Id, "item", dropped.Item, dropped.X, dropped.Y, dropped.Floor));
            p.OnInventoryChanged();
        }

        public void PickUp(int id)
        {
            if (Online)
            {
                NetClient.Instance.Send(new PickUp(id));
                return;
            }

            if (!Local.Items.TryGetValue(id, out var g) || Player is not { } p)
            {
                return;
            }

            if (!Local.PickUp(g, p.Inventory, p.Tile.X, p.Tile.Y, p.Floor, out var reason))
            {
                GameLog.Post(reason, GameLog.Warning);
                return;
            }

            Remove(id);
            p.OnInventoryChanged();
        }

        public void Move(int id, Vector2I tile)
        {
            if (Online)
            {
                NetClient.Instance.Send(new MoveItem(id, tile.X, tile.Y));
                return;
            }

            if (!Local.Items.TryGetValue(id, out var g) || Player is not { } p)
            {
                return;
            }

            // Checks the target against the item's floor, not the player's.
            if (!World.IsFloor(tile, g.Floor))
            {
                GameLog.Post("No puedes moverlo ahí.", GameLog.Warning);
                return;
            }

            if (!Local.Move(g, p.Tile.X, p.Tile.Y, p.Floor, tile.X, tile.Y, Now, out var reason))
            {
                GameLog.Post(reason, GameLog.Warning);
                return;
            }

            // Re-showing with the same id replaces the node at the new tile.
            Show(new GroundObject(g.Id, "item", g.Item, g.X, g.Y, g.Floor));
        }

        /// <summary>Restos de un monstruo sin red: el botín se reparte aquí.</summary>
        public void AddLocalCorpse(MonsterType type, Vector2I tile, int floor, Random rng)
        {
            var items = Elderfalls.Shared.Items.RollLoot(type, rng);
            if (rng.NextDouble() < type.PotionChance)
            {
                items.Add("potion");
            }

            // Rolls gold from 0 to MaxGold inclusive: a MaxGold of 10 gives 0..10.
            var gold = rng.Next(0, type.MaxGold + 1);
            // Auto-loot needs the setting on and a living player. Rolling 7 gold then puts 7 in
            // the purse and leaves 0 on the corpse.
            var picked = gold > 0 && Settings.Current.AutoLootGold && Player is { IsDead: false } ? gold : 0;
            if (picked > 0)
            {
                Player.Gold += picked;
            }

            var c = Local.AddCorpse(type.Kind, tile.X, tile.Y, floor, items, gold - picked, 1, Now);
            Show(new GroundObject(c.Id, "corpse", c.Kind, c.X, c.Y, c.Floor));

            // Builds the loot line: coins taken, coins left on the corpse, then each item. An
            // empty list prints "nada".
            var parts = new List<string>();
            if (picked > 0)
            {
                parts.Add($"{Coins(picked)} (a tu mochila)");
            }

            if (c.Gold > 0)
            {
                parts.Add(Coins(c.Gold));
            }

            parts.AddRange(c.Items.Select(ItemText));
            // Any item of Rare rarity or higher sends the line to the rare log channel instead of
            // the loot one.
            var rare = c.Items.Any(i => Elderfalls.Shared.Items.Get(i) is { Rarity: >= Rarity.Rare });
            GameLog.Post($"Botín de {type.Name.ToLowerInvariant()}: {(parts.Count > 0 ? string.Join(", ", parts) : "nada")}.", rare ? GameLog.Rare : GameLog.Loot);
        }

        /// <summary>
        /// Potions and food get their own names. Anything unknown falls back to its raw id.
        /// </summary>
        private static string ItemText(string i) => i switch
        {
            "potion" => "una poción de vida",
            _ when Food.FromItem(i) is { } food => Food.Get(food)?.Name.ToLowerInvariant() ?? food,
            _ => Elderfalls.Shared.Items.Get(i)?.Name.ToLowerInvariant() ?? i
        };

        /// <summary>
        /// Uses the singular only for exactly one coin.
        /// </summary>
        private static string Coins(int n) => n == 1 ? "1 moneda de oro" : $"{n} monedas de oro";

        public void AddLocalPlayerCorpse(IEnumerable<string> items, Vector2I tile, int floor)
        {
            // Player remains hold no gold.
            var c = Local.AddCorpse("player", tile.X, tile.Y, floor, items, 0, 0, Now);
            Show(new GroundObject(c.Id, "corpse", c.Kind, c.X, c.Y, c.Floor));
        }
    }
