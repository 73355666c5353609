/*
 * Represents a grid-based creature in the 3D world. It keeps a logical tile and floor, claims and
 * frees tiles in World, and tweens each step between tiles. It runs local combat in which damage
 * is rolled at the swing, landed 0.25 s later, and reduced by a throttled defense roll plus armor.
 * It loads its model scene, can reskin it, borrows missing clips from a donor scene, and uses
 * procedural tweens when attack, hit or death clips are absent. The Net* methods replay server
 * results without computing them. World must be set (Spawn does this) before any teleport or step,
 * because both call into it.
 */
using System;
using System.Collections.Generic;
using Godot;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;
using JuegoMmo.Net;

namespace JuegoMmo;

public partial class Creature : Node3D
{
	protected static readonly Random Rng = new();
	/// <summary>
	/// Filled by _EnterTree and emptied by _ExitTree, so it holds only creatures currently in the
	/// scene tree.
	/// </summary>
	public static readonly HashSet<Creature> All = new();
	public static event Action<Creature, string> Spoke;
	[Export] public string ModelPath = "";
	[Export] public float ModelScale = 0.8f;
	[Export] public float StepDuration = 0.3f;
	/// <summary>
	/// Zero or below makes StepSeconds use the fixed StepDuration. Positive values go through
	/// Movement.StepSeconds with the ground type and a diagonal flag.
	/// </summary>
	public int Speed;
	public bool Pushable = true;
	public string Blood = "red";
	[Export] public string DisplayName = "";
	[Export] public int MaxHealth = 100;
	[Export] public int AttackValue = 10;
	[Export] public int SkillValue = 20;
	[Export] public int ArmorValue = 2;
	[Export] public int DefenseValue = 5;
	[Export] public double AttackInterval = 2.0;
	/// <summary>
	/// Time in Now seconds of the last defense roll. Starting at -10 lets the first hit roll
	/// defense at once.
	/// </summary>
	private double _lastDefense = -10.0;
	protected virtual int RollAttack() => Combat.MeleeDamage(SkillValue, AttackValue, FightMode.Defensive, Rng);
	protected virtual int RollDefense() => Combat.DefenseRoll(SkillValue, DefenseValue, FightMode.Defensive, Rng);
	protected virtual int Armor => ArmorValue;
	/// <summary>
	/// Defense is rolled at most once every 2 seconds, then armor is rolled while damage is still
	/// positive, and the result is clamped at zero. Example: 12 damage, a defense roll of 5 and an
	/// armor roll of 3 leave 4. A second hit one second later skips the defense roll.
	/// </summary>
	protected int Mitigate(int damage)
	{
		if (damage > 0 && Now - _lastDefense >= 2.0)
		{
			_lastDefense = Now;
			damage -= RollDefense();
		}
		if (damage > 0) damage -= Combat.ArmorRoll(Armor, Rng);
		return Mathf.Max(0, damage);
	}

	[Export] public string AnimIdle = "Idle";
	[Export] public string AnimWalk = "Walking_A";
	[Export] public string AnimAttack = "1H_Melee_Attack_Chop";
	[Export] public string AnimHit = "Hit_A";
	[Export] public string AnimDeath = "Death_A";
	[Export] public float ModelYaw;
	/// <summary>
	/// Set only by UseQuadrupedAnimations. It makes PlayAnimation drive the single detected walk
	/// clip and makes PlayOneShot always use procedural poses.
	/// </summary>
	public bool Quadruped { get; private set; }
	private string _walkClip;
	/// <summary>
	/// While true and alive, _Process bobs the model around height 0.6, and PlayOneShot always uses
	/// procedural poses.
	/// </summary>
	public bool Hover { get; set; }

