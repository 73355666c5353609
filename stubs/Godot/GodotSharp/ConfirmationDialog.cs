namespace Godot;

public partial class ConfirmationDialog : AcceptDialog
{
    public string CancelButtonText { get; set; }
}
