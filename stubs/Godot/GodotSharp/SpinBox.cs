namespace Godot;

public partial class SpinBox : Range
{
    /// <summary>Spin boxes step by 1.</summary>
    public SpinBox() => Step = 1;

    public bool SelectAllOnFocus { get; set; }
    public string Suffix { get; set; } = "";
}
