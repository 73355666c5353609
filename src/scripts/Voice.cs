using System;
using System.Collections.Generic;
using System.Linq;
using Concentus;
using Concentus.Enums;
using Elderfalls.Shared;
using Godot;
using JuegoMmo.Net;

namespace JuegoMmo;

// Voz por proximidad con códec Opus (calidad alta sin lastre en el ancho de
// banda). El micro trabaja a 48 kHz, mono, y se codifica en tramas de 20 ms;
// un paquete lleva cuatro tramas, 80 ms de audio que apenas consumen red. Del
// lado que escucha, un generador de audio recibe las tramas ya decodificadas y
// un AudioStreamPlayer3D las coloca en el espacio.
//
//   --voiceloop   al arrancar, un tono de prueba recorre sin servidor la
//                 codificación y la decodificación en el propio cliente,
//                 para comprobar el códec y los altavoces sin otro jugador.
public partial class Voice : Node
{
    public const Key TalkKey = Key.V;

    const int Rate = 48000;
    /// <summary>
    /// 960 samples at 48 kHz is 20 ms. Every Encode and Decode call uses this frame size.
    /// </summary>
    const int Frame = 960;       // 20 ms
    /// <summary>
    /// Four frames make one packet: 3840 samples, or 80 ms of audio per send.
    /// </summary>
    const int FramesPerPacket = 4; // se manda de 80 en 80

    public static Voice? Instance { get; private set; }
    public static bool Talking { get; private set; }

    readonly float[] _pcm = new float[Frame];
    readonly List<string> _packet = new();
    /// <summary>
    /// Holds one encoded frame. Its 1000-byte length is the output limit passed to every Encode
    /// call.
    /// </summary>
    readonly byte[] _opus = new byte[1000];

    // Micro
    AudioStreamPlayer? _mic;
    AudioEffectCapture? _capture;
    IOpusEncoder? _encoder;
    int _pcmCount;
    float _prev;
    float _t;

    // Oyente
    AudioListener3D? _ear;

    sealed class Sink
    {
        public AudioStreamPlayer3D Player = null!;
        public AudioStreamGeneratorPlayback Out = null!;
        public IOpusDecoder Decoder = null!;
        public double Last;
    }
    readonly Dictionary<Creature, Sink> _sinks = new();
    readonly float[] _decoded = new float[Frame * 2];

    static bool Loopback => OS.GetCmdlineUserArgs().Contains("--voiceloop");
    double _loopReport = 2;

