using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using Godot.Collections;

namespace JuegoMmo.Dev;

/// <summary>
/// Recoge los materiales que realmente usan las escenas del mundo (y sus materiales
/// de paso: next_pass, material overlay, mallas de particulas) y los guarda en una
/// escena .tscn, para que Godot pueda precompilar sus pipelines al cargarla.
/// </summary>
public sealed class MaterialCollector
{
	/// <summary>
	/// The number of distinct pipeline fingerprints collected, which is not the number of material
	/// instances seen.
	/// </summary>
	public int Count => _byKey.Count;

	public void Collect(Node root)
	{
		// Prepend adds the root itself, because FindChildren returns only descendants. With owned:
		// false, nodes inside instanced sub-scenes are visited as well.
		foreach (Node node in root.FindChildren("*", recursive: true, owned: false).Prepend(root))
		{
			// 1) Materiales que el nodo aplica por encima de su malla.
			if (node is GeometryInstance3D geo)
			{
				Add(geo.MaterialOverride);
				Add(geo.MaterialOverlay);
			}

			// 2) Los que lleva la propia malla: pipelines distintos que Godot construiria
			// en el primer dibujo si no se precalientan.
			switch (node)
			{
				case MeshInstance3D mi when mi.Mesh is { } mesh:
					// A null override on a surface is dropped by Add, so only surfaces that
					// replace the mesh material add anything.
					for (int s = 0; s < mesh.GetSurfaceCount(); s++) Add(mi.GetSurfaceOverrideMaterial(s));
					AddMesh(mesh);
					break;
				case MultiMeshInstance3D mmi when mmi.Multimesh is { Mesh: { } mesh }:
					AddMesh(mesh);
					break;
				case GpuParticles3D p:
					// Un pase por cada malla que dibuja.
					Add(p.ProcessMaterial);
					// Only the first DrawPasses meshes are read, and empty pass slots are skipped.
					for (int i = 0; i < p.DrawPasses; i++) if (p.GetDrawPassMesh(i) is { } dm) AddMesh(dm);
					break;
				case CpuParticles3D p when p.Mesh is { } mesh:
					AddMesh(mesh);
					break;
				case CanvasItem c:
					Add(c.Material);
					break;
			}

			// 3) Variante transparente de los materiales opacos de las cubiertas y casas
			// (TileRoof y House), que pueden pasar a Alpha Blend durante el juego.
			if (node is TileRoof or House)
			{
				// Only MaterialOverride of the descendants is checked here. Surface materials of
				// the meshes get no alpha variant.
				foreach (var opaque in Materials(node).OfType<BaseMaterial3D>()
							 .Where(m => m.Transparency == BaseMaterial3D.TransparencyEnum.Disabled).ToList())
				{
					// Clon fresco: no tocar nunca el MaterialOverride que usa la escena.
					var alpha = (BaseMaterial3D)opaque.Duplicate();
					// Transparency is an int property, so this clone gets a different Key than the
					// opaque original and is stored as its own entry.
					alpha.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
					Add(alpha);
				}
			}
		}
	}

	private IEnumerable<Material> Materials(Node node)
		=> node.FindChildren("*", "GeometryInstance3D", recursive: true, owned: false)
			.Cast<GeometryInstance3D>()
			.Select(g => g.MaterialOverride)
			.Where(m => m != null);

	private void AddMesh(Mesh mesh)
	{
		for (int i = 0; i < mesh.GetSurfaceCount(); i++) Add(mesh.SurfaceGetMaterial(i));
	}

	private void Add(Material? material)
	{
		// Duplicate keys return before following NextPass. A next_pass chain that loops back to a
		// material already seen therefore ends here.
		if (material == null || !_byKey.TryAdd(Key(material), material)) return;
		Add(material.NextPass);
	}

