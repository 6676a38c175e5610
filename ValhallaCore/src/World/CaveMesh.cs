using System.Numerics;

namespace Valhalla.Core.World;

/// <summary>A triangle mesh of cave walls or cave water: positions, their normals, and three indices a triangle.</summary>
public sealed record CaveMesh(Vector3[] Vertices, Vector3[] Normals, int[] Indices);
