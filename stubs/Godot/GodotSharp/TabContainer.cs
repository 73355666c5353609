namespace Godot;

public partial class TabContainer : Container
{
    public int CurrentTab { get; set; }
    public event TabContainer.TabChangedEventHandler TabChanged;
    public void SetTabTitle(int tabIdx, string title) { }

    public delegate void TabChangedEventHandler(long tab);
}
