namespace Godot;

public partial class TabBar : Control
{
    public bool ClipTabs { get; set; }
    public int CurrentTab { get; set; }
    public int TabCount { get; set; }
    public event TabBar.TabChangedEventHandler TabChanged;
    public void AddTab(string title = "", Texture2D icon = null) { }
    public void SetTabTitle(int tabIdx, string title) { }

    public delegate void TabChangedEventHandler(long tab);
}
