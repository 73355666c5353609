/*
 * Only stores Environment, unlike Godot, which applies it to the world.
 */
namespace Godot;

public partial class WorldEnvironment : Node
{
    public Environment Environment { get; set; }
}
