using System;
using System.Linq;
using System.Text.Json;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;
using Godot;

namespace JuegoMmo
{
    public partial class World
    {
        /// <summary>
        /// Registration order matters here: each stud step reads back the "_post" and "_arm" parts
        /// registered just before it under the same key.
        /// </summary>
        static World()
        {
            // Shared by the wall posts and arms and by the brace in the floor edge model.
            const float postThickness = 0.3f;

            // For one style, registers a square post centred on the origin and an arm that runs
            // along -Z from the post's face, each in a main and an "_ext" variant.
            void RegisterWall(string style, Material mat)
            {
                // Main parts run from y=0 up to WallHeight. The "_ext" box is 2.3 tall and centred
                // at -2.3 + 1.15 = -1.15, so it spans -2.3 to 0, just below the main part.
                foreach (var (suffix, from, height) in new[] { ("", 0f, WallHeight), ("_ext", -2.3f, 2.3f) })
                {
                    ModelLibrary.Register("proc://" + style + "_post" + suffix, new()
                    {
                        new(new BoxMesh
                            { Size = new Vector3(postThickness, height, postThickness), Material = mat },
                            new Transform3D(Basis.Identity, Vector3.Up * (from + height / 2f))),
                    });
                    // The arm is centred at z = -(0.15 + 0.175) = -0.325, so it spans -0.15 (the
                    // post face) to -0.5.
                    var depth = 0.35f;
                    ModelLibrary.Register("proc://" + style + "_arm" + suffix, new()
                    {
                        new(new BoxMesh
                            { Size = new Vector3(postThickness, height, depth), Material = mat },
                            new Transform3D(Basis.Identity,
                                new Vector3(0, from + height / 2f, -(postThickness / 2 + depth / 2)))),
                    });

                    // The pattern binds as style is ("wall" or "ashlar" or ...), so only the main
                    // variant of these four styles gets a cap; "_ext" parts and other styles never
                    // do.
                    if (suffix == "" && style is "wall" or "ashlar" or "brick" or "sandstone")
                    {
                        const float studWide = 0.4f, studHigh = 0.12f;
                        // A stud 0.12 tall centred 0.06 below the top spans WallHeight - 0.12 to
                        // WallHeight. At 0.4 wide it overhangs the 0.3 post by 0.05 on each side.
                        var topY = from + height - studHigh / 2f;
                        // The post list just registered is copied, extended with the stud and
                        // registered again under the same key.
                        var posts = ModelLibrary.Parts("proc://" + style + "_post").ToList();
                        posts.Add(new(new BoxMesh
                            { Size = new Vector3(studWide, studHigh, studWide), Material = mat },
                            new Transform3D(Basis.Identity, Vector3.Up * topY)));
                        ModelLibrary.Register("proc://" + style + "_post", posts);
                        // The arm cap keeps the arm's depth and z offset, so it runs the full
                        // length of the arm.
                        var arms = ModelLibrary.Parts("proc://" + style + "_arm").ToList();
                        arms.Add(new(new BoxMesh
                            { Size = new Vector3(studWide, studHigh, depth), Material = mat },
                            new Transform3D(Basis.Identity, new Vector3(0, topY, -(postThickness / 2 + depth / 2)))));
                        ModelLibrary.Register("proc://" + style + "_arm", arms);
                    }
                }
            }

            // In non-stylized mode this texture material is used for "wall".
            Material castle = Stylized
                ? CutawayStone("res://assets/fab/fantastic_village/models/T_stonebrick_01_BC.png",
                    "res://assets/fab/fantastic_village/models/T_stonebrick_01_N.png")
                : TextureMaterial("castle_brick_01", 0.5f);
            RegisterWall("wall", Stylized
                ? CutawayStone("res://assets/fab/fantastic_village/models/T_stonebrick_02_BC.png",
                    tint: new Color(0.92f, 0.9f, 0.88f))
                : castle);
            // Every style except "wall", and all the structures below, exist only in stylized
            // mode.
            if (Stylized)
            {
                RegisterWall("ashlar", CutawayStone("res://assets/fab/fantastic_village/models/T_stonebrick_02_BC.png",
                    tint: new Color(1.25f, 1.2f, 1.1f)));
                RegisterWall("plaster", CutawayStone("res://assets/fab/fantastic_village/models/T_wall_02_BC.png",
                    "res://assets/fab/fantastic_village/models/T_wall_02_N.png", 0.5f));
                AddTimberFrame();
                RegisterWall("bark", CutawayStone("res://assets/fab/fantastic_nature/models/T_wood_02_BC.png",
                    "res://assets/fab/fantastic_nature/models/T_wood_02_N.png", 0.6f,
                    tint: new Color(0.85f, 0.75f, 0.65f)));
                var wood = Tint(Styled("res://assets/fab/fantastic_village/models/T_wood_planks_03_BC.png",
                    null, 0.9f), new Color(0.6f, 0.45f, 0.32f));
                var rope = new StandardMaterial3D
                    { AlbedoColor = new Color(0.72f, 0.6f, 0.42f), Roughness = 1f };
                ModelLibrary.Register("proc://rope_post", new()
                {
                    new(new BoxMesh { Size = new Vector3(.1f, 1f, .1f), Material = wood },
                        new Transform3D(Basis.Identity, Vector3.Up * .5f)),
                });
                // Two strands 0.04 thick at heights 0.9 and 0.5 run 0.5 along -Z from the post
                // centre.
                var armLength = .5f;
                ModelLibrary.Register("proc://rope_arm", new()
                {
                    new(new BoxMesh
                        { Size = new Vector3(.04f, .04f, armLength), Material = rope },
                        new Transform3D(Basis.Identity,
                            new Vector3(0, .9f, -armLength / 2))),
                    new(new BoxMesh
                        { Size = new Vector3(.04f, .04f, armLength), Material = rope },
                        new Transform3D(Basis.Identity, new Vector3(0, .5f, -armLength / 2))),
                });
                // The rope "_ext" keys are given empty part lists, so they add no geometry below
                // ground.
                foreach (var m in new[] { "post", "arm" })
                    ModelLibrary.Register("proc://rope_" + m + "_ext", new());
                // A self-contained rail: posts at x = ±0.45 on the z = -0.45 line, joined by two
                // strands 1 unit long at the same heights as rope_arm.
                ModelLibrary.Register(RopeRailPath, new()
                {
                    new(new BoxMesh
                        { Size = new Vector3(.09f, 1f, .09f), Material = wood },
                        new Transform3D(Basis.Identity, new Vector3(-.45f, .5f, -.45f))),
                    new(new BoxMesh
                        { Size = new Vector3(.09f, 1f, .09f), Material = wood },
                        new Transform3D(Basis.Identity, new Vector3(.45f, .5f, -.45f))),
                    new(new BoxMesh
                        { Size = new Vector3(1f, .04f, .04f), Material = rope },
                        new Transform3D(Basis.Identity, new Vector3(0, .9f, -.45f))),
                    new(new BoxMesh
                        { Size = new Vector3(1f, .04f, .04f), Material = rope },
                        new Transform3D(Basis.Identity, new Vector3(0, .5f, -.45f))),
                });
                RegisterWall("brick", CutawayStone("res://assets/fab/fantastic_village/models/T_stonebrick_01_BC.png",
                    "res://assets/fab/fantastic_village/models/T_stonebrick_01_N.png"));
                RegisterWall("wood", CutawayStone("res://assets/fab/fantastic_village/models/T_wood_planks_03_BC.png",
                    null, 0.6f));
                RegisterWall("sandstone", CutawayStone("res://assets/fab/fantastic_village/models/T_stonebrick_02_BC.png",
                    tint: new Color(1.3f, 1.12f, 0.82f)));
                RegisterWall("dungeon", DungeonBrick(WallHeight));

                var hull = Tint(Styled("res://assets/fab/fantastic_village/models/T_wood_planks_06_BC.png",
                    null, 0.6f), new Color(0.62f, 0.48f, 0.38f));
                // Hull wall thickness along Z: 0.275.
                const float hullThick = 0.22f + 0.055f;
                // In each tuple, top is the lower Y bound and depth the upper one. Main: height
                // 0.9 - (-1) = 1.9, centred at -0.05, so it spans -1 to 0.9. "_ext": height 3.65,
                // centred at -1.775, so it spans -3.6 to 0.05.
                foreach (var (suffix, top, depth) in new[] { ("", -1f, 0.9f), ("_ext", -3.6f, .05f) })
                {
                    const float post = 0.45f;
                    ModelLibrary.Register("proc://hull_post" + suffix, new()
                    {
                        new(new BoxMesh
                            { Size = new Vector3(post, depth - top, post), Material = hull },
                            new Transform3D(Basis.Identity, Vector3.Up * (top + (depth - top) / 2))),
                    });
                    // The arm is centred at z = -(0.225 + 0.1375) = -0.3625, so it spans the post
                    // face at -0.225 to -0.5.
                    ModelLibrary.Register("proc://hull_arm" + suffix, new()
                    {
                        new(new BoxMesh
                            { Size = new Vector3(post, depth - top, hullThick), Material = hull },
                            new Transform3D(Basis.Identity,
                                new Vector3(0, top + (depth - top) / 2, -(post / 2 + hullThick / 2)))),
                    });
                }
                // The diagonal piece runs from the origin to z = -0.7071 and, like the main hull
                // post, spans y -1 to 0.9.
                var diagonal = 0.7071f;
                ModelLibrary.Register("proc://hull_diag", new()
                {
                    new(new BoxMesh
                        { Size = new Vector3(0.45f, 1.9f, diagonal), Material = hull },
                        new Transform3D(Basis.Identity,
                            new Vector3(0, 1.9f / 2 - 1, -diagonal / 2))),
                });
                // The lintel is 0.45 tall centred at 1.975, so it spans 1.75 to 2.2. Its 1.02
                // width overhangs one unit by 0.01 on each side.
                ModelLibrary.Register(LintelPath, new()
                {
                    new(new BoxMesh
                        { Size = new Vector3(1.02f, 0.45f, .36f), Material = CutawayStone(
                            "res://assets/fab/fantastic_village/models/T_stonebrick_02_BC.png",
                            tint: new Color(1.1f, 1.07f, 1f)) },
                        new Transform3D(Basis.Identity, new Vector3(0, 1.975f, 0))),
                });

                var dock = Tint(Styled("res://assets/fab/fantastic_village/models/T_wood_planks_03_BC.png",
                    null, 0.9f), new Color(0.5f, 0.37f, 0.28f));
                // The plank is 0.32 tall centred at -0.14, so it spans -0.3 to 0.02 along the z =
                // -0.5 edge. The brace under it spans -0.625 to -0.275.
                ModelLibrary.Register(FloorEdgePath, new()
                {
                    new(new BoxMesh
                        { Size = new Vector3(1.02f, 0.32f, 0.16f), Material = dock },
                        new Transform3D(Basis.Identity, new Vector3(0, -0.14f, -0.5f))),
                    new(new BoxMesh
                        { Size = new Vector3(0.12f, 0.35f, postThickness), Material = dock },
                        new Transform3D(Basis.Identity, new Vector3(0, -0.45f, -0.42f))),
                });
                var railing = Tint(Styled("res://assets/fab/fantastic_village/models/T_wood_planks_06_BC.png",
                    null, 0.6f), new Color(0.7f, 0.56f, 0.44f));
                // The board spans y -0.7 to 0.05 on the z = -0.5 edge. A 1.5 post centred at -0.5
                // spans -1.25 to 0.25 near one end, at x = -0.38.
                ModelLibrary.Register(DockEdgePath, new()
                {
                    new(new BoxMesh
                        { Size = new Vector3(1.02f, 0.75f, .1f), Material = railing },
                        new Transform3D(Basis.Identity, new Vector3(0, -0.325f, -0.5f))),
                    new(new BoxMesh
                        { Size = new Vector3(0.2f, 1.5f, 0.2f), Material = railing },
                        new Transform3D(Basis.Identity, new Vector3(-0.38f, -0.5f, -0.52f))),
                });
            }

            // Runs in both modes, after all the styles above have been registered.
            RegisterCaveAndStairs();
        }