	/// <summary>
	/// Huella del pipeline: dos materiales que producen el mismo pipeline comparten clave.
	/// Los ShaderMaterial se resumen por la ruta del shader (o el MD5 de su codigo si no
	/// tiene ruta propia) y no por sus parametros uniform. El resto, por su clase, sus
	/// propiedades booleanas y enteras y si cada textura esta puesta o no.
	/// </summary>
	private static string Key(Material m)
	{
		if (m is ShaderMaterial sm)
		{
			Shader? shader = sm.Shader;
			// Shaders whose path contains "::" are embedded sub-resources, so they are keyed by
			// their code instead. Every ShaderMaterial without a shader shares the single key
			// "S:".
			return "S:" + (shader == null ? ""
				: (shader.ResourcePath.Length > 0 && !shader.ResourcePath.Contains("::") ? shader.ResourcePath : shader.Code.Md5Text()));
		}
		var b = new StringBuilder(m.GetClass()).Append(':');
		foreach (Dictionary p in m.GetPropertyList())
		{
			string name = (string)p["name"];
			// These properties are left out of the key, so materials that differ only in them
			// collapse into one entry.
			if (name is "next_pass" or "render_priority" or "resource_local_to_scene" or "script") continue;
			// Float, colour and vector values never reach the key. Two materials that differ only
			// in those values share one entry.
			if ((int)p["type"] is (int)Variant.Type.Bool or (int)Variant.Type.Int)
				b.Append(name).Append('=').Append(m.Get(name).ToString()).Append(';');
			else if ((int)p["type"] == (int)Variant.Type.Object) // texturas: solo si se usa o no
				b.Append(name).Append(m.Get(name).Obj != null ? "+;" : "-;");
		}
		return b.ToString();
	}

	/// <summary>
	/// Escribe la escena de precompilacion. Una tarjeta por cada material: los de
	/// particulas van como ProcessMaterial de un GpuParticles3D, los de lienzo en un
	/// ColorRect y el resto como MaterialOverride de un quad.
	/// Devuelve la ruta escrita o "(error N)".
	/// </summary>
	public string Save(string path)
	{
		var root = new Node { Name = "MaterialesPrecompilados" };
		var quad = new QuadMesh();
		int index = 0;
		foreach (Material material in _byKey.Values)
		{
			Material clean = Clean(material);
			Node card = clean switch
			{
				ParticleProcessMaterial => new GpuParticles3D { ProcessMaterial = clean, DrawPass1 = quad, Emitting = false },
				ShaderMaterial { Shader: { } s } when s.GetMode() == Shader.Mode.Particles
					=> new GpuParticles3D { ProcessMaterial = clean, DrawPass1 = quad, Emitting = false },
				ShaderMaterial { Shader: { } s } when s.GetMode() == Shader.Mode.CanvasItem
					=> new ColorRect { Material = clean },
				CanvasItemMaterial => new ColorRect { Material = clean },
				_ => new MeshInstance3D { Mesh = quad, MaterialOverride = clean }
			};
			card.Name = $"M{index++}";
			root.AddChild(card);
			// Pack only stores nodes whose Owner is the packed root. Without this line the cards
			// would be missing from the file.
			card.Owner = root;
		}
		DirAccess.MakeDirRecursiveAbsolute(path.GetBaseDir());
		var scene = new PackedScene();
		scene.Pack(root);
		Error error = ResourceSaver.Save(scene, path);
		// Freeing the root also frees every card. This runs whether or not the save succeeded.
		root.Free();
		return error == Error.Ok ? path : $"(error {error})";
	}

	/// <summary>
	/// Prepara un material para guardarlo en la escena .tscn:
	/// - ShaderMaterial: uno NUEVO solo con la referencia al shader, sin uniforms.
	/// - Demas materiales: una copia sin next_pass, con las texturas que no tienen ruta
	///   propia (incrustadas o sub-recursos) cambiadas por una textura vacia compartida.
	/// </summary>
	private static Material Clean(Material m)
	{
		// The new material carries only the shader reference, so uniform values from the scene are
		// not written.
		if (m is ShaderMaterial sm) return new ShaderMaterial { Shader = sm.Shader };
		var clean = (Material)m.Duplicate();
		// next_pass materials were collected as entries of their own by Add, so each card keeps a
		// single pass.
		clean.NextPass = null;

		foreach (Dictionary p in clean.GetPropertyList())
			if ((int)p["type"] == (int)Variant.Type.Object
				&& clean.Get((string)p["name"]).Obj is Texture2D t
				&& (t.ResourcePath.Length == 0 || t.ResourcePath.Contains("::")))
				clean.Set((string)p["name"], _placeholder ??= ImageTexture.CreateFromImage(Image.CreateEmpty(1, 1, false, Image.Format.Rgba8)));
		return clean;
	}

	private static Texture2D? _placeholder;

	// Clave = huella -> una muestra del material.
	private readonly System.Collections.Generic.Dictionary<string, Material> _byKey = new();
}
