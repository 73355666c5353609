// Stand-in for Godot's C# source generator: the MethodName members it would generate
// for the game's own classes, as the calls in the game name them.
using Godot;

namespace JuegoMmo
{
    public partial class Menu
    {
        public new class MethodName : Control.MethodName
        {
            public static readonly StringName EnterGame = "EnterGame";
            public static readonly StringName OpenEditor = "OpenEditor";
        }
    }

    public partial class WelcomeWindow
    {
        public new class MethodName : PanelContainer.MethodName
        {
            public static readonly StringName Center = "Center";
        }
    }

    public partial class DeathWindow
    {
        public new class MethodName : PanelContainer.MethodName
        {
            public static readonly StringName Center = "Center";
        }
    }
}

namespace JuegoMmo.Net
{
    public partial class NetClient
    {
        public new class MethodName : Node.MethodName
        {
            public static readonly StringName OnDisconnected = "OnDisconnected";
        }
    }
}

namespace JuegoMmo.Editor
{
    public partial class MapEditor
    {
        public new class MethodName : Control.MethodName
        {
            public static readonly StringName RunTest = "RunTest";
        }
    }
}
