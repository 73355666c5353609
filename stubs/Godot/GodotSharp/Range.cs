namespace Godot;

public partial class Range : Control
{
    public double MaxValue { get; set; }
    public double MinValue { get; set; }
    public double Step { get; set; }
    public double Value { get; set; }
    public event Range.ValueChangedEventHandler ValueChanged;
    public void SetValueNoSignal(double value) { }

    public delegate void ValueChangedEventHandler(double value);
}
