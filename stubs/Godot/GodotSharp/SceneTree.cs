namespace Godot;

public partial class SceneTree : MainLoop
{
    public Window Root { get; }
    public Error ChangeSceneToFile(string path) => default;
    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false) => default;
    public Node GetFirstNodeInGroup(StringName group) => default;
    public Godot.Collections.Array<Node> GetNodesInGroup(StringName group) => default;
    public void Quit(int exitCode = 0) { }
    public Error ReloadCurrentScene() => default;

    public new partial class SignalName : MainLoop.SignalName
    {
        public static readonly StringName ProcessFrame = "ProcessFrame";
    }
}