        /// <summary>
        /// RandiRange includes both bounds, so the upper bound is Length - 1 to stay within the
        /// array.
        /// </summary>
        private static string Pick(string[] list, RandomNumberGenerator rng)
            => list[rng.RandiRange(0, list.Length - 1)];

        /// <summary>
        /// Example: a pine rolling 0.6 with size 2 is clamped to 1.2, giving scale 0.72. An oak's
        /// base is 0.48–0.58. Without rot, yaw is random in 0–360 degrees.
        /// </summary>
        private static void AddTree(InstanceBatch batch, Vector3 pos, bool pine, float size,
            RandomNumberGenerator rng, float? rot = null)
        {
            var height = (pine ? rng.RandfRange(0.55f, 0.65f) : rng.RandfRange(0.48f, 0.58f))
                         * Mathf.Clamp(size, 0.8f, 1.2f);
            batch.Add(ModelLibrary.PathFor("fab_nature", Pick(pine ? Pines : Oaks, rng)),
                ModelLibrary.Placement(pos, height, rot ?? rng.Randf() * 360f));
        }

        /// <summary>
        /// Returns fire amount and range for a prop. Only "SM_PROP_brazier_0…" names and the two
        /// exact firepit names match; everything else gets null.
        /// </summary>
        private static (float Amount, float Range)? FireOn(string model) => model switch
        {
            _ when model.StartsWith("SM_PROP_brazier_0") => (0.62f, 3.2f),
            "SM_PROP_firepit_woodpile" => (0.20f, 3f), "SM_PROP_firepit" => (0.15f, 3.5f), _ => null,
        };

