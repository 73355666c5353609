namespace Godot;

public partial class AudioEffect : Resource
{
}