	public bool Crawl { get; set; }
	/// <summary>
	/// Call this before the model is built, because BuildModel looks for the walk clip only when
	/// Quadruped is already true.
	/// </summary>
	public void UseQuadrupedAnimations()
	{
		Quadruped = true;
		AnimIdle = "idle"; AnimWalk = "walk";
		AnimAttack = "attack"; AnimHit = "hit"; AnimDeath = "death";
	}
	public void UseTripoAnimations()
	{
		AnimIdle = "idle"; AnimWalk = "walk";
		AnimAttack = "slash"; AnimHit = "hit_to_body_01"; AnimDeath = "defeat_02";
	}
	/// <summary>
	/// Clip names are built from a Fly or Ground infix. For example, flying gives Walk_Fly_Forward
	/// and Combat_Fly_Attack.
	/// </summary>
	public void UseDragonAnimations(bool flying)
	{
		var a = flying ? "Fly" : "Ground";
		AnimIdle = flying ? "Fly_Idle" : "Idle_Ground";
		AnimWalk = "Walk_" + a + "_Forward";
		AnimAttack = "Combat_" + a + "_Attack";
		AnimHit = "Combat_" + a + "_Hit";
		AnimDeath = flying ? "Fly_Death" : "Death_Ground";
	}
	public string SkinTexture;
	/// <summary>
	/// Keyed by albedo path and shared by all creatures, so each skin material is built once.
	/// </summary>
	private static readonly Dictionary<string, StandardMaterial3D> Skins = new();
	public static event Action<Creature, int> Damaged;
	public Creature LastAttacker { get; private set; }
	public static event Action<Creature, int> Healed;
	public static event Action<Creature, Creature> Died;
	public World World { get; set; }
	public Vector2I Tile { get; private set; }
	public double TalkingUntil;
	public Direction Facing { get; private set; } = Direction.South;
	[Export] public float HeadHeight = 1.6f;
	public bool IsMoving { get; private set; }
	public bool LocalCombat { get; set; } = true;
	public bool IsDead { get; private set; }
	public int Health { get; set; }
	public Creature Target { get; set; }
	public virtual bool IsHostile => false;
	public int Floor { get; private set; }
	protected virtual bool UsesStairs => false;
	protected virtual string[] HiddenParts => Array.Empty<string>();
	private Node3D _model;
	private AnimationPlayer _anim;
	/// <summary>
	/// Donor libraries keyed by donor scene path, so each donor scene is instantiated only once per
	/// run.
	/// </summary>
	private static readonly Dictionary<string, AnimationLibrary> Donors = new();
	private float _targetYaw;
	/// <summary>
	/// Counts down by delta each frame. A local attack may fire once it reaches zero or below.
	/// </summary>
	private double _attackTimer;
	/// <summary>
	/// Until this Now time, PlayAnimation ignores unforced requests so a one-shot or procedural
	/// pose can finish. double.MaxValue holds the death pose indefinitely.
	/// </summary>
	private double _busyUntil;
	public string AnimationDonor;
	/// <summary>
	/// True only during the magic TakeDamage overload's inner call, so the virtual TakeDamage skips
	/// Mitigate.
	/// </summary>
	private bool _magicHit;
	public bool Wobbly;
	/// <summary>
	/// At most one server move is held while a step tween runs. It is replayed from the step's
	/// Finished handler.
	/// </summary>
	private (Vector2I Tile, Direction Dir, int Floor)? _netQueued;
	/// <summary>
	/// Set by TryStep when the target tile has stairs. It is consumed by TakeStairs when the step
	/// ends.
	/// </summary>
	private Direction? _stairsDir;
	private Tween _stepTween;
	private Tween _procedural;
	public float CurrentStepSeconds { get; private set; } = 0.3f;

	public void Spawn(World world, Vector2I tile, int floor = 0)
	{
		World = world;
		Floor = floor;
		// Floor is set first, and Teleport's occupancy check releases the current tile only if
		// this creature holds it. This keeps the default tile from being freed for someone else on
		// first spawn.
		Teleport(tile, floor);
	}

	public void Teleport(Vector2I tile) => Teleport(tile, Floor);

	/// <summary>
	/// Teleport moves the logical tile and occupancy at once. The node is put back at its old
	/// position and tweened to the new one over 0.16 s, so only the visual lags.
	/// </summary>
	public void Dash(Vector2I tile)
	{
		var from = Position;
		Teleport(tile, Floor);
		var to = Position;
		Position = from;
		CreateTween().TweenProperty(this, "position", to, 0.16)
			.SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
	}

	public virtual void Teleport(Vector2I tile, int floor)
	{
		// A running step is stopped here, and IsMoving and any pending stairs are cleared directly
		// rather than being left to the step's Finished handler.
		if (_stepTween != null && _stepTween.IsValid() && _stepTween.IsRunning())
		{
			_stepTween.Kill();
			IsMoving = false;
			_stairsDir = null;
		}
		// Release happens only when this creature still holds its old tile, so a tile another
		// creature took is left alone.
		if (World.IsOccupiedBy(Tile, Floor, this)) World.Release(Tile, Floor);
		Tile = tile;
		Floor = floor;
		Position = GameConfig.TileToWorld(tile);
		World.Occupy(tile, floor, this);
	}

	public override void _EnterTree() => All.Add(this);
	public override void _ExitTree() => All.Remove(this);

	/// <summary>
	/// Box test: both axis distances must be within radius, and floor is not compared. For example,
	/// tile (10,10) is near (32,0) with radius 22, since the distances are 22 and 10.
	/// </summary>
	public bool Near(Vector2I tile, int radius = 22)
		=> Mathf.Abs(Tile.X - tile.X) <= radius && Mathf.Abs(Tile.Y - tile.Y) <= radius;

	public override void _Ready()
	{
		AddToGroup("creatures");
		// Health starts at MaxHealth here, so MaxHealth must be set before the node enters the
		// tree.
		Health = MaxHealth;
		BuildModel();
	}

	public event Action ModelChanged;

	// Cambia el modelo. Reconstruye el cuerpo si ya existe y notifica a los listeners (ModelChanged).
	public void ChangeModel(string path, float scale, float headHeight)
	{
		// Matching path and scale return before HeadHeight is stored, so a headHeight-only change
		// has no effect.
		if (path == ModelPath && Mathf.IsEqualApprox(scale, ModelScale)) return; // no-op si ya coincide
		ModelPath = path;
		ModelScale = scale;
		HeadHeight = headHeight;
		// Before _Ready, only the fields are stored; _Ready's BuildModel then picks them up.
		if (!IsNodeReady()) return; // guardado a la espera del _Ready
		if (_model != null && GodotObject.IsInstanceValid(_model))
		{
			RemoveChild(_model);
			_model.QueueFree();
		}
		// These caches belong to the old model: the attached sit pose, the failed-attach flag and
		// the walk clip name.
		_sit = null; _noSitPose = false; _walkClip = null;
		var look = _outfit;
		// Resetting _outfit to -1 keeps ApplyOutfit's same-look guard from skipping the repaint on
		// the new model.
		_outfit = -1;
		BuildModel();
		if (look >= 0) ApplyOutfit(look);
		ModelChanged?.Invoke();
	}

