using System;
using System.Linq;

namespace Elderfalls.Shared;

/// <summary>
/// La hoja del personaje: lo que no depende del nivel (vocación, habilidades, nivel mágico,
/// aspecto, hogar, modo de combate...) y las cuentas que salen del nivel con su vocación.
/// </summary>
public class CharacterSheet
{
    public static string[] Genders { get; } = { "Hombre", "Mujer" };
    /// <summary>Los cuerpos, en el orden de sus modelos.</summary>
    public static string[] Bodies { get; } = { "Aventurero", "Ciudadano", "Cazador", "Mago" };

    private const int FirstSkill = 10;
    private static readonly int SkillCount = Enum.GetValues<Skill>().Length;

    private readonly long[] _tries = new long[SkillCount];
    private long _manaSpent;

    public Vocation Vocation { get; set; }
    public FightMode FightMode { get; set; } = FightMode.Balanced;
    /// <summary>El nivel de cada habilidad, en el orden de <see cref="Skill"/>.</summary>
    public int[] Skills { get; } = Enumerable.Repeat(FirstSkill, SkillCount).ToArray();
    public int MagicLevel { get; private set; }
    public int Outfit { get; set; } = Look.Default;
    public int Gender { get; set; }
    public int Body { get; set; }
    /// <summary>La ciudad donde se despierta.</summary>
    public string Home { get; set; } = "alba";
    public int Arrows { get; set; }
    public HuntState Hunt { get; set; } = new();

    public VocationDef Def => Vocations.Get(Vocation);

    public int MaxHp(int level) => 150 + Def.HpPerLevel * (level - 1);
    public int MaxMana(int level) => 60 + Def.ManaPerLevel * (level - 1);
    public int Capacity(int level) => 400 + Def.CapPerLevel * (level - 1);

    // Cada nivel de habilidad pide un 10 % más de práctica que el anterior; igual el maná.
    private static long TriesFor(int skill) => (long)(50 * Math.Pow(1.1, skill - FirstSkill));
    private static long ManaFor(int magicLevel) => (long)(200 * Math.Pow(1.1, magicLevel));

    /// <summary>Suma práctica a una habilidad; devuelve los niveles subidos.</summary>
    public int AddTries(Skill skill, int tries)
    {
        int i = (int)skill, gained = 0;
        _tries[i] += tries;
        while (_tries[i] >= TriesFor(Skills[i]))
        {
            _tries[i] -= TriesFor(Skills[i]);
            Skills[i]++;
            gained++;
        }
        return gained;
    }

    /// <summary>Cuánto falta andado hacia el siguiente nivel de la habilidad, de 0 a 99.</summary>
    public int Percent(Skill skill) => (int)(100 * _tries[(int)skill] / TriesFor(Skills[(int)skill]));

    /// <summary>Suma maná gastado; devuelve los niveles mágicos subidos.</summary>
    public int AddManaSpent(int mana)
    {
        int gained = 0;
        _manaSpent += mana;
        while (_manaSpent >= ManaFor(MagicLevel))
        {
            _manaSpent -= ManaFor(MagicLevel);
            MagicLevel++;
            gained++;
        }
        return gained;
    }

    public int MagicPercent => (int)(100 * _manaSpent / ManaFor(MagicLevel));

    /// <summary>Al morir se pierde esa parte de lo andado hacia cada nivel siguiente.</summary>
    public void ApplyDeathLoss(double loss)
    {
        for (int i = 0; i < SkillCount; i++)
            _tries[i] = (long)(_tries[i] * (1 - loss));
        _manaSpent = (long)(_manaSpent * (1 - loss));
    }

    public void Load(SheetData data)
    {
        if (data == null) return;
        Vocation = data.Vocation;
        FightMode = data.FightMode;
        Array.Copy(data.Skills, Skills, Math.Min(data.Skills.Length, SkillCount));
        Array.Copy(data.Tries, _tries, Math.Min(data.Tries.Length, SkillCount));
        MagicLevel = data.MagicLevel;
        _manaSpent = data.ManaSpent;
        Outfit = data.Outfit;
        Gender = data.Gender;
        Body = data.Body;
        Home = data.Home;
        Arrows = data.Arrows;
        Hunt = data.Hunt;
    }

    public SheetData ToData() => new()
    {
        Vocation = Vocation,
        FightMode = FightMode,
        Skills = (int[])Skills.Clone(),
        Tries = (long[])_tries.Clone(),
        MagicLevel = MagicLevel,
        ManaSpent = _manaSpent,
        Outfit = Outfit,
        Gender = Gender,
        Body = Body,
        Home = Home,
        Arrows = Arrows,
        Hunt = Hunt,
    };
}
