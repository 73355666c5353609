namespace Godot;

public partial struct Variant
{
    public object? Obj { get; }
    public string AsString() => default;
    public Vector3[] AsVector3Array() => default;
    public override string ToString() => base.ToString();
    public static explicit operator GodotObject(Variant from) => default;
    public static explicit operator int(Variant from) => default;
    public static explicit operator int[](Variant from) => default;
    public static explicit operator string(Variant from) => default;
    public static explicit operator Vector3[](Variant from) => default;
    public static implicit operator Variant(bool from) => default;
    public static implicit operator Variant(Color from) => default;
    public static implicit operator Variant(Color[] from) => default;
    public static implicit operator Variant(double from) => default;
    public static implicit operator Variant(float from) => default;
    public static implicit operator Variant(float[] from) => default;
    public static implicit operator Variant(GodotObject from) => default;
    public static implicit operator Variant(string from) => default;
    public static implicit operator Variant(Vector2 from) => default;
    public static implicit operator Variant(Vector3 from) => default;
    public static implicit operator Variant(Vector3[] from) => default;

    public enum Type : long
    {
        Bool = 1,
        Int = 2,
        Object = 24
    }
}
