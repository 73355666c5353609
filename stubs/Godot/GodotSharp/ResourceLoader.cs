using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Godot;

/// <summary>Resources read from the real files under res:// (and user://). An existing file loads as its kind
/// (a picture as a texture of its size, a shader with its code, a model as a scene); a missing or unreadable
/// one gives a blank placeholder of the asked type. Loaded files are cached by path, as the engine does.</summary>
public static partial class ResourceLoader
{
    private static readonly Dictionary<string, Resource> Cache = new();
    private static readonly Dictionary<string, Resource> Threaded = new();
    private static readonly Dictionary<string, Func<Node>> Scenes = new();
    private static readonly string[] SceneFiles = [".tscn", ".scn", ".glb", ".gltf", ".fbx", ".obj", ".blend", ".dae"];
    private static readonly string[] PictureFiles = [".png", ".jpg", ".jpeg", ".webp", ".tga", ".bmp", ".svg", ".hdr", ".exr"];
    private static readonly string[] SoundFiles = [".ogg", ".wav", ".mp3"];

    /// <summary>A scene the host builds in code: Exists is true for its path and each load instances <paramref name="build"/>.</summary>
    internal static void AddScene(string path, Func<Node> build) { Scenes[Local(path)] = build; Cache.Remove(Local(path)); }

    public static bool Exists(string path, string typeHint = "") => Scenes.ContainsKey(Local(path)) || File.Exists(ProjectSettings.GlobalizePath(Local(path)));

    /// <summary>The res:// paths a text scene or resource names (its ext_resource entries).</summary>
    public static string[] GetDependencies(string path)
    {
        string file = ProjectSettings.GlobalizePath(Local(path));
        if (!File.Exists(file) || Path.GetExtension(file) is not (".tscn" or ".tres")) return [];
        return Regex.Matches(File.ReadAllText(file), @"^\[ext_resource[^\]]*\bpath=""([^""]+)""", RegexOptions.Multiline)
            .Select(m => m.Groups[1].Value).ToArray();
    }

    public static bool HasCached(string path) => Cache.ContainsKey(Local(path));

    public static Resource LoadThreadedGet(string path)
    {
        string local = Local(path);
        if (!Threaded.Remove(local, out Resource resource)) resource = Load(local, typeof(Resource));
        return resource;
    }

    public static ResourceLoader.ThreadLoadStatus LoadThreadedGetStatus(string path, Godot.Collections.Array progress = null)
    {
        if (!Threaded.ContainsKey(Local(path))) return 0; // invalid resource: not requested
        if (progress != null) { if (progress.Count == 0) progress.Add(1.0); else progress[0] = 1.0; }
        return ThreadLoadStatus.Loaded;
    }

    /// <summary>Loads at once: the status is Loaded straight away.</summary>
    public static Error LoadThreadedRequest(string path, string typeHint = "", bool useSubThreads = false, ResourceLoader.CacheMode cacheMode = ResourceLoader.CacheMode.Reuse)
    {
        string local = Local(path);
        Threaded[local] = Load(local, typeof(Resource));
        return Error.Ok;
    }

    /// <summary>GD.Load's work: the cached resource, the file read as its kind, or a placeholder of <paramref name="type"/>.</summary>
    internal static Resource Load(string path, Type type)
    {
        string local = Local(path);
        if (Cache.TryGetValue(local, out Resource cached) && type.IsInstanceOfType(cached)) return cached;
        Resource resource = null;
        if (Exists(local))
        {
            try { resource = Read(local); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { }
            if (resource != null && type.IsInstanceOfType(resource)) { resource.ResourcePath = local; return Cache[local] = resource; }
        }
        resource = Placeholder(local, type);
        if (resource != null) resource.ResourcePath = local;
        return resource;
    }

    // The file read as the kind of resource its extension names.
    private static Resource Read(string local)
    {
        string extension = Path.GetExtension(local).ToLowerInvariant(), file = ProjectSettings.GlobalizePath(local);
        if (Scenes.TryGetValue(local, out Func<Node> build)) return new PackedScene { Builder = build };
        if (SceneFiles.Contains(extension)) return new PackedScene();
        if (extension is ".gdshader" or ".shader") return new Shader { Code = File.ReadAllText(file) };
        if (SoundFiles.Contains(extension)) return new AudioStream();
        if (PictureFiles.Contains(extension))
        {
            var (width, height) = PictureSize(file);
            return BlankTexture(width, height);
        }
        return null;
    }

    // Width and height from a PNG's or JPEG's header (no pixels are decoded); a small blank for anything else.
    private static (int, int) PictureSize(string file)
    {
        using var stream = File.OpenRead(file);
        var head = new byte[64 * 1024];
        int length = stream.Read(head);
        var span = head.AsSpan(0, length);
        if (length >= 24 && span[..8].SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10 }))
            return (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(span[16..]), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(span[20..]));
        if (length >= 4 && span[0] == 0xFF && span[1] == 0xD8)
            for (int at = 2; at + 9 < length && span[at] == 0xFF;)
            {
                byte marker = span[at + 1];
                if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
                    return ((span[at + 7] << 8) | span[at + 8], (span[at + 5] << 8) | span[at + 6]);
                at += 2 + ((span[at + 2] << 8) | span[at + 3]);
            }
        return (4, 4);
    }

    // A blank resource: the blank of the file's kind if it is of the asked type (an empty Node3D scene, a blank
    // texture, an empty shader, a silent stream), else a blank of the asked type.
    private static Resource Placeholder(string local, Type type)
    {
        string extension = Path.GetExtension(local).ToLowerInvariant();
        Resource blank = SceneFiles.Contains(extension) ? new PackedScene()
            : PictureFiles.Contains(extension) ? BlankTexture()
            : extension is ".gdshader" or ".shader" ? new Shader()
            : SoundFiles.Contains(extension) ? new AudioStream() : null;
        if (blank != null && type.IsInstanceOfType(blank)) return blank;
        if (type.IsAssignableFrom(typeof(ImageTexture)) && type != typeof(Resource)) return BlankTexture();
        if (!type.IsAbstract && typeof(Resource).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
            return (Resource)Activator.CreateInstance(type);
        return null;
    }

    private static ImageTexture BlankTexture(int width = 4, int height = 4) =>
        ImageTexture.CreateFromImage(Image.CreateEmpty(Math.Max(1, width), Math.Max(1, height), false, Image.Format.Rgba8));

    // A path without a scheme is relative to res://, as the engine takes it.
    private static string Local(string path) => path.Contains("://") || Path.IsPathRooted(path) ? path : "res://" + path;

    public enum CacheMode : long
    {
        Reuse = 1
    }

    public enum ThreadLoadStatus : long
    {
        InProgress = 1,
        Loaded = 3
    }
}
