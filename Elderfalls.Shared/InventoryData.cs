namespace Elderfalls.Shared;

/// <summary>El inventario como datos: lo puesto, por ranura (null si está vacía), y la mochila.</summary>
public record InventoryData(string[] Equipped, string[] Bag);
