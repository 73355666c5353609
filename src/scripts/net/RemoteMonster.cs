using Godot;

namespace JuegoMmo.Net;

// Read-only avatar of a monster: position + walk/attack + death from the
// server. The local client only animates; it never deals or takes hits.
public partial class RemoteMonster : Creature
{
    public override bool IsHostile => true;

    public RemoteMonster() => LocalCombat = false;

    public override void _Process(double delta)
    {
        base._Process(delta);
        // Dead monsters keep their death pose; idle only replaces it while alive and standing
        // still.
        if (!IsMoving && !IsDead) PlayAnimation(AnimIdle, false);
    }

    public override void TakeDamage(int amount, Creature from) { }
}
