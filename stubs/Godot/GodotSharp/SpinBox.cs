using System.Globalization;

namespace Godot;

public partial class SpinBox : Range
{
    private readonly LineEdit _field = new();
    private string _suffix = "";

    /// <summary>Spin boxes step by 1 and hold a text field (an internal child) that fills them.</summary>
    public SpinBox()
    {
        Step = 1;
        _field.SetAnchorsPreset(LayoutPreset.FullRect);
        _field.Spin = this;
        AddChild(_field, false, (InternalMode)1);
        ShowValue();
    }

    public bool SelectAllOnFocus { get; set; }
    public string Suffix
    {
        get => _suffix;
        set
        {
            _suffix = value ?? "";
            ShowValue();
        }
    }

    // ---- engine side: the field shows the value and its suffix; focused, the bare number (all of it selected if asked);
    // Enter or leaving the field applies the number typed ----

    internal override Vector2 OwnMinimumSize()
    {
        var field = _field.GetCombinedMinimumSize();
        return Vec.V2(field.X + 16, field.Y);
    }

    internal override void ValueSet() => ShowValue();

    internal void FieldFocused(bool focused)
    {
        if (!focused)
        {
            Apply();
            return;
        }
        _field.Text = Number();
        _field.AllSelected = SelectAllOnFocus;
    }

    internal void Apply()
    {
        string text = _field.Text.Trim();
        if (_suffix.Length > 0 && text.EndsWith(_suffix)) text = text[..^_suffix.Length].Trim();
        if (double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) Value = value;
        ShowValue();
    }

    private string Number() => Value.ToString("0.####", CultureInfo.InvariantCulture);

    private void ShowValue()
    {
        if (_field == null) return;
        _field.Text = _field.HasFocus() ? Number() : _suffix.Length > 0 ? Number() + " " + _suffix : Number();
    }
}
