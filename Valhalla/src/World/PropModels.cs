using System.Collections.Generic;
using System.Linq;
using Godot;
using Valhalla.Core.World;

namespace Valhalla.World;

/// <summary>The prop GLBs under <c>res://assets/props/</c>: render a prop with its own textures and normal maps instead of the flat per‑vertex shapes.</summary>
public static class PropModels
{
    /// <summary>
    /// Only these kinds have a model; Load returns null for every other kind.
    /// </summary>
    private static readonly Dictionary<PropKind, string> Files = new()
    {
        [PropKind.Pine] = "pine",
        [PropKind.Birch] = "birch",
        [PropKind.Bush] = "bush",
        [PropKind.Rock] = "rock",
        [PropKind.DeadTree] = "dead_tree",
        [PropKind.Juniper] = "juniper",
    };

    private static readonly Shader Shader = GD.Load<Shader>("res://shaders/prop_textured.gdshader");

    /// <summary>
    /// Every model except the rock sways, and none is turned.
    /// </summary>
    public static Mesh Load(PropKind kind) =>
        Files.TryGetValue(kind, out var name) ? Load($"res://assets/props/{name}.glb", kind != PropKind.Rock, Transform3D.Identity) : null;

    /// <summary>A GLB flattened as it is authored: no sway, no turn, the shared look.</summary>
    public static Mesh Load(string path) => Load(path, false, Transform3D.Identity);

    /// <summary>Flatten a GLB into one mesh with a surface per source material, carrying the source's albedo and normal textures into materials over the common prop shader.
    /// <paramref name="turn"/> transforms the whole scene; <paramref name="crisp"/> keeps the material's tint and marks the surfaces as a piece.</summary>
    public static Mesh Load(string path, bool sways, Transform3D turn, bool crisp = false)
    {
        // a missing file means there is no model
        if (!ResourceLoader.Exists(path)) return null;
        // The scene is instanced only to walk its nodes and transforms, and it is freed once all
        // surfaces are appended.
        var root = GD.Load<PackedScene>(path).Instantiate<Node3D>();
        // group by source material so every material keeps its own surface
        var bySurface = new Dictionary<string, (SurfaceTool Tool, Texture2D Albedo, Texture2D Normal, Color Tint)>();
        foreach (var (mesh, xf) in Meshes(root, turn))
            for (var i = 0; i < mesh.GetSurfaceCount(); i++)
            {
                // A material that is absent or not a BaseMaterial3D gives no textures, a white
                // tint and the name surface{i}. Such surfaces with the same index merge across
                // meshes.
                BaseMaterial3D m = mesh.SurfaceGetMaterial(i) as BaseMaterial3D;
                var name = m?.ResourceName ?? $"surface{i}";
                // Surfaces that share a material name merge into one, keeping the textures and
                // tint of the first one seen.
                if (!bySurface.TryGetValue(name, out var acc))
                {
                    var st = new SurfaceTool();
                    st.Begin(Mesh.PrimitiveType.Triangles);
                    acc = (st, m?.AlbedoTexture, m?.NormalEnabled == true ? m.NormalTexture : null, m?.AlbedoColor ?? Colors.White);
                    bySurface[name] = acc;
                }
                // xf bakes the accumulated node transform, turn included, into the vertices.
                acc.Tool.AppendFrom(mesh, i, xf);
            }
        root.Free();
        var combined = new ArrayMesh();
        foreach (var (name, (st, tex, normal, tint)) in bySurface)
        {
            if (normal != null) st.GenerateTangents(); // the normal map needs tangents
            st.Commit(combined);
            // does the surface carry a second UV set
            var uv2 = ((long)combined.SurfaceGetFormat(combined.GetSurfaceCount() - 1) & (long)Mesh.ArrayFormat.FormatTexUV2) != 0;
            // Commit appends, so the surface just committed is the last one.
            combined.SurfaceSetMaterial(combined.GetSurfaceCount() - 1, Material(name, tex, normal, tint, sways, crisp, uv2, 1024));
        }
        return combined;
    }

    /// <summary>One prop shader material — the source's own maps over the common shader. Shared by the whole-prop meshes and their pieces.</summary>
    private static ShaderMaterial Material(string name, Texture2D texture, Texture2D normal, Color tint, bool sways, bool crisp, bool uv2, int crispUpTo)
    {
        var material = new ShaderMaterial { Shader = Shader };
        material.SetShaderParameter("albedo_texture", texture);
        // With a texture and crisp off, no tint is set and the texture's own colour is used.
        if (texture == null || crisp) material.SetShaderParameter("albedo_tint", tint);
        if (crisp) material.SetShaderParameter("piece", 1f);
        // For example, a 1024-wide sheet is drawn crisp, while a 2048-wide one gets the 128 pixel
        // grid.
        if (texture != null && texture.GetWidth() <= crispUpTo) // small sheets are drawn crisp
        {
            material.SetShaderParameter("albedo_crisp", texture);
            material.SetShaderParameter("crisp", 1f);
        }
        else if (texture != null) material.SetShaderParameter("pixel_grid", 128f);
        // Material-name suffixes switch shader features: _relief turns on relief, and _cut sets an
        // alpha cut at 0.6.
        if (name.EndsWith("_relief")) material.SetShaderParameter("relief", 1f);
        if (name.EndsWith("_cut")) material.SetShaderParameter("alpha_cut", 0.6f);
        material.SetShaderParameter("sway", sways ? 1f : 0f);
        if (normal != null)
        {
            material.SetShaderParameter("normal_texture", normal);
            material.SetShaderParameter("normal_crisp", normal);
            material.SetShaderParameter("use_normal", 1f);
            // The second-UV flag is passed only when the surface also has a normal map.
            if (uv2) material.SetShaderParameter("albedo_uv2", 1f);
        }
        return material;
    }