	// Recorre todos los MeshInstance del modelo y les aplica la skin como material de override.
	private static void ApplySkin(Node node, string albedo)
	{
		if (!Skins.TryGetValue(albedo, out var mat))
		{
			// Material de skin con texturas asociadas del mismo set (N/E opcionales).
			var dir = albedo.GetBaseDir();
			// For an albedo at a/Set/x.png, dir is a/Set and set is Set, so the optional maps are
			// a/Set/T_Set_N.png and a/Set/T_Set_E.png.
			var set = dir.GetFile();
			mat = new StandardMaterial3D { AlbedoTexture = GD.Load<Texture2D>(albedo), Roughness = 0.8f, CullMode = BaseMaterial3D.CullModeEnum.Disabled };
			if (ResourceLoader.Exists($"{dir}/T_{set}_N.png")) { mat.NormalEnabled = true; mat.NormalTexture = GD.Load<Texture2D>($"{dir}/T_{set}_N.png"); }
			if (ResourceLoader.Exists($"{dir}/T_{set}_E.png")) { mat.EmissionEnabled = true; mat.EmissionTexture = GD.Load<Texture2D>($"{dir}/T_{set}_E.png"); }
			Skins[albedo] = mat;
		}
		// The override goes on every MeshInstance3D in the subtree, reached by recursion over
		// children.
		if (node is MeshInstance3D mesh) mesh.MaterialOverride = mat;
		foreach (Node child in node.GetChildren())
			ApplySkin(child, albedo);
	}

	private void BuildModel()
	{
		// ModelPath must name a PackedScene whose root is a Node3D.
		_model = GD.Load<PackedScene>(ModelPath).Instantiate<Node3D>();
		_model.Scale = Vector3.One * ModelScale;
		AddChild(_model);
		if (SkinTexture != null) ApplySkin(_model, SkinTexture);
		foreach (var part in HiddenParts)
			if (_model.FindChild(part, true, false) is Node3D part3d) part3d.Visible = false;
		_anim = _model.FindChild("AnimationPlayer", true, false) as AnimationPlayer;
		// Criatura con esqueleto pero sin reproductor: se crea uno vacío para que
		// BorrowAnimations tenga dónde poner los clips del donor.
		if (_anim == null && AnimationDonor != null && _model.FindChild("Skeleton3D", true, false) != null)
		{
			_anim = new AnimationPlayer { Name = "AnimationPlayer" };
			_anim.AddAnimationLibrary("", new AnimationLibrary());
			_model.AddChild(_anim);
		}
		BorrowAnimations();
		// The quadruped walk clip is the last listed clip whose name contains "walk",
		// case-insensitive, because later matches overwrite earlier ones. It is made to loop.
		if (Quadruped && _anim != null)
		{
			foreach (var name in _anim.GetAnimationList())
				if (name.ToString().Contains("walk", StringComparison.OrdinalIgnoreCase))
					_walkClip = name;
			if (_walkClip != null) _anim.GetAnimation(_walkClip).LoopMode = Animation.LoopModeEnum.Linear;
		}
		// If the configured death clip is missing, the first clip starting with "defeat" replaces
		// AnimDeath.
		if (_anim != null && !_anim.HasAnimation(AnimDeath))
			foreach (var name in _anim.GetAnimationList())
				if (name.ToString().StartsWith("defeat")) { AnimDeath = name; break; }
		// Only idle and walk are looped here; PlayOneShot turns looping off on one-shot clips.
		foreach (var clip in new[] { AnimIdle, AnimWalk })
			if (_anim?.HasAnimation(clip) == true)
				_anim.GetAnimation(clip).LoopMode = Animation.LoopModeEnum.Linear;
		PlayAnimation(AnimIdle);
	}

	// Cuelga un ítem de un BoneAttachment3D del hueso indicado, dentro de un holder que
	// lo orienta con `facing` respecto al modelo. Devuelve false si el esqueleto o el
	// hueso no existen.
	public bool AttachToBone(string bone, Node3D item, Basis facing)
	{
		if (_model == null) return false;
		var skeletons = _model.FindChildren("*", "Skeleton3D", true, false);
		if (skeletons == null || skeletons.Count == 0) return false;
		var skeleton = (Skeleton3D)skeletons[0];
		// A name such as a:b is retried as a_b before giving up.
		if (skeleton.FindBone(bone) < 0) bone = bone.Replace(':', '_');
		if (skeleton.FindBone(bone) < 0) return false;
		var attachment = new BoneAttachment3D { BoneName = bone, Name = $"Equipo_{item.Name}" };
		skeleton.AddChild(attachment);
		var holder = new Node3D();
		attachment.AddChild(holder);
		holder.AddChild(item);
		item.Visible = false;
		// El ítem queda oculto hasta que el esqueleto tiene pose; entonces se orienta y se muestra.
		GetTree().CreateTimer(0.2, processAlways: true, processInPhysics: false, ignoreTimeScale: false).Timeout += () =>
		{
			if (!GodotObject.IsInstanceValid(holder) || !GodotObject.IsInstanceValid(_model)) return;
			var rig = _model.GlobalBasis.Orthonormalized();
			holder.GlobalTransform = new Transform3D(rig * facing, attachment.GlobalPosition);
			item.Visible = true;
		};
		return true;
	}

