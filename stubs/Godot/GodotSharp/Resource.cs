namespace Godot;

public partial class Resource : RefCounted
{
    public string ResourceName { get; set; }
    public string ResourcePath { get; set; }
    public Resource Duplicate(bool subresources = false) => default;
}
