using System;
using System.Collections.Generic;
using System.Linq;

namespace Elderfalls.Shared;

/// <summary>
/// Las misiones: qué ofrece cada NPC, aceptarlas, llevar la cuenta (muertes, golpes, lugares) y
/// cobrarlas; y los cofres de misión. El estado vive en el <see cref="QuestState"/> de quien las hace:
/// la cuenta de cada activa y, en Done, lo ya hecho.
/// </summary>
public static class Quests
{
    // A cuántas casillas del lugar se cuenta como llegado.
    private const int ReachRadius = 3;

    private static List<QuestDef> _all = new();

    public static IReadOnlyList<QuestDef> All => _all;

    /// <summary>Las palabras con que se pregunta por cualquier misión.</summary>
    public static string[] General { get; } = { "misión", "mision", "quest", "trabajo", "tarea" };

    internal static void Load(string json) => _all = GameData.ReadList<QuestDef>(json);

    public static QuestDef Get(string id) => _all.FirstOrDefault(q => q.Id == id);

    public static IEnumerable<QuestDef> Chests => _all.Where(q => q.Type == "chest");

    public static IEnumerable<(int X, int Y, int Level)> ChestTiles => Chests.Select(q => (q.X, q.Y, q.Level));

    public static QuestDef ChestAt(int x, int y, int level) =>
        Chests.FirstOrDefault(q => q.X == x && q.Y == y && q.Level == level);

    /// <summary>Lo que ese NPC puede darle ahora.</summary>
    public static IEnumerable<QuestDef> Offers(IQuestHolder h, string npc) => _all.Where(q => q.Giver == npc && CanStart(h, q));

    /// <summary>Las activas que ya puede cerrar con ese NPC.</summary>
    public static IEnumerable<QuestDef> TurnIns(IQuestHolder h, string npc) =>
        _all.Where(q => q.FinishedBy == npc && h.Quests.Active.ContainsKey(q.Id) && Ready(h, q));

    /// <summary>Las activas de ese NPC (las da o las cierra) que aún no puede cerrar con él.</summary>
    public static IEnumerable<QuestDef> Ongoing(IQuestHolder h, string npc) =>
        _all.Where(q => (q.Giver == npc || q.FinishedBy == npc) && h.Quests.Active.ContainsKey(q.Id)
            && !(q.FinishedBy == npc && Ready(h, q)));

    /// <summary>La marca sobre el NPC: '?' si hay algo que cerrar, '!' si hay algo que coger, o null.</summary>
    public static char? Marker(IQuestHolder h, string npc) =>
        TurnIns(h, npc).Any() ? '?' : Offers(h, npc).Any() ? '!' : null;

    /// <summary>Lo que falta, en una línea.</summary>
    public static string Objective(QuestDef q, QuestState state)
    {
        int done = Math.Min(state.Active.GetValueOrDefault(q.Id), q.Count);
        return q.Type switch
        {
            "kill" => $"Mata {q.Count} × {MonsterName(q.Target)} ({done}/{q.Count})",
            "hit" => $"Golpea {q.Count} veces a {MonsterName(q.Target)} ({done}/{q.Count})",
            "reach" => done > 0 ? $"Vuelve con {NpcName(q.FinishedBy)}" : "Llega al lugar que te indicaron",
            "bring" => $"Lleva {q.Count} × {Items.Get(q.Target)?.Name.ToLowerInvariant() ?? q.Target} a {NpcName(q.FinishedBy)}",
            _ => $"Habla con {NpcName(q.FinishedBy)}",
        };
    }

    /// <summary>Acepta la misión que da ese NPC; devuelve lo que contesta (null si no es suya).</summary>
    public static string Accept(IQuestHolder h, string npc, string questId)
    {
        if (Get(questId) is not { } q || q.Giver != npc) return null;
        QuestState st = h.Quests;
        if (st.Done.Contains(q.Id)) return "Eso ya lo hiciste. ¡Gracias otra vez!";
        if (st.Active.ContainsKey(q.Id)) return q.Progress;
        if (h.Level < q.MinLevel) return $"Aún no estás preparado. Vuelve cuando tengas nivel {q.MinLevel}.";
        if (q.Requires != null && !st.Done.Contains(q.Requires)) return "Antes tienes otra cosa que hacer.";
        Start(h, q);
        return q.Start;
    }

    /// <summary>Cierra la misión con ese NPC y la cobra; devuelve lo que contesta (null si no es suya).</summary>
    public static string TurnIn(IQuestHolder h, string npc, string questId)
    {
        if (Get(questId) is not { } q || q.FinishedBy != npc || !h.Quests.Active.ContainsKey(q.Id)) return null;
        if (!Ready(h, q)) return q.Progress;
        if (q.Type == "bring")
            for (int i = 0; i < q.Count; i++)
                h.Inventory.Bag.Remove(q.Target);
        h.Quests.Active.Remove(q.Id);
        h.Quests.Done.Add(q.Id);
        h.GiveReward(q.Reward, q.Name);
        StartAuto(h);
        return q.Finish;
    }

