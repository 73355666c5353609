/*
 * Builds an unstarted GPU particle emitter that looks like a small flame. The size argument scales
 * its spread, speed, quad size, particle count and brightness, and the caller must set Emitting to
 * show it.
 */
using Godot;

namespace JuegoMmo;

public static class Flame
{
    /// <summary>
    /// Radius and quad size grow linearly with size and speed with its square root: size 4 gives
    /// radius 0.14, quad 0.68 and speed 0.5 to 1.0.
    /// </summary>
    public static GpuParticles3D Make(float size = 1f)
    {
        var g = new Gradient();
        // Over each particle's life the color runs from pale orange, through orange at 0.35, to a
        // fully transparent red.
        g.SetColor(0, new Color(1.00f, 0.72f, 0.38f, 0.9f));
        g.SetColor(1, new Color(0.90f, 0.15f, 0.02f, 0.0f));
        g.AddPoint(0.35f, new Color(1.00f, 0.50f, 0.12f, 0.8f));
        var sizeCurve = new Curve();
        // Particles shrink from full scale to 15% by the end of their life.
        sizeCurve.AddPoint(new Vector2(0, 1), 0, 0, Curve.TangentMode.Free, Curve.TangentMode.Free);
        sizeCurve.AddPoint(new Vector2(1, 0.15f), 0, 0, Curve.TangentMode.Free, Curve.TangentMode.Free);

        var mat = new ParticleProcessMaterial
        {
            Direction = Vector3.Up,
            Spread = 10,
            InitialVelocityMin = 0.25f * Mathf.Sqrt(size),
            InitialVelocityMax = 0.50f * Mathf.Sqrt(size),
            Gravity = new Vector3(0, 0.5f, 0),
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.035f * size,
            ScaleMin = 0.7f,
            ScaleMax = 1.1f,
            ColorRamp = new GradientTexture1D { Gradient = g },
            ScaleCurve = new CurveTexture { Curve = sizeCurve },
        };

        // Soft round billboard; additive blend makes the stack read as flame.
        var fade = new Gradient();
        fade.SetColor(0, Colors.White);
        fade.SetColor(1, new Color(1, 1, 1, 0));
        var dot = new GradientTexture2D
        {
            Gradient = fade,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(0.5f, 0f),
            Width = 64, Height = 64,
        };
        var material = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            VertexColorUseAsAlbedo = true,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            AlbedoTexture = dot,
            // Wide fire disperses sooner, so size alone doesn't read as bigger.
            AlbedoColor = new Color(1, 1, 1, size > 1.5f ? 0.38f : 1.0f),
        };

        // Emitting is off, so nothing shows until the caller starts it; with world-space particles
        // a moving emitter leaves a trail behind it.
        return new GpuParticles3D
        {
            Amount = size > 1.5f ? 40 : 26,
            Lifetime = 0.5,
            Emitting = false,
            LocalCoords = false,
            ProcessMaterial = mat,
            DrawPass1 = new QuadMesh { Size = Vector2.One * 0.17f * size, Material = material },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
    }
}
