using System;
using System.Text;

namespace Godot;

public static partial class StringExtensions
{
    public static string GetBaseDir(this string instance)
    {
        int end = instance.IndexOf("://", StringComparison.Ordinal) is int scheme and >= 0 ? scheme + 3
            : instance.IndexOf(":/", StringComparison.Ordinal) is int drive and >= 0 ? drive + 2
            : instance.StartsWith('/') ? 1 : 0;
        string rest = instance[end..];
        int sep = Math.Max(rest.LastIndexOf('/'), rest.LastIndexOf('\\'));
        return sep < 0 ? instance[..end] : instance[..end] + rest[..sep];
    }

    public static string GetBaseName(this string instance)
    {
        int dot = instance.LastIndexOf('.');
        return dot < 0 || dot < Math.Max(instance.LastIndexOf('/'), instance.LastIndexOf('\\')) ? instance : instance[..dot];
    }

    public static string GetFile(this string instance) => instance[(Math.Max(instance.LastIndexOf('/'), instance.LastIndexOf('\\')) + 1)..];

    /// <summary>UTF-8 up to the first NUL byte, as the engine reads it.</summary>
    public static string GetStringFromUtf8(this byte[] bytes)
    {
        int end = Array.IndexOf(bytes, (byte)0);
        return Encoding.UTF8.GetString(bytes, 0, end < 0 ? bytes.Length : end);
    }

    public static string Md5Text(this string instance) => Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(instance)));
    public static byte[] ToUtf8Buffer(this string instance) => Encoding.UTF8.GetBytes(instance);
}
