using System.Buffers;
using System.Collections.Generic;

namespace Valhalla.Core.Gameplay;

/* --- Mutation record specs (for save codecs / runtime) ------------------- */

/// <summary>A resource node's departure and when it is back.</summary>
public sealed record SavedNode(long Id, double Until);
/// <summary>A ground deposit's remaining health.</summary>
public sealed record SavedDeposit(long NodeId, byte[] Health);
/// <summary>Flattened ground against a build.</summary>
public sealed record SavedGround(int X, int Z, float Offset);
/// <summary>A ground paint cell.</summary>
public sealed record SavedPaint(int X, int Z, byte Kind);
/// <summary>A torched cave space.</summary>
public sealed record SavedCave(int X, int Y, int Z, float Density);
/// <summary>A plant in the soil.</summary>
public sealed record SavedCrop(long StationId, string Seed, double PlantedAt, double GrowSeconds);
/// <summary>A recent footstep worn into common ground.</summary>
public sealed record SavedTread(int X, int Z, double When);
/// <summary>A station's stored item counts.</summary>
public sealed record SavedStore(long StationId, Dictionary<string, int> Items);
