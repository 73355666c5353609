using Godot;

namespace JuegoMmo;

/// <summary>Ambiente procedural: viento con ráfagas al exterior, pájaros de día,
/// grillos de noche, cueva con goteo y humedad de fondo.
/// Síntesis pura, sin muestras de audio.</summary>
public partial class Ambience : Node
{
    private const float Rate = 22050f;
    private AudioStreamGeneratorPlayback _out;
    private readonly RandomNumberGenerator _rng = new();

    private float _outdoor, _day, _cave; // niveles suavizados por zona/hora
    private float _brown;
    private double _windPhase; // en double: a los pocos minutos un float ya no avanza con pasos tan pequeños

    // Pájaros diurnos: trinos breves que se repiten y desaparecen en la noche.
    private double _nextBird = 2;
    private int _chirpsLeft;
    private float _chirpT = -1, _chirpF0;
    private float _chirpGap;

    // Grillos nocturnos al exterior.
    private float _cricketPhase, _cricketPulse;

    // Goteo y eco largo de la cueva.
    private double _nextDrip = 1;
    private float _dripT = -1, _dripF;
    /// <summary>
    /// Ring buffer of 7056 samples (0.32 s at 22050 Hz); a sample written here is read back one
    /// full lap later.
    /// </summary>
    private readonly float[] _echo = new float[(int)(Rate * 0.32f)];
    private int _echoPos;

    private double _clock;
    private const float Dt = 1f / Rate;

    public override void _Ready()
    {
        var player = new AudioStreamPlayer
        {
            Stream = new AudioStreamGenerator { MixRate = Rate, BufferLength = 0.25f },
            VolumeDb = -4f,
            Bus = AudioMix.Ambience,
        };
        AudioMix.Ensure();
        AddChild(player);
        player.Play();
        _out = (AudioStreamGeneratorPlayback)player.GetStreamPlayback();
    }

    public override void _Process(double delta)
    {
        // With no player node the sound falls back to outdoors at daytime (0.4).
        var env = GetTree().GetFirstNodeInGroup("player") is Player p ? p.World : null;
        bool inside = env != null && env.ViewFloor < 0;
        float day = env?.TimeOfDay ?? 0.4f;
        bool light = day > 0.24f && day < 0.78f;

        // At 0.6 per second a level goes from 0 to 1 in about 1.7 s; day moves at 0.18 per second,
        // about 5.6 s.
        float step = (float)delta * 0.6f; // suavizado ~1,5 s
        _outdoor = Mathf.MoveToward(_outdoor, inside ? 0 : 1, step);
        _cave = Mathf.MoveToward(_cave, inside ? 1 : 0, step);
        _day = Mathf.MoveToward(_day, light ? 1 : 0, step * 0.3f);

        // Only the free frames are filled, so the 0.25 s buffer is never overrun.
        int n = _out.GetFramesAvailable();
        for (int i = 0; i < n; i++)
        {
            float s = Sample();
            _out.PushFrame(new Vector2(s, s)); // mono centrado
        }
    }

    private float Sample()
    {
        _clock += Dt;
        float o = 0;

        // Eco largo y fondo de humedad compartidos: la cueva se siente amplia.
        float tail = _echo[_echoPos];
        // Feedback of 0.4 per lap: each repeat is 40% of the previous one, so the tail dies out.
        _echo[_echoPos] = tail * 0.4f;
        o += tail * 0.45f;
        // Random walk clamped to ±1 and leaked by 0.998 per sample, so it drifts back toward zero
        // instead of sticking at a rail.
        _brown = Mathf.Clamp(_brown + _rng.RandfRange(-1f, 1f) * 0.020f, -1, 1) * 0.998f;

        if (_outdoor > 0.001f) // viento y ráfagas en la superficie
        {
            _windPhase += Dt * 0.07;
            // The product of two slow sines keeps gust between 0.1 and 1.0, so the wind never goes
            // fully silent.
            float gust = 0.55f + 0.45f * (float)(Mathf.Sin(_windPhase * 6.2831855)
                               * Mathf.Sin(_windPhase * 2.7));
            o += _brown * 0.22f * gust * _outdoor;

            // Pájaros del día: ráfagas de trinos intercalados con silencio.
            if (_day > 0.01f)
            {
                if (_chirpT < 0 && _clock >= _nextBird)
                {
                    _chirpsLeft = _rng.RandiRange(2, 5);
                    _chirpF0 = _rng.RandfRange(2400f, 3800f);
                    _chirpGap = _rng.RandfRange(0.07f, 0.14f);
                    _chirpT = 0;
                }
                if (_chirpT >= 0)
                {
                    const float len = 0.07f;
                    if (_chirpT < len) // trino: tono que sube y baja
                    {
                        float f = _chirpF0 * (1 + _chirpT / len * 0.35f);
                        float env = Mathf.Sin(_chirpT / len * Mathf.Pi);
                        o += Mathf.Sin(_chirpT * f * Mathf.Tau) * env * 0.05f * _day * _outdoor;
                    }
                    _chirpT += Dt;
                    if (_chirpT > len + _chirpGap)
                    {
                        // When the burst runs out, the next one is scheduled 2.5 to 7 s of audio
                        // time later.
                        _chirpT = --_chirpsLeft > 0 ? 0 : -1f;
                        if (_chirpT < 0) _nextBird = _clock + _rng.RandfRange(2.5f, 7f);
                    }
                }
            }

            // Grillos de noche al exterior; se desvanecen al amanecer.
            if (_day < 0.99f)
            {
                // Advances 4300/22050 of a cycle per sample, a 4300 Hz tone.
                _cricketPhase = (_cricketPhase + 4300f / Rate) % 1f; // acotadas a un periodo: sin perder precisión
                _cricketPulse = (_cricketPulse + Dt) % 2.2f;          // 2,2 s: dos pulsos de 1,1 y 121 ciclos de 55 Hz
                // Sounds only in the first 0.45 s of each 1.1 s half, chopped further by the 55 Hz
                // sine.
                bool gate = _cricketPulse % 1.1f < 0.45f
                            && Mathf.Sin(_cricketPulse * 55f * Mathf.Tau) > 0.2f;
                o += Mathf.Sin(_cricketPhase * Mathf.Tau) * 0.018f
                     * (gate ? 1 : 0) * (1 - _day) * _outdoor;
            }
        }

        if (_cave > 0.001f) // fondo de gruta + gota ocasional con reverberación
        {
            o += _brown * 0.12f * _cave;
            if (_dripT < 0 && _clock >= _nextDrip)
            {
                _dripT = 0;
                _dripF = _rng.RandfRange(900f, 1500f);
                _nextDrip = _clock + _rng.RandfRange(1.2f, 4f);
            }
            if (_dripT >= 0)
            {
                // Pitch climbs with time: at 0.25 s it is 2.5 times the starting frequency.
                float f = _dripF * (1 + _dripT * 6f);
                // The e^(-30t) decay leaves about 0.0006 of the level by 0.25 s, so cutting the
                // drip there is inaudible.
                float s = Mathf.Sin(_dripT * f * Mathf.Tau) * Mathf.Exp(-_dripT * 30f) * 0.16f * _cave;
                o += s;
                // Written at the current slot, so this part comes back 0.32 s later.
                _echo[_echoPos] += s; // la estela larga se cuela en el eco
                _dripT += Dt;
                if (_dripT > 0.25f) _dripT = -1;
            }
        }

        _echoPos = (_echoPos + 1) % _echo.Length;
        return Mathf.Clamp(o, -1f, 1f);
    }
}
