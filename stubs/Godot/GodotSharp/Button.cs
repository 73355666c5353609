namespace Godot;

public partial class Button : BaseButton
{
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
    public bool Flat { get; set; }
    private string _text = "";

    public string Text
    {
        get => _text;
        set
        {
            if (_text == (value ?? "")) return;
            _text = value ?? "";
            UpdateMinimum();
        }
    }

    // ---- engine side: its text and 4 px of padding on each side (a check box or check button: and a 16 px box) ----

    internal override Vector2 OwnMinimumSize()
    {
        var text = TextSize(ShownText);
        float box = this is CheckBox or CheckButton ? 20 : 0;
        return Vec.V2(text.X + box + 8, System.Math.Max(text.Y, LineHeight) + 8);
    }

    /// <summary>The text the button measures (an option button: its longest item).</summary>
    internal virtual string ShownText => _text;
}
