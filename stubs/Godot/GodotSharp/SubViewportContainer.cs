namespace Godot;

public partial class SubViewportContainer : Container
{
    private bool _stretch;
    private int _shrink = 1;

    public bool Stretch
    {
        get => _stretch;
        set { _stretch = value; FitViewports(); }
    }
    public int StretchShrink
    {
        get => _shrink;
        set { _shrink = System.Math.Max(1, value); FitViewports(); }
    }

    // ---- engine side: stretched sub-viewports take the container's size; input is passed on to them ----

    internal override void SizeChanged() => FitViewports();
    internal override void ChildOrderChanged()
    {
        foreach (var child in Children)
            if (child is SubViewport viewport) viewport.HandleInputLocally = false; // handled marks go to the viewport above
        FitViewports();
    }

    private void FitViewports()
    {
        if (!_stretch) return;
        foreach (var child in Children)
            if (child is SubViewport viewport) viewport.Size = Vec.V2I((int)(Size.X / _shrink), (int)(Size.Y / _shrink));
    }

    /// <summary>Keys and other non-mouse events go to the sub-viewports during _Input.</summary>
    internal override void EngineInput(InputEvent @event)
    {
        if (@event is InputEventMouse) return;
        foreach (var child in Children.ToArray())
            if (child is SubViewport viewport) viewport.PushInput(@event);
    }

    /// <summary>Mouse events over the container go to the sub-viewports, in their coordinates.</summary>
    internal override void EngineGuiInput(InputEvent @event)
    {
        if (@event is not InputEventMouse mouse) return;
        float shrink = _stretch ? _shrink : 1;
        foreach (var child in Children.ToArray())
        {
            if (child is not SubViewport viewport) continue;
            var local = (InputEventMouse)mouse.CloneObject();
            local.Position = Vec.V2(mouse.Position.X / shrink, mouse.Position.Y / shrink);
            viewport.PushInput(local);
        }
    }
}
