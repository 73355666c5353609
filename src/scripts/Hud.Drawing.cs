/*
 * Draws the HUD's overlay over the 3D view: the minimap with creature dots, clock and coordinates;
 * tile outlines for the hover tile, the walk goal and the target; health and mana arcs; creature
 * labels and bars; party pings, rings and off-screen arrows; and timed messages, level-up banner,
 * speech and floating text. Most elements project a world point with Hud.ToScreen and are skipped
 * whenever that projection fails. DrawMinimap caches the drawn rectangle, source offset and cell
 * size, and MinimapTile reads that cache to turn a screen point back into a tile, so it returns
 * null until a minimap has been drawn. The ping, status and level-up drawing also prune expired
 * entries from Hud state as they go.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elderfalls.Shared;
using Godot;

namespace JuegoMmo
{
	public partial class Hud : CanvasLayer
	{
		/// <summary>Sobre-el-mundo del HUD: minimapa y overlays de combate en el viewport.</summary>
		private partial class Overlay : Control
		{
			private void DrawMinimap(Godot.Font font)
			{
				var p = Hud.Player;
				var w = p?.World;
				var img = w?.MinimapImage;
				if (img == null) return;
				// The texture is rebuilt only when the world's MinimapVersion differs from the
				// cached one, so the image is uploaded once per change rather than every frame.
				if (_minimapVersion != w.MinimapVersion)
				{
					_minimapTex = ImageTexture.CreateFromImage(img);
					_minimapVersion = w.MinimapVersion;
				}
				// The visible window is at most 52 tiles per side, and a smaller image is shown
				// whole. The cell size makes the larger side fill 160 px; a 52×52 window gives
				// 160/52 ≈ 3.08 px per tile.
				int size = Mathf.Min(img.GetWidth(), 52);
				int sizeY = Mathf.Min(img.GetHeight(), 52);
				float cell = Mathf.Min(160f / size, 160f / sizeY);
				// The window is centred on the player and clamped inside the image. With an image
				// 200 wide, player X 10 gives 10-26 = -16, clamped to 0. Player X 190 gives 164,
				// clamped to 148.
				var src = new Vector2I(
					Mathf.Clamp(p.Tile.X - size / 2, 0, img.GetWidth() - size),
					Mathf.Clamp(p.Tile.Y - sizeY / 2, 0, img.GetHeight() - sizeY));

				var vp = GetViewportRect().Size;
				var box = new Vector2(size, sizeY) * cell;
				// The panel is anchored to the left edge of the sidebar, and its height comes from
				// SidebarHeader.
				var mrect = new Rect2(vp.X - SidebarWidth + 6, 6 + 6, 224 - 6, SidebarHeader - 6);
				DrawStyleBox(Panel(), mrect);

				// The map box is centred horizontally in the panel and starts 12 px below its top.
				var origin = new Vector2(mrect.Position.X + (mrect.Size.X - box.X) / 2, mrect.Position.Y + 12);
				// The map is drawn in three layers: a dark backing 2 px larger on each side, the
				// texture region, then an unfilled frame the same size as the backing.
				DrawRect(new Rect2(origin - Vector2.One * 2, box + Vector2.One * 4), new Color(0, 0, 0, 0.75f));
				DrawTextureRectRegion(_minimapTex, new Rect2(origin, box), new Rect2(src, new Vector2(size, sizeY)));
				DrawRect(new Rect2(origin - Vector2.One * 2, box + Vector2.One * 4),
					new Color(0.55f, 0.6f, 0.62f, 0.6f), false);

				// These cached values are what MinimapTile uses to map clicks back to tiles.
				_miniRect = new Rect2(origin, box);
				_miniSrc = src;
				_miniPx = cell;

				// Gente: solo los de mi plano (si no, a un andamio se le ven los de planta baja).
				foreach (var c in Creature.All)
				{
					// Each creature's position is taken relative to the window. Dead creatures,
					// creatures on another floor than ViewFloor, and creatures outside the window
					// are skipped.
					var ct = c.Tile - src;
					if (c.IsDead || c.Floor != w.ViewFloor || ct.X < 0 || ct.Y < 0 || ct.X >= size || ct.Y >= sizeY) continue;
					// Mobs en rojo, npcs en celeste; miembros del grupo en verde, otros jugadores en amarillo
					Color col = c switch
					{
						JuegoMmo.Player => Colors.White,
						Npc => new Color(0.4f, 0.8f, 1.0f, 1f),
						Townsfolk => new Color(0.85f, 0.80f, 0.65f, 1f),
						Helper => new Color(0.50f, 0.90f, 1.0f, 1f),
						Net.RemotePlayer r => PartyInfo.IsMember(r.DisplayName) ? PartyGreen : Colors.Yellow,
						_ => new Color(1f, 0.2f, 0.2f, 1f),
					};
					// Each creature becomes one cell-sized square at its window offset.
					DrawRect(new Rect2(origin + (Vector2)ct * cell, new Vector2(cell, cell)), col);
				}

				// Hora del día y coordenadas bajo el minimapa.
				float labelY = origin.Y + box.Y + 17;
				// The clock is left-aligned under the map.
				DrawString(
					font,
					new Vector2(origin.X, labelY),
					w.ClockText,
					HorizontalAlignment.Left,
					fontSize: 12,
					modulate: new Color(0.9f, 0.85f, 0.7f)
				);
				// The coordinates share the clock's baseline but are right-aligned within the
				// map's width.
				DrawString(
					font,
					new Vector2(origin.X, labelY),
					$"{p.Tile.X}, {p.Tile.Y}",
					HorizontalAlignment.Right,
					box.X,
					11,
					new Color(0.65f, 0.68f, 0.7f)
				);
			}

			/// <summary>
			/// The hover outline is suppressed while the mouse is over UI or not over any tile.
			/// </summary>
			private void DrawHover()
			{
				// El tile donde va a caer el rayo, marcado en el suelo.
				if (Hud.Player == null) return;
				var mp = GetGlobalMousePosition();
				if (Hud.OverUi(mp)) return;
				if (Hud.ScreenToTile(mp) is not Vector2I tile) return;
				// The outline is inset to a half-extent of 0.47 world units around the tile point.
				if (!TileOutline(tile, 0.47f, out var pts)) return;
				DrawPolyline(pts, new Color(0.55f, 0.8f, 1f, 0.7f), 1.5f);
			}

			/// <summary>Contorno de un tile proyectado a la pantalla (falso si algún punto cae detrás de la cámara).</summary>
			private bool TileOutline(Vector2I tile, float half, out Vector2[] pts)
			{
				// The outline is lifted 0.02 above the tile's world point.
				var c = GameConfig.TileToWorld(tile) + Vector3.Up * 0.02f;
				var corners = new[]
				{
					c + new Vector3(-half, 0, -half), c + new Vector3(half, 0, -half),
					c + new Vector3(half, 0, half), c + new Vector3(-half, 0, half),
				};
				// Five points are used, the last repeating the first, so DrawPolyline closes the
				// square. If any corner fails to project, the method returns false with pts only
				// partly filled.
				pts = new Vector2[5];
				for (int i = 0; i < 4; i++)
				{
					if (!Hud.ToScreen(corners[i], out pts[i])) return false;
				}
				pts[4] = pts[0];
				return true;
			}

			private void DrawArcs()
			{
				// The radius is the screen distance covered by 1.15 world units to the player's
				// right, with a floor of 30 px, so the arcs scale with zoom.
				if (!Settings.Current.ShowArcs) return;
				var p = Hud.Player;
				if (p == null || p.IsDead) return;
				if (!Hud.ToScreen(p.GlobalPosition + Vector3.Up * 1f, out var c)) return;
				if (!Hud.ToScreen(p.GlobalPosition + Vector3.Up * 1f + Vector3.Right * 1.15f, out var edge)) return;

				float r = Mathf.Max(30, edge.X - c.X);
				// Both fractions are clamped to 0..1 and are 0 when the maximum is 0.
				float hp = p.MaxHealth > 0 ? Mathf.Clamp((float)p.Health / p.MaxHealth, 0f, 1f) : 0f;
				float mn = p.MaxMana > 0 ? Mathf.Clamp((float)p.Mana / p.MaxMana, 0f, 1f) : 0f;

				var back = new Color(0, 0, 0, 0.35f);
				// The health arc spans π±0.55 rad on the left. Its fill grows from π-0.55 by
				// 1.1·hp, so hp 0.5 ends exactly at π.
				DrawArc(c, r, Mathf.Pi - 0.55f, Mathf.Pi + 0.55f, 24, back, 7);
				var col = HealthColor(hp);
				col.A = 0.85f;
				DrawArc(c, r, Mathf.Pi - 0.55f, Mathf.Pi - 0.55f + (Mathf.Pi + 0.55f - (Mathf.Pi - 0.55f)) * hp, 24, col, 5);
				// The mana backing on the right runs from 0.55 to -0.55. It is drawn even with no
				// mana, but the fill that runs toward -0.55 by mn appears only when MaxMana is
				// above zero.
				DrawArc(c, r, 0.55f, -0.55f, 24, back, 7);
				if (p.MaxMana > 0)
				{
					DrawArc(c, r, 0.55f, 0.55f + (-0.55f - 0.55f) * mn, 24, new Color(0.25f, 0.45f, 1f, 0.85f), 5);
				}
			}

			private void DrawWalkGoal()
			{
				// Nothing is drawn unless the player has a WalkGoal.
				if (Hud.Player is not { WalkGoal: Vector2I goal }) return;
				var w = GameConfig.TileToWorld(goal) + Vector3.Up * 0.03f;
				// The half-size pulses between 0.27 and 0.37 with sin(Now·6).
				float half = 0.32f + 0.05f * Mathf.Sin((float)Now * 6f);
				// The corners sit on the axes, so the goal marker is a diamond, unlike the square
				// hover outline.
				var corners = new[]
				{
					w + new Vector3(0, 0, -half), w + new Vector3(half, 0, 0), w + new Vector3(0, 0, half), w + new Vector3(-half, 0, 0),
				};
				var pts = new Vector2[5];
				for (int i = 0; i < 4; i++)
				{
					if (!Hud.ToScreen(corners[i], out pts[i])) return;
				}
				pts[4] = pts[0];
				DrawPolyline(pts, new Color(1, 1, 1, 0.85f), 2f);
			}
            public Vector2I? MinimapTile(Vector2 screen)
            {
                // Returns null when the minimap is hidden, has never been drawn (_miniPx 0), or
                // the point is outside it. With cells of 3.08 px, a point 31 px right and 10 px
                // down gives rel (10.06, 3.25), which floors to (10, 3) added to _miniSrc.
                if (!ShowMinimap || _miniPx <= 0 || !_miniRect.HasPoint(screen)) return null;
                var rel = (screen - _miniRect.Position) / _miniPx;
                return _miniSrc + new Vector2I(Mathf.FloorToInt(rel.X), Mathf.FloorToInt(rel.Y));
            }
            private void DrawTargetSquare()
            {
                var t = Hud.Player?.Target;
                // The target must be alive and on the player's own Floor, which is not necessarily
                // ViewFloor.
                if (t == null || t.IsDead || t.Floor != Hud.Player.Floor) return;

                // The 1×1 square follows the target's actual position rather than its tile centre.
                Vector3 c = t.GlobalPosition;
                var corners = new[]
                {
                    c + new Vector3(-0.5f, 0.02f, -0.5f), c + new Vector3(0.5f, 0.02f, -0.5f),
                    c + new Vector3(0.5f, 0.02f, 0.5f), c + new Vector3(-0.5f, 0.02f, 0.5f),
                };
                var pts = new Vector2[5];
                for (int i = 0; i < 4; i++)
                {
                    if (!Hud.ToScreen(corners[i], out pts[i])) return;
                }
                pts[4] = pts[0];
                DrawPolyline(pts, new Color(1, 0.1f, 0.1f, 1), 2.5f);
            }

            private void DrawCreatureLabels(Godot.Font font)
            {
                // Without a player, distance is measured from tile (0,0).
                var me = Hud.Player?.Tile ?? Vector2I.Zero;
                foreach (var c in Creature.All)
                {
                    // Labels are drawn only for living creatures within Near(me, 22) whose floor
                    // matches their world's ViewFloor.
                    if (c.IsDead || !c.Near(me, 22) || c.Floor != c.World.ViewFloor) continue;
                    if (!Hud.ToScreen(c.GlobalPosition + Vector3.Up * c.HeadHeight, out var at)) continue;

                    // The fraction is 1 when MaxHealth is 0. It is not clamped, so it scales the
                    // bar width directly.
                    float hp = c.MaxHealth > 0 ? (float)c.Health / c.MaxHealth : 1f;
                    var tone = HealthColor(hp);

                    // Letrerías
                    if (c is Helper h)
                    {
                        // Remaining seconds are shown as m:ss, so 75 seconds reads "1:15".
                        var t = TimeSpan.FromSeconds(h.SecondsLeft);
                        DrawOutlined(font, $"{c.DisplayName} · {t:m\\:ss}", new Vector2(at.X, at.Y - 6),
                            12, new Color(0.5f, 0.9f, 1f));
                    }
                    else if (c is Townsfolk)
                    {
                        DrawOutlined(font, c.DisplayName, new Vector2(at.X, at.Y - 6),
                            11, new Color(0.9f, 0.86f, 0.74f, 0.85f));
                    }
                    else if (c is Npc)
                    {
                        DrawOutlined(font, c.DisplayName, new Vector2(at.X, at.Y - 6),
                            13, new Color(0.55f, 0.85f, 1f));
                        // A quest marker, when present, floats above the name with a ±2 px bob.
                        // Otherwise a talk bubble is drawn.
                        var mark = Hud.Player == null ? null : Quests.Marker(Hud.Player, ((Npc)c).NpcId);
                        if (mark != null)
                        {
                            // Marca de misión, amarilla y flotando
                            DrawOutlined(
                                font,
                                mark.ToString()!,
                                new Vector2(at.X, at.Y - 26 + Mathf.Sin((float)Now * 3f) * 2),
                                28,
                                new Color(1f, 0.85f, 0.2f)
                            );
                        }
                        else
                        {
                            DrawTalkIcon(new Vector2(at.X, at.Y - 34));
                        }
                    }
                    else
                    {
                        // All other creatures get a 28×4 bar with a 1 px black frame, filled to
                        // 28·hp. The name is in the health tone, except remote party members, who
                        // are green.
                        var bar = new Rect2(at.X - 14, at.Y - 6, 28, 4);
                        DrawRect(bar.Grow(1), Colors.Black);
                        DrawRect(new Rect2(bar.Position, new Vector2(bar.Size.X * hp, bar.Size.Y)), tone);
                        if (c.DisplayName.Length > 0)
                            DrawOutlined(
                                font,
                                c.DisplayName,
                                new Vector2(at.X, at.Y - 10),
                                13,
                                c is Net.RemotePlayer && PartyInfo.IsMember(c.DisplayName)
                                    ? new Color(.55f, 1f, .6f)
                                    : tone
                            );
                        // The voice icon sits 10 px past the right end of the name, measured at
                        // size 13.
                        if (c.TalkingUntil > Now)
                            DrawVoiceIcon(new Vector2(at.X + font.GetStringSize(c.DisplayName, fontSize: 13).X / 2 + 10, at.Y - 15));
                    }
                }
            }

            // Icono de voz: altavoz verde con ondas que laten.
            private void DrawVoiceIcon(Vector2 c)
            {
                // The wave alpha oscillates between 0.2 and 1.0, and the outer wave uses 70% of
                // it.
                var col = new Color(.45f, 1f, .5f);
                // Altavoz diminuto + dos ondas que laten
                DrawRect(new Rect2(c.X - 5, c.Y - 2, 3, 4), col);
                DrawColoredPolygon(new[]
                {
                    new Vector2(c.X - 2, c.Y - 2), new Vector2(c.X + 2, c.Y - 5),
                    new Vector2(c.X + 2, c.Y + 5), new Vector2(c.X - 2, c.Y + 2),
                }, col);
                float ph = 0.6f + 0.4f * Mathf.Sin((float)Now * 12f);
                var arc = col;
                arc.A = ph;
                DrawArc(c + new Vector2(2, 0), 5, -0.9f, 0.9f, 8, arc, 1.5f);
                arc.A = ph * 0.7f;
                DrawArc(c + new Vector2(2, 0), 8.5f, -0.9f, 0.9f, 10, arc, 1.5f);
            }

            // Avisos sobre los personajes señalados y marcas de cada miembro del grupo.
            private void DrawPartyMarks(Godot.Font font)
            {
                var me = Hud.Player;
                if (me == null) return;
                var net = Net.NetClient.Instance;
                double now = Now;
                // Iterating a ToList snapshot lets expired entries be removed from Pings inside
                // the loop.
                foreach (var (id, (until, who)) in PartyInfo.Pings.ToList())
                {
                    if (now > until) { PartyInfo.Pings.Remove(id); continue; }
                    var c = net?.ById(id);
                    if (c == null || c.IsDead || c.Floor != me.World.ViewFloor
                        || !Hud.ToScreen(c.GlobalPosition + Vector3.Up * (c.HeadHeight + 0.9f), out var at)) continue;
                    // The marker bobs ±3 px over time.
                    float bob = Mathf.Sin((float)now * 6f) * 3;
                    var p = at + new Vector2(0, -16 + bob);
                    var red = new Color(1f, 0.25f, 0.2f);
                    DrawColoredPolygon(new[]
                    {
                        p + new Vector2(0, -11), p + new Vector2(9, 0),
                        p + new Vector2(0, 11), p + new Vector2(-9, 0),
                    }, red);
                    DrawString(font, p + new Vector2(-2.5f, 5), "!", fontSize: 14, modulate: Colors.White);
                    DrawOutlined(font, who, p + new Vector2(0, -15), 10, red.Lightened(0.3f));
                }

                // Cerco y chapa de cada miembro. El líder lleva corona encima del cerco.
                if (!PartyInfo.InParty) return;
                // Arrows are kept inside a band that is the view inset 10 px on the sides and 34
                // px at the top. Its bottom stops 8 px above whichever is higher, the view bottom
                // or the action bar top.
                var view = Hud._view.GetGlobalRect();
                float ceiling = Mathf.Min(view.End.Y, Hud._actionBar.GetGlobalRect().Position.Y) - 8;
                var band = new Rect2(view.Position.X + 10, view.Position.Y + 34, view.Size.X - 20, ceiling - view.Position.Y - 34);
                foreach (var m in PartyInfo.State.Members)
                {
                    int id = m.Id;
                    // Without a net client, the player's own entry is recognised by display name.
                    bool self = id == net?.MyId || (net == null && m.Name == me.DisplayName);
                    bool leader = m.Id == PartyInfo.State.LeaderId;
                    var col = leader ? new Color(1f, .82f, .25f) : PartyGreen;
                    var c = self ? me : net?.ById(m.Id);
                    if (c != null && !c.IsDead && c.Floor == me.World.ViewFloor
                        && Hud.ToScreen(c.GlobalPosition, out var feet))
                    {
                        // Cerco en el suelo: se ve siempre aunque esté de espaldas y de lejos.
                        Hud.ToScreen(c.GlobalPosition + new Vector3(.55f, 0, 0), out var rim);
                        // The ring radius is the screen length of 0.55 world units sideways, at
                        // least 10 px. The projection result for the rim point is not checked.
                        float ew = Mathf.Max(10f, (rim - feet).Length());
                        // Scaling Y by 0.45 flattens the circle into a ground ellipse. The
                        // transform is reset afterwards so later drawing is not squashed.
                        DrawSetTransform(feet, 0f, new Vector2(1f, .45f));
                        DrawArc(Vector2.Zero, ew, 0f, Mathf.Tau, 40, col with { A = .9f }, 2.5f);
                        DrawArc(Vector2.Zero, ew + 3, 0f, Mathf.Tau, 40, col with { A = .25f }, 2f);
                        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);

                        // Corona sobre la cabeza, entre el cerco y el nombre
                        if (leader && Hud.ToScreen(c.GlobalPosition + Vector3.Up * c.HeadHeight, out var head))
                        {
                            PartyFrames.DrawCrown(this, head + new Vector2(0, -40), 13, 1);
                        }
                        // Members drawn in view skip the off-screen arrow.
                        continue;
                    }
                    // Arrows are shown only for other members on the player's own floor.
                    if (self || m.Floor != me.Floor) continue;

                    // Fuera de vista: flecha en el borde hacia el lado donde está, nombre y distancia.
                    if (!Hud.ToScreen(GameConfig.TileToWorld(new Vector2I(m.X, m.Y)), out var scr)) scr = Vector2.Zero;
                    var mid = band.GetCenter();
                    var dir = scr != Vector2.Zero ? scr - mid : new Vector2(m.X - me.Tile.X, m.Y - me.Tile.Y);
                    // A direction under 1 px gives no usable heading, so that member is skipped.
                    if (dir.LengthSquared() < 1f) continue;
                    dir = dir.Normalized();

                    var half = band.Size / 2 - new Vector2(46, 46);
                    // k stretches the direction to the nearest edge of the band, inset by 46 px.
                    // With half (400, 250) and dir (0.8, 0.6), the candidates are 500 and ~416.7,
                    // so the tip lands on the top or bottom edge. The 0.001 floor avoids dividing
                    // by zero for axis-aligned directions.
                    float k = Mathf.Min(half.X / Mathf.Max(.001f, Mathf.Abs(dir.X)), half.Y / Mathf.Max(.001f, Mathf.Abs(dir.Y)));
                    var tip = mid + dir * k;
                    var nrm = new Vector2(-dir.Y, dir.X);
                    DrawColoredPolygon(new[]
                    {
                        tip + dir * 14, tip - dir * 6 + nrm * 9, tip - dir * 6 - nrm * 9,
                    }, col);
                    // Distance is the larger of the two axis gaps in tiles, so a delta of (5, -8)
                    // shows 8.
                    int dist = Mathf.Max(Mathf.Abs(m.X - me.Tile.X), Mathf.Abs(m.Y - me.Tile.Y));
                    DrawOutlined(font, $"{m.Name} · {dist}", tip - dir * 22 + new Vector2(0, 4), 11, col);
                }
            }

            private void DrawTalkIcon(Vector2 c)
            {
                // Globo
                var bubble = new Rect2(c.X - 13, c.Y - 9, 26, 15);
                // The tail hangs from the bubble's bottom edge. Black copies grown by 1.5 px are
                // drawn first, so the white shapes get an outline.
                var tail = new[] { new Vector2(c.X - 4, bubble.End.Y), new Vector2(c.X + 3, bubble.End.Y), new Vector2(c.X - 6, bubble.End.Y + 6) };
                DrawRect(bubble.Grow(1.5f), Colors.Black);
                DrawColoredPolygon(new[] { tail[0] + new Vector2(-1.5f, 0), tail[1] + new Vector2(1.5f, 0), tail[2] + new Vector2(-1, 2) }, Colors.Black);
                DrawRect(bubble, Colors.White);
                DrawColoredPolygon(tail, Colors.White);
                // Tres puntos
                for (int i = -1; i <= 1; i++) DrawRect(new Rect2(c.X + i * 7 - 2, c.Y - 3, 4, 4), new Color(0.1f, 0.1f, 0.1f));
            }

            private void DrawStatus(Godot.Font font)
            {
                var vp = Hud._view.GetRect();

                // Mensajes del centro: se quitan a los 4 segundos.
                Hud._center.RemoveAll(l => Now - l.At > 4);
                // Messages stack from 70 px below the view centre. Each Outlined call returns the
                // y below its last line, and 4 px are added as a gap.
                float y = vp.GetCenter().Y + 70;
                foreach (var (text, color, at) in Hud._center)
                {
                    float age = (float)(Now - at);
                    // Alpha stays full until the last 0.6 s, so age 3.7 gives 0.5.
                    float a = Mathf.Clamp((4f - age) / 0.6f, 0f, 1f);
                    y = Outlined(font, text, new Vector2(vp.Position.X + 40, y), vp.Size.X - 80, 14, color with { A = a }) + 4;
                }
                if (Hud._bottom is { } b)
                {
                    // The bottom message lasts 3 s, fades over its final 0.5 s, and is drawn 250
                    // px above the view bottom.
                    if (Now - b.At > 3) { Hud._bottom = null; return; }
                    float al = Mathf.Clamp((3f - (float)(Now - b.At)) / 0.5f, 0f, 1f);
                    Outlined(font, b.Text, new Vector2(vp.Position.X + 40, vp.End.Y - 250), vp.Size.X - 80, 14, Colors.White with { A = al });
                }
            }

            private float Outlined(
                Godot.Font font,
                string text,
                Vector2 at,
                float width,
                int size,
                Color color
            )
            {
                // The outline alpha follows the text alpha, so both fade together.
                var outline = new Color(0f, 0f, 0f, color.A);
                // Se parte en líneas para que nada se salga de la ventana
                var lines = new List<string>();
                string current = "";
                foreach (var word in text.Split(' '))
                {
                    string next = current.Length == 0 ? word : current + " " + word;
                    // Greedy word wrap: a word is appended while the line fits. A word wider than
                    // the width alone still becomes its own line, because current is empty.
                    if (font.GetStringSize(next, fontSize: size).X > width && current.Length > 0)
                    {
                        lines.Add(current);
                        current = word;
                    }
                    else current = next;
                }
                if (current.Length > 0) lines.Add(current);

                float y = at.Y;
                foreach (var line in lines)
                {
                    var lp = new Vector2(at.X, y);
                    DrawStringOutline(font, lp, line, HorizontalAlignment.Center, width, size, 4, outline);
                    DrawString(font, lp, line, HorizontalAlignment.Center, width, size, color);
                    // Lines advance by size + 3, and the returned y is the position just below the
                    // last line.
                    y += size + 3;
                }
                return y;
            }

            private void DrawLevelUp(Godot.Font font)
            {
                if (Hud._levelUpAt is not { } at) return;
                float age = (float)(Now - at);
                if (age > 3.2f) { Hud._levelUpAt = null; return; }
                // Fades in over 0.3 s, holds, then fades out from 2.4 s to 3.2 s. Age 2.8 gives
                // alpha 0.5.
                float alpha = Mathf.Clamp(age < 0.3f ? age / 0.3f : (3.2f - age) / 0.8f, 0f, 1f);
                // The title scales from 1.45 at age 0 down to 1 at 0.3 s.
                float scale = 1f + Mathf.Max(0f, 0.3f - age) * 1.5f; // Aparece creciendo
                var c = Hud._view.GetRect().GetCenter() - new Vector2(0, 175);
                var gold = new Color(1f, 0.85f, 0.3f, alpha);
                DrawOutlined(font, Hud._levelUpTitle, c, (int)(46 * scale), gold);
                DrawOutlined(font, Hud._levelUpLine, c + new Vector2(0, 40), 16, new Color(1, 1, 1, alpha));
            }

            // El bocadillo lleva el nombre del npc (con dos puntos) o del PJ (dice) para saber quién habla.
            private void DrawSpeech(Godot.Font font)
            {
                foreach (var (who, text, _) in Hud._speech)
                {
                    if (!Hud.ToScreen(who.GlobalPosition + Vector3.Up * who.HeadHeight, out var at)) continue;
                    var color = SpeechColor(who);
                    string tag = who is Npc ? ":" : " dice:";
                    var lines = new List<string> { who.DisplayName + tag };
                    lines.AddRange(Wrap(Clean(text), 38));
                    // The block is bottom-aligned so the last line always sits at at.Y-30. Three
                    // lines start at at.Y-62.
                    float y = at.Y - 30 - (lines.Count - 1) * 16;
                    foreach (var line in lines)
                    {
                        DrawOutlined(font, line, new Vector2(at.X, y), 14, color);
                        y += 16;
                    }
                }
            }

            // Textos flotantes: suben y se desvanecen. Con su outline.
            private void DrawFloating(Godot.Font font)
            {
                double now = Now;
                foreach (var (at, text, color, born) in Hud._floating)
                {
                    if (!Hud.ToScreen(at, out var scr)) continue;
                    float age = (float)(now - born);
                    var col = color;
                    // Text stays opaque for 0.4 s, then fades to zero at 1.4 s while rising 30 px
                    // per second.
                    col.A = Mathf.Clamp(1.4f - age, 0f, 1f);
                    DrawOutlined(font, text, new Vector2(scr.X + 14, scr.Y - 14 - age * 30f), 16, col);
                }
            }
        }
    }
}
