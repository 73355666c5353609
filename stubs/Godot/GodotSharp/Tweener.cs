namespace Godot;

public partial class Tweener : RefCounted
{
}
