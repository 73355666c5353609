namespace Godot;

public partial class AcceptDialog : Window
{
    private readonly Label _label = new();
    private readonly HBoxContainer _buttons = new();
    private readonly Button _ok = new() { Text = "OK" };

    /// <summary>A hidden dialog with its message label and, in a row of buttons, its OK button (internal children).</summary>
    public AcceptDialog()
    {
        WindowVisible = false;
        AddChild(_label, false, (InternalMode)1);
        AddChild(_buttons, false, (InternalMode)1);
        _buttons.AddChild(_ok);
        _ok.Pressed += Confirm;
    }

    public string DialogText { get => _label.Text; set => _label.Text = value; }
    public string OkButtonText { get => _ok.Text; set => _ok.Text = value; }
    public event System.Action Canceled;
    public event System.Action Confirmed;
    public void RegisterTextEnter(LineEdit lineEdit)
    {
        if (lineEdit != null) lineEdit.TextSubmitted += _ => Confirm();
    }

    // ---- engine side ----

    internal HBoxContainer ButtonRow => _buttons;

    internal void Confirm()
    {
        // Always hides on OK; the engine's DialogHideOnOk setting, on by default there, is missing
        // here.
        WindowVisible = false;
        Runtime.Guard(() => Confirmed?.Invoke());
    }

    internal void Cancel()
    {
        WindowVisible = false;
        Runtime.Guard(() => Canceled?.Invoke());
    }

    internal override void WindowInput(InputEvent @event)
    {
        if (@event is InputEventKey { Pressed: true, Keycode: Key.Escape }) { Cancel(); return; }
        PushInput(@event);
    }
}
