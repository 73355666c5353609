/*
 * Builds a quest journal panel that rebuilds its BBCode text at most twice a second while visible,
 * and writes to the label only when the text differs from the last one written. _Process finds the
 * node in group "player" and hands it to Describe. Describe builds the text in one of two ways:
 * the pending-destiny message on its own, or active quest steps, up to three available quests, the
 * next locked one and a progress tally. Where and SameIsland supply NPC names, compass directions
 * and island filtering.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;

namespace JuegoMmo;

/// Diario de misiones: lo que hay disponible, las tuyas con el paso a seguir,
/// y NOMBRE + DIRECCIÓN de cada persona. Se refresca solo.
public partial class QuestPanel : PanelContainer
{
    /// <summary>
    /// Compared with each new description so unchanged text is never reassigned; starting empty
    /// means the first non-empty result is always written.
    /// </summary>
    private string _last = "";
    private RichTextLabel _text = null!;
    /// <summary>
    /// Countdown to the next refresh; it starts at zero, so the first visible frame refreshes
    /// immediately.
    /// </summary>
    private double _timer;

    public override void _Ready()
    {
        Visible = true;
        AddThemeStyleboxOverride("panel", Hud.Panel());
        MouseFilter = MouseFilterEnum.Stop;             // bloquea bajo el panel
        var vb = new VBoxContainer();
        AddChild(vb);

        // The label ignores the mouse so clicks fall through to the panel, whose Stop filter keeps
        // them from reaching the game underneath.
        _text = new RichTextLabel { BbcodeEnabled = true, FitContent = true, CustomMinimumSize = new Vector2(204, 0), MouseFilter = MouseFilterEnum.Ignore };
        _text.AddThemeFontSizeOverride("normal_font_size", 12);

        // Closing only hides the panel; _Process returns early while hidden, so no refresh work
        // runs until it is shown again.
        vb.AddChild(WindowChrome.Header("misiones", "Misiones", _text, () => Visible = false));
        vb.AddChild(_text);
    }

    public override void _Process(double delta)
    {
        if (!Visible) return;
        _timer -= delta;
        if (_timer > 0) return;
        _timer = 0.5;

        var p = GetTree().GetFirstNodeInGroup("player") as Player;
        // With no player node yet, the old text stays and the check repeats after the next half
        // second.
        if (p == null) return;
        string text = Describe(p);
        if (text == _last) return;                      // sin cambios no reescribimos
        _last = text;
        _text.Text = text;
    }

    /// Un NPC de esta isla (o de la isla 0, el templo).
    private static bool SameIsland(Player p, SpawnDef n)
    {
        int mine = p.World.IslandId(p.Tile.X, p.Tile.Y);
        // A player on island 0 sees givers from every island.
        if (mine == 0) return true;                      // el templo: el destino alcanza a todos
        int theirs = p.World.IslandId(n.X, n.Y);
        return theirs == 0 || theirs == mine;
    }

    /// Dónde está una persona, por su nombre y en qué dirección va.
    private static string Where(Player p, string npcId)
    {
        string name = GameData.Npcs.TryGetValue(npcId, out var d) ? d.Name : npcId;
        // Only the first map NPC with a matching Kind is used; with none, just the name is
        // returned, without direction or distance.
        var n = p.World.Map.Npcs.FirstOrDefault(x => x.Kind == npcId);
        if (n == null) return name;
        int dx = n.X - p.Tile.X, dy = n.Y - p.Tile.Y;
        // Chebyshev distance, the larger axis. For dx=6, dy=-8 it gives 8, so dist/2 is 4; dy<-4
        // gives "norte" and dx>4 gives "este", which combine into "noreste".
        int dist = Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy));
        if (dist <= 3) return name + " (aquí al lado)";
        // Norte del mundo = -Y (pantalla arriba). Oeste = -X.
        string ns = dy < -dist / 2 ? "norte" : dy > dist / 2 ? "sur" : "";
        string ew = dx < -dist / 2 ? "oeste" : dx > dist / 2 ? "este" : "";
        string way = ns.Length > 0 && ew.Length > 0 ? (ns == "norte" ? "nor" : "sur") + ew : ns + ew;
        return $"{name}, al {way} ({dist} casillas)";
    }

    private static string Describe(Player p)
    {
        var st = p.Quests;
        var lines = new List<string>();

        // Isla del Destino pendiente: solo se enseña eso.
        if (p.World.Map.TempleX != null && Destiny.Pending(p.Sheet, p.Level, p.Experience))
        {
            lines.Add("[color=#ffd86a]Isla del Destino[/color]");
            lines.Add(st.Done.Contains("destino_senda")
                ? "  ¡Ya tienes tu senda! Cruza el portal del final de tu senda (entre los dos braseros): despertarás en el templo de Alba."
                : "  Habla con Eira, junto a tu cápsula. Sigue el camino al norte hasta la plaza del altar, escucha a los guías y abre UN cofre de los que brillan. Luego cruza su portal.");
            return string.Join("\n", lines);
        }

        foreach (var q in Quests.All.Where(q => st.Active.ContainsKey(q.Id)))
        {
            // Progress counter for the quest; its meaning depends on the quest type.
            int cur = st.Active[q.Id];
            string where = "Vuelve con " + Where(p, q.FinishedBy) + ".";
            // "kill" and "hit" are done once cur reaches Count, and "reach" once cur is at least
            // 1. "bring" always shows the delivery line, and any other type shows a talk-to line.
            string step = q.Type switch
            {
                "kill" => cur >= q.Count
                    ? "¡Hecho! " + where
                    : $"Mata {(Rules.Monsters.TryGetValue(q.Target ?? "", out var m) ? m.Name.ToLowerInvariant() : q.Target)}: {cur}/{q.Count}",
                "hit" => cur >= q.Count ? "¡Hecho! " + where
                    : $"Golpea a {(Rules.Monsters.TryGetValue(q.Target ?? "", out var d) ? d.Name.ToLowerInvariant() : q.Target)}: {cur}/{q.Count}",
                "reach" => cur >= 1 ? "¡Hecho! " + where : "Explora el lugar que te indicaron.",
                "bring" => $"Lleva {Elderfalls.Shared.Items.Get(q.Target ?? "")?.Name.ToLowerInvariant() ?? q.Target} a {Where(p, q.FinishedBy)}.",
                _ => "Habla con " + Where(p, q.FinishedBy) + ".",
            };
            lines.Add($"[color=#ffd86a]{q.Name}[/color]\n  {step}");
        }

        // Lo que tienes delante: quién te da algo ahora mismo y cuánto cuesta.
        var avail = Quests.All.Where(q => q.Type != "chest"
            && !st.Done.Contains(q.Id) && !st.Active.ContainsKey(q.Id)
            && (q.Requires == null || st.Done.Contains(q.Requires))
            && p.World.Map.Npcs.Any(n => n.Kind == q.Giver && SameIsland(p, n)))
            .ToList();
        // Only the first three quests in Quests.All order are listed.
        var openNow = avail.Where(q => p.Level >= q.MinLevel).Take(3).ToList();
        if (openNow.Count > 0)
        {
            lines.Add("[color=#7fd6ff]Disponibles (busca el ! amarillo):[/color]");
            foreach (var q in openNow)
                lines.Add("  • " + Where(p, q.Giver) + ": clic derecho");
        }
        // Lo que te espera más adelante, para saber a qué vas.
        var later = avail.Where(q => p.Level < q.MinLevel).OrderBy(q => q.MinLevel).FirstOrDefault();
        if (later != null)
            lines.Add($"[color=#888]A nivel {later.MinLevel}: " +
                $"{(GameData.Npcs.TryGetValue(later.Giver, out var g) ? g.Name : later.Giver)} tendrá trabajo.[/color]");

        if (lines.Count == 0) lines.Add("[color=#aaa]Has hecho todo lo que hay por ahora. ¡Busca cofres escondidos![/color]");

        // El marcador de misiones y cofres.
        int qTotal = Quests.All.Count(q => q.Type != "chest");
        int qDone = Quests.All.Count(q => q.Type != "chest" && st.Done.Contains(q.Id));
        int cTotal = Quests.Chests.Count(), cDone = Quests.Chests.Count(q => st.Done.Contains(q.Id));
        lines.Add($"[color=#888]Misiones {qDone}/{qTotal} · Cofres {cDone}/{cTotal}[/color]");

        return string.Join("\n", lines);
    }
}
