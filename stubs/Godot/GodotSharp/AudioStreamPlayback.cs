namespace Godot;

public partial class AudioStreamPlayback : RefCounted
{
}
