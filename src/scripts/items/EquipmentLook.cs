/*
 * Keeps one weapon node and one shield node attached to a creature's right-hand and left-hand
 * bones. A hand is only rebuilt when its item id changes. When the owner's model changes, both
 * remembered ids are cleared and applied again, so the gear is rebuilt on the new model.
 */
using Elderfalls.Shared;
using Godot;

namespace JuegoMmo.Items;

/// <summary>
/// Weapon and shield held in a character's hands, rebuilt when its gear changes.
/// </summary>
public sealed class EquipmentLook
{
  // Orientation of held gear relative to the Mixamo hand bones.
  private static readonly Basis RightHand = Basis.LookingAt(new Vector3(0, 0.35f, 1).Normalized())
    * Basis.FromEuler(new Vector3(-Mathf.Pi / 2, 0, 0));
  private static readonly Basis LeftHand = Basis.LookingAt(new Vector3(0.7f, -0.7f, -0.1f).Normalized(), new Vector3(0, 0, 1));

  private readonly Creature _owner;
  private Node _weapon;
  private Node _shield;
  private string _weaponId = "";
  private string _shieldId = "";

  public EquipmentLook(Creature owner)
  {
    _owner = owner;
    owner.ModelChanged += () =>
    {
      // The nodes and ids are cleared before calling Show again, so Swap's same-id check does not
      // skip the rebuild.
      string weapon = _weaponId, shield = _shieldId;
      _weapon = _shield = null;
      _weaponId = _shieldId = "";
      Show(weapon, shield);
    };
  }

  public void Show(string weapon, string shield)
  {
    // A null id is treated as "", which leaves that hand empty.
    Swap(ref _weapon, ref _weaponId, weapon ?? "", "mixamorig:RightHand", RightHand);
    Swap(ref _shield, ref _shieldId, shield ?? "", "mixamorig:LeftHand", LeftHand);
  }

  private void Swap(ref Node current, ref string currentId, string id, string bone, Basis facing)
  {
    if(id == currentId)
      return;
    currentId = id;
    // The IsInstanceValid check skips QueueFree on a node that has already been freed.
    if(current != null && GodotObject.IsInstanceValid(current))
      current.QueueFree();
    current = null;
    // An unknown or empty id still stays recorded, so calling Show again with the same id does
    // nothing.
    ItemDef def = id.Length == 0 ? null : Elderfalls.Shared.Items.Get(id);
    if(def == null)
      return;
    Node3D visual = ItemVisuals.Build(def);
    // After a successful attach, the visual's grandparent is kept as the node to free next time.
    // If attaching fails, the unattached visual is freed at once.
    if(_owner.AttachToBone(bone, visual, facing))
      current = visual.GetParent().GetParent();
    else
      visual.Free();
  }
}
