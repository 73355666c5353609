/*
 * Synthesizes music sample by sample and streams it to a generator player on the music bus. Each
 * frame, _Process picks a mood from the player's world: cave below floor zero, otherwise day or
 * night by time of day. It then fills every free frame through Sample, which advances the clock,
 * calls Sequence once per step for chords and notes, mixes plucked voices with the sine pad and
 * adds Reverb. Pieces of 80 to 150 seconds alternate with silences, and the mood sets scale, root
 * and tempo.
 */
using Godot;
using System.Collections.Generic;

namespace JuegoMmo;

/// <summary>
/// Melodía sintetizada por síntesis Karplus-Strong.
/// Cada nota es una cuerda rasgada: un pulso de ruido recorre una línea de
/// retardo y un filtro de paso bajo la apaga hasta que queda el tono. No hay
/// instrumentos en disco.
/// </summary>
public partial class Music : Node
{
    const int Rate = 22050;
    static readonly int[] Dorian = { 0, 2, 3, 5, 7, 9, 10 };
    static readonly int[] Aeolian = { 0, 2, 3, 5, 7, 8, 10 };
    static readonly int[] Phrygian = { 0, 1, 3, 5, 7, 8, 10 };
    static readonly int[] Progression = { 0, 6, 3, 0 }; // i VI IV i

    /// <summary>
    /// One plucked string: Buf is the delay line read at Pos, Decay scales each averaged sample,
    /// Pan runs from -0.5 to 0.5, and Gain fades the voice out.
    /// </summary>
    sealed class Pluck { public float[] Buf; public int Pos; public float Decay, Pan, Gain; }

    readonly System.Random _rng = new();
    readonly List<Pluck> _voices = new();
    readonly float[] _padFreq = new float[3];
    readonly float[] _padPhase = new float[6];
    /// <summary>La cola de la sala: cuatro peines y dos pasa-todo.</summary>
    readonly float[][] _comb = { new float[558], new float[594], new float[638], new float[678] };
    readonly int[] _combPos = new int[4];
    readonly float[] _combLp = new float[4];
    readonly float[][] _allpass = { new float[112], new float[278] };
    readonly int[] _apPos = new int[2];

    AudioStreamGeneratorPlayback _out;
    float _padAmp;
    enum Mood { Day, Night, Cave }
    Mood _mood;
    double _clock;
    double _nextStep;

    // Frases con silencios entre ellas.
    double _pieceEnds, _silenceEnds = 25;
    bool _playing;
    int _step, _degree = 7;

    public override void _Ready()
    {
        // La música en su bus.
        AudioMix.Ensure();
        var p = new AudioStreamPlayer
        {
            Stream = new AudioStreamGenerator { MixRate = Rate, BufferLength = 0.3f },
            VolumeDb = -3, Bus = AudioMix.Music,
        };
        AddChild(p); p.Play();
        // The generator playback is taken from the running player, so Play has to come first.
        _out = (AudioStreamGeneratorPlayback)p.GetStreamPlayback();
    }

    public override void _Process(double delta)
    {
        var world = (GetTree().GetFirstNodeInGroup("player") as Player)?.World;
        // Without a player world the time defaults to 0.4, which falls in the day range.
        float t = world?.TimeOfDay ?? 0.4f;
        _mood = world != null && world.ViewFloor < 0 ? Mood.Cave
              : t > 0.24f && t < 0.78f ? Mood.Day : Mood.Night;

        // The clock advances once per pushed frame, so musical time follows the audio output, not
        // delta.
        int frames = _out.GetFramesAvailable();
        for (int i = 0; i < frames; i++) _out.PushFrame(Sample());
    }

    int[] Scale => _mood switch { Mood.Day => Dorian, Mood.Night => Aeolian, _ => Phrygian };
    float Root => _mood switch { Mood.Day => 293.66f, Mood.Night => 261.63f, _ => 220f };
    double StepSeconds => _mood switch { Mood.Day => 0.42, Mood.Night => 0.52, _ => 0.62 };

    float Freq(int degree, float root)
    {
        // Degrees outside 0 to 6 wrap into octaves. In Dorian, degree 9 gives octave 1 and index
        // 2, which is 3 + 12 = 15 semitones up; degree -1 gives 10 - 12 = -2 semitones.
        int oct = (int)System.Math.Floor(degree / 7f);
        int n = (degree % 7 + 7) % 7;
        return root * Mathf.Pow(2, (Scale[n] + 12 * oct) / 12f);
    }

