namespace Godot;

public sealed partial class StringName
{
    private readonly string _value;

    /// <summary>
    /// This is internal here, while Godot's constructor from a string is public.
    /// </summary>
    internal StringName(string value) => _value = value ?? "";

    public override string ToString() => _value;
    public override bool Equals(object obj) => obj is StringName other && other._value == _value;
    public override int GetHashCode() => _value.GetHashCode();
    public static bool operator ==(StringName? left, StringName? right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(StringName? left, StringName? right) => !(left == right);
    public static implicit operator string?(StringName? from) => from?._value;
    public static implicit operator StringName(string from) => from == null ? null : new StringName(from);
}