    /// <summary>
    /// Lo que contesta el NPC si se le habla de misiones (una palabra general o de una de las suyas):
    /// cierra lo que se pueda, si no da lo que tenga y si no cuenta cómo va; null si no es de misiones.
    /// </summary>
    public static string Talk(IQuestHolder h, string npc, string text)
    {
        bool general = General.Any(text.Contains);
        bool Asked(QuestDef q) => general || q.Keywords.Any(text.Contains);
        if (TurnIns(h, npc).FirstOrDefault(Asked) is { } ready) return TurnIn(h, npc, ready.Id);
        if (Offers(h, npc).FirstOrDefault(Asked) is { } offer) return Accept(h, npc, offer.Id);
        return Ongoing(h, npc).FirstOrDefault(Asked)?.Progress;
    }

    public static void OnKill(IQuestHolder h, string kind) => Count(h, "kill", kind);

    public static void OnHit(IQuestHolder h, string kind) => Count(h, "hit", kind);

    /// <summary>Cuenta como llegado a los lugares de las misiones "reach" que están cerca.</summary>
    public static void OnMove(IQuestHolder h, int x, int y, int level)
    {
        foreach (QuestDef q in Running(h, "reach"))
            if (q.Level == level && Movement.Steps(x, y, q.X, q.Y) <= ReachRadius)
                Step(h, q, 1);
    }

    /// <summary>Abre el cofre de misión de (x, y) desde (px, py); null si no hay cofre o se abrió, o por qué no.</summary>
    public static string OpenChest(IQuestHolder h, int x, int y, int level, int px, int py, int plevel)
    {
        if (ChestAt(x, y, level) is not { } q) return null;
        if (!Movement.Beside(px, py, plevel, x, y, level)) return "Está demasiado lejos.";
        if (h.Quests.Done.Contains(q.Id)) return "Está vacío.";
        if (!Rewards.Fits(h.Inventory, q.Reward.Items)) return "Tu mochila está llena.";
        h.Quests.Done.Add(q.Id);
        h.GiveReward(q.Reward, q.Name);
        return null;
    }

    /// <summary>Empieza las misiones automáticas que ya le tocan.</summary>
    public static void StartAuto(IQuestHolder h)
    {
        foreach (QuestDef q in _all.Where(q => q.Auto && CanStart(h, q)).ToList())
            Start(h, q);
    }

    private static bool CanStart(IQuestHolder h, QuestDef q) =>
        q.Type != "chest" && h.Level >= q.MinLevel && !h.Quests.Done.Contains(q.Id) && !h.Quests.Active.ContainsKey(q.Id)
        && (q.Requires == null || h.Quests.Done.Contains(q.Requires));

    private static void Start(IQuestHolder h, QuestDef q)
    {
        h.Quests.Active[q.Id] = 0;
        h.QuestLog($"Nueva misión: {q.Name}.");
    }

    /// <summary>Si la activa ya se puede cerrar.</summary>
    private static bool Ready(IQuestHolder h, QuestDef q)
    {
        int done = h.Quests.Active.GetValueOrDefault(q.Id);
        return q.Type switch
        {
            "kill" or "hit" => done >= q.Count,
            "reach" => done > 0,
            "bring" => h.Inventory.Bag.Count(i => i == q.Target) >= q.Count,
            _ => true,
        };
    }

    private static IEnumerable<QuestDef> Running(IQuestHolder h, string type) =>
        _all.Where(q => q.Type == type && h.Quests.Active.ContainsKey(q.Id));

    private static void Count(IQuestHolder h, string type, string kind)
    {
        foreach (QuestDef q in Running(h, type))
            if (q.Target == kind)
                Step(h, q, q.Count);
    }

    // Suma uno hasta la meta y lo apunta en el diario.
    private static void Step(IQuestHolder h, QuestDef q, int goal)
    {
        int done = h.Quests.Active[q.Id];
        if (done >= goal) return;
        h.Quests.Active[q.Id] = ++done;
        h.QuestLog(done < goal ? $"{q.Name}: {done}/{goal}." : $"{q.Name}: ¡hecho! Vuelve con {NpcName(q.FinishedBy)}.");
    }

    private static string MonsterName(string kind) =>
        kind != null && Rules.Monsters.TryGetValue(kind, out MonsterType m) ? m.Name.ToLowerInvariant() : kind;

    private static string NpcName(string id) => GameData.Npcs.TryGetValue(id, out NpcDef npc) ? npc.Name : id;
}
