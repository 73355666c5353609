using Godot;

namespace JuegoMmo;

/// Esfera de luz cálida que se enciende al aparecer y se apaga al extinguirse.
public partial class LightOrb : Node3D
{
    OmniLight3D _light;
    float _t;
    bool _dying;
    float _fade = 1f;

    public const float Range = 10.5f;
    public const float Energy = 3.2f;

    public override void _Ready()
    {
        _light = new OmniLight3D
        {
            LightColor = new Color(1f, 0.82f, 0.58f, 1f),
            LightEnergy = 0f,
            OmniRange = Range,
            ShadowEnabled = true,
            Position = new Vector3(0, 3.1f, 0.35f),
            LightSpecular = 0.15f,
            LightVolumetricFogEnergy = 0.25f,
        };
        AddChild(_light);
    }

    /// La esfera y la luz se apagan gradualmente y luego se eliminan.
    public void Extinguish() => _dying = true;

    public override void _Process(double delta)
    {
        _t += (float)delta;
        if (_dying)
            _fade = Mathf.MoveToward(_fade, 0f, (float)delta * 0.8f);
        // Full brightness arrives after 0.4 s (0.4 × 2.5 = 1), then stays capped.
        float grow = Mathf.Min(1f, _t * 2.5f);
        _light.LightEnergy = Energy * grow * _fade;
        if (_dying && _fade <= 0f)
            QueueFree();
    }
}
