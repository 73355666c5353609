using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using Elderfalls.Shared.Map;

namespace JuegoMmo.Editor;

/// <summary>
/// Plano de referencia (calco) sobre el mapa, sin afectar a los datos: navegación de apoyo y
/// comparación con el suelo real. Es un plano texturizado sobre el suelo con el terreno y los
/// obstáculos del calco.
/// </summary>
public partial class ReferenceOverlay : Node3D
{
    private const int Margin = 96;

    private MeshInstance3D _plane;
    private StandardMaterial3D _mat;

    public ReferenceMap Reference { get; private set; }
    public string LoadError { get; private set; }

    /// <summary>Calco de la planta dada (floor&lt;7-planta&gt;.ref junto al calco raíz), con caché por
    /// planta. También se guarda la ausencia: si el fichero no existe, la planta queda sin calco en
    /// vez de reusar el del fichero raíz.</summary>
    public ReferenceMap ForFloor(int floor)
    {
        if (_byFloor.TryGetValue(floor, out var cached)) return cached;
        // Floor n maps to file floor(7-n).ref, so floor 0 reads floor7.ref and floor 2 reads
        // floor5.ref.
        var path = Path.Combine(_dir, $"floor{7 - floor}.ref");
        ReferenceMap map = null;
        try { if (File.Exists(path)) map = ReferenceMap.Load(path); }
        catch (Exception ex) { GD.PushWarning($"Calco {path}: {ex.Message}"); }
        // A null result is cached too, so a missing or unreadable floor is not retried on later
        // calls.
        _byFloor[floor] = map;
        return map;
    }

    /// <summary>Usa el calco de la planta dada (cambio de pestaña).</summary>
    public void UseFloor(int floor) => Reference = ForFloor(floor);

    public static string DefaultPath()
    {
        return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(WorldMap.FindMapsDir(GamePaths.Root))),
            "reference", "realmap", "floor7.ref");
    }

    public bool TryLoad(string path)
    {
        try
        {
            // The directory is set before loading, so ForFloor uses it even if this load fails.
            _dir = System.IO.Path.GetDirectoryName(path);
            Reference = ReferenceMap.Load(path);
            // Seeds floor 0 with the root reference so that ForFloor(0) does not reload it.
            _byFloor[0] = Reference;
            LoadError = null;
            return true;
        }
        catch (Exception ex)
        {
            LoadError = File.Exists(path)
                ? "No se pudo leer el calco: " + ex.Message
                : "No hay calco. Genera uno con: tools/Elderfalls.MapTools reference reference/realmap";
            return false;
        }
    }

    private readonly Dictionary<int, ReferenceMap> _byFloor = new();
	private string _dir = "";
    private float _opacity = 0.55f;

    public float Opacity
    {
        get => _opacity;
        set
        {
            _opacity = Mathf.Clamp(value, 0f, 1f);
            // Only the current material is updated; Rebuild creates a new one from _opacity.
            if (_mat != null) _mat.AlbedoColor = new Color(1, 1, 1, _opacity);
        }
    }

    // ---------- reconstrucción ----------

    public void Rebuild(Vector2I mapSize, Vector2I anchor)
    {
        _plane?.QueueFree();
        _plane = null;
        if (Reference == null) return;

        // La imagen cubre el mapa con un margen que evita el recorte en los bordes.
        int pw = mapSize.X + Margin * 2, ph = mapSize.Y + Margin * 2;
        var img = Image.CreateEmpty(pw, ph, false, Image.Format.Rgba8);
        for (int mz = 0; mz < ph; mz++)
            for (int mx = 0; mx < pw; mx++)
            {
                // Pixel (mx, mz) samples the reference Margin cells before the anchor: mx = 0
                // reads anchor.X - 96.
                var (g, o) = Reference.At(anchor.X - Margin + mx, anchor.Y - Margin + mz);
                var color = World.GroundColor(g);
                // Only these obstacles replace the ground color; any other value keeps the ground
                // color.
                switch (o)
                {
                    case Obstacle.Stone: color = new Color(0.25f, 0.20f, 0.16f); break;
                    case Obstacle.Tree: color = new Color(0.10f, 0.33f, 0.12f); break;
                    case Obstacle.Sand: color = new Color(0.32f, 0.30f, 0.28f); break;
                    case Obstacle.Hedge: color = new Color(0.20f, 0.45f, 0.20f); break;
                    case Obstacle.Bridge: color = new Color(0.60f, 0.40f, 0.15f); break;
                }
                img.SetPixel(mx, mz, color);
            }

        _mat = new StandardMaterial3D
        {
            AlbedoTexture = ImageTexture.CreateFromImage(img),
            AlbedoColor = new Color(1, 1, 1, _opacity),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, // color directo, sin sombreado
            TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest,
            NoDepthTest = false
        };
        _plane = new MeshInstance3D
        {
            Mesh = new PlaneMesh { Size = new Vector2(pw, ph) },
            MaterialOverride = _mat,
            Position = new Vector3(-Margin + pw / 2f, 0.06f, -Margin + ph / 2f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        AddChild(_plane);
    }
}
