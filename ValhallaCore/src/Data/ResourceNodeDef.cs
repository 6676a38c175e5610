/*
 * Immutable record describes a resource node; unless given, Tool, Yields, Hand and Log are null,
 * MinToolTier is zero, and Hewn and Pieces are false.
 */
using System.Collections.Generic;

namespace Valhalla.Core.Data;

public sealed record ResourceNodeDef(
    string Prop, string Name, string Skill, int Hits, float RespawnHours,
    string Tool = null, int MinToolTier = 0,
    List<YieldDef> Yields = null, HandActionDef Hand = null,
    LogDef Log = null, bool Hewn = false, bool Pieces = false);
