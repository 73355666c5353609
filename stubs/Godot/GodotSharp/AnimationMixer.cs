using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class AnimationMixer : Node
{
    private readonly Dictionary<string, AnimationLibrary> _libraries = new();

    public Error AddAnimationLibrary(StringName name, AnimationLibrary library)
    {
        // Names containing '/', ':', ',' or '[' are accepted here; Godot refuses them with
        // InvalidParameter.
        if (library == null) return Errors.InvalidParameter;
        if (_libraries.ContainsKey(name)) { Runtime.PrintError($"Can't add animation library twice with name: {name}"); return (Error)32; } // already exists
        _libraries[name] = library;
        return Error.Ok;
    }
    /// <summary>The animation "lib/name" (or "name" from the library named ""), or null.</summary>
    public Animation GetAnimation(StringName name)
    {
        var (library, anim) = Split(name);
        return _libraries.TryGetValue(library, out var lib) && lib.HasAnimation(anim) ? lib.GetAnimation(anim) : null;
    }
    public AnimationLibrary GetAnimationLibrary(StringName name) => _libraries.GetValueOrDefault((string)name ?? "");
    public string[] GetAnimationList() => _libraries
        .SelectMany(l => (l.Value.GetAnimationList() ?? new Godot.Collections.Array<StringName>())
            .Select(a => l.Key.Length == 0 ? (string)a : $"{l.Key}/{a}"))
        .ToArray();
    public bool HasAnimation(StringName name)
    {
        var (library, anim) = Split(name);
        return _libraries.TryGetValue(library, out var lib) && lib.HasAnimation(anim);
    }
    public bool HasAnimationLibrary(StringName name) => _libraries.ContainsKey((string)name ?? "");

    private static (string library, string animation) Split(string name)
    {
        name ??= "";
        int slash = name.IndexOf('/');
        return slash < 0 ? ("", name) : (name[..slash], name[(slash + 1)..]);
    }
}