	public override void _Process(double delta)
	{
		// Only creatures on the viewed floor show, and dead ones remain visible for 1.6 s after
		// _diedAt.
		bool show = Floor == World.ViewFloor && (!IsDead || Now - _diedAt <= 1.6);
		if (Visible != show) Visible = show;
		if (Hover && !IsDead)
		{
			// Adding instance id modulo 100 offsets the phase, so creatures do not bob in unison.
			// The bob is 0.6 plus or minus 0.12.
			float phase = (float)Time.GetTicksMsec() / 1000f + (float)(GetInstanceId() % 100);
			var mp = _model.Position; mp.Y = 0.6f + Mathf.Sin(phase * 2.2f) * 0.12f; _model.Position = mp;
		}
		UpdateSeat();
		float idleSway = 0f;
		if (Crawl && !IsDead)
		{
			// Gusano: columpio horizontal del cuerpo mientras avanza.
			float phase = (float)Time.GetTicksMsec() / 1000f + (float)(GetInstanceId() % 100);
			// Moving uses full amplitude at 10 rad/s, idle uses a quarter at 2.5. Sway reaches 0.2
			// rad, and the stretch wave of 0.08 lengthens X while shrinking Y by 0.7 and Z by 0.3
			// of it.
			float amp = IsMoving ? 1f : 0.25f;
			float speed = IsMoving ? 10f : 2.5f;
			idleSway = Mathf.Sin(phase * speed) * 0.2f * amp;
			// Ondulación: alargar/encoger el cuerpo a poca amplitud.
			float wave = Mathf.Sin(phase * speed * 2f) * 0.08f * amp;
			_model.Scale = new Vector3(1f + wave, 1f - wave * 0.7f, 1f - wave * 0.3f) * ModelScale;
		}
		var rot = _model.Rotation;
		// Yaw eases toward facing plus ModelYaw plus sway at rate delta times 15. Changes under
		// 0.0005 rad are not written.
		var yaw = Mathf.LerpAngle(rot.Y, _targetYaw + Mathf.DegToRad(ModelYaw) + idleSway, (float)delta * 15f);
		if (Mathf.Abs(Mathf.AngleDifference(rot.Y, yaw)) > 0.0005f)
			_model.Rotation = new Vector3(rot.X, yaw, rot.Z);
		// Dead creatures still get visibility and yaw updates above, but do not fight.
		if (IsDead) return;
		_attackTimer -= delta;
		// A target that was freed, died or changed floor is dropped before any swing.
		if (Target != null && (!GodotObject.IsInstanceValid(Target) || Target.IsDead || Target.Floor != Floor))
			Target = null;
		// Damage is rolled at swing time, and the closure applies it only if both attacker and
		// victim are still alive 0.25 s later.
		if (LocalCombat && Target != null && _attackTimer <= 0 && CanHit(Target))
		{
			_attackTimer = AttackInterval;
			FaceTowards(Target.Tile);
			PlayOneShot(AttackClip(!IsAdjacent(Target)));
			int dmg = RollAttack();
			var victim = Target;
			bool magic = MagicAttack;
			// El proyectil sale al instante; el daño llega 0,25 s después.
			if (ProjectileKind is { Length: > 0 } && !IsAdjacent(victim))
				Projectile.Spawn(GetParent(), Position, victim.Position, ProjectileKind);
			GetTree().CreateTimer(0.25).Timeout += () =>
			{
				if (!IsDead && GodotObject.IsInstanceValid(victim) && !victim.IsDead)
					victim.TakeDamage(dmg, this, magic);
			};
		}
	}

	// Copia a la librería propia los clips del donor que falten; cada donor se carga una vez.
	private void BorrowAnimations()
	{
		// Nothing is borrowed without a donor, when the donor is the model itself, or without a
		// default library to add into.
		if (AnimationDonor == null || AnimationDonor == ModelPath || _anim == null
			|| !_anim.HasAnimationLibrary("")) return;
		if (!Donors.TryGetValue(AnimationDonor, out var lib))
		{
			var donor = GD.Load<PackedScene>(AnimationDonor).Instantiate<Node3D>();
			lib = (donor.FindChild("AnimationPlayer", true, false) as AnimationPlayer)
				?.GetAnimationLibrary("") ?? new AnimationLibrary();
			// The donor instance is freed after its library is taken. An empty library is cached
			// too, so a donor without clips is not loaded again.
			donor.Free();
			Donors[AnimationDonor] = lib;
		}
		var own = _anim.GetAnimationLibrary("");
		// Los clips prestados completan lo que el pack de la base no trae;
		// una muerte propia (defeat*) tiene preferencia.
		var death = System.Linq.Enumerable.FirstOrDefault(own.GetAnimationList(), n => n.ToString().StartsWith("defeat"));
		foreach (var clip in lib.GetAnimationList())
			if (!own.HasAnimation(clip)) own.AddAnimation(clip, lib.GetAnimation(clip));
		if (death != default) AnimDeath = death;
		// The --animlog user argument prints each creature's final clip list.
		if (Array.IndexOf(OS.GetCmdlineUserArgs(), "--animlog") >= 0)
			GD.Print($"[anim] {DisplayName} {ModelPath.GetFile()}: {string.Join(", ", _anim.GetAnimationList())}");
	}

