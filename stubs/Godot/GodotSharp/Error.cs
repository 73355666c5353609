namespace Godot;

public enum Error : long
{
    Ok = 0
}

/// <summary>The engine's other error codes, by their numbers (the enum lists only what the game names).</summary>
internal static class Errors
{
    internal const Error Failed = (Error)1, Unavailable = (Error)2, FileNotFound = (Error)7, FileCantOpen = (Error)12,
        FileCantWrite = (Error)13, CantOpen = (Error)19, CantCreate = (Error)20, AlreadyInUse = (Error)22,
        CantResolve = (Error)26, InvalidData = (Error)30, InvalidParameter = (Error)31, DoesNotExist = (Error)33;
}
