using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot;

public partial class GodotObject : System.IDisposable
{
    private static long _lastId;
    private ulong _id = (ulong)System.Threading.Interlocked.Increment(ref _lastId);
    private Dictionary<string, Variant> _meta;
    private bool _freed;

    // The managed wrapper holds no engine handle here: nothing to release.
    public void Dispose() { }

    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        string name = method;
        var copy = args?.ToArray() ?? [];
        Runtime.Defer(() => { if (IsInstanceValid(this)) Runtime.CallMethod(this, name, copy); });
        return default;
    }
    public Variant CallDeferred(StringName method, System.ReadOnlySpan<Variant> args) => CallDeferred(method, args.ToArray());
    public Error EmitSignal(StringName signal, params Variant[] args) =>
        Runtime.Emit(this, signal, args ?? []) ? Error.Ok : Errors.Unavailable; // no such signal
    public void Free()
    {
        if (_freed) return;
        Predelete();
        _freed = true;
    }
    public Variant Get(StringName property) =>
        Runtime.TryGet(this, property, out object value) ? Variant.FromObject(value) : default;
    public string GetClass() => Runtime.ClassName(GetType());
    public ulong GetInstanceId() => _id;
    /// <summary>
    /// A missing name with no default gives the default silently here; Godot also prints an error.
    /// </summary>
    public Variant GetMeta(StringName name, Variant @default = default) =>
        _meta != null && _meta.TryGetValue(name, out var value) ? value : @default;
    /// <summary>
    /// Entries hold only name and type, and only public read-write properties declared in these
    /// stubs are listed; Godot's entries also carry class_name, hint, hint_string and usage.
    /// </summary>
    public Godot.Collections.Array<Godot.Collections.Dictionary> GetPropertyList()
    {
        var list = new Godot.Collections.Array<Godot.Collections.Dictionary>();
        foreach (var p in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!p.CanRead || !p.CanWrite || p.GetIndexParameters().Length > 0 || p.DeclaringType.Assembly != typeof(GodotObject).Assembly) continue;
            var entry = new Godot.Collections.Dictionary();
            entry["name"] = Runtime.SnakeCase(p.Name);
            entry["type"] = (int)Variant.TypeOf(p.PropertyType);
            list.Add(entry);
        }
        return list;
    }
    public bool HasMeta(StringName name) => _meta != null && _meta.ContainsKey(name);
    public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance._freed;
    public void Set(StringName property, Variant value)
    {
        if (!Runtime.TrySet(this, property, value)) Runtime.PrintError($"Property '{property}' not found in {GetClass()}.");
    }
    public void SetMeta(StringName name, Variant value) => (_meta ??= new())[name] = value;
    public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal);
    public virtual void _Notification(int what) { }

    /// <summary>Called by <see cref="Free"/> before the object is marked freed (nodes leave their parent here).</summary>
    internal virtual void Predelete() => Runtime.Guard(() => _Notification(1)); // NOTIFICATION_PREDELETE

    /// <summary>A copy of this object with its own identity (input events made local to a control).</summary>
    internal GodotObject CloneObject()
    {
        var copy = (GodotObject)MemberwiseClone();
        copy._id = (ulong)System.Threading.Interlocked.Increment(ref _lastId);
        copy._meta = _meta == null ? null : new(_meta);
        return copy;
    }

    public partial class MethodName
    {
    }

    public partial class SignalName
    {
    }
}
