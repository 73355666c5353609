/*
 * Holds session values in mutable static fields; PlayerName, Outfit and Password start with
 * defaults, and the rest start null or zero.
 */
namespace JuegoMmo;

public static class GameSession
{
    public static string Server;
    public static long Account;
    public static string MapOverride;
    public static string ServerMap;
    public static string LastError;
    public static int ReconnectAttempts;
    public static string PlayerName = "Norvaza";
    public static int Outfit = -1;
    public static string Password = "";
}
