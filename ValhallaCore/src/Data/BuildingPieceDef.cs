/*
 * Immutable records describe a building piece; unless given, Material is "wood", Rise 1, Sink 0,
 * Fire and Snap null, and Slots 0.
 */
using System.Collections.Generic;

namespace Valhalla.Core.Data;

public sealed record BuildingPieceDef(
    string Item, string Shape, float[] Size, string Color,
    string Material = "wood", float Rise = 1, float Sink = 0,
    FireDef Fire = null, List<SnapPointDef> Snap = null, int Slots = 0);

public sealed record SnapPointDef(string Name, float X, float Y, float Z);

public sealed record FireDef(float Y, float Size, float Energy, float Range);
