namespace Godot;

public partial class CallbackTweener : Tweener
{
}
