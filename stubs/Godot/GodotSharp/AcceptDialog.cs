namespace Godot;

public partial class AcceptDialog : Window
{
    public string DialogText { get; set; }
    public string OkButtonText { get; set; }
    public event System.Action Canceled;
    public event System.Action Confirmed;
    public void RegisterTextEnter(LineEdit lineEdit) { }
}
