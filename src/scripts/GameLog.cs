using System;
using Godot;

namespace JuegoMmo;

/// Registro central de mensajes tipo Tibia. El HUD se suscribe.
public static class GameLog
{
    public static event Action<string, Color> Posted;

    public static readonly Color Info = Colors.White;
    public static readonly Color Loot = new(0.5f, 1f, 0.5f);      // verde pálido
    public static readonly Color Warning = new(1f, 0.35f, 0.35f); // rojo
    public static readonly Color Advance = new(1f, 0.85f, 0.3f);  // dorado
    public static readonly Color Rare = new(0.45f, 0.7f, 1f);     // azul, drops raros

    /// <summary>
    /// With no subscriber yet, the message is dropped, so anything posted before the HUD subscribes
    /// is lost.
    /// </summary>
    public static void Post(string text, Color color) => Posted?.Invoke(text, color);
}
