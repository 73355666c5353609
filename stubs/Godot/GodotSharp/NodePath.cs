namespace Godot;

public sealed partial class NodePath
{
    private readonly string _path;

    /// <summary>
    /// This constructor is internal in this stub; Godot's NodePath has a public string constructor.
    /// </summary>
    internal NodePath(string path) => _path = path ?? "";

    /// <summary>The node names of the path (without the <c>:property</c> subnames).</summary>
    internal string[] Names => _path.Split(':')[0].Split('/', System.StringSplitOptions.RemoveEmptyEntries);
    internal bool IsAbsolute => _path.StartsWith('/');
    internal bool IsEmpty => _path.Length == 0;

    public override string ToString() => _path;
    public override bool Equals(object obj) => obj is NodePath other && other._path == _path;
    public override int GetHashCode() => _path.GetHashCode();
    public static implicit operator NodePath(string from) => from == null ? null : new NodePath(from);
}
