namespace Godot;

public partial class AudioStreamMicrophone : AudioStream
{
}
