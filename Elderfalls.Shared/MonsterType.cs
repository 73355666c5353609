using System;

namespace Elderfalls.Shared;

/// <summary>Una criatura del bestiario: su cuerpo, su combate, su botín y sus hechizos.</summary>
public class MonsterType
{
    public string Kind { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>"colección:modelo" o solo el modelo.</summary>
    public string Model { get; init; } = "";
    public float Scale { get; init; } = 1f;
    public float Yaw { get; init; }
    public int MaxHealth { get; init; } = 100;
    public int Attack { get; init; }
    public int Skill { get; init; }
    public int Armor { get; init; }
    public int Defense { get; init; }
    public int Speed { get; init; }
    public int Experience { get; init; }
    public int MaxGold { get; init; }
    public float PotionChance { get; init; }
    public double RespawnSeconds { get; init; } = 20;
    public bool Passive { get; init; }
    /// <summary>Un muñeco de práctica: no muere ni ataca.</summary>
    public bool Dummy { get; init; }
    public bool Pushable { get; init; }
    public string Blood { get; init; } = "red";
    public string[] Immunities { get; init; } = Array.Empty<string>();
    /// <summary>Ataca a distancia, hasta Range casillas, con su proyectil.</summary>
    public bool Ranged { get; init; }
    public int Range { get; init; }
    public string Projectile { get; init; } = "";
    public LootDef[] Loot { get; init; } = Array.Empty<LootDef>();
    public MonsterSpell[] Spells { get; init; } = Array.Empty<MonsterSpell>();

    /// <summary>El daño de su ataque a distancia: entre la mitad y todo su ataque.</summary>
    public int RollSpell(Random rng) => rng.Next(Attack / 2, Attack + 1);
}
