using System.Globalization;
using System.Linq;

namespace Godot;

public partial struct Variant
{
    private Variant(object value) => Obj = Normalize(value);

    public object? Obj { get; }

    public string AsString() => Stringify(Obj);
    public Vector3[] AsVector3Array() => Obj as Vector3[] ?? [];
    public override string ToString() => AsString();
    public override bool Equals(object obj) => obj is Variant other && Equals(Obj, other.Obj);
    public override int GetHashCode() => Obj?.GetHashCode() ?? 0;

    public static explicit operator GodotObject(Variant from) => from.Obj as GodotObject;
    public static explicit operator int(Variant from) => from.Obj switch
    {
        long l => (int)l,
        double d => (int)d,
        bool b => b ? 1 : 0,
        string s => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : 0,
        _ => 0,
    };
    public static explicit operator int[](Variant from) => from.Obj as int[] ?? [];
    public static explicit operator string(Variant from) => from.AsString();
    public static explicit operator Vector3[](Variant from) => from.AsVector3Array();
    public static implicit operator Variant(bool from) => new(from);
    public static implicit operator Variant(Color from) => new(from);
    public static implicit operator Variant(Color[] from) => new(from);
    public static implicit operator Variant(double from) => new(from);
    /// <summary>
    /// With no int or long operator here, an int or long converts through this float operator:
    /// Variant v = 5 holds the double 5.0 and prints "5.0", and 16777217 becomes 16777216, where
    /// Godot keeps an Int.
    /// </summary>
    public static implicit operator Variant(float from) => new(from);
    public static implicit operator Variant(float[] from) => new(from);
    public static implicit operator Variant(GodotObject from) => new(from);
    public static implicit operator Variant(string from) => new(from);
    public static implicit operator Variant(Vector2 from) => new(from);
    public static implicit operator Variant(Vector3 from) => new(from);
    public static implicit operator Variant(Vector3[] from) => new(from);

    /// <summary>
    /// Godot's Variant.Type names every engine type; this stub names three, and TypeOf gives the
    /// others only as numbers.
    /// </summary>
    public enum Type : long
    {
        Bool = 1,
        Int = 2,
        Object = 24
    }

    /// <summary>A variant holding any value (integers as long, reals as double, enums as their number).</summary>
    internal static Variant FromObject(object value) => value is Variant v ? v : new Variant(value);

    /// <summary>The engine type of the held value.</summary>
    internal Type VariantType => TypeOf(Obj?.GetType());

    private static object Normalize(object value) => value switch
    {
        System.Enum e => System.Convert.ToInt64(e, CultureInfo.InvariantCulture),
        int or short or sbyte or byte or ushort or uint or ulong => System.Convert.ToInt64(value, CultureInfo.InvariantCulture),
        float f => (double)f,
        _ => value,
    };

    /// <summary>The engine type a C# type is stored as (Nil for none).</summary>
    internal static Type TypeOf(System.Type type)
    {
        if (type == null) return 0;
        if (type.IsEnum || type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)
            || type == typeof(sbyte) || type == typeof(ushort) || type == typeof(uint) || type == typeof(ulong)) return Type.Int;
        if (type == typeof(bool)) return Type.Bool;
        if (typeof(GodotObject).IsAssignableFrom(type)) return Type.Object;
        return (Type)(type.Name switch
        {
            "Double" or "Single" => 3, "String" => 4, "Vector2" => 5, "Vector2I" => 6, "Rect2" => 7, "Rect2I" => 8,
            "Vector3" => 9, "Vector3I" => 10, "Transform2D" => 11, "Plane" => 14, "Quaternion" => 15, "Aabb" => 16,
            "Basis" => 17, "Transform3D" => 18, "Color" => 20, "StringName" => 21, "NodePath" => 22, "Rid" => 23,
            "Callable" => 25, "Dictionary" => 27, "Array" or "Array`1" => 28, "Byte[]" => 29, "Int32[]" => 30,
            "Int64[]" => 31, "Single[]" => 32, "Double[]" => 33, "String[]" => 34, "Vector2[]" => 35,
            "Vector3[]" => 36, "Color[]" => 37, _ => 24,
        });
    }

    private static string Stringify(object value) => value switch
    {
        null => "<null>",
        string s => s,
        bool b => b ? "true" : "false",
        long l => l.ToString(CultureInfo.InvariantCulture),
        double d => double.IsFinite(d) && d == System.Math.Floor(d) && System.Math.Abs(d) < 1e15
            ? d.ToString("0.0", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture),
        GodotObject o => GodotObject.IsInstanceValid(o) ? $"<{o.GetClass()}#{o.GetInstanceId()}>" : "<Freed Object>",
        System.Collections.IEnumerable list => "[" + string.Join(", ", list.Cast<object>().Select(Stringify)) + "]",
        _ => value.ToString(),
    };
}