	public bool SittingOnGround { get; set; }
	private SitPose _sit;
	private bool _noSitPose;

	// Sentado en un asiento del mapa o en el suelo; con asiento, la orientación la manda el prop.
	private void UpdateSeat()
	{
		// Seat sitting takes priority over ground sitting, and neither applies while dead,
		// quadruped or moving. This runs every frame from _Process.
		bool onSeatTile = !IsDead && !Quadruped && !IsMoving && World?.Map != null
			&& Furniture.SeatAt(World.Map, Tile.X, Tile.Y, Floor) != null;
		bool ground = SittingOnGround && !onSeatTile && !IsDead && !Quadruped && !IsMoving;
		bool sit = onSeatTile || ground;
		if (_sit != null) _sit.OnGround = ground;
		// SitPose.Attach is tried once per model. A null result sets _noSitPose so it is not
		// retried each frame until ChangeModel resets it.
		if (sit && _sit == null && !_noSitPose) { _sit = SitPose.Attach(_model); _noSitPose = _sit == null; }
		if (_sit != null) { _sit.Target = sit ? 1 : 0; _sit.OnGround = ground; }
		if (onSeatTile)
		{
			var (x, y) = Tile;
			var prop = Furniture.SeatAt(World!.Map, x, y, Floor);
			if (prop != null)
			{
				// Mira hacia donde apunta el asiento según su rotación.
				float yaw = Mathf.DegToRad(prop.Rot);
				// The seat angle becomes a neighbour tile to face. Rot 0 gives offset (0,-1), and
				// Rot 90 gives (1,0).
				FaceTowards(Tile + new Vector2I(Mathf.RoundToInt(Mathf.Sin(yaw)), -Mathf.RoundToInt(Mathf.Cos(yaw))));
			}
		}
	}

	protected virtual bool CanHit(Creature t) => IsAdjacent(t);
	protected virtual string ProjectileKind => "";
	protected virtual bool MagicAttack => false;
	// A distancia, un lanzador de conjuros usa el clip de hechizo si el modelo lo trae.
	protected virtual string AttackClip(bool ranged)
		=> ranged && MagicCaster && (_anim?.HasAnimation("cast_a_spell") ?? false) ? "cast_a_spell" : AnimAttack;
	protected virtual bool MagicCaster => false;

	public bool IsAdjacent(Creature other)
	{
		var d = other.Tile - Tile;
		// Same floor and Chebyshev distance exactly 1, so diagonals count and the same tile does
		// not.
		return other.Floor == Floor && Mathf.Max(Mathf.Abs(d.X), Mathf.Abs(d.Y)) == 1;
	}

	public void Heal(int amount)
	{
		if (IsDead || amount <= 0) return;
		int before = Health;
		Health = Mathf.Min(MaxHealth, Health + amount);
		// Only the real gain is reported. For example, at 95/100, healing 20 reports 5; at full
		// health no event fires.
		if (Health > before) Healed?.Invoke(this, Health - before);
	}

	public void TakeDamage(int amount, Creature from, bool magic)
	{
		if (this is Player pl && pl.GodMode) return;
		// The magic path sets _magicHit around the inner call, so the virtual TakeDamage skips
		// Mitigate.
		if (!magic) { TakeDamage(amount, from); return; }
		_magicHit = true;
		TakeDamage(amount, from);
		_magicHit = false;
	}

	// Latigazo de cuerpo blando: el modelo se inclina alejándose del atacante y vuelve
	// amortiguado al centro. Un golpe nuevo corta el latigazo en curso.
	protected void Wobble(Creature from)
	{
		if (!Wobbly || _model == null) return;
		// Killing the running wobble lets a new hit restart it from the current upright yaw.
		_wobble?.Kill();
		// Eje horizontal perpendicular al empujón.
		Vector3 pullDir = from != null ? (Position - from.Position) : Vector3.Forward;
		pullDir.Y = 0;
		Vector3 side = pullDir.LengthSquared() > 0.01f ? pullDir.Normalized().Cross(Vector3.Up) : Vector3.Right;
		// Se inclina sin cambiar de rumbo: el eje, visto desde el modelo girado.
		var yaw = Vector3.Up * _model.Rotation.Y;
		// The tilt axis is rotated by minus the yaw into the model's own frame, and X and Z tilt
		// are reset before tweening. The lean is 0.32 rad for 0.08 s, the counter-swing 0.14 for
		// 0.18 s, and the elastic settle takes 0.30 s.
		side = new Basis(Vector3.Up, -yaw.Y) * side;
		_model.Rotation = yaw;
		_wobble = CreateTween();
		_wobble.TweenProperty(_model, "rotation", yaw - side * 0.32f, 0.08).SetEase(Tween.EaseType.Out);
		_wobble.TweenProperty(_model, "rotation", yaw + side * 0.14f, 0.18).SetTrans(Tween.TransitionType.Sine);
		_wobble.TweenProperty(_model, "rotation", yaw, 0.30)
			.SetTrans(Tween.TransitionType.Elastic).SetEase(Tween.EaseType.Out);
	}

