using System.Collections.Generic;
using System.Linq;
using Elderfalls.Shared;
using Godot;

namespace JuegoMmo;

/// <summary>
/// Barra de acciones: casillas colgadas del borde inferior, una por tecla de función. Las tres últimas
/// están vacías.
///
/// F1 bebe la poción; las demás lanzan su hechizo.
///
/// La barra se mueve como una ventana: anclada al inferior, se agarra por el asa de la derecha y se suelta
/// donde se quiera. El candado la ancla, doble clic vuelve a su sitio. La posición se guarda en los ajustes.
/// </summary>
public partial class ActionBar : HBoxContainer
{
    const string LayoutId = "barra_acciones";

    ////////////////////////////////////////////////////

    public sealed record Action(
        Key Key,
        string Name,
        string Words,
        Icon Icon,
        Color Color,
        string Info,
        double Cooldown
    );

    public enum Icon
    {
        Potion,
        Heal,
        Haste,
        Whirl,
        Empty,
        Light,
    }

    /// <summary>
    /// The order here is the order of the slots on the bar, left to right.
    /// </summary>
    static readonly Action[] Slots =
    [
        new(
            Key.F1,
            "Poción de vida",
            null,
            Icon.Potion,
            new Color(0.9f, 0.22f, 0.28f),
            "Recupera vida al instante. Se compran a Bruno o a Tilde por 30 de oro.",
            1
        ),
        new(
            Key.F2,
            "Curación ligera",
            "lux sana",
            Icon.Heal,
            new Color(0.35f, 0.9f, 0.45f),
            "Te cura con magia. Más fuerte cuanto más nivel y nivel mágico tengas.",
            1
        ),
        new(
            Key.F5,
            "Rapidez",
            "ventus pes",
            Icon.Haste,
            new Color(0.4f, 0.7f, 1.0f),
            "Andas más rápido durante un rato.",
            1
        ),
        new(
            Key.F6,
            "Golpe giratorio",
            "ira ferro",
            Icon.Whirl,
            new Color(1.0f, 0.6f, 0.2f),
            "Golpeas con tu arma a todo lo que tengas alrededor. Solo caballeros.",
            2
        ),
        new(
            Key.F7,
            "Luz",
            "fiat lux",
            Icon.Light,
            new Color(1.0f, 0.85f, 0.45f),
            "Un orbe de luz flota sobre ti 5 minutos: alumbra las cuevas a ti y a tu grupo.",
            1
        ),
        new(Key.F8, "", null, Icon.Empty, Colors.Transparent, "", 0), // casillas vacías
        new(Key.F9, "", null, Icon.Empty, Colors.Transparent, "", 0),
        new(Key.F10, "", null, Icon.Empty, Colors.Transparent, "", 0),
    ];

    ////////////////////////////////////////////////////

