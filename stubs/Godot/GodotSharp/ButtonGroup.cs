namespace Godot;

public partial class ButtonGroup : Resource
{
    /// <summary>The buttons of the group: pressing one of them unpresses the others.</summary>
    internal System.Collections.Generic.List<BaseButton> Buttons { get; } = new();
}
