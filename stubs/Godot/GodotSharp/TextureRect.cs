namespace Godot;

public partial class TextureRect : Control
{
    private ExpandModeEnum _expand;
    private Texture2D _texture;

    /// <summary>
    /// Every mode but IgnoreSize keeps the texture's size as the minimum here, while Godot's fit
    /// modes scale one axis from the other.
    /// </summary>
    public TextureRect.ExpandModeEnum ExpandMode
    {
        get => _expand;
        set { _expand = value; UpdateMinimum(); }
    }
    public TextureRect.StretchModeEnum StretchMode { get; set; }
    public Texture2D Texture
    {
        get => _texture;
        set { _texture = value; UpdateMinimum(); }
    }

    /// <summary>The texture's size, unless its size is ignored.</summary>
    internal override Vector2 OwnMinimumSize() => _expand == ExpandModeEnum.IgnoreSize || _texture == null ? default : _texture.GetSize();

    public enum ExpandModeEnum : long
    {
        IgnoreSize = 1
    }

    public enum StretchModeEnum : long
    {
        KeepAspect = 4,
        KeepAspectCentered = 5,
        KeepAspectCovered = 6
    }
}