	public virtual void TakeDamage(int amount, Creature from)
	{
		if (IsDead || this is Player p && p.GodMode) return;
		if (this is Player self) self.MarkCombat();
		if (from is Player attacker) attacker.MarkCombat();
		// Mitigation applies only with a known attacker and a non-magic hit. Damaged then reports
		// the reduced amount, which may be zero.
		if (from != null && !_magicHit) amount = Mitigate(amount);
		LastAttacker = from;
		Health = Mathf.Max(0, Health - amount);
		Damaged?.Invoke(this, amount);
		if (amount > 0) Wobble(from);
		// The hit clip is skipped while stepping, so the walk animation is not cut.
		if (Health == 0) Die(from);
		else if (!IsMoving) PlayOneShot(AnimHit);
	}

	protected virtual void Die(Creature killer)
	{
		IsDead = true;
		_diedAt = Now;
		Target = null;
		// The tile is released at death so others can enter it. The death pose is held through
		// hold.
		World.Release(Tile, Floor);
		PlayOneShot(AnimDeath, hold: true);
		if (GetParent() is { } parent) Vfx.Death(parent, Position);
		Died?.Invoke(this, killer);
	}

	// Eco visual del servidor: aplica la vida que dicta y anima el golpe, sin calcular daño.
	public void NetDamage(int amount, bool heal, int hpLeft, Creature from = null)
	{
		// Server health is applied clamped to 0..MaxHealth. Reaching zero here does not kill;
		// NetDie does that.
		if (IsDead) return;
		if (!heal) LastAttacker = from;
		Health = Mathf.Clamp(hpLeft, 0, MaxHealth);
		// A heal leaves LastAttacker unchanged and raises only Healed.
		if (heal) { Healed?.Invoke(this, amount); return; }
		Damaged?.Invoke(this, amount);
		if (amount > 0) Wobble(from);
		if (!IsMoving && Health > 0) PlayOneShot(AnimHit);
	}

	public void NetAttack(Vector2I targetTile)
	{
		FaceTowards(targetTile);
		var d = targetTile - Tile;
		// Range here is the Chebyshev distance to the tile, and floor is not checked.
		PlayOneShot(AttackClip(Mathf.Max(Mathf.Abs(d.X), Mathf.Abs(d.Y)) > 1));
		if (ProjectileKind is { Length: > 0 } && Mathf.Max(Mathf.Abs(d.X), Mathf.Abs(d.Y)) > 1)
			Projectile.Spawn(GetParent(), Position, GameConfig.TileToWorld(targetTile), ProjectileKind);
	}

	public void NetDie()
	{
		// Unlike Die, no Died event is raised, and the tile is released only if this creature
		// holds it.
		if (IsDead) return;
		Health = 0;
		IsDead = true;
		_diedAt = Now;
		Target = null;
		if (World.IsOccupiedBy(Tile, Floor, this)) World.Release(Tile, Floor);
		PlayOneShot(AnimDeath, hold: true);
		if (GetParent() is { } parent) Vfx.Death(parent, Position);
	}

	// Eco de movimiento del servidor: con un paso en curso se encola; si no, se anda
	// un paso o se hace snap a la casilla.
	public void NetMoveTo(Vector2I tile, Direction dir, int floor)
	{
		// Tile already points at the current step's target, because MoveTo updates it at the
		// start. Example: stepping to (6,5), an echo for (7,5) is queued; a further echo for (8,5)
		// is two away, clears the queue and snaps via Teleport.
		var delta = tile - Tile;
		bool sameFloorStep = floor == Floor && Mathf.Max(Mathf.Abs(delta.X), Mathf.Abs(delta.Y)) == 1;
		if (IsMoving && sameFloorStep && !_netQueued.HasValue)
		{
			_netQueued = (tile, dir, floor);
			return;
		}
		_netQueued = null;
		Face(dir);
		// A floor change always snaps rather than walking.
		if (floor != Floor) { Teleport(tile, floor); return; }
		if (delta == Vector2I.Zero) return;
		if (sameFloorStep && !IsMoving) MoveTo(tile);
		else Teleport(tile, floor);
	}

	public void Revive(Vector2I tile) => Revive(tile, Floor);

	public void Revive(Vector2I tile, int floor)
	{
		IsDead = false;
		Health = MaxHealth;
		_busyUntil = 0;
		_procedural?.Kill();
		// Clears the offset and side tilt left by the procedural death pose before moving and
		// forcing idle.
		_model.Position = Vector3.Zero; _model.Rotation = new Vector3(0f, _model.Rotation.Y, 0f);
		Teleport(tile, floor);
		PlayAnimation(AnimIdle, force: true);
	}

	// Aviso a las subclases cuando una puerta impide el paso.
	protected virtual void OnDoorBlocked(Vector2I door, string why) {}

	public virtual bool TryStep(Direction dir)
	{
		if (IsMoving || IsDead) return false;
		// The creature turns to face dir even when the step is then refused.
		Face(dir);
		var target = Tile + DirectionVector(dir);
		bool besideStairs = World.Map.StairsTarget(target.X, target.Y, Floor).HasValue;
		// Tiles beside stairs are refused to creatures that do not use stairs, and diagonals must
		// pass Movement.DiagonalClear.
		if (!World.IsWalkable(target, Floor) || (besideStairs && !UsesStairs)
			|| !Movement.DiagonalClear(World.Map, Tile.X, Tile.Y, (int)dir, Floor))
		{
			PlayAnimation(AnimIdle);
			return false;
		}
		// Doors are checked last; a non-null reason goes to OnDoorBlocked.
		var doorWhy = World.DoorBlocks(this, target, Floor);
		if (doorWhy != null)
		{
			PlayAnimation(AnimIdle);
			OnDoorBlocked(target, doorWhy);
			return false;
		}
		MoveTo(target);
		if (besideStairs) _stairsDir = dir;
		return true;
	}

