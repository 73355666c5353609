/*
 * Stores the local transform and composes global ones through Node3D parents, working out rotation
 * and scale only when they are asked for. Unlike Godot, GlobalTransform, GlobalPosition and LookAt
 * also work on a node outside the scene tree, where Godot reports an error and gives an identity
 * transform or does nothing.
 */
using System;

namespace Godot;

public partial class Node3D : Node
{
    // As the engine keeps it: the local transform, with its rotation (Euler YXZ) and scale decomposed when asked.
    private Transform3D _local = Transform3D.Identity;
    private Vector3 _rotation, _scale = Vec.V3(1, 1, 1);
    private bool _decomposed = true;
    private bool _visible = true;

    public Basis GlobalBasis
    {
        get => GlobalTransform.Basis;
        set => GlobalTransform = new Transform3D(value, GlobalTransform.Origin);
    }
    public Vector3 GlobalPosition
    {
        get => GlobalTransform.Origin;
        set
        {
            var global = GlobalTransform;
            global.Origin = value;
            GlobalTransform = global;
        }
    }
    /// <summary>The transform in the world: through the parent when the parent is a Node3D (another node starts the world anew).</summary>
    public Transform3D GlobalTransform
    {
        get => GetParent() is Node3D parent ? parent.GlobalTransform * _local : _local;
        set => Transform = GetParent() is Node3D parent ? AffineInverse(parent.GlobalTransform) * value : value;
    }
    public Vector3 Position
    {
        get => _local.Origin;
        set => _local.Origin = value;
    }
    public Vector3 Rotation
    {
        get { Decompose(); return _rotation; }
        set
        {
            Decompose();
            _rotation = value;
            Compose();
        }
    }
    public Vector3 RotationDegrees
    {
        get { var r = Rotation; return Vec.V3(Deg(r.X), Deg(r.Y), Deg(r.Z)); }
        set => Rotation = Vec.V3(Rad(value.X), Rad(value.Y), Rad(value.Z));
    }
    public Vector3 Scale
    {
        get { Decompose(); return _scale; }
        set
        {
            Decompose();
            _scale = value;
            Compose();
        }
    }
    public Transform3D Transform
    {
        get => _local;
        set
        {
            _local = value;
            _decomposed = false;
        }
    }
    /// <summary>
    /// Setting Visible only stores the flag, while Godot also emits visibility_changed when it
    /// changes.
    /// </summary>
    public bool Visible { get => _visible; set => _visible = value; }
    /// <summary>Visible, and so are the Node3D parents above it.</summary>
    public bool IsVisibleInTree()
    {
        for (Node3D n = this; n != null; n = n.GetParent() as Node3D)
            if (!n._visible) return false;
        return true;
    }
    public void LookAt(Vector3 target, Vector3? up = default, bool useModelFront = false)
    {
        var origin = GlobalPosition;
        var scale = Scale;
        var direction = Vec.V3(target.X - origin.X, target.Y - origin.Y, target.Z - origin.Z);
        GlobalTransform = new Transform3D(Basis.LookingAt(direction, up ?? Vec.V3(0, 1, 0), useModelFront), origin);
        Scale = scale;
    }
    public void LookAt(Vector3 target, Vector3? up) => LookAt(target, up, false);
    public void LookAtFromPosition(Vector3 position, Vector3 target, Vector3? up = default, bool useModelFront = false)
    {
        GlobalPosition = position;
        LookAt(target, up, useModelFront);
    }
    /// <summary>Rotates about the parent's Y axis.</summary>
    public void RotateY(float angle)
    {
        Decompose();
        _local.Basis = _local.Basis.Rotated(Vec.V3(0, 1, 0), angle);
        _decomposed = false;
    }

    // ---- engine side ----

    private void Compose() => _local.Basis = Basis.FromEuler(_rotation) * Basis.FromScale(_scale);

    /// <summary>Scale (with the sign of the determinant) and Euler YXZ angles from the basis, as the engine computes them.</summary>
    private void Decompose()
    {
        if (_decomposed) return;
        _decomposed = true;
        var b = _local.Basis;
        Vector3 x = b * Vec.V3(1, 0, 0), y = b * Vec.V3(0, 1, 0), z = b * Vec.V3(0, 0, 1);
        float det = x.X * (y.Y * z.Z - z.Y * y.Z) - y.X * (x.Y * z.Z - z.Y * x.Z) + z.X * (x.Y * y.Z - y.Y * x.Z);
        float sign = det < 0 ? -1 : 1;
        float sx = sign * Length(x), sy = sign * Length(y), sz = sign * Length(z);
        _scale = Vec.V3(sx, sy, sz);
        if (sx == 0 || sy == 0 || sz == 0) return; // a degenerate basis keeps the last rotation
        // rows[i][j] of the rotation: row i of column j
        float m00 = x.X / sx, m10 = x.Y / sx, m20 = x.Z / sx;
        float m01 = y.X / sy, m11 = y.Y / sy;
        float m02 = z.X / sz, m12 = z.Y / sz, m22 = z.Z / sz;
        const float epsilon = 1e-6f;
        if (m12 < 1 - epsilon)
        {
            if (m12 > -(1 - epsilon))
            {
                if (m10 == 0 && m01 == 0 && m02 == 0 && m20 == 0 && m00 == 1)
                    _rotation = Vec.V3(MathF.Atan2(-m12, m11), 0, 0);
                else
                    _rotation = Vec.V3(MathF.Asin(-m12), MathF.Atan2(m02, m22), MathF.Atan2(m10, m11));
            }
            else _rotation = Vec.V3(MathF.PI * 0.5f, MathF.Atan2(m01, m00), 0);
        }
        else _rotation = Vec.V3(-MathF.PI * 0.5f, -MathF.Atan2(m01, m00), 0);
    }

    internal static Transform3D AffineInverse(Transform3D t)
    {
        var inverse = t.Basis.Inverse();
        var o = inverse * t.Origin;
        return new Transform3D(inverse, Vec.V3(-o.X, -o.Y, -o.Z));
    }

    private static float Length(Vector3 v) => MathF.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
    private static float Deg(float rad) => rad * (180f / MathF.PI);
    private static float Rad(float deg) => deg * (MathF.PI / 180f);
}
