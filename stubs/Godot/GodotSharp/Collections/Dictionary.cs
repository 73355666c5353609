using System.Collections;
using System.Collections.Generic;

namespace Godot.Collections;

// Stand-in: Godot's dictionary keyed by Variant.
public sealed class Dictionary : IEnumerable<KeyValuePair<Variant, Variant>>
{
    private readonly Dictionary<Variant, Variant> _items = new();

    /// <summary>
    /// A missing key gives default here; Godot throws KeyNotFoundException.
    /// </summary>
    public Variant this[Variant key] { get => _items.TryGetValue(key, out Variant v) ? v : default; set => _items[key] = value; }
    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
