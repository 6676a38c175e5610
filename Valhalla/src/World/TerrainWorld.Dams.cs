/*
 * Finds the water's shader material and gathers every key that placed pieces dam, merging each
 * piece's results into one set.
 */
using System.Collections.Generic;
using Godot;
using Valhalla.Core.Data;
using Valhalla.Core.Gameplay;
using Valhalla.Core.World;

namespace Valhalla.World;

public partial class TerrainWorld : Node3D
{
	/// <summary>
	/// The override wins; otherwise the mesh's material is used, giving null when neither is a
	/// ShaderMaterial.
	/// </summary>
	private ShaderMaterial WaterMaterial() =>
		(Water?.MaterialOverride)           as ShaderMaterial
		?? (Water?.Mesh as PrimitiveMesh)?.Material as ShaderMaterial;

	private HashSet<(int, int)> Dams()
	{
		var d = new HashSet<(int, int)>();
		// Null Changes yields an empty set; pieces without a known definition are skipped.
		foreach (var p in Changes?.Pieces ?? System.Array.Empty<PlacedPiece>())
		{
			if (!_pieceDefs.TryGetValue(p.Item, out var def)) continue;
			var b = Support.BoundsOf(def, p);
			foreach (var k in WaterMap.Dammed(b.MinX, b.MinY, b.MinZ, b.MaxX, b.MaxZ))
				d.Add(k);
		}
		return d;
	}
}
