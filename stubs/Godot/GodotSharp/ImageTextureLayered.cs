namespace Godot;

public partial class ImageTextureLayered : TextureLayered
{
    public Error CreateFromImages(Godot.Collections.Array<Image> images) => default;
}