	public float StepSeconds(Vector2I from, Vector2I to)
	{
		if (Speed <= 0) return StepDuration;
		var delta = to - from;
		// The ground of the origin tile decides the time, and StepFactor scales it for subclasses.
		return (float)Movement.StepSeconds(World.Map.GroundAt(from.X, from.Y, Floor), Speed, delta.X != 0 && delta.Y != 0) * StepFactor;
	}
	protected virtual float StepFactor => 1f;

	protected void MoveTo(Vector2I target)
	{
		// The logical tile and occupancy switch at the start of the step, while the position
		// tweens over the step time.
		var from = Tile;
		float seconds = StepSeconds(from, target);
		CurrentStepSeconds = seconds;
		// For example, an orthogonal step of 0.3 s gives 1.0, a diagonal gives 1.41, and a 0.1 s
		// step gives 3, which is clamped to 1.6.
		_walkSpeed = Mathf.Clamp((target - from).Length() * 0.3f / seconds, 0.5f, 1.6f);
		if (World.IsOccupiedBy(Tile, Floor, this)) World.Release(Tile, Floor);
		World.Occupy(target, Floor, this);
		Tile = target;
		IsMoving = true;
		_busyUntil = 0;
		PlayAnimation(AnimWalk);
		if (_anim != null && _anim.CurrentAnimation == (StringName)(Quadruped ? _walkClip : AnimWalk))
			_anim.SpeedScale = _walkSpeed;
		var tween = _stepTween = CreateTween();
		tween.TweenProperty(this, "position", GameConfig.TileToWorld(Tile), seconds);
		// Footstep sounds play only for Player and RemotePlayer, using the destination ground.
		if (this is Player or RemotePlayer && World?.Map != null)
			Sfx.Play(Footsteps.For(World.Map.GroundAt(Tile.X, Tile.Y, Floor)), Position);
		tween.Finished += () =>
		{
			// Fin del paso: escaleras pendientes y eco de red encolado.
			IsMoving = false;
			if (_stairsDir is { } stairsDir) { _stairsDir = null; TakeStairs(stairsDir); }
			if (_netQueued is { } queued) { _netQueued = null; NetMoveTo(queued.Tile, queued.Dir, queued.Floor); }
			OnStepFinished();
		};
	}

	// Empujón: se mueve una casilla como un paso normal.
	public void Pushed(Vector2I to)
	{
		// No walkability, door or occupancy check is made here; the caller must choose the
		// destination.
		if (IsMoving || IsDead) return;
		MoveTo(to);
	}

	private int _outfit = -1;
	public void ApplyOutfit(int look)
	{
		// Before the model exists the look is not stored, so it is lost rather than applied later.
		if (look == _outfit || _model == null) return;
		_outfit = look;
		TintOutfit(_model, look);
	}

	// Vestimenta por código, compartida con el editor (un modelo editado en vivo luce como en runtime).
	public static void TintOutfit(Node3D model, int look) => OutfitPainter.Apply(model, look);

	// Orbe de luz que acompaña a la criatura.
	private LightOrb _orb;
	public bool HasOrb => _orb != null && GodotObject.IsInstanceValid(_orb);
	public void SetOrb(bool on)
	{
		// At most one orb exists; turning it off lets the orb extinguish itself and drops the
		// reference.
		if (on && (_orb == null || !GodotObject.IsInstanceValid(_orb))) AddChild(_orb = new LightOrb());
		else if (!on && _orb != null && GodotObject.IsInstanceValid(_orb)) { _orb.Extinguish(); _orb = null; }
	}

	protected virtual void OnStepFinished() {}
	protected virtual void TakeStairs(Direction dir)
	{
		// Arrival comes from the map's stairs data filtered by walkability. Without an arrival,
		// the creature stays on its tile.
		var arrival = World.Map.StairsArrival(Tile.X, Tile.Y, Floor, (int)dir,
			(x, y, f) => World.IsWalkable(new Vector2I(x, y), f));
		if (arrival is { } a) Teleport(new Vector2I(a.Item1, a.Item2), a.Item3);
	}

	public bool StepTowards(Creature other)
	{
		// No step is taken while moving, already adjacent, or on another floor.
		if (IsMoving || IsAdjacent(other) || other.Floor != Floor) return false;
		var dir = World.NextStep(Tile, other.Tile, Floor, 14);
		return dir is { } d && TryStep(d);
	}

	public static Vector2I DirectionVector(Direction dir)
	{
		var (x, y) = Protocol.DirVector((int)dir);
		return new Vector2I(x, y);
	}

	public static bool IsDiagonal(Direction dir) => Movement.IsDiagonal((int)dir);

	public void Face(Direction dir)
	{
		Facing = dir;
		// South is yaw 0. The default arm covers NorthWest and any other value.
		_targetYaw = dir switch
		{
			Direction.South => 0f,
			Direction.East => Mathf.Pi * 0.5f,
			Direction.North => Mathf.Pi,
			Direction.West => -Mathf.Pi * 0.5f,
			Direction.SouthEast => Mathf.Pi * 0.25f,
			Direction.NorthEast => Mathf.Pi * 0.75f,
			Direction.SouthWest => -Mathf.Pi * 0.25f,
			_ => -Mathf.Pi * 0.75f
		};
	}

