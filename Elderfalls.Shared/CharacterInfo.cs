namespace Elderfalls.Shared;

/// <summary>Un personaje de la cuenta, tal como lo lista el servidor.</summary>
public record CharacterInfo(string Name, int Level, int Vocation, int Gender, int Body, int Outfit);
