namespace Godot;

public partial class IntervalTweener : Tweener
{
}
