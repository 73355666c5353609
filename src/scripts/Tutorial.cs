using Godot;

namespace JuegoMmo;

/// <summary>
/// Las pistas del juego para quien empieza. No es TutorialGuide (la guía por pasos, que guarda
/// su paso en user://tutorial_&lt;nombre&gt;.txt): el HUD añade los dos. Las pistas ya dadas se
/// apuntan, una por línea, en user://pistas_&lt;nombre&gt;.txt, el archivo donde WelcomeWindow
/// apunta «bienvenida»; el registro enseña en el chat las líneas que empiezan por «Pista:».
/// Qué pistas da y cuándo no consta en el código: aquí solo está el nodo que el HUD añade.
/// </summary>
public partial class Tutorial : Node
{
}
