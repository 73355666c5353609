using Godot;

namespace JuegoMmo;

/// Nivel de gráficos: `--calidad=` y config.json mandan; si no, se elige por
/// GPU. Cada calidad es una mejora de la anterior (MSAA/SMAA, sombras, escala
/// 3D). Por debajo de Alta y sin escalado de píxel se renderiza más pequeño y
/// se reescala con FSR. F11 alterna la pantalla completa.
public partial class GraphicsSettings : Node
{
    [Export] public NodePath ViewPath = "../View";
    // Escala real POR DEBAJO de la pantalla; 1 = max píxeles.
    public const int Ultra = 3;
    /// <summary>
    /// Indexed by the Pixel setting. --pixel takes the factor itself, so --pixel=4 selects index 2.
    /// Unknown factors fall back to index 0.
    /// </summary>
    private static readonly int[] Shrinks = { 1, 3, 4 };
    private SubViewportContainer _view;
    private static int? _auto;
    public static readonly string[] Names = { "Baja", "Media", "Alta", "Ultra" };

    public override void _Ready()
    {
        _view = GetNode<SubViewportContainer>(ViewPath);
        foreach (string arg in OS.GetCmdlineUserArgs())
            if (arg.StartsWith("--pixel=")
                && int.TryParse(arg["--pixel=".Length..], out int px))
                _forcedPixel = System.Math.Max(0, System.Array.IndexOf(Shrinks, px));
        Settings.Changed += Apply;
        Apply();
    }

    /// <summary>
    /// Unsubscribes so Apply is not called on a freed node.
    /// </summary>
    public override void _ExitTree() => Settings.Changed -= Apply;
    /// <summary>
    /// When set, it overrides Settings.Current.Pixel for this run.
    /// </summary>
    private int? _forcedPixel;
    public override void _UnhandledInput(InputEvent e)
    {
        if (e is not InputEventKey { Pressed: true, Echo: false } key
            || key.Keycode != Key.F11) return;
        // Only flips and saves the setting; the window mode itself is set in Apply.
        Settings.Current.Fullscreen = !Settings.Current.Fullscreen;
        Settings.Save();
    }

    /// `--calidad=` (pruebas) y config.json mandan; si no, choosing por GPU.
    public static int Quality
    {
        get
        {
            foreach (string arg in OS.GetCmdlineUserArgs())
                if (arg.StartsWith("--calidad=")
                    && int.TryParse(arg["--calidad=".Length..], out int quality))
                    return Mathf.Clamp(quality, 0, Ultra);
            // The uint cast turns negatives into huge values, so any negative setting falls
            // through to automatic detection.
            if ((uint)Settings.Current.Quality is >= 0 and <= Ultra)
                return Settings.Current.Quality;
            // Detection runs once per process and is cached.
            return _auto ??= AutoQuality();
        }
    }

    private static int AutoQuality()
    {
        RenderingDevice.DeviceType type = RenderingServer.GetVideoAdapterType();
        string gpu = RenderingServer.GetVideoAdapterName().ToUpperInvariant();
        bool fast = gpu.Contains("RTX")
            || System.Text.RegularExpressions.Regex.IsMatch(gpu, @"RX ?[679]\d{3}")
            || gpu.Contains("ARC A7");
        // A discrete GPU gets Ultra if fast, otherwise Alta. Anything else gets Media, so
        // automatic choice never picks Baja.
        int quality = type == RenderingDevice.DeviceType.DiscreteGpu ? (fast ? Ultra : 2) : 1;
        GD.Print($"[gráficos] {RenderingServer.GetVideoAdapterName()} ({type}): "
            + $"calidad automática {Names[quality].ToLowerInvariant()}");
        return quality;
    }

    public static string AutoName => Names[_auto ??= AutoQuality()];

    private void Apply()
    {
        // Clamped so an out-of-range Pixel setting cannot index past Shrinks.
        int shrink = Shrinks[Mathf.Clamp(_forcedPixel ?? Settings.Current.Pixel,
            0, Shrinks.Length - 1)];
        _view.StretchShrink = shrink;
        int quality = Quality;
        // Antialias: MSAA o SMAA según config, solo desde Alta y sin escalado
        // de píxel.
        SubViewport inner = _view.GetNode<SubViewport>("SubViewport");
        // FxMsaa picks MSAA or SMAA, so at most one antialiasing method is on.
        inner.Msaa3D = shrink == 1 && quality >= 2 && Settings.Current.FxMsaa
            ? (quality == Ultra ? Viewport.Msaa.Msaa4X : Viewport.Msaa.Msaa2X) : Viewport.Msaa.Disabled;
        inner.ScreenSpaceAA = shrink == 1 && quality >= 2 && !Settings.Current.FxMsaa
            ? Viewport.ScreenSpaceAAEnum.Smaa : Viewport.ScreenSpaceAAEnum.Disabled;
        inner.PositionalShadowAtlasSize = quality == Ultra ? 8192 : 4096;
        RenderingServer.DirectionalShadowAtlasSetSize(quality == Ultra ? 8192 : 4096, true);
        RenderingServer.DirectionalSoftShadowFilterSetQuality(quality == Ultra
            ? RenderingServer.ShadowQuality.SoftHigh : RenderingServer.ShadowQuality.SoftLow);
        RenderingServer.PositionalSoftShadowFilterSetQuality(quality == Ultra
            ? RenderingServer.ShadowQuality.SoftHigh : RenderingServer.ShadowQuality.SoftLow);
        inner.Scaling3DMode = shrink == 1 && quality < 2
            ? Viewport.Scaling3DModeEnum.Fsr
            : Viewport.Scaling3DModeEnum.Bilinear;
        // FSR runs only unshrunk below Alta. At 1920 wide, Media renders about 1478 pixels and
        // Baja 1152. A pixel shrink already lowers resolution, so scale stays 1.
        inner.Scaling3DScale = shrink > 1 || quality >= 2 ? 1f
            : quality == 1 ? 0.77f : 0.6f;
        inner.FsrSharpness = 0.4f;
        inner.UseTaa = shrink == 1 && quality == Ultra && Settings.Current.FxTaa;
        if (Dev.DemoRunner.Active) return;
        // Pantalla completa real: en pantalla sin bordes el resultado es
        // indistinguible y no pierde la superposición del presentador de
        // Windows 11 (borde naranja), que el exclusivo sí activa a veces.
        // Guard: redundante, no recargar en cada guardado.
        DisplayServer.WindowMode mode = DisplayServer.WindowGetMode();
        // Exclusive counts as fullscreen, so a window already exclusive is left as is.
        bool fs = mode == DisplayServer.WindowMode.Fullscreen
            || mode == DisplayServer.WindowMode.ExclusiveFullscreen;
        if (fs != Settings.Current.Fullscreen)
            DisplayServer.WindowSetMode(Settings.Current.Fullscreen
                ? DisplayServer.WindowMode.Fullscreen : DisplayServer.WindowMode.Windowed);
    }
}
