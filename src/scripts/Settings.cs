/*
 * Keeps user preferences in memory and persists them as indented JSON in the user data folder.
 * Current loads them lazily on first access and applies the UI scale at that point. Save applies
 * the scale again, writes the file unless a demo run is active, and raises Changed in either case.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using JuegoMmo.Dev;
using Godot;

namespace JuegoMmo;

/// <summary>Volumen, calidad, ventana y otras preferencias. Se guarda en disco aparte.</summary>
public static class Settings
{
    private const string File = "user://ajustes.json";

    /// <summary>
    /// Properties missing from the JSON keep these initializer defaults, because the deserializer
    /// only sets the properties present in the file.
    /// </summary>
    public sealed class Data
    {
        public bool Fullscreen { get; set; }
        public int Quality { get; set; } = -1;
        public int Pixel { get; set; }
        public bool FxSsao { get; set; } = true;
        public bool FxSsil { get; set; } = true;
        public bool FxSsr { get; set; } = true;
        public bool FxFog { get; set; } = true;
        public bool FxTaa { get; set; } = true;
        public bool FxMsaa { get; set; }
        public float EffectsVolume { get; set; } = 0.8f;
        public float AmbienceVolume { get; set; } = 0.6f;
        public float MusicVolume { get; set; } = 0.4f;
        public bool VoiceOn { get; set; } = true;
        public float VoiceVolume { get; set; } = 0.9f;
        public bool ChatOn { get; set; } = true;
        public bool ShowArcs { get; set; } = true;
        public bool ShowFps { get; set; }
        public bool ShowMinimap { get; set; } = true;
        public bool AutoLootGold { get; set; } = true;
        public List<string> Minimized { get; set; } = new();
        public List<string> WindowOrder { get; set; } = new();
        public bool ChaseOnAttack { get; set; } = true;
        public List<string> Friends { get; set; } = new();
        public int Outfit { get; set; }
        public int Gender { get; set; }
        public int Body { get; set; }
        public long LastAccount { get; set; }
        public string LastName { get; set; } = "";
        public Dictionary<string, int[]> FloatingWindows { get; set; } = new();
        public bool ActionBarLocked { get; set; } = true;
        public Dictionary<string, int> WindowHeights { get; set; } = new();
        public string LastServer { get; set; } = "";
        public float UiScale { get; set; } = 0.85f;
    }

    private static Data _data;
    public static Data Current
    {
        get
        {
            // The file is read only once; after that every caller shares and mutates this same
            // instance.
            if (_data != null) return _data;
            // _data must be set before ApplyUiScale runs, because ApplyUiScale does nothing while
            // _data is null.
            _data = Load();
            ApplyUiScale();
            return _data;
        }
    }

    private static Data Load()
    {
        try
        {
            // A missing file, or a file containing the JSON literal null, both yield default
            // settings.
            if (FileAccess.FileExists(File))
                return JsonSerializer.Deserialize<Data>(FileAccess.GetFileAsString(File)) ?? new Data();
        }
        catch (Exception e)
        {
            // Unreadable or malformed files fall back to defaults. The damaged file stays on disk
            // until the next Save overwrites it.
            GD.PushWarning("Ajustes dañados, se usan los de siempre: " + e.Message);
        }
        return new Data();
    }

    /// <summary>Se lanza cada vez que se guardan los ajustes.</summary>
    public static event Action Changed;

    /// <summary>Tamaños de interfaz que se pueden elegir.</summary>
    public static readonly float[] UiScales = { 0.7f, 0.8f, 0.85f, 0.9f, 1f, 1.1f };

    /// <summary>Sin tocar el tamaño de la ventana: se estira o se encoge lo que ya se dibuja.</summary>
    public static void ApplyUiScale()
    {
        // Does nothing before the settings are loaded or when the main loop is not a SceneTree.
        // The clamp turns a stored 1.5 into 1.25 and 0.5 into 0.6, while every entry in UiScales
        // passes through unchanged.
        if (Engine.GetMainLoop() is SceneTree tree && _data != null)
            tree.Root.ContentScaleFactor = Mathf.Clamp(_data.UiScale, 0.6f, 1.25f);
    }

    public static void Save()
    {
        ApplyUiScale();
        // Un clon de prueba nunca escribe ajustes.json.
        if (DemoRunner.Active) { Changed?.Invoke(); return; }
        // If Open fails it returns null, so nothing is written, yet Changed still fires below.
        using (var f = FileAccess.Open(File, FileAccess.ModeFlags.Write))
            f?.StoreString(JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = true }));
        Changed?.Invoke();
    }
}
