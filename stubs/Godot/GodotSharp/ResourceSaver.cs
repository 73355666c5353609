using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Godot;

public static partial class ResourceSaver
{
    /// <summary>Writes the resource in the plainest text form at the path, or at its ResourcePath when none is given; the
    /// folder must exist. A packed scene is written with its nodes and the resources they hold; any other resource, its class.</summary>
    public static Error Save(Resource resource, string path = "", ResourceSaver.SaverFlags flags = ResourceSaver.SaverFlags.None)
    {
        if (resource == null) return Errors.InvalidParameter;
        if (string.IsNullOrEmpty(path)) path = resource.ResourcePath;
        if (string.IsNullOrEmpty(path)) return Errors.InvalidParameter;
        string text = resource is PackedScene { PackedRoot: { } root } ? SceneText(root)
            : resource is PackedScene ? "[gd_scene format=3]\n\n[node name=\"Node3D\" type=\"Node3D\"]\n"
            : $"[gd_resource type=\"{resource.GetType().Name}\" format=3]\n\n[resource]\n";
        try { File.WriteAllText(ProjectSettings.GlobalizePath(path), text); }
        catch (IOException) { return Errors.CantOpen; }
        catch (System.UnauthorizedAccessException) { return Errors.CantOpen; }
        return Error.Ok;
    }

    // The root and the nodes it owns, each with the engine properties that differ from a new node of its class; the
    // resources they hold as ext_resource (those with a path) or sub_resource sections, each written once.
    private static string SceneText(Node root)
    {
        var resources = new StringBuilder();
        var nodes = new StringBuilder();
        var ids = new Dictionary<Resource, string>();
        void Write(Node node, string parent)
        {
            nodes.Append($"\n[node name=\"{node.Name}\" type=\"{Runtime.ClassName(node.GetType())}\"");
            nodes.Append(parent == null ? "]\n" : $" parent=\"{parent}\"]\n");
            Properties(node, nodes, resources, ids);
            string path = parent == null ? "." : parent == "." ? node.Name : parent + "/" + node.Name;
            foreach (Node child in node.GetChildren())
                if (child.Owner == root) Write(child, path);
        }
        Write(root, null);
        return $"[gd_scene format=3]\n{resources}{nodes}";
    }

    // "name = value" lines of the engine's own properties that differ from a new object's of the same class.
    private static void Properties(GodotObject target, StringBuilder text, StringBuilder resources, Dictionary<Resource, string> ids)
    {
        object blank;
        try { blank = Activator.CreateInstance(target.GetType(), nonPublic: true); }
        catch (MissingMethodException) { return; }
        foreach (PropertyInfo property in target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length > 0 || property.DeclaringType?.Namespace != "Godot"
                || property.Name is nameof(Node.Name) or nameof(Node.Owner) or nameof(Resource.ResourcePath) || property.Name.StartsWith("Global")) continue;
            object value, initial;
            try { (value, initial) = (property.GetValue(target), property.GetValue(blank)); }
            catch (TargetInvocationException) { continue; }
            if (Equals(value, initial)) continue;
            string written = value switch
            {
                Resource resource => Reference(resource, resources, ids),
                string s => $"\"{s}\"",
                bool b => b ? "true" : "false",
                Enum e => Convert.ToInt64(e).ToString(CultureInfo.InvariantCulture),
                IFormattable f when value.GetType().IsPrimitive => f.ToString(null, CultureInfo.InvariantCulture),
                ValueType => value.ToString(),
                _ => null,
            };
            if (written != null) text.Append(Runtime.SnakeCase(property.Name)).Append(" = ").Append(written).Append('\n');
        }
        (blank as GodotObject)?.Free();
    }

    private static string Reference(Resource resource, StringBuilder resources, Dictionary<Resource, string> ids)
    {
        bool external = resource.ResourcePath.Length > 0 && !resource.ResourcePath.Contains("::");
        if (!ids.TryGetValue(resource, out string id))
        {
            ids[resource] = id = (ids.Count + 1).ToString(CultureInfo.InvariantCulture);
            var section = new StringBuilder();
            if (external) section.Append($"\n[ext_resource type=\"{Runtime.ClassName(resource.GetType())}\" path=\"{resource.ResourcePath}\" id=\"{id}\"]\n");
            else
            {
                section.Append($"\n[sub_resource type=\"{Runtime.ClassName(resource.GetType())}\" id=\"{id}\"]\n");
                Properties(resource, section, resources, ids); // its own resources come first
            }
            resources.Append(section);
        }
        return external ? $"ExtResource(\"{id}\")" : $"SubResource(\"{id}\")";
    }

    [System.Flags]
    public enum SaverFlags : long
    {
        None = 0
    }
}
