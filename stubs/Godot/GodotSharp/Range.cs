namespace Godot;

public partial class Range : Control
{
    /// <summary>
    /// Step starts at 0.01 here, while Godot's Range defaults to a step of 1.
    /// </summary>
    private double _min, _max = 100, _step = 0.01, _value;

    public double MaxValue
    {
        get => _max;
        set
        {
            if (_max == value) return;
            _max = value;
            _min = System.Math.Min(_min, _max);
            Value = _value;
        }
    }
    public double MinValue
    {
        get => _min;
        set
        {
            if (_min == value) return;
            _min = value;
            _max = System.Math.Max(_max, _min);
            Value = _value;
        }
    }
    public double Step
    {
        get => _step;
        set
        {
            if (_step == value) return;
            _step = value;
            Value = _value;
        }
    }
    /// <summary>The value, snapped to the step and kept between the minimum and maximum; a change raises ValueChanged.</summary>
    public double Value
    {
        get => _value;
        set
        {
            if (!SetValueQuietly(value)) return;
            double v = _value;
            Runtime.Guard(() => ValueChanged?.Invoke(v));
        }
    }
    public event Range.ValueChangedEventHandler ValueChanged;
    public void SetValueNoSignal(double value) => SetValueQuietly(value);

    public delegate void ValueChangedEventHandler(double value);

    private bool SetValueQuietly(double value)
    {
        if (_step > 0) value = System.Math.Round((value - _min) / _step) * _step + _min;
        value = System.Math.Max(_min, System.Math.Min(value, _max));
        if (value == _value) return false;
        _value = value;
        ValueSet();
        return true;
    }

    /// <summary>Called when the value changes (a spin box shows it).</summary>
    internal virtual void ValueSet() { }
}
