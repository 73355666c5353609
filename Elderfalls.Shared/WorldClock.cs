using System;

namespace Elderfalls.Shared;

/// <summary>La hora del mundo, igual para todos: un día dura una hora de reloj.</summary>
public static class WorldClock
{
    private const long DayMs = 60 * 60 * 1000;

    /// <summary>Los milisegundos desde 1970 en UTC.</summary>
    public static long UtcMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>La hora del día de ese instante: 0 es medianoche, 0,5 mediodía.</summary>
    public static float TimeOfDay(long utcMs) => (float)(utcMs % DayMs) / DayMs;
}
