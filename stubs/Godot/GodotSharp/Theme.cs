using System.Collections.Generic;

namespace Godot;

/// <summary>Theme items kept by kind ("color", "constant", "icon", "stylebox"), type and name.</summary>
public partial class Theme : Resource
{
    private Dictionary<(string Kind, string Type, string Name), object> _items = new();

    /// <summary>
    /// Setting items raises no changed signal here, unlike Godot.
    /// </summary>
    public void SetColor(StringName name, StringName themeType, Color color) => Put("color", name, themeType, color);
    public void SetConstant(StringName name, StringName themeType, int constant) => Put("constant", name, themeType, constant);
    public void SetIcon(StringName name, StringName themeType, Texture2D texture) => Put("icon", name, themeType, texture);
    public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => Put("stylebox", name, themeType, texture);

    /// <summary>An item set on this theme (for the controls' theme look-ups).</summary>
    internal bool TryGetItem(string kind, string name, string themeType, out object value) => _items.TryGetValue((kind, themeType, name), out value);

    private void Put(string kind, StringName name, StringName themeType, object value) => _items[(kind, themeType?.ToString() ?? "", name?.ToString() ?? "")] = value;

    internal override void AfterDuplicate() => _items = new(_items);
}
