/*
 * Records holding saved state: a player's item counts, skill values, position and look, and a
 * mill's grain and flour counts with its progress.
 */
using System.Collections.Generic;

namespace Valhalla.Core.Gameplay;

/// <summary>
/// The last four parameters are optional and default to null when a caller omits them.
/// </summary>
public sealed record SavedPlayer(
	Dictionary<string, int>    Inventory,
	Dictionary<string, float>  Skills,
	float[]                    Position,
	int                        Look,
	string?                    MainClass = null,
	string?                    SecondClass = null,
	string?                    Hand = null,
	Dictionary<string, string>? Worn = null
);

public sealed record SavedMill(
	long                      StationId,
	Dictionary<string, int>   Grain,
	Dictionary<string, int>   Flour,
	float                     Progress
);
