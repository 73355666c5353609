/*
 * Builds the visual side of the world map: day/night lighting, per-floor minimaps, the terrain
 * control texture and the material library for ground, roofs and walls. UpdateDayNight maps a time
 * fraction to sun, ambient, fog and sky settings, with a separate dark branch below ground.
 * Minimaps, ground materials and island numbers are built lazily and cached in dictionaries or
 * fields, so later calls reuse the first result. The terrain shader relies on matching orders:
 * LayerArray stacks TerrainLayers into texture arrays, BuildMaterials fills tints and scales in
 * that same order, and GroundTexture writes per-cell layer codes from TerrainValue.
 */
using Godot;
using System.Collections.Generic;
using Elderfalls.Shared;
using Elderfalls.Shared.Map;

namespace JuegoMmo;

public partial class World : Node3D
{
    private void UpdateDayNight(double delta)
    {
        // FixedTime, when set, freezes the clock; otherwise the shared world clock plus
        // ClockOffsetMs gives a 0–1 fraction of the day.
        TimeOfDay = FixedTime ?? WorldClock.TimeOfDay(WorldClock.UtcMs + ClockOffsetMs);
        // The 1.6 gain and 0.3 offset saturate the curve: at TimeOfDay 0.5 the sine is 1, so 1.9
        // clamps to 1; at 0 it is -1.3, which clamps to 0; at 0.25 it is 0.3. Full day and full
        // night therefore last a while instead of peaking for an instant.
        float s = Mathf.Clamp(Mathf.Sin((TimeOfDay - 0.25f) * Mathf.Tau) * 1.6f + 0.3f, 0f, 1f); // sol: alto a mediodía, abajo de noche
        // Peaks at 1 when s is 0.5 and falls to 0 at full day or full night. For example, s = 0.3
        // at TimeOfDay 0.25 gives dusk = 1 - 0.4 = 0.6.
        float dusk = 1f - Mathf.Abs(s - 0.5f) * 2f; // amanecer/atardecer
        // Underground floors ignore the time of day entirely and return early, so none of the
        // surface settings below are applied there.
        if (ViewFloor < 0) // subterráneo: casi a oscuras, solo la antorcha
        {
            _sun.LightEnergy = 0f;
            _env.AmbientLightColor = new Color(0.32f, 0.4f, 0.38f);
            _env.AmbientLightEnergy = 0.2f;
            _env.BackgroundColor = Colors.Black;
            // This fixed editor lighting is only reached inside the underground branch.
            if (EditorMode) // el editor es una herramienta: una luz fija, sin niebla ni sol moviéndose
            {
                _sun.LightEnergy = 0.9f;
                _sun.RotationDegrees = new Vector3(-55, -35, 0);
                _env.AmbientLightColor = new Color(0.8f, 0.8f, 0.78f);
                _env.AmbientLightEnergy = 0.9f;
                _env.VolumetricFogDensity = 0f;
            }
            else
            {
                // Underground fog gets a greenish albedo, and sky reflections are switched off.
                // The surface branch switches them back on only when _skyDay exists.
                _env.VolumetricFogDensity = 0.035f;
                _env.VolumetricFogAlbedo = new Color(0.55f, 0.6f, 0.5f);
                _env.ReflectedLightSource = Godot.Environment.ReflectionSource.Disabled; // nada del cielo se cuela
            }
            return;
        }
        // The surface branch scales every value by s or dusk, so lighting changes continuously as
        // TimeOfDay advances.
        _env.BackgroundColor = new Color(0.04f, 0.05f, 0.07f);
        _sun.LightEnergy = Mathf.Lerp(0.08f, 1.3f, s);
        _sun.LightColor = new Color(1f, 0.9f, 0.75f).Lerp(new Color(1f, 0.55f, 0.3f), dusk * 0.6f);
        // Pitch goes from -25° at night to -60° at full day. Yaw sweeps 120° across the day: -95°
        // at TimeOfDay 0, -35° at noon and 25° at 1.
        _sun.RotationDegrees = new Vector3(Mathf.Lerp(-25f, -60f, s), -35f + (TimeOfDay - 0.5f) * 120f, 0);
        _env.AmbientLightColor = new Color(0.2f, 0.25f, 0.45f).Lerp(new Color(0.55f, 0.6f, 0.75f), s);
        _env.AmbientLightEnergy = Mathf.Lerp(0.35f, 0.55f, s);
        // Fog is thickest at dusk: s = 0.5 gives 0.007 + 0.002 = 0.009. Midnight gives 0.004, and
        // full noon gives 0.
        _env.VolumetricFogDensity = 0.007f * dusk + 0.004f * (1f - s);
        _env.VolumetricFogAlbedo = new Color(0.85f, 0.88f, 0.95f).Lerp(new Color(1f, 0.75f, 0.55f), dusk);
        if (_skyDay != null) // el reflejo del cielo en los charcos/cristales sigue la luz real
        {
            _env.ReflectedLightSource = Godot.Environment.ReflectionSource.Sky;
            // Below s = 0.35 the night sky is used, falling back to the day sky if no night sky
            // exists.
            var sky = s > 0.35f ? _skyDay : (_skyNight ?? _skyDay);
            // Assigns only on change, so the sky is not reassigned every frame.
            if (_env.Sky != sky) _env.Sky = sky;
        }
    }
    /// <summary>
    /// Converts the day fraction to whole minutes and splits them into hours and minutes. For
    /// example, 0.5 gives 720 minutes, shown as "12:00", and 0.7604 gives 1094 minutes, shown as
    /// "18:14".
    /// </summary>
    public string ClockText => $"{(int)(TimeOfDay * 24f * 60f) / 60:00}:{(int)(TimeOfDay * 24 * 60) % 60:00}";

