using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot;
using Valhalla;

namespace Valhalla.World;

/// <summary>The mined stand of a deposit: a mesh of the fragments still standing (one surface per source
/// material) and one collision hull per standing fragment. The mesh is rebuilt as fragments fall.</summary>
public partial class DepositNode : Node3D
{
    /// <summary>
    /// Cached per fracture and shared by every stand built from it. Each fracture's surfaces are
    /// read from the engine once, and the entry goes away when the fracture is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<ModelLibrary.Fracture, PieceArrays[][]> Cache = new();
    /// <summary>A read of one fragment's surface, ready to build: its material, then
    /// positions/normals/tangents/uvs/indices as the engine holds them.</summary>
    private sealed record PieceArrays(Godot.Material Material, Vector3[] Vertices, Vector3[] Normals,
        float[]? Tangents, Vector2[] Uvs, int[] Indices);

    // Debug print: does a standing stand rebuild every frame? Flip it true while reproducing.
    public static bool Report = false;

    private readonly ModelLibrary.Fracture _fracture;
    private readonly MeshInstance3D _mesh = new() { Name = "Pieces" };
    private readonly StaticBody3D _body = new() { Name = "PieceColliders" };
    private readonly CollisionShape3D[] _shapes;
    private byte[] _health;

    /// <summary>Places the stand and gives each fragment still standing its hull.</summary>
    public DepositNode(ModelLibrary.Fracture fracture, Transform3D place, byte[] health)
    {
        _fracture = fracture;
        // Copied so that later changes to the caller's array cannot alter what this stand shows.
        _health = (byte[])health.Clone();
        Transform = place;
        _shapes = new CollisionShape3D[fracture.Hulls.Length];
        _body.SetMeta("step", "stone");
        _body.AddToGroup("anchor");
        AddChild(_mesh);
        AddChild(_body);
        // A fragment already fallen gets no hull.
        for (int i = 0; i < _shapes.Length; i++)
            if (i < _health.Length && _health[i] != 0)
            {
                // A fragment with no health entry counts as fallen and gets no hull.
                _shapes[i] = new CollisionShape3D { Shape = fracture.Hulls[i] }; _body.AddChild(_shapes[i]);
            }
        Rebuild();
    }

    /// <summary>Fragments that just fell leave the world for good: drop their hull and rebuild the mesh.</summary>
    public void Show(byte[] health)
    {
        bool fell = false;
        for (int i = 0; i < _shapes.Length; i++)
            if (i >= health.Length || health[i] == 0)
            {
                // A hull is freed only once, and the null marks it gone. Repeating the same health
                // sets no flag and causes no rebuild. A fragment whose health rises again gets no
                // new hull.
                if (_shapes[i] is { } shape) { shape.QueueFree(); _shapes[i] = null; fell = true; }
            }
        _health = (byte[])health.Clone();
        if (fell) Rebuild();
    }

    /// <summary>
    /// Reads the arrays ahead of time, so the first Rebuild does not pay for reading them.
    /// </summary>
    public static void Prepare(ModelLibrary.Fracture fracture) => ArraysOf(fracture);

    private static PieceArrays[][] ArraysOf(ModelLibrary.Fracture fracture) =>
        Cache.GetValue(fracture, static f => f.Meshes.Select(m =>
        {
            int surfaces = m.GetSurfaceCount();
            var pieces = new PieceArrays[surfaces];
            for (int s = 0; s < surfaces; s++)
            {
                var arrays = m.SurfaceGetArrays(s);
                var vertices = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
                var tangents = arrays[(int)Mesh.ArrayType.Tangent];
                var indexArray = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
                pieces[s] = new PieceArrays(m.SurfaceGetMaterial(s), vertices,
                    arrays[(int)Mesh.ArrayType.Normal].AsVector3Array(),
                    tangents.VariantType == Variant.Type.Nil ? null : tangents.AsFloat32Array(),
                    arrays[(int)Mesh.ArrayType.TexUV].AsVector2Array(),
                    indexArray.Length > 0 ? indexArray : Enumerable.Range(0, vertices.Length).ToArray());
            }
            return pieces;
        }).ToArray());

    /// <summary>Builds the fragment mesh: one surface per material, holding the source surface data of just
    /// the fragments still standing in it — pure array concatenation (vertex/normal/tangent/uv/index), Godot
    /// computing nothing at runtime since the tangents ride along from the source mesh.</summary>
    private void Rebuild()
    {
        var started = Time.GetTicksUsec();
        var all = ArraysOf(_fracture);
        var mesh = new ArrayMesh();
        foreach (var material in all.SelectMany(p => p).Select(p => p.Material).Distinct())
        {
            var parts = new List<PieceArrays>();       // one surface per material, every source surface of it
            // Mesh i and health i describe the same fragment.
            for (int i = 0; i < all.Length; i++)
                if (i < _health.Length && _health[i] > 0)
                    parts.AddRange(all[i].Where(p => p.Material == material));
            if (parts.Count > 0)
                AddSurface(mesh, parts, material);
        }
        // When nothing stands, the instance holds no mesh instead of an empty one.
        _mesh.Mesh = mesh.GetSurfaceCount() > 0 ? mesh : null;
        if (Report)
            GD.Print($"deposit rebuilt: {_health.Count(h => h > 0)} pieces in {(Time.GetTicksUsec() - started) / 1000.0:0.00} ms");
    }

    /// <summary>Concatenates the given source surfaces (same material) into one surface: positions, normals,
    /// uvs, and — when every source has them — tangents, with indices offset by the running vertex
    /// count.</summary>
    private static void AddSurface(ArrayMesh mesh, List<PieceArrays> parts, Material material)
    {
        int vertices = parts.Sum(p => p.Vertices.Length), indices = parts.Sum(p => p.Indices.Length);
        // Tangents go in only if every part has them. A partial array would not match the vertex
        // count.
        bool tangents = parts.All(p => p.Tangents != null);
        var vertex = new Vector3[vertices]; var normal = new Vector3[vertices];
        var uv = new Vector2[vertices]; var tangent = tangents ? new float[vertices * 4] : null;
        var index = new int[indices];
        int vertexBase = 0, indexBase = 0;
        foreach (var p in parts)
        {
            Array.Copy(p.Vertices, 0, vertex, vertexBase, p.Vertices.Length);
            Array.Copy(p.Normals, 0, normal, vertexBase, p.Normals.Length);
            Array.Copy(p.Uvs, 0, uv, vertexBase, p.Uvs.Length);
            if (tangent != null)
                Array.Copy(p.Tangents!, 0, tangent, vertexBase * 4, p.Tangents!.Length);
            // Indices are shifted past the vertices already copied. After a 24-vertex part, index
            // 0 becomes 24.
            for (int k = 0; k < p.Indices.Length; k++) index[indexBase + k] = p.Indices[k] + vertexBase;
            vertexBase += p.Vertices.Length; indexBase += p.Indices.Length;
        }
        var arrays = new Godot.Collections.Array();
        // Sized to the full slot count, so that unused slots stay nil.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertex; arrays[(int)Mesh.ArrayType.Normal] = normal;
        arrays[(int)Mesh.ArrayType.TexUV] = uv;
        if (tangent != null) arrays[(int)Mesh.ArrayType.Tangent] = tangent;
        arrays[(int)Mesh.ArrayType.Index] = index;
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1, material);
    }
}
