/*
 * Holds the world wind as static state. Set stores a horizontal direction and a strength, advances
 * an accumulated drift offset and pushes all three to the shaders as global parameters. Speed and
 * RainSlant grow linearly with strength: at 0.5 they are 4.5 m/s and 0.15.
 */
using Godot;

namespace Valhalla.World;

/// <summary>Vinden. Löven och regndropparna driver åt samma håll.</summary>
public static class Wind
{
	public static Vector3 Direction { get; private set; } = Vector3.Right;
	public static float Strength { get; private set; } = 0.5f;
	private static Vector2 _drift;

	public static float Speed => 3f + 3f * Strength;     // m/s
	public static float RainSlant => 0.08f + 0.14f * Strength;

	public static void Set(System.Numerics.Vector2 towards, float strength, float dt)
	{
		Direction = new Vector3(towards.X, 0, towards.Y);
		Strength = strength;
		// delas med shaderna som globala parametrar
		_drift += new Vector2(towards.X, towards.Y) * Speed * dt;
		RenderingServer.GlobalShaderParameterSet("wind_strength", strength);
		RenderingServer.GlobalShaderParameterSet("wind_direction", new Vector2(towards.X, towards.Y));
		RenderingServer.GlobalShaderParameterSet("wind_drift", _drift);
	}
}
