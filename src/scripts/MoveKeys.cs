/*
 * Turns keyboard input into a movement direction for the character. Keys are matched by physical
 * keycode from the numpad, the arrows and, on request, the letters. Note must receive each key
 * event so that fresh presses of straight keys are timestamped. Held uses those timestamps to
 * decide whether two held straight keys make a diagonal or still count as the newest single key,
 * and Forced and the Ctrl/Meta modifier override anything held.
 */
using Godot;
using Elderfalls.Shared;

namespace JuegoMmo;

public static class MoveKeys
{
    /// <summary>
    /// Seconds that two perpendicular straight keys must both be down before Held combines them;
    /// inside this window the newer key wins.
    /// </summary>
    const double DiagonalHold = 0.12;
    static readonly (Key key, Direction dir)[] Pad =
    {
        (Key.Kp7, Direction.NorthWest), (Key.Kp9, Direction.NorthEast),
        (Key.Kp1, Direction.SouthWest), (Key.Kp3, Direction.SouthEast),
        (Key.Kp8, Direction.North),     (Key.Kp2, Direction.South),
        (Key.Kp4, Direction.West),      (Key.Kp6, Direction.East),
    };

    /// <summary>
    /// Diagonals sit at indices 0 to 3 and straight directions at 4 to 7, and Held reads the two
    /// halves separately.
    /// </summary>
    static readonly (Key key, Direction dir)[] Letters =
    {
        (Key.Q, Direction.NorthWest), (Key.E, Direction.NorthEast),
        (Key.Z, Direction.SouthWest), (Key.C, Direction.SouthEast),
        (Key.W, Direction.North),     (Key.S, Direction.South),
        (Key.A, Direction.West),      (Key.D, Direction.East),
    };

    static readonly (Key key, Direction dir)[] Arrows =
    {
        (Key.Up, Direction.North),    (Key.Down, Direction.South),
        (Key.Left, Direction.West),   (Key.Right, Direction.East),
    };

    /// <summary>
    /// Time in seconds of the last fresh press for each straight direction, indexed by the
    /// direction's numeric value. A direction never pressed stays at zero, so Held combines it at
    /// once.
    /// </summary>
    static readonly double[] PressedAt = new double[4];
    static double Now => Time.GetTicksMsec() / 1000.0;

    /// <summary>Orden forzada: lo único que debe llegarle al personaje.</summary>
    public static Direction? Forced;

    public static bool TurnModifier => Input.IsKeyPressed(Key.Ctrl) || Input.IsKeyPressed(Key.Meta);

    public static void Note(InputEventKey k)
    {
        // Echoes and releases must not refresh the timestamp, or a held key would always look
        // newly pressed.
        if (!(k.Pressed && !k.Echo)) return;
        if (Straight(k, letters: true) is Direction d) PressedAt[(int)d] = Now;
    }

    /// <summary>La tecla como dirección. Las letras solo cuentan si se piden.</summary>
    public static Direction? FromKey(InputEventKey k, bool letters)
    {
        // The numpad is checked first, then the arrows, then the letters. Matching the physical
        // key keeps the same positions on any layout.
        foreach (var (key, dir) in Pad)
            if (k.PhysicalKeycode == key) return dir;
        foreach (var (key, dir) in Arrows)
            if (k.PhysicalKeycode == key) return dir;
        if (letters) foreach (var (key, dir) in Letters)
                if (k.PhysicalKeycode == key) return dir;
        return null;
    }

    /// <summary>Dirección de una pulsación, sin diagonales.</summary>
    public static Direction? Straight(InputEventKey k, bool letters)
        => FromKey(k, letters) is Direction d && !Creature.IsDiagonal(d) ? d : null;

    /// <summary>Dirección física.</summary>
    public static Direction? Held(bool letters)
    {
        bool Down(Direction d)
        {
            foreach (var (key, dir) in Arrows) if (dir == d && Input.IsPhysicalKeyPressed(key)) return true;
            if (letters) for (int i = 4; i < 8; i++) if (Letters[i].dir == d && Input.IsPhysicalKeyPressed(Letters[i].key)) return true;
            return false;
        }

        if (Forced is Direction forced) return forced;
        if (TurnModifier) return null;

        // La cruceta manda.
        foreach (var (key, dir) in Pad)
            if (Input.IsPhysicalKeyPressed(key)) return dir;

        if (letters)
            for (int i = 0; i < 4; i++) if (Input.IsPhysicalKeyPressed(Letters[i].key)) return Letters[i].dir;

        // When opposite keys are both held, North beats South and West beats East.
        Direction? v = Down(Direction.North) ? Direction.North : Down(Direction.South) ? Direction.South : null;
        Direction? h = Down(Direction.West) ? Direction.West : Down(Direction.East) ? Direction.East : null;
        if (!(v is Direction a) || !(h is Direction b)) return h ?? v;
        // With W pressed at 10.00 s and D at 10.05 s, at 10.10 the later press is 0.05 s old,
        // under 0.12, so East is returned. From about 10.17 on, both keys give the diagonal.
        if (Now - System.Math.Max(PressedAt[(int)a], PressedAt[(int)b]) < DiagonalHold)
            return PressedAt[(int)a] > PressedAt[(int)b] ? a : b;

        int dx = b == Direction.East ? 1 : -1, dy = a == Direction.South ? 1 : -1;
        return (Direction)Movement.DirOf(dx, dy).Value;
    }
}
