namespace Godot;

public partial class TextServer : RefCounted
{

    public enum AutowrapMode : long
    {
        WordSmart = 3
    }

    public enum Direction : long
    {
        Auto = 0
    }

    [System.Flags]
    public enum JustificationFlag : long
    {
        Kashida = 1,
        WordBound = 2
    }

    public enum Orientation : long
    {
        Horizontal = 0
    }

    public enum OverrunBehavior : long
    {
        TrimEllipsis = 3
    }
}