        /// <summary>
        /// Arms are tested top-down, so the prefix guards win over any exact name that also matches
        /// a prefix. The result is light colour, range and height; null means the prop has no
        /// light.
        /// </summary>
        private static (Color Color, float Range, float Height)? PropLight(string model)
            => model switch
            {
                _ when model.StartsWith("SM_PROP_brazier") || model.StartsWith("SM_PROP_campfire")
                       || model.StartsWith("SM_PROP_firepit") || model.StartsWith("SM_PROP_fireplace")
                    => (new Color(1f, 0.6f, 0.3f), 2.4f, 6f),
                _ when model.StartsWith("SM_PROP_lantern") || model.StartsWith("SM_PROP_streetlamp")
                    => (new Color(1f, 0.78f, 0.45f), 2f, 5f),
                _ when model.StartsWith("SM_PROP_torch") => (new Color(1f, 0.62f, 0.32f), 2f, 5f),
                _ when model.StartsWith("SM_PROP_candle") => (new Color(1f, 0.75f, 0.45f), 0.8f, 2.5f),

                "cave_brazier" => (new Color(1f, 0.6f, 0.3f), 2.4f, 6f),
                "cave_crystals" => (new Color(0.55f, 0.45f, 1f), 1.2f, 4f),
                "cave_mushrooms" => (new Color(0.3f, 0.9f, 0.85f), 0.8f, 3f),

                "portal" => (new Color(0.45f, 0.85f, 1f), 3.5f, 6f),
                "nexus_capsule" => (new Color(0.45f, 0.85f, 1f), 1.2f, 3.5f),
                "lamp_crystal" => (new Color(0.45f, 0.85f, 1f), 2.4f, 5.5f),

                "Campfire" => (new Color(1f, 0.6f, 0.3f), 2.4f, 6f),
                "Oven" => (new Color(1f, .55f, 0.25f), 1.4f, 5f),

                "elf_rune_stone" => (new Color(0.35f, 0.95f, .9f), 2.2f, 5.5f),
                "elf_root_arch" => (new Color(0.35f, 0.95f, 0.9f), 2.6f, 6f),
                "elf_sacred_tree" => (new Color(1f, 0.82f, 0.45f), 2f, 8f),
                "elf_fishing_spot" => (new Color(1f, .72f, .4f), 1.4f, StoreyHeight),
                "SM_PROP_safe_interior" => (new Color(0.45f, 0.85f, 1f), .9f, 2.4f),
                "dungeon_portal" => (new Color(0.55f, 0.6f, 1f), 3.2f, 8f),
                "dungeon_board" => (new Color(0.35f, 0.95f, 0.9f), 1.2f, 3.5f),

                "thais_pergola" => (new Color(1f, 0.74f, 0.42f), 1.8f, 5f),
                "thais_supply_stall" => (new Color(1f, 0.76f, 0.45f), 1.1f, 3.5f),

                _ => null,
            };

        private bool IsWallAt(int x, int y, int floor)
            => Map.ObstacleAt(x, y, floor) == Obstacle.Wall;

        /// <summary>
        /// Walks the levels upward from floor + 1 until Map.HasLevel fails, returning true at the
        /// first level whose ground at (x, y) is one of the listed kinds. A level with any other
        /// ground does not stop the scan. A level past the first missing one is never checked.
        /// </summary>
        private bool UnderPlateau(int x, int y, int floor)
        {
            for (var above = floor + 1; Map.HasLevel(above); above++)
            {
                var cover = Map.GroundAt(x, y, above);
                if (cover is Ground.Grass or Ground.Tallgrass or Ground.Wildflower
                    or Ground.Path or Ground.Floor or Ground.Sand or Ground.Water)
                    return true;
            }

            return false;
        }
    }
}