	public void FaceTowards(Vector2I tile)
	{
		var d = tile - Tile;
		if (d == Vector2I.Zero) return;
		int x = Math.Sign(d.X);
		int y = Math.Sign(d.Y);
		// One axis is dropped when the other is more than twice as long. For example, d=(5,2)
		// gives (1,0), and d=(3,2) gives (1,1).
		if (Mathf.Abs(d.X) > 2 * Mathf.Abs(d.Y)) y = 0;
		else if (Mathf.Abs(d.Y) > 2 * Mathf.Abs(d.X)) x = 0;
		// DirOf must return a direction for every non-zero pair, or Value throws.
		Face((Direction)Movement.DirOf(x, y)!.Value);
	}

	// Burbuja de chat: el texto no se guarda, solo se emite el evento Spoke.
	public void Say(string text)
	{
		text = text.Trim();
		// Text that is empty after trimming raises no event.
		if (text.Length > 0) Spoke?.Invoke(this, text);
	}

	private float _walkSpeed = 1f;
	private Tween _wobble;	// latigazo en curso

	public void PlayAnimation(string name, bool force = false)
	{
		if (Quadruped)
		{
			// Quadrupeds use only the walk clip: walk plays it, idle rewinds it to frame 0 and
			// pauses, and other names are ignored.
			if (_anim == null || _walkClip == null || (!force && (IsDead || Now < _busyUntil))) return;
			_anim.SpeedScale = name == AnimWalk ? _walkSpeed : 1f;
			if (name == AnimWalk)
			{
				if (!_anim.IsPlaying() || _anim.CurrentAnimation != (StringName)_walkClip)
					_anim.Play(_walkClip, customBlend: 0.1);
			}
			else if (name == AnimIdle && _anim.IsPlaying())
			{
				_anim.Play(_walkClip, customBlend: -1);
				_anim.Seek(0, true);
				_anim.Pause();
			}
			return;
		}
		if (_anim == null || !_anim.HasAnimation(name)) return;
		if (!force && (IsDead || Now < _busyUntil)) return;
		// La velocidad de paso solo se aplica al andar.
		_anim.SpeedScale = name == AnimWalk ? _walkSpeed : 1f;
		// Requesting the clip already playing does not restart it.
		if (_anim.CurrentAnimation != (StringName)name) _anim.Play(name, customBlend: 0.15);
	}

	// Pose procedural de combate/muerte para bases sin esa serie de clips:
	// impulso hacia adelante, retroceso o caída de costado.
	private void Procedural(string name, bool hold)
	{
		_procedural?.Kill();
		_model.Position = Vector3.Zero;
		// The forward offset is divided by the node's scale so the lunge covers the same world
		// distance at any scale.
		var fwd = new Vector3(Mathf.Sin(_targetYaw), 0, Mathf.Cos(_targetYaw)) / Mathf.Max(Scale.X, 0.01f);
		var t = _procedural = CreateTween();
		if (name == AnimAttack)
		{
			t.TweenProperty(_model, "position", fwd * 0.35f, 0.12).SetEase(Tween.EaseType.Out);
			t.TweenProperty(_model, "position", Vector3.Zero, 0.2).SetEase(Tween.EaseType.InOut);
			// Busy times roughly match the tween lengths: 0.12+0.2 for the attack, and 0.06+0.15
			// for the hit.
			_busyUntil = Now + 0.32;
		}
		else if (name == AnimHit)
		{
			t.TweenProperty(_model, "position", -fwd * 0.12f, 0.06);
			t.TweenProperty(_model, "position", Vector3.Zero, 0.15);
			_busyUntil = Now + 0.2;
		}
		else if (name == AnimDeath)
		{
			_anim?.Pause();
			t.TweenProperty(_model, "rotation:z", Mathf.Pi * 0.5f, 0.45).SetEase(Tween.EaseType.In);
			// The death tilt pauses any clip and rolls the model a quarter turn on Z, held forever
			// when hold is set.
			_busyUntil = hold ? double.MaxValue : Now + 0.45;
		}
	}

	public void PlayOneShot(string name, bool hold = false)
	{
		// Quadruped and hovering creatures, or attack, hit and death clips the model lacks, use
		// procedural poses. Other missing clips are ignored.
		if (Quadruped || Hover || (_anim != null && !_anim.HasAnimation(name) && (name == AnimAttack || name == AnimHit || name == AnimDeath)))
		{ Procedural(name, hold); return; }
		if (_anim == null || !_anim.HasAnimation(name)) return;
		_anim.SpeedScale = 1f;
		var anim = _anim.GetAnimation(name);
		anim.LoopMode = Animation.LoopModeEnum.None;
		// Blend corto para no saltar de pose.
		_anim.Play(name, customBlend: 0.1);
		// hold: la pose queda fija (muerte).
		_busyUntil = hold ? double.MaxValue : Now + anim.Length;
	}

	/// <summary>
	/// Set by Die and NetDie; _Process uses it for the 1.6 s visible window after death.
	/// </summary>
	private double _diedAt;

	/// <summary>
	/// Engine ticks converted from milliseconds to seconds; all busy and cooldown times use this
	/// clock.
	/// </summary>
	protected static double Now => Time.GetTicksMsec() / 1000.0;
}
