using System;
using System.Reflection;

namespace Godot;

/// <summary>A scene: each Instantiate gives a new node tree (a clone of the packed node, what a builder makes,
/// or, for art that isn't there, an empty Node3D).</summary>
public partial class PackedScene : Resource
{
    private Node _packed;

    /// <summary>Makes the scene's tree; the host sets it for the scenes it builds in code.</summary>
    internal Func<Node> Builder { get; set; }

    public T Instantiate<T>(PackedScene.GenEditState editState = PackedScene.GenEditState.Disabled) where T : class
    {
        Node node = _packed != null ? Clone(_packed, _packed)
            : Builder != null ? Builder()
            : new Node3D { Name = ResourcePath.GetFile().GetBaseName() is { Length: > 0 } name ? name : "Node3D" };
        return (T)(object)node;
    }

    /// <summary>Keeps the node to clone: it and the descendants it owns, as the engine packs them.</summary>
    public Error Pack(Node path)
    {
        if (path == null) return Errors.InvalidParameter;
        _packed = path;
        return Error.Ok;
    }

    internal Node PackedRoot => _packed;

    // A new node of the same class with the same engine and exported properties, and clones of the owned children.
    private static Node Clone(Node source, Node root, Node newRoot = null)
    {
        var copy = (Node)Activator.CreateInstance(source.GetType(), nonPublic: true);
        newRoot ??= copy;
        foreach (PropertyInfo property in source.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length > 0
                || property.Name == nameof(Node.Owner) || property.Name.StartsWith("Global")
                || property.DeclaringType?.Namespace != "Godot" && property.GetCustomAttribute<ExportAttribute>() == null) continue;
            try { property.SetValue(copy, property.GetValue(source)); }
            catch (TargetInvocationException) { }
        }
        foreach (FieldInfo field in source.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            if (field.GetCustomAttribute<ExportAttribute>() != null) field.SetValue(copy, field.GetValue(source));
        foreach (Node child in source.GetChildren())
            if (child.Owner == root)
            {
                Node childCopy = Clone(child, root, newRoot);
                copy.AddChild(childCopy);
                childCopy.Owner = newRoot;
            }
        return copy;
    }

    public enum GenEditState : long
    {
        Disabled = 0
    }
}
