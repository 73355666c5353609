namespace Godot;

public partial class AudioStream : Resource
{
}
