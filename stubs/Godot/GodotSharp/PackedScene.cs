namespace Godot;

public partial class PackedScene : Resource
{
    public T Instantiate<T>(PackedScene.GenEditState editState = PackedScene.GenEditState.Disabled) where T : class => default;
    public Error Pack(Node path) => default;

    public enum GenEditState : long
    {
        Disabled = 0
    }
}
