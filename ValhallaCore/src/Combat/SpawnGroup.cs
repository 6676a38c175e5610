namespace Valhalla.Core.Combat;

/// <summary>
/// A group of one creature kind that belongs to a place in the world: its id (below 2^58; its
/// members are Id*16+i), where it stands, and how many it has before the nearby players are counted.
/// </summary>
public sealed record SpawnGroup(long Id, string Creature, float X, float Z, int BaseCount);
