/*
 * Holds the private data shapes that TerrainWorld works with. ChunkData is an immutable record
 * that bundles a chunk's mesh arrays and placement lists with a CaveData and a WaterMesh. LogView,
 * Topple and CapEntry are mutable classes whose public fields hold state for one log or one cap.
 */
namespace Valhalla.World;

using System.Collections.Generic;
using Godot;
using Valhalla.Core.Gameplay;
using Valhalla.Core.World;

public partial class TerrainWorld : Node3D
{
	private sealed partial record CaveData(
		Vector3[] Vertices,
		Vector3[] Normals,
		Color[] Colors,
		Vector2[] Shore,
		Vector2[] Bedrock,
		float[] Floor,
		float[] Biome,
		int[] Indices)
	{
		/// <summary>
		/// Declaring Biome and Indices by hand replaces the properties the record would otherwise
		/// generate. These fields take the constructor arguments so the values still arrive, and
		/// the init accessors let with-expressions replace them.
		/// </summary>
		private float[] _biome = Biome;
		private int[] _indices = Indices;

		public float[] Biome
		{
			get => _biome;
			init => _biome = value;
		}

		public int[] Indices
		{
			get => _indices;
			init => _indices = value;
		}
	}

	private sealed record ChunkData(
		Vector2I Coord,
		Vector3[] Vertices,
		Vector3[] Normals,
		Color[] Colors,
		Vector2[] Shore,
		Vector2[] Bedrock,
		float[] Floor,
		float[] Biome,
		int[] Indices,
		List<PropPlacement> Props,
		List<GroundCoverPlacement> Grass,
		List<(StructurePlacement, float)> Structures,
		List<(VillagerPlacement, float)> Villagers,
		WaterMesh Water,
		List<LilyPlacement> Lilies,
		List<ReedPlacement> Reeds,
		CaveData Caves);

	/// <summary>A lily pad on a lake: where it floats, its turn and size, which pad mesh, and how deep its stem reaches.</summary>
	private readonly record struct LilyPlacement(Vector3 Position, float Turn, float Scale, int Variant, float Depth);

	/// <summary>A reed clump at a lake's edge: where it stands, its turn and size, which clump mesh, and its tint.</summary>
	private readonly record struct ReedPlacement(Vector3 Position, float Turn, float Scale, int Variant, Color Tint);

	private sealed class LogView
	{
		public required RigidBody3D Body;
		/// <summary>
		/// Each entry pairs a piece's node with its collision shape under an int key, and Whole is
		/// nullable.
		/// </summary>
		public required Dictionary<int, (Node3D, CollisionShape3D)> Pieces;
		public Node3D? Whole;
		public required FelledLog Log;
		public double Awake;
		public double Still;
		public double SendTimer;
		public (Vector3, Vector3)? Push;
		public Topple? Tipping;
		public Transform3D? Target;
	}

	private sealed class Topple
	{
		public Vector3 Foot;
		public Vector3 Axis;
		public Transform3D Start;
		public float Angle;
		public float Speed;

		public Topple(Vector3 foot, Vector3 axis, Transform3D start)
		{
			Foot = foot;
			Axis = axis;
			Start = start;
			// Angle keeps its default of zero, and only Speed gets a nonzero starting value of
			// 0.12.
			Speed = 0.12f;
		}
	}

	private sealed class CapEntry
	{
		public required Node3D Owner;
		public required MeshInstance3D Cap;
		public MeshInstance3D? Drawn;
		public bool Open;
		public Vector3 Foot;
		public float Level;
		public StaticBody3D? Body;
		public float Top;
		public bool Roofed;
		public double NextRoofCheck;
		public bool Buried;
		/// <summary>
		/// Piece defaults to -1 rather than 0, and Straws starts as an empty list, so a new entry
		/// never holds a null list.
		/// </summary>
		public long Piece = -1L;
		public List<MeshInstance3D> Straws = new();
	}

	/// <summary>
	/// Pairs water vertex arrays with a WaterField and a CaveWater in one immutable value.
	/// </summary>
	private sealed record WaterMesh(
		Vector3[] Vertices,
		Vector3[] Normals,
		Vector2[] Flow,
		Color[] Colors,
		float[] Motion,
		Vector2[] Volume,
		WaterField Field,
		CaveWater Cave);
}
