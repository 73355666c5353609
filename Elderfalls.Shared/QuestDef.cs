using System;

namespace Elderfalls.Shared;

/// <summary>
/// Una misión. Type dice qué se pide: "talk" (hablar con quien la cierra), "kill" o "hit"
/// (matar o golpear Count criaturas Target), "reach" (llegar a X, Y, Level), "bring" (llevar
/// Count objetos Target) o "chest" (un cofre en X, Y, Level que se abre una vez).
/// Start es lo que dice quien la da, Progress lo que dice mientras tanto y Finish al cerrarla.
/// Auto: empieza sola al llegar a MinLevel.
/// </summary>
public class QuestDef
{
    private readonly string _finishedBy;

    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Type { get; init; } = "talk";
    public string Giver { get; init; } = "";
    /// <summary>Quien la cierra; si no se dice, quien la da.</summary>
    public string FinishedBy { get => _finishedBy ?? Giver; init => _finishedBy = value; }
    public string Target { get; init; }
    public int Count { get; init; } = 1;
    public int MinLevel { get; init; } = 1;
    /// <summary>La misión que hay que haber hecho antes, o null.</summary>
    public string Requires { get; init; }
    public bool Auto { get; init; }
    /// <summary>Palabras que, dichas a quien la da o la cierra, hablan de ella.</summary>
    public string[] Keywords { get; init; } = Array.Empty<string>();
    public string Start { get; init; } = "";
    public string Progress { get; init; } = "";
    public string Finish { get; init; } = "";
    public int X { get; init; }
    public int Y { get; init; }
    public int Level { get; init; }
    public QuestReward Reward { get; init; } = new();
}

/// <summary>Lo que da una misión: oro, pociones, experiencia y premios ("potion", "arrows:N", "food:id" u objetos).</summary>
public class QuestReward
{
    public int Gold { get; init; }
    public int Potions { get; init; }
    public int Exp { get; init; }
    public string[] Items { get; init; }
}