    public Image MinimapImage { get; private set; }
    /// <summary>
    /// Incremented on every rebuild, so readers can notice a new MinimapImage by comparing the
    /// number they last saw.
    /// </summary>
    public int MinimapVersion { get; private set; }
    /// <summary>
    /// These are flat colours for the minimap. Grass and any ground not listed fall through to the
    /// default green.
    /// </summary>
    public static Color GroundColor(Ground g) => g switch
    {
        Ground.Water => new Color(0.15f, 0.35f, 0.7f),
        Ground.PavedStone => new Color(0.6f, 0.6f, 0.6f),
        Ground.Planks => new Color(0.55f, 0.4f, 0.25f),
        Ground.Rug => new Color(0.75f, 0.35f, 0.25f),
        Ground.Dirt => new Color(0.47f, 0.37f, 0.24f),
        Ground.Sand => new Color(0.84f, 0.76f, 0.51f),
        Ground.Cobble => new Color(0.43f, 0.41f, 0.39f),
        Ground.Flagstone => new Color(0.66f, 0.64f, 0.6f),
        Ground.HousePlaster => new Color(0.92f, 0.94f, 0.96f),
        Ground.InteriorStone => new Color(0.46f, 0.44f, 0.42f),
        Ground.DarkForest => new Color(0.27f, 0.35f, 0.24f),
        Ground.Lava => new Color(0.8f, 0.27f, 0.08f),
        Ground.Toxic => new Color(0.35f, 0.55f, 0.15f),
        Ground.Void => Colors.Black,
        _ => new Color(0.2f, 0.55f, 0.2f),
    };

