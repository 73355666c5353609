using System;

namespace Godot;

// Stored by rows as the engine does; X, Y and Z are the columns.
public struct Basis : IEquatable<Basis>
{
    internal Vector3 Row0;
    internal Vector3 Row1;
    internal Vector3 Row2;

    internal Basis(Vector3 column0, Vector3 column1, Vector3 column2)
    {
        Row0 = new Vector3(column0.X, column1.X, column2.X);
        Row1 = new Vector3(column0.Y, column1.Y, column2.Y);
        Row2 = new Vector3(column0.Z, column1.Z, column2.Z);
    }

    internal Basis(float xx, float yx, float zx, float xy, float yy, float zy, float xz, float yz, float zz)
    {
        Row0 = new Vector3(xx, yx, zx);
        Row1 = new Vector3(xy, yy, zy);
        Row2 = new Vector3(xz, yz, zz);
    }

    public Basis(Quaternion quaternion)
    {
        float s = 2.0f / quaternion.LengthSquared;
        float xs = quaternion.X * s, ys = quaternion.Y * s, zs = quaternion.Z * s;
        float wx = quaternion.W * xs, wy = quaternion.W * ys, wz = quaternion.W * zs;
        float xx = quaternion.X * xs, xy = quaternion.X * ys, xz = quaternion.X * zs;
        float yy = quaternion.Y * ys, yz = quaternion.Y * zs, zz = quaternion.Z * zs;
        Row0 = new Vector3(1.0f - (yy + zz), xy - wz, xz + wy);
        Row1 = new Vector3(xy + wz, 1.0f - (xx + zz), yz - wx);
        Row2 = new Vector3(xz - wy, yz + wx, 1.0f - (xx + yy));
    }

    public Basis(Vector3 axis, float angle)
    {
        float cosine = MathF.Cos(angle), sine = MathF.Sin(angle), t = 1.0f - cosine;
        Row0 = new Vector3(axis.X * axis.X + cosine * (1.0f - axis.X * axis.X), 0, 0);
        Row1 = new Vector3(0, axis.Y * axis.Y + cosine * (1.0f - axis.Y * axis.Y), 0);
        Row2 = new Vector3(0, 0, axis.Z * axis.Z + cosine * (1.0f - axis.Z * axis.Z));
        float xyzt = axis.X * axis.Y * t, zyxs = axis.Z * sine;
        Row0.Y = xyzt - zyxs; Row1.X = xyzt + zyxs;
        xyzt = axis.X * axis.Z * t; zyxs = axis.Y * sine;
        Row0.Z = xyzt + zyxs; Row2.X = xyzt - zyxs;
        xyzt = axis.Y * axis.Z * t; zyxs = axis.X * sine;
        Row1.Z = xyzt - zyxs; Row2.Y = xyzt + zyxs;
    }

    public static Basis Identity => new(1, 0, 0, 0, 1, 0, 0, 0, 1);

    /// <summary>
    /// Internal in this stub; in Godot the X column is public, like Y and Z.
    /// </summary>
    internal Vector3 X
    {
        readonly get => new(Row0.X, Row1.X, Row2.X);
        set { Row0.X = value.X; Row1.X = value.Y; Row2.X = value.Z; }
    }

    public Vector3 Y
    {
        readonly get => new(Row0.Y, Row1.Y, Row2.Y);
        set { Row0.Y = value.X; Row1.Y = value.Y; Row2.Y = value.Z; }
    }

    public Vector3 Z
    {
        readonly get => new(Row0.Z, Row1.Z, Row2.Z);
        set { Row0.Z = value.X; Row1.Z = value.Y; Row2.Z = value.Z; }
    }

    internal readonly Vector3 Column(int index) => index switch { 0 => X, 1 => Y, 2 => Z, _ => throw new ArgumentOutOfRangeException(nameof(index)) };

    internal readonly float Determinant()
        => Row0.X * (Row1.Y * Row2.Z - Row2.Y * Row1.Z)
         - Row1.X * (Row0.Y * Row2.Z - Row2.Y * Row0.Z)
         + Row2.X * (Row0.Y * Row1.Z - Row1.Y * Row0.Z);

