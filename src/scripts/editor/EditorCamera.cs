using Godot;

namespace JuegoMmo.Editor;

/// <summary>
/// Cámara cenital del editor: pan con las flechas/WASD o el botón central, zoom con la rueda.
///
/// Puede ir dentro de un SubViewport; las posiciones del ratón llegan en coordenadas de la ventana y
/// <see cref="ToViewport"/> las pasa a las del SubViewport.
/// </summary>
public partial class EditorCamera : Camera3D
{
	/// <summary>A qué punto del suelo mira.</summary>
	public Vector3 Focus = new(0, 0, 0);

	public float Height = 16;
	private const float Tilt = 0.43f;

	private bool _dragging;
	private Vector2 _dragLast;

	public override void _Ready()
	{
		Fov = 40;
		Far = 2000;
		Apply();
	}

	/// <summary>Que esté mirando a una casilla concreta.</summary>
	public void LookAtTile(Vector2 tile)
	{
		// +0.5 targets the tile's centre rather than its corner.
		Focus = new Vector3(tile.X + 0.5f, 0, tile.Y + 0.5f);
		Apply();
	}

	public override void _Process(double delta)
	{
		// El teclado mueve la cámara, pero no cuando se teclea en un campo de texto: las flechas y WASD serían
		// movimientos del cursor y letras escritas.
		if (GetViewport().GuiGetFocusOwner() is LineEdit) return;
		// Con Ctrl o Meta pulsados son atajos, no movimiento.
		if (Input.IsKeyPressed(Key.Ctrl) || Input.IsKeyPressed(Key.Meta)) return;

		Vector2 pan = Vector2.Zero;
		if (Input.IsKeyPressed(Key.Left) || Input.IsKeyPressed(Key.A)) pan.X -= 1;
		if (Input.IsKeyPressed(Key.Right) || Input.IsKeyPressed(Key.D)) pan.X += 1;
		if (Input.IsKeyPressed(Key.Up) || Input.IsKeyPressed(Key.W)) pan.Y -= 1;
		if (Input.IsKeyPressed(Key.Down) || Input.IsKeyPressed(Key.S)) pan.Y += 1;
		if (pan == Vector2.Zero) return;

		// Pan speed scales with Height so the view moves at a similar screen rate at any zoom:
		// Height 16 gives 19.2 units/s, 48 with Shift.
		float speed = Height * (Input.IsKeyPressed(Key.Shift) ? 3 : 1.2f);
		Focus += new Vector3(pan.X, 0, pan.Y) * speed * (float)delta;
		Apply();
	}

	/// <summary>
	/// Zoom (rueda) y arrastre (botón central) sobre el mapa. <c>e</c> va en coordenadas de la ventana.
	/// Devuelve true si se usó, para que la ventana sepa que ese clic ya está gastado.
	/// </summary>
	public bool HandleMouse(InputEvent e)
	{
		switch (e)
		{
			case InputEventMouseButton mb when mb.ButtonIndex == MouseButton.WheelUp && mb.Pressed:
				// Each notch scales by 0.88 and wheel-down divides by it, so up-then-down returns
				// to the same height unless a clamp (5 or 260) was hit. Example: 16 → 14.08.
				Height = Mathf.Max(5, Height * 0.88f); Apply(); return true;
			case InputEventMouseButton mb when mb.ButtonIndex == MouseButton.WheelDown && mb.Pressed:
				Height = Mathf.Min(260, Height / 0.88f); Apply(); return true;
			case InputEventMouseButton mb when mb.ButtonIndex == MouseButton.Middle:
				// Storing the press position makes the first motion event pan from where the
				// button went down.
				_dragging = mb.Pressed; _dragLast = mb.Position;
				return true;
			case InputEventMouseMotion mm when _dragging:
				// Con la cámara inclinada, un píxel de arrastre cerca del horizonte abarca más suelo que abajo.
				// Moviendo Focus justo lo que se desplaza el punto bajo el puntero, el mapa se queda enganchado a la mano.
				if (GroundPoint(_dragLast) is { } a && GroundPoint(mm.Position) is { } b) Focus += a - b;
				_dragLast = mm.Position;
				Apply();
				return true;
			default: return false;
		}
	}

	/// <summary>Un punto en coordenadas de la ventana, a las del SubViewport (o tal cual si no va en uno).</summary>
	public Vector2 ToViewport(Vector2 windowPos)
	{
		if (GetViewport() is not SubViewport vp || vp.GetParent() is not SubViewportContainer box) return windowPos;
		// Ventana → contenedor → SubViewport (escalado por el tamaño de cada uno).
		return box.GetGlobalTransformWithCanvas().AffineInverse() * windowPos / box.Size * (Vector2)vp.Size;
	}

	/// <summary>Al revés: un punto del SubViewport, a la ventana.</summary>
	public Vector2 ToWindow(Vector2 viewportPos)
	{
		if (GetViewport() is not SubViewport vp || vp.GetParent() is not SubViewportContainer box) return viewportPos;
		return box.GetGlobalTransformWithCanvas() * (viewportPos / (Vector2)vp.Size * box.Size);
	}

	/// <summary>El punto del suelo (y = 0) bajo la posición del puntero (en coordenadas de la ventana), o null si el rayo no llega.</summary>
	public Vector3? GroundPoint(Vector2 windowPos)
	{
		Vector2 p = ToViewport(windowPos);
		Vector3 from = ProjectRayOrigin(p);
		Vector3 dir = ProjectRayNormal(p);
		// El suelo es horizontal, así que el punto sale directo: cuánto hay que avanzar por el rayo hasta y = 0.
		if (Mathf.Abs(dir.Y) < 1e-4f) return null; // el rayo va paralelo al suelo: no llega nunca
		// Example: from.Y = 16, dir.Y = -0.5 gives t = 32.
		float t = -from.Y / dir.Y;
		return t < 0 ? null : from + dir * t; // detrás de la cámara no vale
	}

	public void Apply()
	{
		// Camera sits Height above Focus and Height*Tilt behind it on +Z, e.g. Height 16 gives
		// offset (0, 16, 6.88). The zoom clamp keeps Height at 5 or more, so Position never
		// coincides with Focus, which LookAt needs.
		Position = Focus + new Vector3(0, Height, Height * Tilt);
		LookAt(Focus);
		// Far grows with altitude so the whole map stays visible: below Height ≈ 66.7 it stays
		// 400, at Height 100 it is 600.
		Far = Mathf.Max(400, Height * 6);
	}
}
