namespace Elderfalls.Shared;

/// <summary>La hoja del personaje tal como se guarda.</summary>
public class SheetData
{
    public Vocation Vocation { get; set; }
    public FightMode FightMode { get; set; }
    public int[] Skills { get; set; }
    public long[] Tries { get; set; }
    public int MagicLevel { get; set; }
    public long ManaSpent { get; set; }
    public int Outfit { get; set; }
    public int Gender { get; set; }
    public int Body { get; set; }
    public string Home { get; set; }
    public int Arrows { get; set; }
    public HuntState Hunt { get; set; }
}
