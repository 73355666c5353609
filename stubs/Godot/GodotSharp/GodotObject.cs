namespace Godot;

public partial class GodotObject
{
    public Variant CallDeferred(StringName method, params Variant[] args) => default;
    public Variant CallDeferred(StringName method, System.ReadOnlySpan<Variant> args) => default;
    public Error EmitSignal(StringName signal, params Variant[] args) => default;
    public void Free() { }
    public Variant Get(StringName property) => default;
    public string GetClass() => default;
    public ulong GetInstanceId() => default;
    public Variant GetMeta(StringName name, Variant @default = default) => default;
    public Godot.Collections.Array<Godot.Collections.Dictionary> GetPropertyList() => default;
    public bool HasMeta(StringName name) => default;
    public static bool IsInstanceValid(GodotObject? instance) => default;
    public void Set(StringName property, Variant value) { }
    public void SetMeta(StringName name, Variant value) { }
    public SignalAwaiter ToSignal(GodotObject source, StringName signal) => default;
    public virtual void _Notification(int what) { }

    public partial class MethodName
    {
    }

    public partial class SignalName
    {
    }
}
