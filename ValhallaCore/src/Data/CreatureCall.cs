namespace Valhalla.Core.Data;

/// <summary>
/// The cry a creature lets out for help — an animation played for a number of seconds,
/// reaching others within the radius.
/// </summary>
public sealed record CreatureCall(string Animation, float Radius, float Seconds = 1.5f);
