using Godot;

namespace JuegoMmo;

// Sentado con IK simplificado en cascada.
//
// Si el modelo no tiene Skeleton3D (cápsula de emergencia), Attach devuelve null y no se
// añade ningún modificador.
//
// La influencia se acerca a Target. Cada pierna se dobla en cadena: el muslo gira hacia
// delante, la pantorrilla sigue según haya suelo o no, y la cadera baja.
public partial class SitPose : SkeletonModifier3D
{
    public float Target;
    public bool OnGround;

    int _hips;
    int _lUp;
    int _lLeg;
    int _lFoot;
    int _lToe;
    int _rUp;
    int _rLeg;
    int _rFoot;

    public static SitPose Attach(Node3D model)
    {
        var sk = model.FindChildren("*", "Skeleton3D") is { Count: > 0 } found
                 ? (Skeleton3D)found[0] : null;
        if (sk == null) return null;
        // Rigs may name bones with "mixamorig:" or "mixamorig_", so both prefixes are tried.
        int Bone(string name) { int i = sk.FindBone("mixamorig:" + name); return i >= 0 ? i : sk.FindBone("mixamorig_" + name); }
        var m = new SitPose
        {
            _hips = Bone("Hips"), _lUp = Bone("LeftUpLeg"), _lLeg = Bone("LeftLeg"), _lFoot = Bone("LeftFoot"), _lToe = Bone("LeftToeBase"),
            _rUp = Bone("RightUpLeg"), _rLeg = Bone("RightLeg"), _rFoot = Bone("RightFoot"),
            Influence = 0f
        };
        // All eight bones are required. The node was never added to the tree, so it is freed here.
        if (m._hips < 0 || m._lUp < 0 || m._lLeg < 0 || m._lFoot < 0 || m._lToe < 0 || m._rUp < 0 || m._rLeg < 0 || m._rFoot < 0)
        { m.Free(); return null; }
        sk.AddChild(m);
        return m;
    }

    public override void _ProcessModificationWithDelta(double delta)
    {
        // Blends at 3 per second, so going from 0 to 1 takes about 0.33 s.
        Influence = Mathf.MoveToward(Influence, Target, (float)delta * 3.0f);
        if (Influence <= 0f) return;
        var skel = GetSkeleton(); if (skel == null) return;
        // dirección horizontal hacia la punta del pie izquierdo
        var forward = skel.GetBoneGlobalPose(_lToe).Origin - skel.GetBoneGlobalPose(_lFoot).Origin;
        forward.Y = 0f;
        // If the toe sits directly above or below the foot, Vector3.Back is used as the forward
        // direction.
        forward = forward.LengthSquared() > 1e-8f ? forward.Normalized() : Vector3.Back;
        // Lengths are measured before Bend changes the pose.
        float upLen = skel.GetBoneGlobalPose(_lUp).Origin.DistanceTo(skel.GetBoneGlobalPose(_lLeg).Origin);
        float legLen = skel.GetBoneGlobalPose(_lLeg).Origin.DistanceTo(skel.GetBoneGlobalPose(_lFoot).Origin);
        Bend(skel, _lUp, _lLeg, _lFoot, forward, OnGround);
        // Both legs use the left foot's forward so they stay parallel.
        Bend(skel, _rUp, _rLeg, _rFoot, forward, OnGround);
        // la cadera baja lo que se acorta la cuerda al doblarse (suelo: talón apoyado en el suelo)
        float drop = OnGround ? (upLen + legLen) * 0.95f : upLen * 0.92f;
        skel.SetBonePosePosition(_hips, skel.GetBonePosePosition(_hips) + Vector3.Down * drop);
    }

    // Dobla una cadena cadera-rodilla-tobillo: gira muslo y pantorrilla hacia su destino.
    static void Bend(Skeleton3D s, int up, int knee, int foot, Vector3 forward, bool ground)
    {
        // muslo: hacia delante, un poco hacia abajo
        var hip = s.GetBoneGlobalPose(up).Origin;
        var dir = (s.GetBoneGlobalPose(knee).Origin - hip).Normalized();
        Rotate(s, up, new Quaternion(dir, (forward + Vector3.Down * 0.08f).Normalized()));
        // pantorrilla: con suelo sigue hacia delante; si no, cuelga hacia abajo
        var kn = s.GetBoneGlobalPose(knee).Origin;
        var dir2 = (s.GetBoneGlobalPose(foot).Origin - kn).Normalized();
        var goal2 = ground ? (forward + Vector3.Down * 0.05f).Normalized()
                           : (Vector3.Down + forward * 0.12f).Normalized();
        Rotate(s, knee, new Quaternion(dir2, goal2));
    }

    // Aplica el giro a la orientación global actual del hueso y la pasa a local respecto
    // a la del padre.
    static void Rotate(Skeleton3D s, int bone, Quaternion turn)
    {
        // Orthonormalized strips scale so only rotation is composed.
        var rest = s.GetBoneGlobalPose(bone).Basis.Orthonormalized();
        int parent = s.GetBoneParent(bone);
        var pr = parent >= 0 ? s.GetBoneGlobalPose(parent).Basis.Orthonormalized() : Basis.Identity;
        // New global rotation expressed in the parent's space: parent⁻¹ × (turn × current).
        s.SetBonePoseRotation(bone, (pr.Inverse() * (new Basis(turn) * rest)).GetRotationQuaternion());
    }
}
