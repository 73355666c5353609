using System.Collections.Generic;

namespace Godot;

public partial class TabBar : Control
{
    private readonly List<string> _titles = new();
    private int _current = -1;

    /// <summary>Tab bars take the focus by default.</summary>
    public TabBar() => FocusMode = FocusAll;

    public bool ClipTabs { get; set; } = true;
    /// <summary>The selected tab (-1 without tabs); changing it raises TabChanged.</summary>
    public int CurrentTab
    {
        get => _current;
        set
        {
            if (value < 0 || value >= _titles.Count) { Runtime.PrintError($"Index {value} is out of bounds (tab count {_titles.Count})."); return; }
            if (value == _current) return;
            _current = value;
            Runtime.Guard(() => TabChanged?.Invoke(value));
        }
    }
    public int TabCount
    {
        get => _titles.Count;
        set
        {
            while (_titles.Count > value) _titles.RemoveAt(_titles.Count - 1);
            while (_titles.Count < value) _titles.Add("");
            _current = _titles.Count == 0 ? -1 : System.Math.Clamp(_current, 0, _titles.Count - 1);
        }
    }
    public event TabBar.TabChangedEventHandler TabChanged;
    /// <summary>
    /// The icon is ignored here, where Godot shows it on the tab.
    /// </summary>
    public void AddTab(string title = "", Texture2D icon = null)
    {
        _titles.Add(title ?? "");
        if (_current < 0) _current = 0;
        UpdateMinimum();
    }
    public void SetTabTitle(int tabIdx, string title)
    {
        // A bad index is skipped silently here, where Godot reports an error.
        if (tabIdx >= 0 && tabIdx < _titles.Count) _titles[tabIdx] = title ?? "";
        UpdateMinimum();
    }

    public delegate void TabChangedEventHandler(long tab);

    // ---- engine side: its tabs' titles in a row, 8 px of padding on each side of each ----

    internal override Vector2 OwnMinimumSize()
    {
        float width = 0;
        foreach (var title in _titles) width += TextSize(title).X + 16;
        return Vec.V2(ClipTabs ? 0 : width, LineHeight + 8);
    }

    // ---- for the host ----

    internal IReadOnlyList<string> Titles => _titles;
}
