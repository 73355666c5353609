using System;
using System.Reflection;

namespace Godot;

public partial class Resource : RefCounted
{
    public string ResourceName { get; set; } = "";
    public string ResourcePath { get; set; } = "";

    /// <summary>A new resource of the same class with the same values (arrays copied; sub-resources duplicated too
    /// when <paramref name="subresources"/>); its ResourcePath is empty, as the engine leaves it.</summary>
    public Resource Duplicate(bool subresources = false)
    {
        Resource copy;
        try { copy = (Resource)Activator.CreateInstance(GetType(), nonPublic: true); }
        catch (MissingMethodException) { return (Resource)MemberwiseClone(); }
        for (Type type = GetType(); type != typeof(RefCounted); type = type.BaseType)
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (typeof(Delegate).IsAssignableFrom(field.FieldType)) continue; // connections stay with the original
                object value = field.GetValue(this);
                if (value is Array array) value = array.Clone();
                else if (subresources && value is Resource sub) value = sub.Duplicate(true);
                field.SetValue(copy, value);
            }
        copy.ResourcePath = "";
        copy.AfterDuplicate();
        return copy;
    }

    /// <summary>Classes holding collections copy them here, so the duplicate doesn't share them.</summary>
    internal virtual void AfterDuplicate() { }
}
