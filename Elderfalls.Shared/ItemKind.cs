namespace Elderfalls.Shared;

/// <summary>Las clases de montón de la mochila que no son objetos sueltos.</summary>
public static class ItemKind
{
    /// <summary>Munición: las flechas.</summary>
    public const int Ammo = 3;
}
