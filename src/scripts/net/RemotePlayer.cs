using Godot;

namespace JuegoMmo.Net;

// Read-only avatar of another account. Position arrives in snapshots; the
// local client only animates it, never moves or fights it.
public partial class RemotePlayer : Creature
{
    // Mirrors the local player's look (PlayerLooks on both sides).
    public void SetLook(int gender, int body)
    {
        // Rebuilding the model is skipped when the look is unchanged; the (-1, -1) start makes the
        // first call always apply.
        if (_lookKey == (gender, body)) return;
        _lookKey = (gender, body);
        ChangeModel(PlayerLooks.ModelFor(gender, body),
                    PlayerLooks.ScaleFor(gender, body),
                    PlayerLooks.HeadFor(gender, body));
    }

    public int Level { get; set; }

    private JuegoMmo.Items.EquipmentLook _look;
    /// <summary>
    /// Equipment can arrive before _Ready; it is kept here and shown once _look exists.
    /// </summary>
    private (string weapon, string shield) _pendingLook;
    private (int gender, int body) _lookKey = (-1, -1);

    public override void _Ready()
    {
        base._Ready();
        _look = new JuegoMmo.Items.EquipmentLook(this);
        _look.Show(_pendingLook.weapon, _pendingLook.shield);
    }

    // Their bow/wand rides our projectiles bus, exactly like ours.
    private string _weapon = "";
    /// <summary>
    /// Empty when the weapon is unknown or not ranged.
    /// </summary>
    protected override string ProjectileKind =>
        Elderfalls.Shared.Items.Get(_weapon) is { IsRanged: true } d ? d.Projectile : "";

    public void ShowEquipment(string weapon, string shield)
    {
        _weapon = weapon;
        _pendingLook = (weapon, shield);
        // _look is null until _Ready, which then shows _pendingLook.
        _look?.Show(weapon, shield);
    }

    public RemotePlayer()
    {
        ModelPath = "res://assets/characters/tripo/hero_knight.glb";
        AnimationDonor = "res://assets/characters/tripo/hero_knight.glb";
        ModelScale = 2.3f;
        HeadHeight = 2.1f;
        MaxHealth = 150;
        LocalCombat = false; // never deal or take hits locally
        UseTripoAnimations();
    }

    public override void _Process(double delta)
    {
        base._Process(delta);
        if (!IsMoving) PlayAnimation(AnimIdle, false);
    }

    // Only the server applies damage (via the snapshot HP).
    public override void TakeDamage(int amount, Creature from) { }

    public void Leave()
    {
        // Releases the tile it held before the node is freed.
        World.Release(Tile, Floor);
        QueueFree();
    }
}
