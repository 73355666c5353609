namespace Godot;

public partial class Theme : Resource
{
    public void SetColor(StringName name, StringName themeType, Color color) { }
    public void SetConstant(StringName name, StringName themeType, int constant) { }
    public void SetIcon(StringName name, StringName themeType, Texture2D texture) { }
    public void SetStylebox(StringName name, StringName themeType, StyleBox texture) { }
}
