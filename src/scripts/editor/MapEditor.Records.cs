/*
 * Declares three immutable records nested in the map editor: tool definitions, a sized snapshot of
 * ground, obstacle and placed-object data, and model catalog entries.
 */
using System.Collections.Generic;
using Godot;
using Elderfalls.Shared.Map;

namespace JuegoMmo.Editor;

public partial class MapEditor : Control
{
    /// <summary>
    /// Optional parameters mean a tool needs only a label and kind, with an empty argument, unit
    /// scale and the "tripo" kit by default.
    /// </summary>
    private sealed record ToolDef(string Label, ToolKind Kind, string Arg = "", float Scale = 1f, string Kit = "tripo");

    private sealed record Clip(int W, int H, Ground[] Ground, Obstacle[] Obstacles,
        List<PropDef> Props, List<LampDef> Lamps, List<TreeDef> Trees,
        List<SpawnDef> Npcs, List<StairDef> Stairs, List<HouseDef> Houses,
        List<(int X, int Y)> Roof, List<(int X, int Y, string Style)> Walls);

    private sealed record CatalogItem(string Kit, string Pack, string Model, string Name,
        string Cat, float Scale);
}