    public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz)
    {
        float c = MathF.Cos(euler.X), s = MathF.Sin(euler.X);
        var xmat = new Basis(new Vector3(1, 0, 0), new Vector3(0, c, s), new Vector3(0, -s, c));
        c = MathF.Cos(euler.Y); s = MathF.Sin(euler.Y);
        var ymat = new Basis(new Vector3(c, 0, -s), new Vector3(0, 1, 0), new Vector3(s, 0, c));
        c = MathF.Cos(euler.Z); s = MathF.Sin(euler.Z);
        var zmat = new Basis(new Vector3(c, s, 0), new Vector3(-s, c, 0), new Vector3(0, 0, 1));
        return (long)order switch
        {
            0 => xmat * ymat * zmat, // XYZ
            1 => xmat * zmat * ymat, // XZY
            2 => ymat * xmat * zmat, // YXZ
            3 => ymat * zmat * xmat, // YZX
            4 => zmat * xmat * ymat, // ZXY
            5 => zmat * ymat * xmat, // ZYX
            _ => throw new ArgumentOutOfRangeException(nameof(order)),
        };
    }

    public static Basis FromScale(Vector3 scale) => new(scale.X, 0, 0, 0, scale.Y, 0, 0, 0, scale.Z);

    public readonly Quaternion GetRotationQuaternion()
    {
        Basis b = Orthonormalized();
        if (b.Determinant() < 0) b = b.Scaled(-Vector3.One);
        return b.GetQuaternion();
    }

    internal readonly Quaternion GetQuaternion()
    {
        float trace = Row0.X + Row1.Y + Row2.Z;
        if (trace > 0.0f)
        {
            float s = MathF.Sqrt(trace + 1.0f) * 2f, inv = 1f / s;
            return new Quaternion((Row2.Y - Row1.Z) * inv, (Row0.Z - Row2.X) * inv, (Row1.X - Row0.Y) * inv, s * 0.25f);
        }
        if (Row0.X > Row1.Y && Row0.X > Row2.Z)
        {
            float s = MathF.Sqrt(Row0.X - Row1.Y - Row2.Z + 1.0f) * 2f, inv = 1f / s;
            return new Quaternion(s * 0.25f, (Row0.Y + Row1.X) * inv, (Row0.Z + Row2.X) * inv, (Row2.Y - Row1.Z) * inv);
        }
        if (Row1.Y > Row2.Z)
        {
            float s = MathF.Sqrt(-Row0.X + Row1.Y - Row2.Z + 1.0f) * 2f, inv = 1f / s;
            return new Quaternion((Row0.Y + Row1.X) * inv, s * 0.25f, (Row1.Z + Row2.Y) * inv, (Row0.Z - Row2.X) * inv);
        }
        {
            float s = MathF.Sqrt(-Row0.X - Row1.Y + Row2.Z + 1.0f) * 2f, inv = 1f / s;
            return new Quaternion((Row0.Z + Row2.X) * inv, (Row1.Z + Row2.Y) * inv, s * 0.25f, (Row1.X - Row0.Y) * inv);
        }
    }

    public readonly Basis Inverse()
    {
        float cofac00 = Row1.Y * Row2.Z - Row1.Z * Row2.Y;
        float cofac10 = Row1.Z * Row2.X - Row1.X * Row2.Z;
        float cofac20 = Row1.X * Row2.Y - Row1.Y * Row2.X;
        float det = Row0.X * cofac00 + Row0.Y * cofac10 + Row0.Z * cofac20;
        if (det == 0) throw new InvalidOperationException("Matrix determinant is zero and cannot be inverted.");
        float detInv = 1.0f / det;
        float cofac01 = Row0.Z * Row2.Y - Row0.Y * Row2.Z;
        float cofac02 = Row0.Y * Row1.Z - Row0.Z * Row1.Y;
        float cofac11 = Row0.X * Row2.Z - Row0.Z * Row2.X;
        float cofac12 = Row0.Z * Row1.X - Row0.X * Row1.Z;
        float cofac21 = Row0.Y * Row2.X - Row0.X * Row2.Y;
        float cofac22 = Row0.X * Row1.Y - Row0.Y * Row1.X;
        return new Basis(
            cofac00 * detInv, cofac01 * detInv, cofac02 * detInv,
            cofac10 * detInv, cofac11 * detInv, cofac12 * detInv,
            cofac20 * detInv, cofac21 * detInv, cofac22 * detInv);
    }

    public static Basis LookingAt(Vector3 target, Vector3 up) => LookingAt(target, up, false);

    public static Basis LookingAt(Vector3 target, Vector3? up = default, bool useModelFront = false)
    {
        Vector3 upv = up ?? Vector3.Up;
        if (target.IsZeroApprox()) throw new ArgumentException("The vector can't be zero.", nameof(target));
        if (upv.IsZeroApprox()) throw new ArgumentException("The vector can't be zero.", nameof(up));
        Vector3 column2 = target.Normalized();
        if (!useModelFront) column2 = -column2;
        Vector3 column0 = upv.Cross(column2);
        if (column0.IsZeroApprox()) throw new ArgumentException("The target vector and up vector can't be parallel to each other.");
        column0 = column0.Normalized();
        Vector3 column1 = column2.Cross(column0);
        return new Basis(column0, column1, column2);
    }

    public readonly Basis Orthonormalized()
    {
        Vector3 column0 = X.Normalized();
        Vector3 column1 = (Y - column0 * column0.Dot(Y)).Normalized();
        Vector3 column2 = (Z - column0 * column0.Dot(Z) - column1 * column1.Dot(Z)).Normalized();
        return new Basis(column0, column1, column2);
    }

    public readonly Basis Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;

    public readonly Basis Scaled(Vector3 scale)
    {
        Basis b = this;
        b.Row0 *= scale.X;
        b.Row1 *= scale.Y;
        b.Row2 *= scale.Z;
        return b;
    }

    public static Basis operator *(Basis left, Basis right)
    {
        Vector3 c0 = right.X, c1 = right.Y, c2 = right.Z;
        return new Basis(
            left.Row0.Dot(c0), left.Row0.Dot(c1), left.Row0.Dot(c2),
            left.Row1.Dot(c0), left.Row1.Dot(c1), left.Row1.Dot(c2),
            left.Row2.Dot(c0), left.Row2.Dot(c1), left.Row2.Dot(c2));
    }

    public static Vector3 operator *(Basis basis, Vector3 vector)
        => new(basis.Row0.Dot(vector), basis.Row1.Dot(vector), basis.Row2.Dot(vector));

    public static bool operator ==(Basis left, Basis right) => left.Equals(right);
    public static bool operator !=(Basis left, Basis right) => !left.Equals(right);
    public readonly bool Equals(Basis other) => Row0 == other.Row0 && Row1 == other.Row1 && Row2 == other.Row2;
    public override readonly bool Equals(object obj) => obj is Basis other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Row0, Row1, Row2);

    public override readonly string ToString() => $"[X: {X}, Y: {Y}, Z: {Z}]";
}
