using System.Collections.Generic;
using System.Linq;
using Elderfalls.Shared.Map;
using Godot;

namespace JuegoMmo;

/// <summary>
/// Sloped tile roof over one building (the map's `roofs` layer gives its cells and level). It fades
/// toward translucent when the local player is close to it on the same floor, and is hidden while the
/// player stands under it.
///
/// The shape: the building's cells are covered greedily with rectangles; each gets four slopes rising
/// from an eave with overhang to a ridge (a flat top where the rectangle is wide enough), and a short
/// fascia strip on every side that no neighbouring cell touches. UVs are projected along each face's
/// downhill direction so the tiles run down the slope.
/// </summary>
public partial class TileRoof : Node3D
{
  const float Height = 2.75f;      // base height of the roof above its floor
  const float Thickness = 0.25f;
  const float Overhang = 0.25f;
  const float Slope = 0.6f;        // pitch rise/run
  const int MaxRise = 3;

  /// The map entry this roof covers.
  public RoofDef? Def;

  /// When set, the roof stays hidden whatever its fade.
  public bool Covered
  {
    get => _covered;
    set
    {
      if (_covered == value)
        return;
      _covered = value;
      // This follows the same rule as _Process: shown only when not covered and the fade is above
      // 0.01.
      Visible = !value && _alpha > 0.01f;
    }
  }

  /// The group's cells as resolved by Build, with enclosed holes filled.
  HashSet<Vector2I> _cells = new();
  Rect2I _bounds;
  StandardMaterial3D? _mat;
  float _alpha = 1f;
  bool _covered;

  public override void _Ready() => AddToGroup("roofs");

