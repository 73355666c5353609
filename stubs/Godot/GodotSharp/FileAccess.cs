namespace Godot;

public partial class FileAccess : RefCounted
{
    public bool EofReached() => default;
    public static bool FileExists(string path) => default;
    public static string GetFileAsString(string path) => default;
    public string GetLine() => default;
    public static FileAccess Open(string path, FileAccess.ModeFlags flags) => default;
    public void SeekEnd(long position = 0) { }
    public bool StoreLine(string line) => default;
    public bool StoreString(string @string) => default;

    public enum ModeFlags : long
    {
        Read = 1,
        ReadWrite = 3,
        Write = 2
    }
}
