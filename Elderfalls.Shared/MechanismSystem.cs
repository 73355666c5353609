using System;
using System.Collections.Generic;
using System.Linq;
using Elderfalls.Shared.Map;

namespace Elderfalls.Shared;

/// <summary>
/// Los mecanismos del mapa en marcha: palancas ("use"), placas ("plate", pulsadas por un jugador
/// o un objeto encima) y casillas que teletransportan ("step"). Encender uno aplica sus cambios
/// al mapa; apagarlo devuelve las casillas a como estaban.
/// </summary>
public sealed class MechanismSystem
{
    private readonly WorldMap _map;
    // Encendidos y desde cuándo.
    private readonly Dictionary<string, double> _on = new();
    // Cómo estaban las casillas que un mecanismo encendido cambió.
    private readonly Dictionary<(int, int, int), (Ground, Obstacle)> _before = new();

    public MechanismSystem(WorldMap map) => _map = map;

    /// Avisa de cada mecanismo que se enciende (true) o se apaga (false).
    public event Action<MechanismDef, bool> Changed;

    public IEnumerable<MechanismDef> All => _map.Mechanisms;

    public MechanismDef At(int x, int y, int level, string trigger) =>
        All.FirstOrDefault(m => m.X == x && m.Y == y && m.Level == level && m.Trigger == trigger);

    public bool IsOn(string id) => _on.ContainsKey(id);

    /// <summary>Enciende o apaga el mecanismo (también cuando lo manda el servidor).</summary>
    public void Set(string id, bool on, double now)
    {
        var mech = All.FirstOrDefault(m => m.Id == id);
        // Setting the current state again does nothing: no event fires and the saved tiles are not
        // overwritten.
        if (mech is null || IsOn(id) == on) return;
        if (on) _on[id] = now;
        else _on.Remove(id);
        foreach (var c in mech.Changes)
        {
            var key = (c.X, c.Y, c.Level);
            if (on)
            {
                // Keyed by tile only, so TryAdd keeps the state from before the first active
                // change. The first mechanism turned off over that tile restores it and removes
                // the record.
                _before.TryAdd(key, (_map.GroundAt(c.X, c.Y, c.Level), _map.ObstacleAt(c.X, c.Y, c.Level)));
                // A null ground or obstacle leaves that layer unchanged.
                if (c.Ground is { } g) _map.SetGround(c.X, c.Y, g, c.Level);
                if (c.Obstacle is { } o) _map.SetObstacle(c.X, c.Y, o, c.Level);
            }
            else if (_before.Remove(key, out var was))
            {
                _map.SetGround(c.X, c.Y, was.Item1, c.Level);
                _map.SetObstacle(c.X, c.Y, was.Item2, c.Level);
            }
        }
        // Raised after the map has changed, so handlers see the new tiles.
        Changed?.Invoke(mech, on);
    }

    /// La casilla que teletransporta al pisarla, o null.
    public MechanismDef StepDef(int x, int y, int level) => At(x, y, level, "step");

    /// Adónde lleva pisar la casilla (x, y, planta), o null.
    public (int, int, int)? StepOn(int x, int y, int level) =>
        StepDef(x, y, level)?.Teleport is { Length: 3 } t ? (t[0], t[1], t[2]) : null;

    /// <summary>Apaga los que llevan encendidos sus segundos.</summary>
    public void Tick(double now)
    {
        // Copied to a list because Set changes _on. A mechanism with Seconds 0 or less stays on
        // until switched.
        foreach (var mech in All.Where(m => m.Seconds > 0 && _on.TryGetValue(m.Id, out var since) && now >= since + m.Seconds).ToList())
            Set(mech.Id, false, now);
    }

    /// <summary>Cada placa está encendida mientras alguien (<paramref name="pressed"/>) o un objeto la pisa.</summary>
    public void UpdatePlates(Func<int, int, int, bool> pressed, double now)
    {
        foreach (var plate in All.Where(m => m.Trigger == "plate").ToList())
        {
            // A player or any prop on the tile holds the plate down. Calling this every tick is
            // cheap because Set ignores plates already in that state.
            var down = pressed(plate.X, plate.Y, plate.Level)
                || _map.Props.Any(p => p.X == plate.X && p.Y == plate.Y && p.Level == plate.Level);
            Set(plate.Id, down, now);
        }
    }

    /// <summary>Acciona la palanca de (x, y, level) desde donde está el jugador. Devuelve lo que
    /// hay que decirle, o null si ahí no hay palanca.</summary>
    public string Use(int x, int y, int level, int fromX, int fromY, int fromLevel, double now)
    {
        if (At(x, y, level, "use") is not { } lever) return null;
        // Same floor, and on the lever or next to it, diagonals included.
        if (fromLevel != level || Math.Max(Math.Abs(fromX - x), Math.Abs(fromY - y)) > 1)
            return "Está demasiado lejos.";
        // Toggles. A lever with Seconds above 0 is also turned off by Tick.
        Set(lever.Id, !IsOn(lever.Id), now);
        return lever.Message;
    }
}
