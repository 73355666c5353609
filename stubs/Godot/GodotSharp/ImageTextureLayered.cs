/*
 * Keeps copies of the layers and compares only their sizes, whereas Godot also rejects layers of
 * mixed formats.
 */
using System.Collections.Generic;
using System.Linq;

namespace Godot;

/// <summary>Layers of images of one size and format, kept as copies.</summary>
public partial class ImageTextureLayered : TextureLayered
{
    private List<Image> _layers = new();

    public Error CreateFromImages(Godot.Collections.Array<Image> images)
    {
        var list = images?.ToList() ?? new List<Image>();
        if (list.Count == 0 || list.Any(i => i == null || i.GetWidth() != list[0].GetWidth() || i.GetHeight() != list[0].GetHeight()))
            return Errors.InvalidParameter;
        _layers = list.Select(i => i.Copy()).ToList();
        return Error.Ok;
    }

    internal IReadOnlyList<Image> Layers => _layers;
    internal override void AfterDuplicate() => _layers = _layers.Select(i => i.Copy()).ToList();
}