    public override void _EnterTree() => Instance = this;
    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
        Talking = false;
    }

    public override void _Process(double delta)
    {
        if (GetTree().GetFirstNodeInGroup("player") is not Player me) return;
        EnsureEar(me);

        if (Loopback)
        {
            LoopbackTest(me, delta);
            return;
        }

        bool talk = NetClient.Instance != null && Input.IsKeyPressed(TalkKey)
                    && !Hud.Typing && Settings.Current.VoiceOn && !me.IsDead;

        if (talk && _mic is null) StartMic();
        if (_capture is null || _mic is null) return;

        // Clearing before Play drops anything the capture effect held from earlier, so each
        // transmission starts with fresh audio.
        if (talk && !_mic.Playing)
        {
            _capture.ClearBuffer();
            _mic.Play();
        }

        int frames = _capture.GetFramesAvailable();
        // On release, the partial packet of fewer than four frames is sent before the mic stops.
        // Audio that was captured but not yet encoded is thrown away.
        if (!talk)
        {
            if (Talking)
            {
                Flush();
                _mic.Stop();
            }
            if (frames > 0) _capture.ClearBuffer();
            Talking = false;
            return;
        }

        Talking = true;
        // This is refreshed every frame while the key is held, so the talking indicator lasts 0.3
        // s past release.
        me.TalkingUntil = Time.GetTicksMsec() / 1000.0 + 0.3;
        if (frames <= 0) return;

        // This is how far the input advances per output sample. At a 44100 Hz mix rate it is
        // 0.91875, so each input sample yields one or two outputs, about 1.088 on average. At
        // 48000 Hz it is exactly 1.
        float ratio = AudioServer.GetMixRate() / Rate;
        var buffer = _capture.GetBuffer(frames);

        // Remuestreo lineal del rate del mezclador al de Opus, a mono, y la
        // partición en tramas de 20 ms.
        foreach (Vector2 s in buffer)
        {
            float m = (s.X + s.Y) * 0.5f;
            // _t is the position between the previous and the current input sample. It carries
            // over between calls, so resampling stays continuous across buffers.
            while (_t <= 1f)
            {
                _pcm[_pcmCount++] = _prev + (m - _prev) * _t;
                if (_pcmCount == Frame) Encode();
                _t += ratio;
            }
            _t -= 1f;
            _prev = m;
        }
    }

    // ------------------------------------------------------------------
    // Bucle de prueba: voz sin servidor
    // ------------------------------------------------------------------

    // Genera un tono en lugar de capturar el micro, lo codifica, lo
    // decodifica y lo hace sonar como si viniera de un jugador.
    // Cada 80 ms, el ritmo real de los paquetes del servidor.
    void LoopbackTest(Player me, double delta)
    {
        // El códec se crea la primera vez que hace falta.
        _encoder ??= OpusCodecFactory.CreateEncoder(Rate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        _loopClock += delta;
        // One packet period is 3840 / 48000 = 0.08 s. A long frame that spans several periods
        // emits several packets here.
        while (_loopClock >= FramesPerPacket * Frame / (double)Rate)
        {
            _loopClock -= FramesPerPacket * Frame / (double)Rate;

            var packet = new List<string>(FramesPerPacket);
            for (int f = 0; f < FramesPerPacket; f++)
            {
                for (int i = 0; i < Frame; i++)
                { _pcm[i] = 0.3f * MathF.Sin(_loopSample++ * MathF.Tau * 330f / Rate); }
                int n = _encoder.Encode(_pcm, Frame, _opus, _opus.Length);
                packet.Add(Convert.ToBase64String(_opus, 0, n));
            }
            // Feeding the local player's own sink makes the tone play from the player's position.
            Receive(me, [.. packet]);
            _loopPackets++;
        }

        _loopReport -= delta;
        if (_loopReport <= 0 && _sinks.TryGetValue(me, out Sink? s))
        {
            // Pushing the timer far out makes the report print only once, about 2 s after start.
            _loopReport = 1e9;
            GD.Print($"[voz] bucle: {_loopPackets} paquetes · " +
                     $"reproduciendo {s.Player.Playing} · hueco libre {s.Out.GetFramesAvailable()} · " +
                     $"hablando {me.TalkingUntil > Time.GetTicksMsec() / 1000.0}");
        }
    }

    double _loopClock;
    int _loopSample;
    int _loopPackets;

    // ------------------------------------------------------------------
    // Micro
    // ------------------------------------------------------------------

    void StartMic()
    {
        AudioMix.Ensure();
        int bus = AudioServer.GetBusIndex(AudioMix.Microphone);
        // The cast requires slot 0 of the microphone bus to hold an AudioEffectCapture; anything
        // else throws InvalidCastException.
        _capture = (AudioEffectCapture)AudioServer.GetBusEffect(bus, 0);
        _mic = new AudioStreamPlayer
        {
            Stream = new AudioStreamMicrophone(),
            Bus    = AudioMix.Microphone,
        };
        AddChild(_mic);
        _encoder = OpusCodecFactory.CreateEncoder(Rate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        _encoder.Bitrate = 24_000;
        GameLog.Post("Micrófono abierto: mantén V para hablar. Te oyen los que están cerca.", GameLog.Info);
    }

    void Encode()
    {
        _pcmCount = 0;
        int n = _encoder!.Encode(_pcm, Frame, _opus, _opus.Length);
        // A frame for which the encoder returns no bytes is dropped, not sent.
        if (n > 0) _packet.Add(Convert.ToBase64String(_opus, 0, n));
        if (_packet.Count >= FramesPerPacket) Flush();
    }

    void Flush()
    {
        if (_packet.Count == 0) return;
        NetClient.Instance?.Send(new VoiceData(0, _packet.ToArray()));
        _packet.Clear();
    }

    void EnsureEar(Player me)
    {
        // The listener is rebuilt when it was freed or the player node changed, so the ear sits on
        // the current player at head height.
        if (_ear != null && GodotObject.IsInstanceValid(_ear) && _ear.GetParent() == me) return;
        _ear = new AudioListener3D { Position = new Vector3(0, 1.6f, 0) };
        me.AddChild(_ear);
        _ear.MakeCurrent();
    }

    // ------------------------------------------------------------------

    public void Receive(Creature who, string[] frames)
    {
        if (!Settings.Current.VoiceOn || !GodotObject.IsInstanceValid(who)) return;
        double now = Time.GetTicksMsec() / 1000.0;

        if (!_sinks.TryGetValue(who, out Sink? sink) || !GodotObject.IsInstanceValid(sink.Player))
        {
            var player = new AudioStreamPlayer3D
            {
                Stream = new AudioStreamGenerator { MixRate = Rate, BufferLength = 1.0f },
                Bus    = AudioMix.Voice,
                Position = new Vector3(0, 1.6f, 0),
                // Atenuación inversa a la distancia, con alcance máximo acotado.
                AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance,
                UnitSize = 4f,
                MaxDistance = 14f,
            };
            who.AddChild(player);
            player.Play();
            sink = new Sink
            {
                Player  = player,
                Out     = (AudioStreamGeneratorPlayback)player.GetStreamPlayback(),
                Decoder = OpusCodecFactory.CreateDecoder(Rate, 1),
            };
            // Freed speakers are pruned only when a new sink is created.
            foreach (var gone in _sinks.Keys.Where(c => !GodotObject.IsInstanceValid(c)).ToList()) _sinks.Remove(gone);
            _sinks[who] = sink;
        }

        // Hueco entre conversaciones: un paquete de silencio para que el final
        // de una frase no se arrastre sobre el comienzo de la siguiente.
        if (now - sink.Last > 0.5) PushSilence(sink, Frame * FramesPerPacket);
        sink.Last = now;

        foreach (string b64 in frames)
        {
            byte[] bytes;
            try { bytes = Convert.FromBase64String(b64); }
            catch (FormatException) { continue; }

            int n;
            // A frame that fails to decode is skipped, and decoding goes on with the next one.
            try { n = sink.Decoder.Decode(bytes, _decoded, Frame, false); }
            catch (Exception) { continue; }
            // A frame that does not fit in the free buffer space is dropped whole rather than cut.
            if (n <= 0 || sink.Out.GetFramesAvailable() < n) continue;

            for (int i = 0; i < n; i++)
                sink.Out.PushFrame(new Vector2(_decoded[i], _decoded[i]));
        }
        who.TalkingUntil = now + 0.35;
    }

    static void PushSilence(Sink sink, int frames)
    {
        // Silence is clamped to the free space, so it never overfills the buffer.
        frames = Math.Min(frames, sink.Out.GetFramesAvailable());
        for (int i = 0; i < frames; i++) sink.Out.PushFrame(Vector2.Zero);
    }
}
