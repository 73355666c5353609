using System.IO;
using System.Text;

namespace Godot;

/// <summary>A file on the real file system (res:// and user:// through GlobalizePath). The content is read
/// when the file is opened and every store is written through at once, so no handle stays open.</summary>
public partial class FileAccess : RefCounted
{
    private string _file;
    private MemoryStream _content;
    private bool _eof;

    public bool EofReached() => _eof;
    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

    public static string GetFileAsString(string path)
    {
        try { return File.ReadAllText(ProjectSettings.GlobalizePath(path), Encoding.UTF8); }
        catch (IOException) { return ""; }
        catch (System.UnauthorizedAccessException) { return ""; }
    }

    /// <summary>Reads up to the next line feed (a carriage return is dropped); past the end, EofReached turns true.</summary>
    public string GetLine()
    {
        var line = new MemoryStream();
        int b;
        while ((b = _content.ReadByte()) != '\n')
        {
            if (b < 0) { _eof = true; break; }
            if (b != '\r') line.WriteByte((byte)b);
        }
        return Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length);
    }

    /// <summary>Null when the file can't be opened: Read and ReadWrite need it to exist, Write creates or empties it.</summary>
    public static FileAccess Open(string path, FileAccess.ModeFlags flags)
    {
        string file = Path.GetFullPath(ProjectSettings.GlobalizePath(path));
        try
        {
            var content = new MemoryStream();
            if (flags == ModeFlags.Write) File.WriteAllBytes(file, []);
            else if (File.Exists(file)) content.Write(File.ReadAllBytes(file));
            else return null;
            content.Position = 0;
            return new FileAccess { _file = file, _content = content };
        }
        catch (IOException) { return null; }
        catch (System.UnauthorizedAccessException) { return null; }
    }

    public void SeekEnd(long position = 0) { _content.Position = _content.Length + position; _eof = false; }
    public bool StoreLine(string line) => StoreString(line + "\n");

    public bool StoreString(string @string)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(@string);
        long at = _content.Position;
        try
        {
            using (var stream = new FileStream(_file, FileMode.OpenOrCreate, System.IO.FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            {
                stream.Position = at;
                stream.Write(bytes);
            }
            _content.Write(bytes);
            return true;
        }
        catch (IOException) { return false; }
        catch (System.UnauthorizedAccessException) { return false; }
    }

    public enum ModeFlags : long
    {
        Read = 1,
        ReadWrite = 3,
        Write = 2
    }
}
