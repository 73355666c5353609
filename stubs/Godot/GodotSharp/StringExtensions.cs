namespace Godot;

public static partial class StringExtensions
{
    public static string GetBaseDir(this string instance) => default;
    public static string GetBaseName(this string instance) => default;
    public static string GetFile(this string instance) => default;
    public static string GetStringFromUtf8(this byte[] bytes) => default;
    public static string Md5Text(this string instance) => default;
    public static byte[] ToUtf8Buffer(this string instance) => default;
}