    void Sequence()
    {
        if (!_playing)
        {
            if (_clock < _silenceEnds) return;
            _playing = true;
            _pieceEnds = _clock + 80 + _rng.NextDouble() * 70;
            _step = 0;
        }
        // A piece ends only on a 16-step boundary, so no phrase is cut. Zeroing the pad
        // frequencies lets _padAmp fade the chord out.
        if (_clock > _pieceEnds && _step % 16 == 0)
        {
            _playing = false;
            _silenceEnds = _clock + 90 + _rng.NextDouble() * 120; // del minuto y medio a los tres y medio
            for (int v = 0; v < 3; v++) _padFreq[v] = 0;
            return;
        }

        if (_step % 8 == 0) // un acorde por compás
        {
            int deg = Progression[(_step / 8) % Progression.Length];
            // Degrees deg, deg+2 and deg+4 form a triad two octaves below Root, over a bass pluck
            // one octave below.
            for (int v = 0; v < 3; v++) _padFreq[v] = Freq(deg + v * 2, Root / 4f);
            Play(Freq(deg, Root / 2f), 0.5f, 0.997f, 0f);
        }

        float density = _mood switch { Mood.Day => 0.55f, Mood.Night => 0.42f, _ => 0.3f };
        // Step 15 closes each phrase on degree 7 or 4, and steps 13 and 14 always rest. Other
        // steps sound with probability density.
        if (_step % 16 == 15) { _degree = _rng.Next(2) == 0 ? 7 : 4; Play(Freq(_degree, Root), 0.55f, 0.996f, (float)_rng.NextDouble() - 0.5f); }
        else if (_step % 16 < 13 && _rng.NextDouble() < density)
        {
            // The duplicates favour one-degree steps over leaps, and the clamp keeps the melody
            // within degrees 0 to 12.
            int[] leaps = { -2, -1, -1, 1, 1, 2, 3, -3, 0 }; // vecinos y algún salto
            _degree = Mathf.Clamp(_degree + leaps[_rng.Next(leaps.Length)], 0, 12);
            Play(Freq(_degree, Root), 0.35f + (float)_rng.NextDouble() * 0.15f, 0.995f, (float)_rng.NextDouble() - 0.5f);
        }
        _step++;
    }

    void Play(float freq, float gain, float decay, float pan)
    {
        // The delay length sets the pitch: 22050 / 293.66 gives 75 samples, about 294 Hz. The
        // minimum of 2 keeps a neighbour to average with.
        int n = System.Math.Max(2, (int)(Rate / freq));
        var buf = new float[n];
        float prev = 0f;
        for (int i = 0; i < n; i++) // el pulso: ruido filtrado, no ruido blanco
        {
            prev += (((float)_rng.NextDouble() * 2 - 1) - prev) * 0.5f;
            buf[i] = prev;
        }
        if (_voices.Count >= 10) _voices.RemoveAt(0);
        _voices.Add(new Pluck { Buf = buf, Decay = decay, Pan = pan, Gain = gain });
    }

    Vector2 Sample()
    {
        _clock += 1.0 / Rate;
        if (_clock >= _nextStep) { _nextStep = _clock + StepSeconds; Sequence(); }

        float l = 0, r = 0;
        // Iterating backwards lets finished voices be removed without skipping one.
        for (int v = _voices.Count - 1; v >= 0; v--)
        {
            var s = _voices[v];
            int next = (s.Pos + 1) % s.Buf.Length;
            float out_ = s.Buf[s.Pos];
            s.Buf[s.Pos] = s.Decay * 0.5f * (out_ + s.Buf[next]); // la media que apaga
            s.Pos = next;
            // A voice starting at gain 0.5 drops below 0.01 after about 130,000 samples, roughly
            // 5.9 s.
            s.Gain *= 0.99997f; // y una caída lenta del conjunto
            if (s.Gain < 0.01f) { _voices.RemoveAt(v); continue; }
            float o = out_ * s.Gain;
            l += o * (0.5f - s.Pan * 0.4f);
            r += o * (0.5f + s.Pan * 0.4f);
        }

        // El fondo: tres notas del acorde con un ligero desafinado, que decaen con el acorde
        _padAmp += ((_padFreq[0] > 0 ? 0.035f : 0f) - _padAmp) * 0.00008f;
        // _padAmp eases toward its target with a time constant of about 12,500 samples (0.57 s),
        // so chords fade rather than click.
        float pad = 0;
        for (int v = 0; v < 3; v++)
        {
            if (_padFreq[v] <= 0) continue;
            for (int d = 0; d < 2; d++)
            {
                int p = v * 2 + d;
                // Phase counts cycles and wraps at 1. The second oscillator runs 0.4% sharp, so
                // each tone beats slowly.
                _padPhase[p] += _padFreq[v] * (d == 0 ? 1f : 1.004f) / Rate;
                if (_padPhase[p] > 1) _padPhase[p] -= 1;
                pad += Mathf.Sin(_padPhase[p] * Mathf.Tau);
            }
        }
        pad *= _padAmp; l += pad; r += pad;

        float wet = Reverb((l + r) * 0.5f);
        return new Vector2(l * 0.8f + wet * 0.45f, r * 0.8f + wet * 0.45f);
    }

    /// <summary>
    /// A Schroeder-style reverb: four parallel feedback combs, each with a low-pass in its loop and
    /// feedback 0.82, are averaged and then passed through two series allpass stages with gain 0.5.
    /// At 22050 Hz the comb delays span about 25 to 31 ms.
    /// </summary>
    float Reverb(float x)
    {
        float sum = 0;
        for (int c = 0; c < 4; c++)
        {
            var b = _comb[c];
            float y = b[_combPos[c]];
            _combLp[c] = y * 0.6f + _combLp[c] * 0.4f; // la media que apaga la cola: sonido de sala, no de intérfono
            b[_combPos[c]] = x + _combLp[c] * 0.82f;
            _combPos[c] = (_combPos[c] + 1) % b.Length;
            sum += y;
        }
        float y2 = sum * 0.25f;
        for (int a = 0; a < 2; a++)
        {
            var b = _allpass[a];
            float d = b[_apPos[a]];
            b[_apPos[a]] = y2 + d * 0.5f;
            _apPos[a] = (_apPos[a] + 1) % b.Length;
            y2 = d - y2 * 0.5f;
        }
        return y2;
    }
}
