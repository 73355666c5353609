namespace Godot;

public partial class SpinBox : Range
{
    public bool SelectAllOnFocus { get; set; }
    public string Suffix { get; set; }
}
