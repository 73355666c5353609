using System.Collections.Generic;
using Godot;
using Elderfalls.Shared;

namespace JuegoMmo.Items;

/// <summary>Icono 2D de cada item, casero al instante: un retrato isométrico del mismo modelo
/// 3D que se lleva equipado, renderizado una sola vez y guardado en caché.
///
/// Es el paso previo a los iconos pintados: cuando exista un PNG para el id
/// (res://assets/fab/iconos/[id].png) se usa ese en vez del retrato.</summary>
[ScriptPath("res://scripts/items/ItemIcons.cs")]
public partial class ItemIcons : Node
{
	static readonly Dictionary<string, Texture2D> Cache = new();

	static readonly Queue<string> Pending = new();

	static readonly HashSet<string> Queued = new();

	const int Size = 96;

	public const string PaintedDir = "res://assets/fab/iconos/";

	static ItemIcons _instance;

	/// <summary>Salta cuando un icono que se había pedido ya está renderizado.</summary>
	public static event System.Action Updated;

	/// <summary>El icono de un item: el pintado si existe; si no, el retrato 3D (que se
	/// encola en el renderizador e invoca <see cref="Updated"/> al tenerlo).</summary>
	public static Texture2D Get(string id)
	{
		// Painted and rendered icons share this cache, so either is returned on later calls.
		if (Cache.TryGetValue(id, out var hit)) return hit;

		if (ResourceLoader.Exists(PaintedDir + id + ".png"))
			return Cache[id] = GD.Load<Texture2D>(PaintedDir + id + ".png");

		// Queued is never cleared, so each id is queued at most once; repeated calls during
		// rendering just return null.
		if (Queued.Add(id))
			Pending.Enqueue(id);
		return null;
	}

	/// <summary>Crea el renderizador una sola vez y lo deja vivo durante toda la partida.</summary>
	public static void Ensure(Node parent)
	{
		// A freed instance is replaced, so this can be called again after the old node is gone.
		if (_instance != null && GodotObject.IsInstanceValid(_instance)) return;
		_instance = new ItemIcons { Name = "ItemIcons" };
		parent.AddChild(_instance);
	}

	SubViewport _viewport;

	Node3D _stage;

	string _current;

	int _wait;

	public override void _Ready()
	{
		// Rendering stays disabled until an item is staged; each item sets it to Once for a single
		// frame.
		_viewport = new SubViewport
		{
			Size = new Vector2I(Size, Size),
			TransparentBg = true,
			OwnWorld3D = true,
			Msaa3D = Viewport.Msaa.Msaa4X,
			RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
		};
		AddChild(_viewport);

		var env = new Godot.Environment
		{
			BackgroundMode = Godot.Environment.BGMode.ClearColor,
			AmbientLightSource = Godot.Environment.AmbientSource.Color,
			AmbientLightColor = new Color(0.75f, 0.75f, 0.80f),
			AmbientLightEnergy = 0.9f,
			TonemapMode = Godot.Environment.ToneMapper.Filmic,
		};
		_viewport.AddChild(new WorldEnvironment { Environment = env });

		var sun = new DirectionalLight3D { LightEnergy = 1.6f };
		_viewport.AddChild(sun);
		sun.LookAtFromPosition(new Vector3(1, 2, 2), Vector3.Zero);

		var cam = new Camera3D { Projection = Camera3D.ProjectionType.Orthogonal, Size = 1.25f };
		_viewport.AddChild(cam);
		cam.LookAtFromPosition(new Vector3(0, 0.6f, 3), Vector3.Zero);

		_stage = new Node3D();
		_viewport.AddChild(_stage);
	}

	public override void _Process(double delta)
	{
		if (_current != null)
		{
			// With _wait set to 2, the image is read on the third _Process call after staging.
			if (_wait-- > 0) return; // un par de cuadros para que la escena se dibuje entera

			var img = _viewport.GetTexture().GetImage();
			Cache[_current] = ImageTexture.CreateFromImage(img);

			// QueueFree defers removal, and the next item is staged only on a later call, after
			// this one returns.
			foreach (Node c in _stage.GetChildren())
				c.QueueFree();

			_current = null;
			Updated?.Invoke();
			return;
		}

		if (Pending.Count == 0) return;

		var id = Pending.Dequeue();
		var def = Elderfalls.Shared.Items.Get(id);
		// An id with no definition is dropped, and because it stays in Queued, Get keeps returning
		// null for it.
		if (def == null) return;

		var mesh = ItemVisuals.Build(def);

		// Cada categoría se coloca como en el cuerpo: las armas de melé apoyadas en el hombro,
		// los escudos al frente y ligeramente inclinados.
		mesh.Rotation = def.Slot switch
		{
			Slot.OffHand => new Vector3(0, 0, -0.7853982f),
			Slot.Amulet => new Vector3(0, -0.4f, 0),
			_ => new Vector3(0.15f, -0.5f, 0),
		};

		// Bounds use mesh.Transform, so the rotation must be set before the fit is measured.
		var b = ItemVisuals.Bounds(mesh, mesh.Transform);
		// The largest side is scaled to 1 unit, e.g. a 2 × 0.5 × 0.3 box gives s = 0.5, inside the
		// camera's 1.25 orthographic size.
		var s = 1f / Mathf.Max(b.Size.X, Mathf.Max(b.Size.Y, b.Size.Z));

		// Shifting by the scaled centre puts the item at the origin the camera looks at.
		var holder = new Node3D { Scale = Vector3.One * s, Position = -b.GetCenter() * s };
		holder.AddChild(mesh);
		_stage.AddChild(holder);

		_current = id;
		_wait = 2;
		_viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
	}
}
