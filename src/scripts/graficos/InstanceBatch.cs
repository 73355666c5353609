/*
 * Collects placement transforms per model path, then Build adds one MultiMeshInstance3D per mesh
 * part under the parent. Shadows are set once per model from its ModelLibrary height and largest
 * vertical scale. Build does not clear the batch, so calling it again adds duplicate nodes.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace JuegoMmo;

/// <summary>Agrupa transforms por modelo para instanciarlos con MultiMesh.</summary>
public sealed class InstanceBatch
{
    private const float MinShadowHeight = 0.3f;
    private readonly Dictionary<string, List<Transform3D>> _byModel = new();
    public IEnumerable<string> Paths => _byModel.Keys;

    public void Add(string path, Transform3D placement)
    {
        if (!_byModel.TryGetValue(path, out var placements)) _byModel[path] = placements = new List<Transform3D>();
        placements.Add(placement);
    }

    /// <summary>Un MultiMeshInstance3D por parte de cada modelo; la sombra se decide una vez por
    /// modelo según su altura a la escala máxima.</summary>
    public void Build(Node3D parent)
    {
        foreach (var (path, placements) in _byModel)
        {
            float height = ModelLibrary.Height(path);
            // Basis Y length is the vertical scale; a list is never empty here because Add creates
            // each one with an entry.
            float maxScale = placements.Max(t => t.Basis.Y.Length());
            // Example: height 0.2 at scale 1.2 gives 0.24, below 0.3, so shadows are off.
            var shadow = height * maxScale < MinShadowHeight ? GeometryInstance3D.ShadowCastingSetting.Off : GeometryInstance3D.ShadowCastingSetting.On;

            foreach (var part in ModelLibrary.Parts(path))
                AddPart(parent, part, placements, shadow);
        }
    }

    private static void AddPart(Node3D parent, ModelLibrary.Part part, List<Transform3D> placements, GeometryInstance3D.ShadowCastingSetting shadow)
    {
        var mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = part.Mesh, InstanceCount = placements.Count };
        // The part's local transform applies first, keeping the model centered and grounded before
        // its placement.
        for (int i = 0; i < placements.Count; i++) mm.SetInstanceTransform(i, placements[i] * part.Local);
        parent.AddChild(new MultiMeshInstance3D { Multimesh = mm, CastShadow = shadow }, false, Node.InternalMode.Disabled);
    }
}
