using System.Collections;
using System.Collections.Generic;

namespace Godot.Collections;

// Stand-in: Godot's arrays as plain lists.
public sealed class Array : IEnumerable<Variant>
{
    /// <summary>
    /// Keeps items in a managed List; unlike Godot's Array, it has no Clear, Remove, Insert or
    /// Dispose.
    /// </summary>
    private readonly List<Variant> _items = new();

    public Array() { }
    public Array(IEnumerable<Variant> items) => _items.AddRange(items);

    public int Count => _items.Count;
    public Variant this[int index] { get => _items[index]; set => _items[index] = value; }
    public void Add(Variant item) => _items.Add(item);
    public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Array<T> : IEnumerable<T>
{
    private readonly List<T> _items = new();

    public Array() { }
    public Array(IEnumerable<T> items) => _items.AddRange(items);

    public int Count => _items.Count;
    public T this[int index] { get => _items[index]; set => _items[index] = value; }
    public void Add(T item) => _items.Add(item);
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
