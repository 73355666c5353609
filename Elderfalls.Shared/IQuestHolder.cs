namespace Elderfalls.Shared;

/// <summary>Quien hace misiones: su nivel, sus misiones, su mochila, su diario y cómo cobra.</summary>
public interface IQuestHolder
{
    int Level { get; }
    QuestState Quests { get; }
    Inventory Inventory { get; }
    void QuestLog(string text);
    void GiveReward(QuestReward reward, string questName);
}