  /// Covers the group's cells with rectangles and builds one mesh of sloped faces and fascias over them.
  public void Build()
  {
    // The group's tiles, as the map stored them.
    _cells = Def!.Cells().Select(c => new Vector2I(c.Item1, c.Item2)).ToHashSet();
    // With no cells nothing is built, and _Process also returns early, since _cells stays empty.
    if (_cells.Count == 0)
      return;
    var x0 = _cells.Min(c => c.X); var z0 = _cells.Min(c => c.Y);
    var x1 = _cells.Max(c => c.X); var z1 = _cells.Max(c => c.Y);
    _bounds = new Rect2I(x0, z0, x1 - x0 + 1, z1 - z0 + 1);

    // Fill the envelope's holes (e.g. courtyards) too, so the shell is solid — seep in from
    // just outside the rectangle, whatever the seep can't reach becomes roof.
    var outside = new HashSet<Vector2I>();
    var seeping = new Queue<Vector2I>();
    void Seep(Vector2I v)
    {
      // The fill stays within a one-cell ring around the bounds, which lets it go all the way
      // round the building.
      if (v.X >= x0 - 1 && v.Y >= z0 - 1 && v.X <= x1 + 1 && v.Y <= z1 + 1 && !_cells.Contains(v) && outside.Add(v))
        seeping.Enqueue(v);
    }
    // The start cell lies outside the bounds, so it is never a roof cell.
    seeping.Enqueue(new Vector2I(x0 - 1, z0 - 1));
    outside.Add(new Vector2I(x0 - 1, z0 - 1));
    while (seeping.Count > 0)
    {
      var v = seeping.Dequeue();
      foreach (var d in new[] { Vector2I.Up, Vector2I.Down, Vector2I.Left, Vector2I.Right })
        Seep(v + d);
    }
    // Any cell in the bounds that the fill did not reach is enclosed. For example, a 1x1 courtyard
    // inside a ring of 8 cells becomes roof.
    for (int _z = z0; _z <= z1; _z++)
      for (int _x = x0; _x <= x1; _x++)
      {
        var v = new Vector2I(_x, _z);
        if (!outside.Contains(v))
          _cells.Add(v);
      }

    // Thatch, slate or the default tiled roof.
    _mat = Def.Leaves ? World.LeafRoofMaterial() : Def.StoneRoof ? World.SlateRoofMaterial() : World.RoofMaterial();
    _mat.Uv1Triplanar = false; // faces carry their own downhill-projected UVs (see Uv below)
    _mat.Uv1Scale = new(0.9f, 0.9f, 1f);
    // Per-building tone off the anchor cell's position hash: buildings read apart,
    // no per-tile pattern.
    var anchor = _cells.OrderBy(c => c.Y).ThenBy(c => c.X).First();
    // The tone is 0.88..1.12 for non-negative coordinates. Anchor (2,3) gives (146+453)%25=24, so
    // the tone is 1.12. C# % keeps the sign, so negative coordinates can bring it down to 0.64.
    float tone = 0.88f + ((anchor.X * 73 + anchor.Y * 151) % 25) / 100f;
    _mat.AlbedoColor = new Color(tone, tone, tone);
    _mat.CullMode = BaseMaterial3D.CullModeEnum.Disabled; // faces are seen from inside and outside

    // Panels: grow each uncovered cell into the larger of its width-first and height-first
    // rectangles, skipping whatever an earlier rectangle already reached.
    var panels = new List<Rect2I>();
    var used = new HashSet<Vector2I>();
    // Row-major order from the north-west makes the rectangle cover the same on every build.
    foreach (var c in _cells.OrderBy(c => c.Y).ThenBy(c => c.X))
    {
      if (used.Contains(c))
        continue;

      var rect1 = Grow(c, true);
      var rect2 = Grow(c, false);
      // On equal area the width-first rectangle wins.
      var rect = rect1.Area >= rect2.Area ? rect1 : rect2;

      panels.Add(rect);
      for (int qz = rect.Position.Y; qz < rect.End.Y; qz++)
        for (int qx = rect.Position.X; qx < rect.End.X; qx++)
          used.Add(new Vector2I(qx, qz));
    }

    var st = new SurfaceTool();
    st.Begin(Mesh.PrimitiveType.Triangles);
    foreach (var r in panels)
    {
      float west = r.Position.X - Overhang;
      float east = r.End.X + Overhang;
      float north = r.Position.Y - Overhang;
      float south = r.End.Y + Overhang;
      float width = east - west;
      float depth = south - north;
      // Slopes rise over half the shorter side, capped so big buildings don't get towering roofs.
      float rise = Mathf.Min(Mathf.Min(width, depth) / 2f, 3.5f) * Slope;
      float run = rise / Slope;
      float eave = 2.6f;
      // With rise 0.75 the ridge sits at 2.75+0.75-0.15=3.35.
      float ridge = Height + rise - 0.15f;
      float ridgeWest = west + run;
      float ridgeEast = east - run;
      float ridgeNorth = north + run;
      float ridgeSouth = south - run;

      var nw = new Vector3(west, eave, north);
      var ne = new Vector3(east, eave, north);
      var se = new Vector3(east, eave, south);
      var sw = new Vector3(west, eave, south);
      var rnw = new Vector3(ridgeWest, ridge, ridgeNorth);
      var rne = new Vector3(ridgeEast, ridge, ridgeNorth);
      var rse = new Vector3(ridgeEast, ridge, ridgeSouth);
      var rsw = new Vector3(ridgeWest, ridge, ridgeSouth);
      // If the ridge edges cross on an axis, they are pinned to that axis's midline, so the
      // opposing slopes meet in a line.
      if (ridgeWest > ridgeEast)
        rnw.X = rne.X = rse.X = rsw.X = (west + east) / 2f;
      if (ridgeNorth > ridgeSouth)
        rnw.Z = rne.Z = rse.Z = rsw.Z = (north + south) / 2f;

      Quad(nw, ne, rne, rnw);
      Quad(ne, se, rse, rne);
      Quad(se, sw, rsw, rse);
      Quad(sw, nw, rnw, rsw);
      // The flat top is added only when the ridge has extent on both axes, that is, when the cap
      // kept run below half of each side.
      if (ridgeWest < ridgeEast && ridgeNorth < ridgeSouth)
        Quad(rnw, rne, rse, rsw);

      // Fascia under the eave on every side no neighbouring cell touches.
      float low = eave - Thickness;
      // One neighbouring cell anywhere along an edge suppresses the fascia for that whole side.
      if (Open(Vector2I.Up))
        Quad(new Vector3(west, low, north), new Vector3(east, low, north), ne, nw);
      if (Open(Vector2I.Down))
        Quad(new Vector3(east, low, south), new Vector3(west, low, south), sw, se);
      if (Open(Vector2I.Left))
        Quad(new Vector3(west, low, south), new Vector3(west, low, north), nw, sw);
      if (Open(Vector2I.Right))
        Quad(new Vector3(east, low, north), new Vector3(east, low, south), se, ne);

      bool Open(Vector2I dir)
      {
        // count is the edge length in cells: rows for the east and west sides, columns for the
        // north and south sides.
        for (int count = dir.X != 0 ? r.Size.Y : r.Size.X, i = 0; i < count; i++)
        {
          var next = dir.X < 0 ? new Vector2I(r.Position.X - 1, r.Position.Y + i)
                   : dir.X > 0 ? new Vector2I(r.End.X, r.Position.Y + i)
                   : dir.Y < 0 ? new Vector2I(r.Position.X + i, r.Position.Y - 1)
                   : new Vector2I(r.Position.X + i, r.End.Y);
          if (_cells.Contains(next))
            return false;
        }
        return true;
      }
    }

    // Normals come from triangle winding. Culling is disabled, so winding does not decide which
    // side of a face is visible.
    st.GenerateNormals();
    st.GenerateTangents();

    var mesh = st.Commit();
    var body = new MeshInstance3D { Mesh = mesh };
    body.MaterialOverride = _mat;
    AddChild(body);

    Rect2I Grow(Vector2I start, bool widthFirst)
    {
      int w = 1, h = 1;
      if (widthFirst)
      {
        while (Column(start.X + w, 1)) w++;
        while (Row(start.Y + h, w)) h++;
      }
      else
      {
        while (Row(start.Y + h, 1)) h++;
        while (Column(start.X + w, h)) w++;
      }

      // Then reach back west and north while the whole edge stays on cells.
      int left = start.X, top = start.Y;
      while (true)
      {
        bool fits = true;
        for (int i = 0; i < h; i++)
          if (!_cells.Contains(new Vector2I(left - 1, top + i)))
            fits = false;
        if (!fits)
          break;
        left--;
        w++;
      }
      while (true)
      {
        bool fits = true;
        for (int i = 0; i < w; i++)
          if (!_cells.Contains(new Vector2I(left + i, top - 1)))
            fits = false;
        if (!fits)
          break;
        top--;
        h++;
      }
      return new Rect2I(left, top, w, h);

      bool Row(int y, int ww)
      {
        for (int i = 0; i < ww; i++)
          if (!_cells.Contains(new Vector2I(start.X + i, y)))
            return false;
        return true;
      }

      bool Column(int x, int hh)
      {
        for (int i = 0; i < hh; i++)
          if (!_cells.Contains(new Vector2I(x, start.Y + i)))
            return false;
        return true;
      }
    }

    void Tri(Vector3 a, Vector3 b, Vector3 c)
    {
      var n = (b - a).Cross(c - a);
      // This is the horizontal part of the face normal. It is zero on flat faces and points along
      // the slope on sloped ones.
      var down = new Vector2(n.X, n.Z);
      foreach (var p in new[] { a, b, c })
      {
        st.SetUV(Uv(p));
        st.AddVertex(p);
      }

      // Flat faces map straight from XZ; sloped ones run V down the slope, stretched by the
      // pitch's length per unit of run (sqrt(1 + Slope²)).
      Vector2 Uv(Vector3 p)
      {
        if (down.LengthSquared() < 1e-06f)
          return new Vector2(p.X, p.Z);
        var dir = down.Normalized();
        // 1.36 is 1 + 0.6², the same pitch as Slope.
        float stretch = Mathf.Sqrt(1.36f);
        // U runs across the slope and V along it, stretched to the slope's true length.
        return new Vector2(p.X * -dir.Y + p.Z * dir.X, (p.X * dir.X + p.Z * dir.Y) * stretch);
      }
    }

    void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
      Tri(a, b, c);
      Tri(a, c, d);
    }
  }

  public override void _Process(double delta)
  {
    if (_cells.Count == 0)
      return;

    var player = GetTree().GetFirstNodeInGroup("player") as Player;
    bool sameFloor = player != null && player.Floor == Def!.Level;
    // HideAllRoofs counts as being under every roof, whatever the floor.
    bool under = House.HideAllRoofs || sameFloor && _cells.Contains(player!.Tile);
    bool near = false;
    if (sameFloor && !under)
    {
      // This cheap bounds test skips the 25-cell scan when the player is far away.
      if (_bounds.Grow(2).HasPoint(player!.Tile))
      {
        for (int dz = -2; dz <= 2 && !near; dz++)
          for (int dx = -2; dx <= 2 && !near; dx++)
            near = _cells.Contains(player.Tile + new Vector2I(dx, dz));
      }
    }

    // The targets are 0.12 when all roofs are hidden, 0 when under this roof, 0.28 within two
    // tiles of a cell, and 1 otherwise.
    float target = under ? (House.HideAllRoofs ? 0.12f : 0f) : near ? 0.28f : 1f;
    if (Mathf.IsEqualApprox(_alpha, target))
      return;

    // The fade moves at 4 per second, so going from 1 to 0.28 takes about 0.18 s. A global hide
    // jumps to the target at once.
    _alpha = House.HideAllRoofs ? target : Mathf.MoveToward(_alpha, target, (float)delta * 4f);
    // At full alpha the material returns to opaque rendering.
    _mat!.Transparency = _alpha < 1f ? BaseMaterial3D.TransparencyEnum.Alpha : BaseMaterial3D.TransparencyEnum.Disabled;
    var color = _mat.AlbedoColor;
    color.A = _alpha;
    _mat.AlbedoColor = color;
    Visible = !_covered && _alpha > 0.01f;
  }
}
