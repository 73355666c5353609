namespace Elderfalls.Shared;

/// <summary>
/// La Isla del Destino, donde empieza un personaje nuevo: abre uno de los cofres de las sendas
/// (su grupo, "destino_senda", queda hecho) y cruza su portal, que apunta "destino" como hecho.
/// </summary>
public static class Destiny
{
    private const string Crossed = "destino";

    /// <summary>Si aún le toca la isla: no ha cruzado el portal y es nuevo (nivel 1, sin experiencia).</summary>
    public static bool Pending(CharacterSheet sheet, int level, long experience) =>
        !sheet.Quests.Done.Contains(Crossed) && level <= 1 && experience == 0;
}
