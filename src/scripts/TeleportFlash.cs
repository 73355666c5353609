using Godot;

namespace JuegoMmo;

/// <summary>
/// Fogonazo de teletransporte: un tinte radial con un agujero que crece desde el
/// centro y se desvanece. Un único nodo por el árbol (el anterior se reinicia).
/// Capa 0.
/// </summary>
public partial class TeleportFlash : CanvasLayer
{
    private const float Duration = 0.55f;
    /// <summary>
    /// This holds at most one live flash. It is cleared on exit and checked with IsInstanceValid
    /// before use.
    /// </summary>
    private static TeleportFlash _current;

    /// <summary>Lanza el fogonazo; si ya hay uno en curso, lo reinicia.</summary>
    public static void Play(Node anywhere)
    {
        if (_current != null && GodotObject.IsInstanceValid(_current))
        {
            // Restarting resets the time and applies it at once, so the next frame never shows the
            // old progress.
            _current._time = 0f;
            _current.Apply();
            return;
        }
        anywhere.GetTree().Root.AddChild(new TeleportFlash());
    }

    /// <summary>Calienta el shader al arrancar el cliente: la primera compilación
    /// se le llevaría un fotograma entero al primer teletransporte. El fogonazo
    /// arranca ya casi consumido, así que el usuario no llega a verlo.</summary>
    public static void Warm(Node anywhere)
    {
        // At 0.5 of 0.55 s, progress is about 0.995 and the fade about 0.01, so the flash is
        // nearly transparent and ends within a frame or two.
        var flash = new TeleportFlash { _time = 0.5f };
        // The add is deferred because the root may still be setting up its children at startup,
        // when a direct AddChild fails.
        anywhere.GetTree().Root.CallDeferred(Node.MethodName.AddChild, flash);
    }

    private const string ShaderCode = @"
shader_type canvas_item;
uniform float progress = 0.0;
uniform vec3 tint : source_color = vec3(0.62, 0.86, 1.0);
void fragment() {
    vec2 d = UV - 0.5;
    d.x *= SCREEN_PIXEL_SIZE.y / SCREEN_PIXEL_SIZE.x;
    float r = length(d);
    // El agujero que deja ver el sitio nuevo crece desde el centro hasta pasar las esquinas.
    float radius = progress * 1.25;
    float cover = smoothstep(radius - 0.22, radius, r);
    float rim = exp(-pow((r - radius) / 0.07, 2.0));
    float fade = 1.0 - progress * progress;
    vec3 color = mix(tint, vec3(1.0), clamp(rim * 0.8 + (1.0 - progress) * 0.35, 0.0, 1.0));
    COLOR = vec4(color, clamp(cover * 0.92 + rim * 0.7, 0.0, 1.0) * fade);
}";

    private ShaderMaterial _material;
    private float _time;

    // Un único Shader compartido por todos los materiales.
    private static Shader _shader;

    public override void _Ready()
    {
        _current = this;
        Layer = 0;
        _shader ??= new Shader { Code = ShaderCode };
        _material = new ShaderMaterial { Shader = _shader };
        var rect = new ColorRect
        {
            Material = _material,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        rect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(rect);
        Apply();
    }

    public override void _ExitTree()
    {
        if (_current == this) _current = null;
    }

    public override void _Process(double delta)
    {
        // Each step is capped at 1/30 s, so a long frame cannot skip the effect. It lasts at least
        // 17 frames.
        _time += Mathf.Min((float)delta, 1f / 30f);
        if (_time >= Duration)
        {
            QueueFree();
            return;
        }
        Apply();
    }

    private void Apply()
    {
        var t = Mathf.Clamp(_time / Duration, 0f, 1f);
        // This is an ease-out curve. For example, t=0.5 gives progress 1-0.5^2.2 ≈ 0.78.
        _material.SetShaderParameter("progress", 1f - Mathf.Pow(1f - t, 2.2f));
    }
}
