/*
 * Eases a value from From to To over Duration after Start with a smoothstep curve, never returning
 * below Floor.
 */
namespace Valhalla.Core.World;

public readonly record struct Motion(
	float From,
	float To,
	double Start,
	float Duration,
	float Floor = float.MinValue)
{
	public float At(double now)
	{
		// A zero or negative Duration snaps straight to To and avoids dividing by zero.
		if (Duration <= 0f || now >= Start + Duration)
			return MathF.Max(Floor, To);

		if (now <= Start)
			return MathF.Max(Floor, From);

		var t = (float)((now - Start) / Duration);
		// Smoothstep: t=0.25 gives 0.15625, and t=0.5 gives 0.5.
		var smooth = t * t * (3f - 2f * t);
		return MathF.Max(Floor, From + (To - From) * smooth);
	}

	public bool Done(double now) => now >= Start + Duration;
}
