namespace Godot;

public partial class ConfirmationDialog : AcceptDialog
{
    private readonly Button _cancel = new() { Text = "Cancel" };

    /// <summary>An accept dialog with a Cancel button after its OK button.</summary>
    public ConfirmationDialog()
    {
        ButtonRow.AddChild(_cancel);
        _cancel.Pressed += Cancel;
    }

    public string CancelButtonText { get => _cancel.Text; set => _cancel.Text = value; }
}
