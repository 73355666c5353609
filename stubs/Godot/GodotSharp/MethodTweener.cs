namespace Godot;

public partial class MethodTweener : Tweener
{
}