    // Dónde estaba colgada de serie, para volver a ella con doble clic en el asa.
    float _homeLeft,
        _homeTop,
        _homeBottom;

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 4);

        // La barra se queda el clic: no llega al mundo. El asa cuelga de su lado derecho.
        MouseFilter = MouseFilterEnum.Stop;
        (_homeLeft, _homeTop, _homeBottom) = (OffsetLeft, OffsetTop, OffsetBottom);

        // Dónde la dejó el jugador. Se aplica después, cuando ya tiene su tamaño puesto (ver MoveTo).
        if (
            Settings.Current.FloatingWindows.TryGetValue(LayoutId, out var at)
            && at.Length == 2
        )
            Callable
                .From(() => MoveTo(new Vector2(at[0], at[1])))
                .CallDeferred();

        foreach (var act in Slots)
        {
            var slot = new ActionSlot(act);
            // The foreach variable is new on each iteration, so each handler uses its own slot.
            slot.Used += () => Use(slot);
            AddChild(slot);
        }
        // Added last so the HBox places the handle to the right of every slot.
        AddChild(new BarHandle { Bar = this });
    }

    ////////////////////////////////////////////////////
    // Teclas, igual que los botones.
    ////////////////////////////////////////////////////

    public override void _UnhandledInput(InputEvent e)
    {
        if (e is not InputEventKey key || !key.Pressed || key.Echo)
            return; // Echo: mantener pulsada la tecla no repite la acción.

        foreach (var slot in GetChildren().OfType<ActionSlot>())
        {
            // The first slot whose key matches wins; the keys in Slots are all different.
            if (slot.Act.Key != key.Keycode)
                continue;

            Use(slot);
            GetViewport().SetInputAsHandled();
            return;
        }
    }

    ////////////////////////////////////////////////////

    void MoveTo(Vector2 at)
    {
        // Suelta el anclaje y la coloca en `at`, sin que se salga de la ventana del juego.
        var view = GetViewportRect().Size;
        // With all anchors at 0, Position is relative to the window's top-left, the same space
        // SavePosition stores and _Ready restores.
        AnchorLeft = AnchorRight = AnchorTop = AnchorBottom = 0f;

        var size = Size;
        Position = new Vector2(
            Mathf.Clamp(at.X, 0, Mathf.Max(0, view.X - size.X)),
            Mathf.Clamp(at.Y, 0, Mathf.Max(0, view.Y - size.Y))
        );
        Size = size; // mover no debe encoger la barra
    }

    void SavePosition()
    {
        // [x, y]: la esquina de arriba a la izquierda, en el espacio de la ventana del juego.
        Settings.Current.FloatingWindows[LayoutId] =
        [
            (int)Position.X,
            (int)Position.Y,
        ];
        Settings.Save();
    }

    /// <summary>Doble clic en el asa: a su sitio de serie, anclada al inferior.</summary>
    void ResetPosition()
    {
        // Without the saved entry, the next _Ready keeps the default bottom anchor.
        Settings.Current.FloatingWindows.Remove(LayoutId);
        Settings.Save();

        AnchorLeft = 0f;
        AnchorRight = 0f;
        AnchorTop = 1f;
        AnchorBottom = 1f;
        OffsetLeft = _homeLeft;
        OffsetTop = _homeTop;
        OffsetBottom = _homeBottom;
        ResetSize(); // el alto lo pone el contenido y no cae al ser ancla
    }

    /// <summary>
    /// Hace que el pj se beba la poción o pronuncie las palabras del hechizo, y pone la casilla en recarga.
    /// </summary>
    void Use(ActionSlot slot)
    {
        var act = slot.Act;

        // Empty slots do nothing and never enter cooldown.
        if (act.Icon == Icon.Empty)
            return;

        if (GetTree().GetFirstNodeInGroup("player") is not Player pj)
            return;

        // The block check runs before the cooldown check, so the reason is still posted while the
        // slot is recharging.
        if (slot.Blocked(pj) is { } blocked)
        {
            GameLog.Post(blocked, GameLog.Warning); // ahí mismo lo que falta, no esperar al hechizo
            return;
        }

        // A use during cooldown is dropped silently, with no message.
        if (slot.CooldownLeft > 0) // aún en recarga
            return;

        if (act.Icon == Icon.Potion)
            pj.DrinkPotion();
        else
            pj.Say(act.Words);

        // The cooldown starts after DrinkPotion or Say returns, whatever they did.
        slot.StartCooldown();
    }

    ////////////////////////////////////////////////////

    /// <summary>El asa: la lengüeta que cuelga a la derecha de la barra y da agarre para moverla.</summary>
    partial class BarHandle : Control
    {
        public ActionBar Bar;
        bool _dragging;
        Vector2 _grab;

        public override void _Ready()
        {
            // The 50 px height fits the padlock (top 20 px) and the four rows of grip dots (y 24
            // to 42).
            CustomMinimumSize = new Vector2(16, 50);
            MouseFilter = MouseFilterEnum.Stop; // aquí sí: que el clic no golpee el mundo

            UpdateTip();
        }

        /// <summary>
        /// Settings.Changed outlives this node; unsubscribing in _ExitTree keeps it from calling
        /// UpdateTip on a freed handle.
        /// </summary>
        public override void _EnterTree() => Settings.Changed += UpdateTip;

        public override void _ExitTree() => Settings.Changed -= UpdateTip;

        static bool Locked => Settings.Current.ActionBarLocked;

        void UpdateTip()
        {
            TooltipText = Locked
                ? "Barra anclada. Clic: soltarla para moverla."
                : "Barra suelta: arrástrala desde aquí. Clic en el candado: anclarla. Doble clic: volver a su sitio.";
            MouseDefaultCursorShape = Locked ? CursorShape.PointingHand : CursorShape.Move;
            // Redraw is needed because _Draw reads Locked and does not run again on its own.
            QueueRedraw(); // el candado cambia de estado
        }

        public override void _GuiInput(InputEvent e)
        {
            // Doble clic en el asa: volver a su sitio. Antes de mirar si estaba anclada, que si no
            // lo segundo del doble clic cerraría el candado.
            if (
                e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } rehome
                && rehome.DoubleClick
            )
            {
                Bar.ResetPosition();
                AcceptEvent();
                return;
            }

            if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left } btn)
            {
                // Anclada, cualquier clic en el asa la suelta. Suelta, el candado de arriba la ancla y
                // el resto del asa la arrastra.
                var onLock = btn.Position.Y < 20;

                // While locked, any press here unlocks; while unlocked, only a press in the top 20
                // px (where the padlock is drawn around y = 12) locks it again, and the rest of
                // the handle starts a drag.
                if (btn.Pressed && (Locked || onLock))
                {
                    Settings.Current.ActionBarLocked = !Locked;
                    Settings.Save();
                    UpdateTip();
                }
                else if (btn.Pressed)
                {
                    _dragging = true;
                    // Keeps the offset between cursor and bar corner, so the bar does not jump to
                    // the cursor on the first motion.
                    _grab = btn.GlobalPosition - Bar.GlobalPosition;
                }
                else if (_dragging)
                {
                    _dragging = false;
                    // Saved only on release, not on every motion event, so a drag writes the
                    // settings once.
                    Bar.SavePosition();
                }

                AcceptEvent();
            }
            else if (e is InputEventMouseMotion motion && _dragging)
            {
                Bar.MoveTo(motion.GlobalPosition - _grab);
                AcceptEvent();
            }
        }

        public override void _Draw()
        {
            // El asa: una lengüeta con el candado encima, más tenue cuando está anclada y con borde
            // cuando está suelta.
            var pane = new Rect2(Vector2.Zero, Size);
            DrawRect(pane, new Color(0.06f, 0.05f, 0.04f, Locked ? 0.55f : 0.85f));
            if (!Locked)
                DrawRect(pane, new Color(1, 0.82f, 0.40f, 0.7f), false, 1);

            var metal = new Color(1, 0.82f, 0.40f, Locked ? 0.75f : 1f);
            var center = new Vector2(Size.X / 2f, 12);

            // El cuerpo del candado y el arco por encima; suelta, el arco se desplaza a la derecha.
            DrawRect(new Rect2(center.X - 4.5f, center.Y - 1, 9, 7), metal);
            // From Pi to Tau, with y pointing down, the arc is the upper half; moving it 2.5 px
            // right draws it open.
            DrawArc(center + new Vector2(Locked ? 0 : 2.5f, -1), 3.2f, Mathf.Pi, Mathf.Tau, 8, metal, 1.6f);

            // puntos de agarre del asa cuando está suelta
            if (!Locked)
                for (var y = 0; y < 4; y++)
                    for (var x = 0; x < 2; x++)
                        DrawCircle(new Vector2(Size.X / 2f - 2.5f + x * 5, 24 + y * 6), 1.2f, metal);
        }
    }
}