    /// <summary>
    /// Takes the cached image for the floor being viewed, building it only if it is missing.
    /// </summary>
    private void BuildMinimap() { MinimapImage = MinimapOf(ViewFloor); MinimapVersion++; }
    /// <summary>Minimapa por piso, construido una vez y guardado en caché.</summary>
    private Image MinimapOf(int f)
    {
        // Built images are stored in _minimaps per floor and returned as they are on later calls.
        int w = Size.X, h = Size.Y;
        if (!_minimaps.TryGetValue(f, out var img))
        {
            // Cada celda lleva dos bits: bit 0 = hay una casa de este piso sobre la celda,
            // bit 1 = algo bloquea el paso (muros, muebles, árboles, cofres de misión),
            // para pintarlos distinto (ver abajo).
            var houseIn = new byte[w * h];
            // House rectangles are clipped to the map, so a house that extends past an edge only
            // marks the cells inside it.
            foreach (var hz in Map.Houses) if (hz.Level == f)
                for (int y = Mathf.Max(0, hz.Y); y < Mathf.Min(h, hz.Y + hz.H); y++)
                    for (int x = Mathf.Max(0, hz.X); x < Mathf.Min(w, hz.X + hz.W); x++) houseIn[y * w + x] = 1;
            var blockedIn = Map.BlockedOf(f);
            // Blocked cells from the map get bit 1 OR-ed in, so any house bit already set is kept.
            for (int i = 0; i < blockedIn.Length; i++) if (blockedIn[i]) houseIn[i] |= 2; // mantiene bit 1 = bloqueada
            // Quest chests on this floor also count as blocked, provided their tile lies inside
            // the map.
            foreach (var (cx, cy, cl) in Quests.ChestTiles) if (cl == f && Map.InBounds(cx, cy)) houseIn[cy * w + cx] |= 2;
            var grd = Map.GroundOf(f);
            var obst = Map.ObstaclesOf(f);
            byte[] px = new byte[w * h * 3];
            for (int i = 0; i < w * h; i++)
            {
                // A floor whose ground array is empty is painted entirely as Void.
                Ground g = grd.IsEmpty ? Ground.Void : grd[i];
                var c = GroundColor(g);
                // Only floors at 0 or above check whether a Void cell lies under a plateau.
                if (g == Ground.Void && f >= 0 && UnderPlateau(i % w, i / w, f)) c = new Color(0.5f, 0.46f, 0.4f); // bajo un plateau (otro piso): no es vacío, es bajo techo
                // The colour rules have a fixed priority: house interior, then door, then blocked
                // darkening. A door inside a house therefore shows the house colour.
                if ((houseIn[i] & 1) != 0) c = new Color(0.75f, 0.35f, 0.25f); // dentro de una casa: un color fijo, no el del suelo
                else if (!obst.IsEmpty && (obst[i] == Obstacle.Door || obst[i] == Obstacle.LockedDoor)) c = new Color(1f, 0.85f, 0.2f); // puerta (incluida la con llave): resaltada, para encontrar la entrada
                else if ((houseIn[i] & 2) != 0 && g != Ground.Water && g != Ground.Lava && g != Ground.Void) c = c.Darkened(0.55f); // bloqueada (muro, mueble, árbol, cofre): más oscura que el suelo
                // Rgb8 stores three bytes per cell in row-major order, so cell i starts at byte
                // i*3.
                px[i * 3] = (byte)c.R8; px[i * 3 + 1] = (byte)c.G8; px[i * 3 + 2] = (byte)c.B8;
            }
            _minimaps[f] = img = Image.CreateFromData(w, h, false, Image.Format.Rgb8, px);
        }
        return img;
    }

    // Estilo gráfico de los terrenos: si está el paquete FAB (res://assets/fab/) se usan sus
    // texturas para los suelos de madera/piedra; si no, las texturas CC0 de siempre.
    public static bool Stylized => Godot.ResourceLoader.Exists("res://assets/fab/fantastic_nature/models/T_ENV_TERRAIN_grass_01_BC.tga");
    private static string Pbr(string id, string kind) => $"res://assets/textures/{id}_{kind}_1k.jpg";

    // El terreno principal se pinta con un shader de una sola malla sobre una matriz
    // de texturas + una textura de control por celda. Ver shaders/terrain.gdshader.
    private static int TerrainValue(Ground g) => g switch
    {
        Ground.Grass => 1, Ground.Dirt => 2, Ground.Sand => 3, Ground.Cobble => 4,
        Ground.HousePlaster => 5, Ground.DarkForest => 6, Ground.PavedStone => 7,
        Ground.Water => 255, _ => 0,
    };

