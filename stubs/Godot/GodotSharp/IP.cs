namespace Godot;

public static partial class IP
{
    public static string[] GetLocalAddresses() => default;
}
