using System.Collections.Generic;

namespace Valhalla.Core.Data;

/// <summary>One placed model of a blueprint — 1:1 with web/blueprints.json.</summary>
public sealed record BlueprintPiece(string Item, float X, float Y, float Z, int Turn = 0);

/// <summary>
/// Record equality compares Pieces by list reference, not by contents.
/// </summary>
public sealed record BlueprintDef(string Id, string Name, List<BlueprintPiece> Pieces);
