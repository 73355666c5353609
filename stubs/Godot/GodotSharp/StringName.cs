namespace Godot;

public sealed partial class StringName
{
    public override string ToString() => base.ToString();
    public static bool operator ==(StringName? left, StringName? right) => default;
    public static bool operator !=(StringName? left, StringName? right) => default;
    public static implicit operator string?(StringName? from) => default;
    public static implicit operator StringName(string from) => default;
}
