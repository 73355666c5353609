using System.Collections.Generic;
using System.Linq;
using Godot;

namespace JuegoMmo;

// Motor de sonido 2D: pool de players SIN posición (audio plano e igual para todos, como tu
// "su dime" / "uooh"). Reproduce por NOMBRE lógico: la variante se elige al azar. El nombre es
// el id que va en los eventos network ("S.play") y que mapean el mundo y las acciones.
public partial class Sfx : Node
{
    // Volumen base (dB) de cada nombre lógico.
    static readonly Dictionary<string, float> Volume = new()
    {
        ["hit"] = -6, ["block"] = -8, ["death"] = -4, ["coins"] = -6, ["pickup"] = -8,
        ["levelup"] = -2, ["quest"] = -4, ["potion"] = -6, ["spell"] = -6,
        ["door_open"] = -8, ["door_close"] = -10, ["error"] = -12, ["click"] = -14, ["talk"] = -14,
    };

    // Alias semánticos: atajo por nombre que reutiliza otro sonido con otro pitch y volumen.
    // semántico -> (nombre real, mul pitch, dB final).
    static readonly Dictionary<string, (string sound, float pitch, float db)> Alias = new()
    {
        ["eat"] = ("pickup", 0.72f, -9f), ["drink"] = ("potion", 0.8f, -8f),
        ["lever"] = ("block", 0.6f, -9f), ["stairs"] = ("click", 0.55f, -9f),
        ["push"] = ("block", 0.42f, -10f), ["portal"] = ("spell", 0.55f, -5f),
        ["bag"] = ("pickup", 1.25f, -14f), ["lamp"] = ("click", 1.4f, -10f),
        ["vault"] = ("door_open", 0.7f, -9f),
    };

    readonly Dictionary<string, List<AudioStream>> _sounds = new();
    readonly List<AudioStreamPlayer> _pool = new();
    readonly Dictionary<string, double> _lastPlayed = new();  // anti-metralleta por nombre
    readonly RandomNumberGenerator _rng = new();

    public static Sfx Instance { get; private set; }

    public override void _EnterTree() => Instance = this;
    public override void _ExitTree()
    {
        // Clear only if still ours, so a newer instance that already entered is kept.
        if (Instance == this) Instance = null;
    }

    public override void _Ready()
    {
        foreach (var name in Volume.Keys)
        {
            var list = new List<AudioStream>();
            for (int i = 0; i < 8; i++)
            {
                var path = $"res://assets/audio/{name}_{i}.ogg";
                // Variants are indexed 0–7, and loading stops at the first missing index, so a gap
                // hides later files.
                if (!ResourceLoader.Exists(path)) break;
                list.Add(GD.Load<AudioStream>(path));
            }
            _sounds[name] = list;
        }
        // pasos: variantes sintetizadas en runtime, a nivel propio
        foreach (var (name, list) in Footsteps.Generate())
        {
            _sounds[name] = list;
            // This writes into the shared static table, so footstep names get a base volume that
            // PlayInternal can look up.
            Volume[name] = -19f;
        }
        // The effects bus must exist before the players are assigned to it.
        AudioMix.Ensure();
        for (int i = 0; i < 12; i++)
        {
            var p = new AudioStreamPlayer { Bus = AudioMix.Effects };
            AddChild(p);
            _pool.Add(p);
        }
    }

    // Atajo global: Sfx.Play("nombre") desde cualquier sitio
    public static void Play(string name, Vector3? at = null) => Instance?.PlayInternal(name, at);

    void PlayInternal(string name, Vector3? at)
    {
        float pitch = 1f, dbExtra = 0f;
        string sound = name;
        // The alias's dB is absolute, so the offset cancels the base volume. For example, "eat"
        // gives -9 - (-8) = -1, and the final level is -9 dB. The alias target must be a key of
        // Volume, or the lookup throws.
        if (Alias.TryGetValue(name, out var al)) { sound = al.sound; pitch = al.pitch; dbExtra = al.db - Volume[sound]; }
        // Names with no loaded variants stay silent instead of failing.
        if (!_sounds.TryGetValue(sound, out var variants) || variants.Count == 0) return;
        // anti-metralleta: el mismo sonido no se repite a la vez (pasos y avisos saturarían)
        double now = Time.GetTicksMsec() / 1000.0;
        // The throttle is keyed by the requested name, including alias names, not the underlying
        // sound. A repeat within 60 ms is dropped.
        if (_lastPlayed.TryGetValue(name, out var last) && now - last < 0.06) return;
        _lastPlayed[name] = now;

        float db = Volume[sound] + dbExtra;
        if (at is Vector3 pos)
        {
            if (GetTree().GetFirstNodeInGroup("player") is Player me)
            {
                float dist = new Vector2(pos.X - me.GlobalPosition.X, pos.Z - me.GlobalPosition.Z).Length();
                // Distance is horizontal only (X/Z). Beyond 14 units nothing plays. Without a
                // "player" node there is no attenuation.
                if (dist > 14f) return;
                // Attenuation is 0.9 dB per unit. At 10 units, "hit" drops from -6 to -15 dB.
                db -= dist * 0.9f;
            }
        }

        // When all 12 players are busy, player 0 is restarted with the new sound.
        var p = _pool.Find(pl => !pl.Playing) ?? _pool[0];   // si todos suenan, corta el más viejo
        p.Stream = variants[_rng.RandiRange(0, variants.Count - 1)];
        p.VolumeDb = db;
        // A random ±8% pitch jitter is multiplied on top of any alias pitch.
        p.PitchScale = pitch * _rng.RandfRange(0.92f, 1.08f);
        p.Play();
        if (OS.GetCmdlineUserArgs().Contains("--sfxlog"))
            GD.Print($"[sfx] {name} {db:0}dB");
    }
}
