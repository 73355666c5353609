namespace Godot;

/// <summary>No glyphs: a character is 0.6 of the font size wide and a line is the font size high.</summary>
public partial class Font : Resource
{
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, TextServer.JustificationFlag justificationFlags = (TextServer.JustificationFlag)3, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
        => new Vector2(0.6f * fontSize * (text?.Length ?? 0), fontSize);
}
