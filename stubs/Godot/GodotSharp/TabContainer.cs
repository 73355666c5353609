using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class TabContainer : Container
{
    private readonly Dictionary<Control, string> _titles = new();
    private int _current = -1;

    /// <summary>The shown tab: its child control is visible, the other tabs are hidden; changing it raises TabChanged.</summary>
    public int CurrentTab
    {
        get => _current;
        set
        {
            var tabs = Tabs;
            if (value < 0 || value >= tabs.Count) { Runtime.PrintError($"Index {value} is out of bounds (tab count {tabs.Count})."); return; }
            if (value == _current) return;
            _current = value;
            ShowCurrent();
            Runtime.Guard(() => TabChanged?.Invoke(value));
        }
    }
    public event TabContainer.TabChangedEventHandler TabChanged;
    public void SetTabTitle(int tabIdx, string title)
    {
        var tabs = Tabs;
        if (tabIdx >= 0 && tabIdx < tabs.Count) _titles[tabs[tabIdx]] = title ?? "";
    }

    public delegate void TabChangedEventHandler(long tab);

    // ---- engine side ----

    /// <summary>The tabs: the child controls; a tab's title is its node name unless set.</summary>
    internal List<Control> Tabs => GetChildren().OfType<Control>().ToList();

    internal string TabTitle(int idx) => Tabs is var tabs && idx >= 0 && idx < tabs.Count
        ? _titles.GetValueOrDefault(tabs[idx], tabs[idx].Name) : "";

    internal override void ChildOrderChanged()
    {
        int count = Tabs.Count;
        _current = count == 0 ? -1 : System.Math.Clamp(_current < 0 ? 0 : _current, 0, count - 1);
        ShowCurrent();
        UpdateMinimum();
    }

    /// <summary>The shown tab fills the container below the tab row (one line high).</summary>
    internal override Vector2 OwnMinimumSize() => Vec.V2(LargestChild().X, LargestChild().Y + LineHeight + 8);

    internal override void PlaceChildren()
    {
        var size = Size;
        foreach (var child in Sorted) FitChild(child, Vec.V2(0, LineHeight + 8), Vec.V2(size.X, size.Y - LineHeight - 8));
    }

    private void ShowCurrent()
    {
        var tabs = Tabs;
        for (int i = 0; i < tabs.Count; i++) tabs[i].Visible = i == _current;
    }
}