    /// Textura R8 con la capa de terreno de cada celda del piso, para el shader.
    private void UpdateGroundTexture() => UpdateGroundTexture(ViewFloor);
    /// <summary>
    /// Does nothing when no layer has been built for that floor. Otherwise the returned texture is
    /// stored back, so an existing texture can be reused.
    /// </summary>
    private void UpdateGroundTexture(int floor)
    {
        if (_layers.TryGetValue(floor, out var l)) l.GroundTex = GroundTexture(floor, l.Terrain, l.GroundTex);
    }
    private ImageTexture GroundTexture(int floor, ShaderMaterial terrain, ImageTexture tex = null)
    {
        // Stores one byte per map cell, holding the terrain code that the shader reads.
        var px = new byte[Map.Width * Map.Height];
        var src = Map.GroundOf(floor); // vacío antes del primer build
        for (int i = 0; i < px.Length; i++)
        {
            var g = src.IsEmpty ? Ground.Void : src[i];
            // On floor 0 and underground, Void maps to code 0 (no layer), so it can still receive
            // path edging below.
            px[i] = (byte)(g == Ground.Void && floor > 0 ? 255 : TerrainValue(g)); // en pisos altos el vacío no se dibuja (255)
        }
        // Orilla de camino: las celdas sin capa junto a un empedrado toman el empedrado. El
        // marcador (value 254) evita que lo recién pintado se propague en la misma pasada.
        for (int y = 0; y < Map.Height; y++)
            for (int x = 0; x < Map.Width; x++)
            {
                int i = y * Map.Width + x;
                // Only cells with no layer (0) can be edged; cells with any layer code are left
                // alone.
                if (px[i] != 0) continue;
                // This checks the four orthogonal neighbours, guarding each edge of the map.
                // Example row [Pave, 0, 0]: the middle cell becomes 254, and the third stays 0
                // because its left neighbour is 254, not PaveValue. The edging is therefore
                // exactly one cell wide.
                if (x > 0 && px[i - 1] == PaveValue || x < Map.Width - 1 && px[i + 1] == PaveValue || y > 0 && px[i - Map.Width] == PaveValue || y < Map.Height - 1 && px[i + Map.Width] == PaveValue) px[i] = 254;
            }
        // Only after the whole scan are markers turned into real paving, so the spread cannot
        // chain along a row.
        for (int i = 0; i < px.Length; i++) if (px[i] == 254) px[i] = PaveValue;
        // Cada píxel es 1:1 con una celda del mapa. Si el tamaño no cambió se reemplazan los datos.
        var img = Image.CreateFromData(Map.Width, Map.Height, false, Image.Format.R8, px);
        // When the texture already matches the map size, its data is replaced in place; otherwise
        // a new texture is created.
        if (tex != null && tex.GetSize() == new Vector2(Map.Width, Map.Height)) tex.Update(img);
        else tex = ImageTexture.CreateFromImage(img);
        // Shader parameters are set again on every call, so a newly created texture also reaches
        // the material.
        terrain.SetShaderParameter("ground_map", tex);
        terrain.SetShaderParameter("map_size", new Vector2(Map.Width, Map.Height));
        return tex;
    }

