using System.IO;
using Godot;

namespace JuegoMmo;

/// <summary>
/// Evaluated on every access, so nothing is cached between calls.
/// </summary>
public static class GamePaths
{
    /// Ruta de la instalación. En el editor res:// es el propio proyecto
    /// (navegable); instalado es la carpeta del ejecutable, donde viven data/,
    /// sprites/ y el PCK.
    public static string Root => OS.HasFeature("editor")
        ? ProjectSettings.GlobalizePath("res://")
        : Path.GetDirectoryName(OS.GetExecutablePath());
}
