namespace Godot;

public partial class Texture2DArray : ImageTextureLayered
{
}