    /// <summary>The pieces of a GLB that authors them — meshes named <c>cell_N</c> — each with one convex collider, its vertex centroid, and a material shared per material name.
    /// Null when the file is missing or any slot is not authored.</summary>
    public static (ArrayMesh[], ConvexPolygonShape3D[], Vector3[])? LoadPieces(string path, int count)
    {
        if (!ResourceLoader.Exists(path)) return null;
        var root = GD.Load<PackedScene>(path).Instantiate<Node3D>();
        var meshes = new ArrayMesh[count];
        var hulls = new ConvexPolygonShape3D[count];
        var centers = new Vector3[count];
        var shared = new Dictionary<string, ShaderMaterial>();
        foreach (var (name, mesh, xf) in NamedMeshes(root, Transform3D.Identity))
        {
            // Only nodes named cell_ followed by an index in [0, count) count as pieces. A
            // repeated index overwrites the earlier piece.
            if (!name.StartsWith("cell_") || !int.TryParse(name.Substring(5), out var index) || index < 0 || index >= count) continue;
            var piece = new ArrayMesh();
            var points = new List<Vector3>();
            for (var i = 0; i < mesh.GetSurfaceCount(); i++)
            {
                var st = new SurfaceTool();
                st.Begin(Mesh.PrimitiveType.Triangles);
                st.AppendFrom(mesh, i, xf);
                BaseMaterial3D m = mesh.SurfaceGetMaterial(i) as BaseMaterial3D;
                Texture2D normal = m?.NormalEnabled == true ? m.NormalTexture : null;
                if (normal != null) st.GenerateTangents();
                st.Commit(piece);
                var surface = piece.GetSurfaceCount() - 1;
                // Surfaces without a material name share the key stone. A material is built once
                // per key, so its second-UV flag comes from the first surface that used it.
                var key = m?.ResourceName is { Length: > 0 } materialName ? materialName : "stone";
                if (!shared.TryGetValue(key, out var material)) shared[key] = material = Material(key, m?.AlbedoTexture, normal, m?.AlbedoColor ?? Colors.White, false, false, ((long)piece.SurfaceGetFormat(surface) & (long)Mesh.ArrayFormat.FormatTexUV2) != 0, 1024);
                piece.SurfaceSetMaterial(surface, material);
                // Vertices are read after xf is applied, so the hull and centre share the piece
                // mesh's space.
                points.AddRange(piece.SurfaceGetArrays(surface)[(int)Mesh.ArrayType.Vertex].AsVector3Array());
            }
            meshes[index] = piece;
            // Duplicate vertices are dropped for the hull only.
            hulls[index] = new ConvexPolygonShape3D { Points = points.Distinct().ToArray() };
            // The centre is the plain average of all vertices, duplicates included. For example,
            // (0,0,0), (2,0,0), (2,0,0) give (4/3,0,0). A piece with no vertices gets zero.
            centers[index] = points.Count > 0 ? points.Aggregate(Vector3.Zero, (a, b) => a + b) / points.Count : Vector3.Zero;
        }
        root.Free();
        return meshes.Any(m => m == null) ? null : (meshes, hulls, centers); // a missing slot means the file doesn't author the set
    }

    private static IEnumerable<(string, Mesh, Transform3D)> NamedMeshes(Node node, Transform3D parent)
    {
        // Each local transform is composed onto its parent's, so a mesh's transform runs from the
        // root; the given parent transform is applied outside the root's own.
        var transform = node is Node3D n3 ? parent * n3.Transform : parent;
        if (node is MeshInstance3D { Mesh: { } mesh }) yield return (node.Name, mesh, transform);
        foreach (var child in node.GetChildren())
            foreach (var entry in NamedMeshes(child, transform)) yield return entry;
    }

    /// <summary>The convex hulls of a GLB, one per MeshInstance3D, in the GLB's own local space; hulls with fewer than four points are skipped.</summary>
    public static ConvexPolygonShape3D[] LoadPartHulls(string path)
    {
        // A missing file gives an empty array, not null.
        if (!ResourceLoader.Exists(path)) return System.Array.Empty<ConvexPolygonShape3D>();
        var root = GD.Load<PackedScene>(path).Instantiate<Node3D>();
        var hulls = new List<ConvexPolygonShape3D>();
        // Hulls with fewer than four points enclose no volume and are skipped. The points kept are
        // moved by xf so all hulls share the scene root's space.
        foreach (var (mesh, xf) in Meshes(root, Transform3D.Identity))
            if (mesh.CreateConvexShape(true, true) is { Points.Length: >= 4 } hull)
                hulls.Add(new ConvexPolygonShape3D { Points = hull.Points.Select(v => xf * v).ToArray() });
        root.Free();
        return hulls.ToArray();
    }

    /// <summary>The meshes of an instanced scene with their accumulated transforms.</summary>
    private static IEnumerable<(Mesh, Transform3D)> Meshes(Node node, Transform3D parent)
    {
        var transform = node is Node3D n3 ? parent * n3.Transform : parent;
        if (node is MeshInstance3D { Mesh: { } mesh }) yield return (mesh, transform);
        foreach (var child in node.GetChildren()) foreach (var entry in Meshes(child, transform)) yield return entry;
    }
}
