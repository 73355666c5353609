using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Elderfalls.Shared.Map;
using Godot;

namespace JuegoMmo;

/// <summary>
/// El mundo 3D: modelos procedurales (escaleras, trampillas, rejas, portal), faroles,
/// entorno y cielo, reparto de sombras y entes dormidos lejos del jugador.
/// </summary>
public partial class World : Node3D
{
    /// <summary>
    /// Los modelos de escalera y demás piezas procedurales: se registran en la librería de
    /// modelos con su ruta proc:// y las constructoras los dibujan tal cual.
    /// </summary>
    private static void RegisterStairModels()
    {
        // The shallow duplicate leaves the shared source material untouched. The albedo becomes
        // the grey k with alpha 1, so k below 1 darkens the texture and k above 1 brightens it.
        StandardMaterial3D Shade(StandardMaterial3D m, float k)
        {
            var copy = (StandardMaterial3D)m.Duplicate(false);
            copy.AlbedoColor = new Color(k, k, k, 1);
            return copy;
        }
        StandardMaterial3D stone = Stylized
            ? Styled("res://assets/fab/fantastic_village/models/T_stonebrick_01_BC.png",
                "res://assets/fab/fantastic_village/models/T_stonebrick_01_N.png")
            : TextureMaterial("castle_brick_01", 0.8f);
        StandardMaterial3D wood = Stylized
            ? Styled("res://assets/fab/fantastic_village/models/T_wood_planks_03_BC.png")
            : TextureMaterial("brown_planks_05", 0.6f);
        // El interior de la escalera no se ve: negro del todo.
        StandardMaterial3D void_ = new()
        {
            AlbedoColor = new Color(0.01f, 0.01f, 0.012f),
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        };
        // Piedra que se recorta cuando tapa la vista.
        Material stoneCut = Stylized
            ? CutawayStone("res://assets/fab/fantastic_village/models/T_stonebrick_01_BC.png",
                "res://assets/fab/fantastic_village/models/T_stonebrick_01_N.png",
                tint: Colors.White)
            : stone;
        Material shade = Stylized ? CutawayStone(
            "res://assets/fab/fantastic_village/models/T_stonebrick_01_BC.png",
            "res://assets/fab/fantastic_village/models/T_stonebrick_01_N.png",
            tint: new Color(0.72f, 0.7f, 0.68f)) : Shade(stone, 0.75f);

        // Escalera de subida: ocho escalones, cada uno más alto que el anterior, y
        // barandillas a los lados.
        List<ModelLibrary.Part> stairsUp = [];
        // Step i is WallThickness*(i+1) tall and centred at half that height, so every step rests
        // on y = 0. Its Z runs from 0.4375 at step 0 to -0.4375 at step 7. Eight steps 0.125 deep
        // fill exactly one tile, from -0.5 to 0.5.
        for (int step = 0; step < 8; step++)
        {
            float depth = WallThickness * (step + 1);
            Vector3 center = new(0, depth / 2, 0.4375f - step * 0.125f);
            stairsUp.Add(Box(new Vector3(0.82f, depth, 0.125f), center, stoneCut));
            foreach (float side in new[] { -0.45f, 0.45f })
            {
                // The side posts stand 0.25 taller than their step, at x = ±0.45.
                stairsUp.Add(Box(new Vector3(0.1f, depth + 0.25f, 0.125f),
                    new Vector3(side, (depth + 0.25f) / 2f, center.Z), shade));
            }
        }
        ModelLibrary.Register(StairsUpPath, stairsUp);

        // Escalera de mano: dos largueros inclinados y siete peldaños.
        List<ModelLibrary.Part> ladder = [];
        // Every ladder part is tilted -0.62 rad about X. Positions go through the same basis, so
        // they follow the slope before the 0.42 shift in Z.
        var d = Basis.FromEuler(new Vector3(-0.62f, 0, 0));
        StandardMaterial3D reed = Shade(wood, 1.25f);
        foreach (float x in new[] { -0.24f, 0.24f })
        {
            // Each rail is 2.4 long and centred at 1.2 along the tilted axis, so its bottom sits
            // at the origin.
            ladder.Add(Box(new Vector3(0.1f, 2.4f, 0.1f), d * new Vector3(x, 1.2f, 0) + new Vector3(0, 0, 0.42f),
                reed, d));
        }
        // Rungs sit at 0.25, 0.57 … 2.17 along the rails, all within their 2.4 length.
        for (int rung = 0; rung < 7; rung++)
        {
            ladder.Add(Box(new Vector3(0.48f, 0.07f, 0.08f),
                d * new Vector3(0, 0.25f + rung * 0.32f, 0) + new Vector3(0, 0, 0.42f), reed, d));
        }
        ModelLibrary.Register(LadderPath, ladder);

        // Escalera de bajada: cuatro escalones que se oscurecen hacia el fondo y un borde
        // de piedra alrededor.
        List<ModelLibrary.Part> down = [];
        // Steps 0 to 2 get shades 0.9, 0.65 and 0.4. Step 3 uses the unlit black instead of the
        // formula.
        for (int step = 0; step < 4; step++)
        {
            down.Add(Box(new Vector3(0.78f, 0.02f, 0.2f),
                new Vector3(0, 0.02f, WallThickness - step * 0.2f),
                step == 3 ? void_ : Shade(stone, 0.9f - step * 0.25f)));
        }
        // The rim covers the back at z = -0.45 and both sides, leaving the +Z edge open.
        down.Add(Box(new Vector3(1f, 0.12f, 0.1f), new Vector3(0, 0.06f, -0.45f), stone));
        foreach (float x in new[] { -0.45f, 0.45f })
        {
            down.Add(Box(new Vector3(0.1f, 0.12f, 1f), new Vector3(x, 0.06f, 0), stone));
        }
        ModelLibrary.Register(StairsDownPath, down);

        // El hueco: anillo de piedra y oscuro al fondo.
        var ring = new CylinderMesh { TopRadius = 0.47f, BottomRadius = 0.5f, Height = 0.08f, Material = stone, RadialSegments = 12 };
        // The dark disc is 0.09 tall and raised 0.05, so its top is at 0.095. The ring top is at
        // 0.08, so the disc shows above the ring's inner face.
        var well = new CylinderMesh
        {
            TopRadius = 0.37f,
            BottomRadius = 0.37f,
            Height = 0.09f,
            Material = void_,
            RadialSegments = 16,
        };
        ModelLibrary.Register(HolePath,
        [
            new(ring, new Transform3D(Basis.Identity, Vector3.Up * 0.04f)),
            new(well, new Transform3D(Basis.Identity, Vector3.Up * 0.05f)),
        ]);

        // Trampilla abierta: el fondo oscuro, el marco de madera con vetas y la tapa levantada.
        List<ModelLibrary.Part> hatch =
        [
            Box(new Vector3(0.74f, 0.03f, 0.74f), new Vector3(0, 0.03f, 0.02f), void_),
            Box(new Vector3(0.9f, 0.08f, 0.1f), new Vector3(0, 0.04f, 0.42f), wood),
            Box(new Vector3(0.9f, 0.08f, 0.1f), new Vector3(0, 0.04f, -0.38f), wood),
            Box(new Vector3(0.1f, 0.08f, 0.8f), new Vector3(-0.42f, 0.04f, 0.02f), wood),
            Box(new Vector3(0.1f, 0.08f, 0.8f), new Vector3(0.42f, 0.04f, 0.02f), wood),
            Box(new Vector3(0.05f, 0.05f, 0.6f), new Vector3(-0.2f, 0.05f, 0.05f), Shade(wood, 0.8f)),
            Box(new Vector3(0.05f, 0.05f, 0.6f), new Vector3(0.2f, 0.05f, 0.05f), Shade(wood, 0.8f)),
            Box(new Vector3(0.8f, 0.75f, 0.06f), new Vector3(0, 0.42f, -0.46f), wood,
                Basis.FromEuler(new Vector3(-0.15f, 0, 0))),
        ];
        // Grain lines at z = 0.25, 0.05 and -0.15 get shades 0.85, 0.6 and 0.35.
        for (int line = 0; line < 3; line++)
        {
            hatch.Add(Box(new Vector3(0.42f, 0.03f, 0.05f),
                new Vector3(0, 0.055f, 0.25f - line * 0.2f), Shade(wood, 0.85f - line * 0.25f)));
        }
        ModelLibrary.Register(TrapdoorPath, hatch);

        // La reja: placa de piedra, fondo oscuro y barrotes cruzados de hierro oscuro.
        var ironBar = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.22f, 0.22f, 0.24f),
            Metallic = 0.7f,
            Roughness = 0.45f,
        };
        List<ModelLibrary.Part> grate =
        [
            Box(new Vector3(0.96f, 0.06f, 0.96f), new Vector3(0, 0.03f, 0), stone),
            Box(new Vector3(0.72f, 0.07f, 0.72f), new Vector3(0, 0.035f, 0), void_),
        ];
        // Offsets run from -0.28 to 0.28 in steps of 0.14. The cross bars sit at 0.085, just above
        // the 0.08 bars, so the two sets do not share a surface.
        for (int bar = 0; bar < 5; bar++)
        {
            float off = -0.28f + bar * 0.14f;
            grate.Add(Box(new Vector3(0.05f, 0.04f, 0.72f), new Vector3(off, 0.08f, 0), ironBar));
            grate.Add(Box(new Vector3(0.72f, 0.04f, 0.05f), new Vector3(0, 0.085f, off), ironBar));
        }
        ModelLibrary.Register(GratePath, grate);

        // Culling is off so the half-transparent glow shows from both sides of the portal.
        var portalGlow = new StandardMaterial3D { AlbedoColor = new Color(0.4f, 0.85f, 1, 0.55f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, CullMode = BaseMaterial3D.CullModeEnum.Disabled };

        var anillo = new TorusMesh { InnerRadius = 0.78f, OuterRadius = 0.95f, Rings = 24, RingSegments = 8, Material = stone };

        ModelLibrary.Register("proc://block", []);

        // El portal: anillo de piedra, disco de luz azul y la base.
        const string portalPath = "proc://portal";
        // A half-turn about X stands the torus upright, centred 1.0 up. Its 0.95 outer radius
        // leaves the bottom 0.05 above the ground.
        var portalParts = new List<ModelLibrary.Part>
        {
            new(anillo, new Transform3D(new Basis(Vector3.Right, Mathf.Pi / 2), Vector3.Up * 1.0f)),
        };
        // The 0.8 radius slightly overlaps the ring's 0.78 inner radius, so no gap shows between
        // disc and stone.
        portalParts.Add(new(new CylinderMesh { TopRadius = 0.8f, BottomRadius = 0.8f, Height = 0.02f, Material = portalGlow }, new Transform3D(new Basis(Vector3.Right, Mathf.Pi / 2), Vector3.Up * 1.0f)));
        portalParts.Add(new(new CylinderMesh { TopRadius = 0.5f, BottomRadius = 0.55f, Height = 0.06f, Material = portalGlow }, new Transform3D(Basis.Identity, Vector3.Up * 0.03f)));
        ModelLibrary.Register(portalPath, portalParts);

        // El punto de la soga: un disco de luz en el suelo, el palo inclinado y el aro.
        var stick = new CylinderMesh { TopRadius = 0.045f, BottomRadius = 0.045f, Height = 2.6f, Material = new StandardMaterial3D { AlbedoColor = new Color(0.76f, 0.6f, 0.38f) } };
        var hoop = new TorusMesh { InnerRadius = 0.1f, OuterRadius = 0.22f, Material = new StandardMaterial3D { AlbedoColor = new Color(0.62f, 0.48f, 0.3f) } };
        var glow = new CylinderMesh { TopRadius = 0.45f, BottomRadius = 0.45f, Height = 0.01f, Material = new StandardMaterial3D { AlbedoColor = new Color(1, 0.92f, 0.7f, 0.35f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded } };
        ModelLibrary.Register(RopeSpotPath, new List<ModelLibrary.Part>
        {
            new(glow, new Transform3D(Basis.Identity, Vector3.Up * 0.015f)),
            new(stick, new Transform3D(Basis.FromEuler(new Vector3(-0.45f, 0, 0)), new Vector3(0, 1.2f, -0.55f))),
            new(hoop, new Transform3D(Basis.Identity, Vector3.Up * 0.07f)),
        });
    }

    /// <summary>
    /// Un farol: el modelo según el estilo gráfico y el tipo de farol, y su luz a la
    /// altura de la lámpara. El farol de calle mira hacia la primera casilla transitable.
    /// </summary>
    private void AddLamp(Node3D chunk, InstanceBatch batch, LampDef lamp)
    {
        Vector3 at = GameConfig.TileToWorld(new Vector2I(lamp.X, lamp.Y));
        if (!Stylized)
        {
            const string classic = "res://assets/props/tripo/lamp_crystal.glb";
            batch.Add(classic, ModelLibrary.Placement(at, 2.6f, -90f));
            // The light height is model height × scale × a fraction per lamp type: 0.6 here, 0.8
            // for crystal, 0.45 for elf.
            AddLampLight(chunk, lamp, at + Vector3.Up * (ModelLibrary.Height(classic) * 2.6f * 0.6f),
                new Color(1f, 0.74f, 0.45f));
            return;
        }
        if (lamp.Model == "crystal")
        {
            const string crystal = "res://assets/props/tripo/city_crystal_lamp.glb";
            batch.Add(crystal, ModelLibrary.Placement(at, 3.4f, 0f));
            AddLampLight(chunk, lamp, at + Vector3.Up * (ModelLibrary.Height(crystal) * 3.4f * 0.8f),
                new Color(0.82f, 0.93f, 1f));
            return;
        }
        if (lamp.Model == "elf")
        {
            const string elf = "res://assets/props/tripo/elf_lantern.glb";
            // The yaw depends only on the tile, so it is the same on every rebuild. For example,
            // tile (2, 3) gives 106 + 87 = 193°. Negative tiles give a negative angle, because C#
            // % keeps the sign.
            batch.Add(elf, ModelLibrary.Placement(at, 2.1f, (lamp.X * 53 + lamp.Y * 29) % 360));
            AddLampLight(chunk, lamp, at + Vector3.Up * (ModelLibrary.Height(elf) * 2.1f * 0.45f),
                new Color(1f, 0.72f, 0.4f));
            return;
        }

        // Neighbours are tried in the fixed order Up, Down, Left, Right. The first open ground
        // that is not a building wins.
        Vector3 facing = Vector3.Zero;
        foreach (Vector2I dir in new[] { Vector2I.Up, Vector2I.Down, Vector2I.Left, Vector2I.Right })
        {
            Vector2I next = new Vector2I(lamp.X, lamp.Y) + dir;
            Ground ground = Map.GroundAt(next.X, next.Y, lamp.Level);
            bool open = ground is Ground.Path or Ground.Road or Ground.Plaza or Ground.Bridge;
            if (open && !Map.IsBuilding(next.X, next.Y, lamp.Level))
            {
                facing = new Vector3(dir.X, 0, dir.Y);
                break;
            }
        }
        // With no open neighbour the lamp faces +Z.
        if (facing == Vector3.Zero) facing = Vector3.Back;
        // Facing +X gives yaw 0. The +Z fallback gives -90°.
        float yaw = Mathf.RadToDeg(Mathf.Atan2(-facing.Z, facing.X));
        const string street = "res://assets/fab/fantastic_village/models/SM_PROP_streetlamp_v01_01.fbx";
        batch.Add(street, ModelLibrary.Placement(at, 0.72f, yaw));
        float height = ModelLibrary.Height(street) * 0.72f;
        // `height` already includes the 0.72 scale, so the light sits at about 0.52 × the model
        // height, moved 0.55 toward the facing side.
        AddLampLight(chunk, lamp, at + Vector3.Up * (height * 0.72f) + facing * 0.55f,
            new Color(1f, 0.7f, 0.4f));
    }

    /// <summary>
    /// ¿Hay un farol en ESA casilla, en ese piso?
    /// </summary>
    public bool IsLamp(Vector2I tile, int floor)
    {
        // This scans every lamp on the map on each call.
        return Map.Lamps.Any(l => l.X == tile.X && l.Y == tile.Y && l.Level == floor);
    }

    /// <summary>
    /// ¿Está prendido? Los apagados se guardan aparte; todo lo demás luce.
    /// </summary>
    public bool LampOn(Vector2I tile, int floor) =>
        !_lampsOff.Contains((tile.X, tile.Y, floor));

    // La luz de un farol: encendida o no según lo recordado, y apuntada para poder
    // prenderla y apagarla después.
    private void AddLampLight(Node3D chunk, LampDef lamp, Vector3 at, Color color)
    {
        var light = new OmniLight3D
        {
            LightColor = color,
            LightEnergy = 2.6f,
            OmniRange = 7,
            Position = at,
            Visible = !_lampsOff.Contains((lamp.X, lamp.Y, lamp.Level)),
        };
        OmniLight3D node = BudgetLight(light, true);
        chunk.AddChild(node);
        // A rebuilt chunk overwrites the old entry for the same lamp.
        _lampLights[(lamp.X, lamp.Y, lamp.Level)] = node;
    }

    /// <summary>
    /// Prende/apaga un farol: recuerda el estado, muestra u oculta su luz si ya existe y
    /// suena el interruptor.
    /// </summary>
    public void SetLamp(Vector2I tile, int floor, bool on)
    {
        var key = (tile.X, tile.Y, floor);
        if (on) _lampsOff.Remove(key);
        else _lampsOff.Add(key);
        // The state is recorded above even when no live light exists, so it applies when the chunk
        // is rebuilt.
        if (_lampLights.TryGetValue(key, out OmniLight3D? light) && GodotObject.IsInstanceValid(light))
            light.Visible = on;
        Sfx.Play(on ? "lamp" : "lamp", GameConfig.TileToWorld(tile));
    }

    /// <summary>
    /// El entorno, el cielo de día y de noche y el sol. Los argumentos --time=, 
    /// --perf-sinsombras y --perf-singlow fijan la hora o apagan sombras y brillo.
    /// </summary>
    private void BuildEnvironment()
    {
        var env = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.04f, 0.05f, 0.07f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.55f, 0.6f, 0.75f),
            AmbientLightEnergy = 0.55f,
            TonemapMode = Godot.Environment.ToneMapper.Aces,
            TonemapExposure = 0.95f,
            AdjustmentEnabled = true,
            AdjustmentSaturation = 1.18f,
            AdjustmentContrast = 1.08f,
            SsaoEnabled = true,
            GlowEnabled = true,
            GlowHdrLuminanceCap = 3f,
        };
        AddChild(new WorldEnvironment { Environment = env });
        _env = env;
        _skyDay = MakeSky("res://assets/fab/sky/cielo_dia.png");
        _skyNight = MakeSky("res://assets/fab/sky/cielo_noche.png");
        _sun = new DirectionalLight3D
        {
            ShadowEnabled = true,
            LightEnergy = 1.3f,
            LightColor = new Color(1f, 0.9f, 0.75f),
            RotationDegrees = new Vector3(-48, -35, 0),
            DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel2Splits,
            DirectionalShadowMaxDistance = 35,
            DirectionalShadowSplit1 = 0.5f,
        };
        AddChild(_sun);
        // The hour is parsed with the invariant culture, so "18.5" works under any locale. A value
        // that fails to parse is ignored.
        foreach (string arg in OS.GetCmdlineUserArgs())
        {
            if (arg.StartsWith("--time=")
                && float.TryParse(arg.Substring("--time=".Length), NumberStyles.Float, CultureInfo.InvariantCulture, out float hour))
                FixedTime = hour;
            else if (arg == "--perf-sinsombras")
                _sun.ShadowEnabled = false;
            else if (arg == "--perf-singlow")
                env.GlowEnabled = false;
        }
        // FixedTime is applied before the first UpdateDayNight, so the opening frame already shows
        // that hour.
        if (FixedTime is { } fixedTime) TimeOfDay = fixedTime;
        UpdateDayNight(0);
        ApplyQuality();
        Settings.Changed += ApplyQuality;
        // The handler is unsubscribed on leaving the tree, so settings changes stop reaching this
        // node.
        TreeExiting += () => Settings.Changed -= ApplyQuality;
    }

    // Qué mandan los interruptores de calidad: SSAO desde 2, brillo desde 1, y SSIL, SSR
    // y niebla volumétrica solo en la máxima (si están activados en los ajustes).
    private void ApplyQuality()
    {
        int quality = GraphicsSettings.Quality;
        // --perf-sinssao is read only here, on every settings change.
        bool noSsao = Array.IndexOf(OS.GetCmdlineUserArgs(), "--perf-sinssao") >= 0;
        _env.SsaoEnabled = quality >= 2 && !noSsao && Settings.Current.FxSsao;
        _env.GlowEnabled = quality >= 1 && Array.IndexOf(OS.GetCmdlineUserArgs(), "--perf-singlow") < 0;
        bool ultra = quality == 3;
        _env.SsilEnabled = ultra && Settings.Current.FxSsil;
        _env.SsilRadius = 4f;
        _env.SsilIntensity = 0.6f;
        _env.SsrEnabled = ultra && Settings.Current.FxSsr;
        _env.SsrMaxSteps = 48;
        _env.SsrFadeIn = 0.15f;
        _env.SsrFadeOut = 2f;
        _env.VolumetricFogEnabled = ultra && Settings.Current.FxFog;
        _env.VolumetricFogLength = 48f;
        _env.VolumetricFogDetailSpread = 2f;
        _env.VolumetricFogGIInject = 0.6f;
        _sun.DirectionalShadowMode = quality >= 1
            ? DirectionalLight3D.ShadowMode.Parallel2Splits
            : DirectionalLight3D.ShadowMode.Orthogonal;
        _sun.DirectionalShadowMaxDistance = ultra ? 50 : quality >= 1 ? 35 : 28;
        // Ultra overrides the two-split mode set just above.
        if (ultra) _sun.DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel4Splits;
        // The shadow-light cap depends on quality. Zeroing the timer makes the budget recompute on
        // the next frame.
        _lightTimer = 0;
    }

    /// <summary>Hora fija (por --time=), o null si el día corre.</summary>
    public float? FixedTime { get; set; }

    private static Sky? MakeSky(string path)
    {
        // Returns null when the file is missing, so callers must accept a null sky.
        if (!ResourceLoader.Exists(path)) return null;
        return new Sky
        {
            SkyMaterial = new PanoramaSkyMaterial { Panorama = GD.Load<Texture2D>(path) },
            RadianceSize = Sky.RadianceSizeEnum.Size256,
        };
    }

    public override void _Process(double delta)
    {
        if (GetTree().GetFirstNodeInGroup("player") is Player player)
        {
            RenderingServer.GlobalShaderParameterSet("player_pos", player.GlobalPosition);
            // Mechanisms run locally only when offline and outside the editor.
            if (!Online && !EditorMode)
            {
                Mechanisms.Tick(Now);
                Mechanisms.UpdatePlates(
                    (x, y, f) => _occupied.TryGetValue(new Vector3I(x, y, f), out Creature? c) && c is Player,
                    Now);
            }
        }
        CloseDoors();
        UpdateAbove();
        UpdateSleepers(delta);
        // FreezeTime passes 0 so the sky is still refreshed without time advancing.
        UpdateDayNight(FreezeTime ? 0 : delta);
        UpdateStreaming();
        UpdateLightBudget(delta);
    }

    /// <summary>
    /// Carga el mapa entero, piso a piso, para exportarlo: cada trozo, casa y tejado pasa
    /// por <paramref name="inspect"/> y se libera enseguida.
    /// </summary>
    public void LoadEverythingForExport(Action<Node>? inspect = null)
    {
        // The last chunk index per axis. For example, Width 100 with ChunkSize 32 gives (99)/32 =
        // 3.
        var last = new Vector2I((Map.Width - 1) / ChunkSize, (Map.Height - 1) / ChunkSize);
        // Around the centre last/2, this radius reaches every chunk.
        int radius = Mathf.Max(last.X, last.Y) + 1;
        foreach (int floor in Map.Levels.ToList())
        {
            ViewFloor = floor;
            // An unlimited budget means nothing is deferred to a later frame.
            int budget = int.MaxValue;
            // ToList copies the layers, so changes during streaming do not disturb the loop.
            foreach (FloorLayer layer in Layers.ToList())
            {
                StreamLayer(layer, last / 2, radius, last, ref budget, null, false);
                if (inspect != null)
                {
                    foreach (Node node in layer.Chunks.Values.Cast<Node>()
                        .Concat(layer.Houses.Values)
                        .Concat(layer.Roofs.Values))
                    {
                        inspect(node);
                    }
                }
                // Free releases the nodes at once, so a whole floor never stays loaded while the
                // next one streams.
                foreach (Node3D chunk in layer.Chunks.Values) chunk.Free();
                layer.Chunks.Clear();
                foreach (House house in layer.Houses.Values) house.Free();
                layer.Houses.Clear();
                foreach (TileRoof roof in layer.Roofs.Values) roof.Free();
                layer.Roofs.Clear();
            }
        }
    }

    // Cuántas luces con sombra por fotograma según la calidad.
    private static int MaxShadowLights => GraphicsSettings.Quality switch
    {
        3 => 8,
        2 => 4,
        1 => 2,
        _ => 0,
    };

    /// <summary>Una luz recién nacida, con su presupuesto puesto: las sombras las reparte
    /// <see cref="UpdateLightBudget"/> entre las más cercanas al jugador.</summary>
    private OmniLight3D BudgetLight(OmniLight3D light, bool wantsShadow)
    {
        // Shadows start off. Only UpdateLightBudget turns them on.
        light.ShadowEnabled = false;
        // Muere a la distancia en vez de apagarse de golpe.
        light.DistanceFadeEnabled = true;
        // The light starts fading at 26 and is gone at 32.
        light.DistanceFadeBegin = 26;
        light.DistanceFadeLength = 6;
        light.DistanceFadeShadow = ShadowLightRadius;
        if (wantsShadow) _shadowLights.Add(light);
        return light;
    }

    /// <summary>Cada tanto: reparto de sombras entre las luces cercanas al jugador.</summary>
    private void UpdateLightBudget(double delta)
    {
        // Runs at most every 0.4 s.
        if ((_lightTimer -= delta) > 0) return;
        _lightTimer = 0.4;
        // Freed lights are dropped before any of their properties are read.
        _shadowLights.RemoveAll(l => !GodotObject.IsInstanceValid(l));
        if (GetTree().GetFirstNodeInGroup("player") is not Player player) return;
        Vector3 at = player.GlobalPosition;
        // Only visible lights under the main root and within ShadowLightRadius qualify, nearest
        // first. At quality 0 the cap is 0, so every shadow goes off.
        var keep = _shadowLights
            .Where(l => l.IsVisibleInTree() && _main.Root.IsAncestorOf(l)
                && l.GlobalPosition.DistanceSquaredTo(at) < ShadowLightRadius * ShadowLightRadius)
            .OrderBy(l => l.GlobalPosition.DistanceSquaredTo(at))
            .Take(MaxShadowLights)
            .ToHashSet();
        foreach (var l in _shadowLights)
        {
            bool on = keep.Contains(l);
            // Writes only on change, to avoid resetting the same value every pass.
            if (l.ShadowEnabled != on) l.ShadowEnabled = on;
        }
    }

    public void AddSleeper(Creature c) => _sleepers.Add(c);
    private void UpdateSleepers(double delta)
    {
        _sleepTimer -= delta;
        // Runs at most every 0.5 s, and not at all while the list is empty.
        if (_sleepTimer > 0 || _sleepers.Count == 0) return;
        _sleepTimer = 0.5;
        if (GetTree().GetFirstNodeInGroup("player") is not Player p) return;
        foreach (var c in _sleepers)
        {
            if (!GodotObject.IsInstanceValid(c)) continue;
            var d = c.Tile - p.Tile;
            // The distance is the larger axis difference. For example, d = (3, -5) gives 5. The
            // creature must also be at most one floor away.
            bool awake = Mathf.Max(Mathf.Abs(d.X), Mathf.Abs(d.Y)) <= AwakeRadius
                && Mathf.Abs(c.Floor - p.Floor) <= 1;
            var mode = awake ? ProcessModeEnum.Inherit : ProcessModeEnum.Disabled;
            if (c.ProcessMode != mode)
            {
                c.ProcessMode = mode;
                // Sleeping hides the creature. Waking here restores processing only and does not
                // touch Visible.
                if (!awake) c.Visible = false;
            }
        }
    }
}
