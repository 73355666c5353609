namespace Godot;

public enum Error : long
{
    Ok = 0
}
