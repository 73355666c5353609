/*
 * Captures and restores the whole map for undo. TakeSnapshot marks every layer Shared and copies
 * the layer dictionary, so the snapshot and the map point at the same arrays. Writable clones a
 * layer the first time the map writes to it. The entity lists are copied into new lists.
 * RestoreSnapshot puts back the layers, fields and list contents, then rebuilds blocking and the
 * stair index.
 */
using System.Collections.Generic;

namespace Elderfalls.Shared.Map;

public sealed partial class WorldMap
{
    /// <summary>El mapa entero en un momento, para deshacer. Las plantas se comparten con el
    /// mapa hasta que este escribe en ellas.</summary>
    public sealed class Snapshot
    {
        /// La planta que se estaba editando.
        public int Level { get; internal init; }

        /// <summary>
        /// These are the same Layer objects the map had at capture time, held in a dictionary of
        /// the snapshot's own, so adding a level to the map later does not change it.
        /// </summary>
        internal Dictionary<int, Layer> Layers;
        internal int Width, Height, StartX, StartY;
        internal int? TempleX, TempleY;
        internal string Name;
        internal ReferenceAnchor Reference;
        internal List<PropDef> Props;
        internal List<TreeDef> Trees;
        internal List<LampDef> Lamps;
        internal List<HouseDef> Houses;
        internal List<RoofDef> Roofs;
        internal List<StairDef> Stairs;
        internal List<SpawnDef> MonsterSpawns;
        internal List<SpawnDef> Npcs;
        internal List<AmbientDef> Ambient;
        internal List<WallStyleDef> WallStyles;
        internal List<TorchDef> Torches;
        internal List<RewardDef> Rewards;
        internal List<MechanismDef> Mechanisms;
    }

    public Snapshot TakeSnapshot(int level)
    {
        // Once a layer is flagged, any SetGround or SetObstacle copies it first, so the snapshot's
        // arrays stay as they were captured. Nothing shown clears the flag.
        foreach (var l in _layers.Values) l.Shared = true;
        return new Snapshot
        {
            Level = level,
            Layers = new Dictionary<int, Layer>(_layers),
            Width = Width, Height = Height, StartX = StartX, StartY = StartY,
            TempleX = TempleX, TempleY = TempleY, Name = Name, Reference = Reference,
            Props = [.. Props], Trees = [.. Trees], Lamps = [.. Lamps], Houses = [.. Houses], Roofs = [.. Roofs],
            Stairs = [.. Stairs], MonsterSpawns = [.. MonsterSpawns], Npcs = [.. Npcs], Ambient = [.. Ambient],
            WallStyles = [.. WallStyles], Torches = [.. Torches], Rewards = [.. Rewards], Mechanisms = [.. Mechanisms],
        };
    }

    /// <summary>Devuelve el mapa a la instantánea (tamaño, plantas y listas incluidos).</summary>
    public void RestoreSnapshot(Snapshot s)
    {
        // The map gets a new dictionary, so adding a level after a restore does not touch the
        // snapshot. The restored layers are still flagged Shared, so the map copies them before
        // writing and the snapshot can be restored again.
        _layers = new Dictionary<int, Layer>(s.Layers);
        Width = s.Width;
        Height = s.Height;
        StartX = s.StartX;
        StartY = s.StartY;
        TempleX = s.TempleX;
        TempleY = s.TempleY;
        Name = s.Name;
        Reference = s.Reference;
        // The list properties have no setter, so the existing instances are emptied and refilled.
        static void Put<T>(List<T> into, List<T> from)
        {
            into.Clear();
            into.AddRange(from);
        }
        Put(Props, s.Props);
        Put(Trees, s.Trees);
        Put(Lamps, s.Lamps);
        Put(Houses, s.Houses);
        Put(Roofs, s.Roofs);
        Put(Stairs, s.Stairs);
        Put(MonsterSpawns, s.MonsterSpawns);
        Put(Npcs, s.Npcs);
        Put(Ambient, s.Ambient);
        Put(WallStyles, s.WallStyles);
        Put(Torches, s.Torches);
        Put(Rewards, s.Rewards);
        Put(Mechanisms, s.Mechanisms);
        // Width and Height are already restored at this point, so the blocking arrays get the
        // snapshot's size.
        RebuildBlocking();
        ReindexStairs();
    }
}