    private void BuildMaterials()
    {
        // This is a unit plane; each layer's node scale sets its real size.
        _floorMesh = new PlaneMesh { Size = Vector2.One }; // escala = tamaño de la capa
        // Matrices de texturas compartidas: se cargan una sola vez.
        _albedoLayers ??= LayerArray("diff");
        _normalLayers ??= LayerArray("nor_gl");
        _terrain = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/terrain.gdshader") };
        _terrain.SetShaderParameter("albedo_layers", _albedoLayers);
        _terrain.SetShaderParameter("normal_layers", _normalLayers);
        // The shader arrays hold eight slots. Slot i matches layer i of the texture arrays,
        // because both follow the order of TerrainLayers.
        var tints = new Vector3[8];
        var scales = new float[8];
        for (int i = 0; i < TerrainLayers.Length; i++)
        {
            // Each TerrainLayers entry also carries a tint colour and a UV scale; the alpha of the
            // tint is dropped.
            var (_, _, c, s) = TerrainLayers[i];
            tints[i] = new Vector3(c.R, c.G, c.B);
            scales[i] = s;
        }
        _terrain.SetShaderParameter("tints", tints);
        _terrain.SetShaderParameter("scales", scales);
        _water = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.12f, 0.32f, 0.42f, 0.85f),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            Roughness = 0.05f,
            Metallic = 0.3f,
        };
        // Alcantarilla: shader propio con el normal del agua del pueblo.
        var sewer = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/sewer_water.gdshader") };
        // The sewer shader gets its normal map loaded directly from the asset path.
        sewer.SetShaderParameter("normal_tex", GD.Load<Texture2D>("res://assets/fab/fantastic_village/models/T_FX_water_N.png"));
        _sewerWater = sewer;
    }

    private StandardMaterial3D GroundMaterial(Ground g)
    {
        // Each ground type builds its material once; later calls return the same instance.
        if (_groundMats.TryGetValue(g, out var cached)) return cached;
        // Non-Stylized and non-textured branches rely on TextureMaterial returning a new material
        // per call, so Tint never changes a material shared with another ground type. Tint
        // components above 1, as on Sand, brighten the texture.
        var m = g switch
        {
            Ground.PavedStone => Stylized
                ? Styled("res://assets/fab/fantastic_village/terrain/T_ENV_pavingstone_01_BC.png", "res://assets/fab/fantastic_village/terrain/T_ENV_pavingstone_01_N.png", 0.33f)
                : TextureMaterial("cobblestone_floor_01", 0.5f),
            Ground.Rug => Stylized
                ? Styled("res://assets/fab/fantastic_interior/models/T_ENV_MOD_Interior_PlanksLong_01_v1_BC.png", "res://assets/fab/fantastic_interior/models/T_ENV_MOD_Interior_PlanksLong_01_N.png", 0.5f)
                : TextureMaterial("herringbone_parquet", 0.7f),
            Ground.Planks => Stylized
                ? Styled("res://assets/fab/fantastic_village/models/T_wood_planks_01_BC.png", "res://assets/fab/fantastic_village/models/T_wood_planks_01_N.png", 0.5f)
                : Tint(TextureMaterial("brown_planks_05", 0.5f), new Color(0.75f, 0.6f, 0.45f)),
            Ground.Flagstone => Stylized
                ? Styled("res://assets/fab/fantastic_interior/models/T_ENV_MOD_Interior_StoneFloor_BC.png", "res://assets/fab/fantastic_interior/models/T_ENV_MOD_Interior_StoneFloor_N.png", 0.25f)
                : TextureMaterial("cobblestone_floor_01", 0.5f),
            Ground.Dirt => Tint(TextureMaterial("forest_ground_04", 0.3f), new Color(0.75f, 0.6f, 0.45f)),
            Ground.Sand => Tint(TextureMaterial("forest_ground_04", 0.3f), new Color(1.35f, 1.2f, 0.85f)),
            Ground.Cobble => Tint(TextureMaterial("cobblestone_floor_01", 0.25f), new Color(0.7f, 0.68f, 0.66f)),
            Ground.HousePlaster => Tint(TextureMaterial("white_plaster_rough_01", 0.3f), new Color(1.1f, 1.12f, 1.18f)),
            Ground.InteriorStone => Stylized
                ? Tint(Styled("res://assets/fab/fantastic_nature/models/T_ENV_stone_02_BC.png", "res://assets/fab/fantastic_nature/models/T_ENV_stone_N.png", 0.32f), new Color(0.62f, 0.6f, 0.57f))
                : Tint(TextureMaterial("cobblestone_floor_01", 0.25f), new Color(0.5f, 0.48f, 0.46f)),
            Ground.DarkForest => Tint(TextureMaterial("forest_ground_04", 0.3f), new Color(0.45f, 0.55f, 0.4f)),
            Ground.Toxic => new StandardMaterial3D
            {
                AlbedoColor = new Color(0.28f, 0.42f, 0.12f, 0.92f),
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                Roughness = 0.15f,
                Metallic = 0.2f,
                EmissionEnabled = true,
                Emission = new Color(0.25f, 0.55f, 0.08f),
                EmissionEnergyMultiplier = 0.35f,
            },
            Ground.Lava => new StandardMaterial3D
            {
                AlbedoColor = new Color(0.9f, 0.3f, 0.05f),
                EmissionEnabled = true,
                Emission = new Color(1f, 0.35f, 0.05f),
                EmissionEnergyMultiplier = 1.5f,
            },
            _ => Tint(TextureMaterial("forest_ground_04", 0.3f), new Color(0.62f, 0.85f, 0.45f)),
        };
        _groundMats[g] = m;
        return m;
    }

    /// <summary>
    /// Mutates and returns the same material. The albedo colour multiplies the albedo texture.
    /// </summary>
    private static StandardMaterial3D Tint(StandardMaterial3D m, Color c)
    {
        m.AlbedoColor = c;
        return m;
    }

    /// <summary>
    /// World-space triplanar UVs keep the texture aligned across adjacent meshes, with the scale
    /// controlling repetition per world unit. The normal map is optional and only loaded if the
    /// file exists; the albedo is always loaded.
    /// </summary>
    public static StandardMaterial3D Styled(string albedo, string normal = null, float scale = 0.5f)
    {
        var m = new StandardMaterial3D
        {
            AlbedoTexture = GD.Load<Texture2D>(albedo),
            Roughness = 0.9f,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic,
            Uv1Triplanar = true,
            Uv1WorldTriplanar = true,
            Uv1Scale = new Vector3(scale, scale, scale),
        };
        if (normal != null && Godot.ResourceLoader.Exists(normal))
        {
            m.NormalEnabled = true;
            m.NormalTexture = GD.Load<Texture2D>(normal);
        }
        return m;
    }

    /// <summary>
    /// A null tint defaults to white, which leaves the texture unchanged. Only RGB reaches the
    /// shader.
    /// </summary>
    public static ShaderMaterial CutawayStone(string albedo, string normal = null, float scale = 0.5f, Color? tint = null)
    {
        // has_normal is set only when a normal map is loaded.
        Color c = tint ?? Colors.White;
        var m = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/stone_cutaway.gdshader") };
        m.SetShaderParameter("albedo_tex", GD.Load<Texture2D>(albedo));
        m.SetShaderParameter("uv_scale", scale);
        m.SetShaderParameter("tint", new Vector3(c.R, c.G, c.B));
        if (normal != null && Godot.ResourceLoader.Exists(normal))
        {
            m.SetShaderParameter("normal_tex", GD.Load<Texture2D>(normal));
            m.SetShaderParameter("has_normal", true);
        }
        return m;
    }

    private static ShaderMaterial DungeonBrick(float boxHeight)
    {
        // For example, t("v2", "BC") gives FabDungeon + "T_ENV_MOD_Wall_01_v2_BC.png". v1 is the
        // base brick, while v2 and v3 are fed as crack and moss variants.
        string t(string v, string kind) => $"{FabDungeon}T_ENV_MOD_Wall_01_{v}_{kind}.png";
        var m = CutawayStone(t("v1", "BC"), t("v1", "N"), 0.4f, new Color(0.86f, 0.88f, 0.92f));
        m.SetShaderParameter("has_variants", true);
        m.SetShaderParameter("crack_tex", GD.Load<Texture2D>(t("v2", "BC")));
        m.SetShaderParameter("crack_normal", GD.Load<Texture2D>(t("v2", "N")));
        m.SetShaderParameter("moss_tex", GD.Load<Texture2D>(t("v3", "BC")));
        m.SetShaderParameter("moss_normal", GD.Load<Texture2D>(t("v3", "N")));
        // This is the per-wall height passed by the caller, so each height needs its own material.
        m.SetShaderParameter("box_height", boxHeight);
        m.SetShaderParameter("only_if_hiding", true);
        return m;
    }

    /// <summary>
    /// The roof, slate and leaf helpers pick the FAB texture when Stylized is true and the CC0 one
    /// otherwise.
    /// </summary>
    public static StandardMaterial3D RoofMaterial() => Stylized
        ? Styled("res://assets/fab/fantastic_village/models/T_rooftiles_04_BC.png", "res://assets/fab/fantastic_village/models/T_rooftiles_04_N.png", 0.45f)
        : TextureMaterial("clay_roof_tiles", 0.5f);

    public static StandardMaterial3D LeafRoofMaterial() => Stylized
        ? Tint(Styled("res://assets/fab/fantastic_village/terrain/T_ENV_TERRAIN_grass_01_BC.png", "res://assets/fab/fantastic_village/terrain/T_ENV_TERRAIN_grass_01_N.png", 0.7f), new Color(0.55f, 0.75f, 0.4f))
        : Tint(TextureMaterial("forest_ground_04", 0.3f), new Color(0.4f, 0.7f, 0.3f));

    public static StandardMaterial3D SlateRoofMaterial() => Stylized
        ? Tint(Styled("res://assets/fab/fantastic_village/models/T_rooftiles_02_BC.png", "res://assets/fab/fantastic_village/models/T_rooftiles_02_N.png", 0.45f), new Color(0.6f, 0.62f, 0.72f))
        : Tint(TextureMaterial("clay_roof_tiles", 0.5f), new Color(0.62f, 0.66f, 0.75f));

    public static StandardMaterial3D HouseFloorMaterial() => Stylized
        ? Styled("res://assets/fab/fantastic_interior/models/T_ENV_MOD_Interior_PlanksLong_01_v1_BC.png", "res://assets/fab/fantastic_interior/models/T_ENV_MOD_Interior_PlanksLong_01_N.png", 0.5f)
        : TextureMaterial("herringbone_parquet", 0.7f);

    /// <summary>
    /// Each call builds a new material that expects both the diff and the nor_gl JPG under the PBR
    /// naming scheme.
    /// </summary>
    public static StandardMaterial3D TextureMaterial(string id, float scale) => new()
    {
        AlbedoTexture = GD.Load<Texture2D>(Pbr(id, "diff")),
        NormalEnabled = true,
        NormalTexture = GD.Load<Texture2D>(Pbr(id, "nor_gl")),
        Roughness = 0.9f,
        TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic,
        Uv1Triplanar = true,
        Uv1WorldTriplanar = true,
        Uv1Scale = new Vector3(scale, scale, scale),
    };

    /// <summary>
    /// Texture2DArray needs every layer to have the same size and format. Each image is therefore
    /// decompressed, converted to Rgba8 and resized to 1024×1024 before being added.
    /// </summary>
    private static Texture2DArray LayerArray(string suffix)
    {
        var arr = new Godot.Collections.Array<Image>();
        // The array order equals the order of TerrainLayers, which matches the tints and scales
        // slots in BuildMaterials.
        foreach (var (diff, nor, _, _) in TerrainLayers)
        {
            // The suffix only selects the tuple member: "diff" takes the albedo path, and any
            // other value takes the normal path.
            var img = GD.Load<Texture2D>(suffix == "diff" ? diff : nor).GetImage();
            if (img.IsCompressed()) img.Decompress();
            img.Convert(Image.Format.Rgba8);
            // Todas las capas del arreglo deben medir lo mismo: se llevan a 1024.
            if (img.GetWidth() != 1024 || img.GetHeight() != 1024)
                img.Resize(1024, 1024, Image.Interpolation.Bilinear);
            img.GenerateMipmaps(); // las capas no traen mipmaps
            arr.Add(img);
        }
        var layers = new Texture2DArray();
        layers.CreateFromImages(arr); // una sola textura para todas las capas
        return layers;
    }

    private void BuildOutside()
    {
        // A 4000-unit water plane sits 0.15 below ground level, filling the view past the map
        // edges. It casts no shadow.
        _outside = new MeshInstance3D
        {
            Mesh = new PlaneMesh { Size = new Vector2(4000f, 4000f) },
            MaterialOverride = _water,
            Position = new Vector3(0f, -0.15f, 0f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(_outside);
        _abyss = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.02f, 0.02f, 0.03f),
            Roughness = 1f,
        };
    }

    /// Número de isla (tierra conectada del piso 0, sin agua ni vacío) de la celda; 0 fuera del mapa o en agua.
    public int IslandId(int x, int y)
    {
        // The labels are computed on the first call and reused afterwards.
        if (_islands == null)
        {
            int w = Map.Width, h = Map.Height, next = 0;
            _islands = new int[w * h];
            var ground = Map.GroundOf(0).ToArray();
            // An empty ground array makes every cell non-land, so all ids stay 0.
            bool Land(int p) => ground.Length != 0 && ground[p] != Ground.Water && ground[p] != Ground.Void;
            var queue = new Queue<int>();
            // A row-major scan starts a breadth-first fill at each unlabelled land cell. Ids
            // therefore begin at 1 and follow scan order: the patch containing the top-left-most
            // land cell is island 1.
            for (int i = 0; i < w * h; i++)
            {
                if (_islands[i] != 0 || !Land(i)) continue;
                _islands[i] = ++next;
                queue.Enqueue(i);
                while (queue.Count > 0)
                {
                    int p = queue.Dequeue();
                    int px = p % w, py = p / w;
                    // Only the four orthogonal neighbours connect, so land touching only
                    // diagonally forms separate islands.
                    foreach (var (nx, ny) in new[] { (px + 1, py), (px - 1, py), (px, py + 1), (px, py - 1) })
                    {
                        if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                        int n = ny * w + nx;
                        if (_islands[n] == 0 && Land(n))
                        {
                            _islands[n] = next;
                            queue.Enqueue(n);
                        }
                    }
                }
            }
        }
        // Coordinates outside the map return 0, the same value as water or void.
        return Map.InBounds(x, y) ? _islands[y * Map.Width + x] : 0;
    }
}
