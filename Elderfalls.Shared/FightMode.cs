namespace Elderfalls.Shared;

/// <summary>El modo de combate, en el orden de los botones del inventario: ataque, equilibrio, defensa.</summary>
public enum FightMode
{
    Offensive,
    Balanced,
    Defensive,
}
