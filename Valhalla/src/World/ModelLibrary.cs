using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Valhalla.Core.Data;
using Valhalla.Core.World;

namespace Valhalla.World;

/// <summary>Every chosen scatter model as a family: its ModelDef, the decoded parts, and the
/// mesh/collision variants the packs provide. Placement asks it which family belongs on a prop kind;
/// the weights of the models do the picking.</summary>
public sealed class ModelLibrary
{
    /// <summary>Variants[i] is one mesh of the model; Hulls[i] is its convex collider when the model
    /// asks for a hull, Parts[i] the piece colliders of a deposit variant.</summary>
    public sealed record Family(
        ModelDef Def,
        Mesh[] Variants,
        Shape3D[] Hulls,
        ConvexPolygonShape3D[][] Parts = null,
        Fracture[] Fractured = null);

    /// <summary>One split deposit variant: per piece a mesh, a collider and a middle, together with
    /// the piece data it was loaded against.</summary>
    public sealed record Fracture(ArrayMesh[] Meshes, ConvexPolygonShape3D[] Hulls, Vector3[] Middles,
        DepositPieces Data);

    private readonly Dictionary<PropKind, List<Family>> _byKind = new();

    public ModelLibrary(GameData data)
    {
        // Every model, decoration included.
        foreach (var def in data.Models.Values)
        {
            var meshes = new List<Mesh>();
            for (var i = 0; i < def.Variants; i++)
            {
                var modelPath = def.Folder.StartsWith("licensed/")
                    ? "res://" + def.Folder
                    : "res://assets/models/" + def.Folder;
                var loaded = PropModels.Load($"{modelPath}/{def.Id}_{i}.glb");
                // Variants are read from index 0 upward, and the first missing or non-ArrayMesh
                // file ends the list, so later indices are never tried.
                if (loaded is not ArrayMesh source) break;
                // Smooth models get one averaged normal per vertex position, which softens the breaks
                // between stamped pieces. Models not marked smooth keep their flat edges.
                var mesh = def.Smooth ? SmoothNormals(source) : source;
                var grid = def.Collider == "parts" ? 0f : 96f;
                for (var s = 0; s < mesh.GetSurfaceCount(); s++)
                    if (mesh.SurfaceGetMaterial(s) is ShaderMaterial mat)
                    {
                        // With moss switched off for the whole world, every pack model draws without it.
                        mat.SetShaderParameter("moss", TerrainWorld.NoMoss ? 0f : def.Moss);
                        // Only materials not flagged crisp take the pixel grid; deposits get none.
                        if (mat.GetShaderParameter("crisp").AsSingle() < 0.5f)
                            mat.SetShaderParameter("pixel_grid", grid);
                        // This is null when the moss texture is absent.
                        mat.SetShaderParameter("moss_texture", MossPicture);
                    }
                meshes.Add(mesh);
            }
            // A model with no loadable variant gets no family, so its kind may not draw at all.
            if (meshes.Count == 0) continue;

            // One slot per variant; null wherever the collider is not a hull.
            var hulls = meshes.Select(m => def.Collider == "hull" ? m.CreateConvexShape() : null).ToArray();

            // A deposit loads its fracture per variant; its piece colliders come from that fracture,
            // or else from the part hulls in the model file.
            var fractures = def.Collider == "parts"
                ? Enumerable.Range(0, meshes.Count).Select(v =>
                {
                    var modelPath = def.Folder.StartsWith("licensed/")
                        ? "res://" + def.Folder
                        : "res://assets/models/" + def.Folder;
                    return LoadFracture($"{modelPath}/{def.Id}_{v}");
                }).ToArray()
                : null;
            var partHulls = def.Collider == "parts"
                ? Enumerable.Range(0, meshes.Count).Select(v =>
                  {
                      var modelPath = def.Folder.StartsWith("licensed/")
                          ? "res://" + def.Folder
                          : "res://assets/models/" + def.Folder;
                      // Without a fracture, the part hulls come straight from the variant's model
                      // file.
                      return fractures[v]?.Hulls
                             ?? PropModels.LoadPartHulls($"{modelPath}/{def.Id}_{v}.glb");
                  }).ToArray()
                : null;

            var kind = VegetationScatter.ParseKind(def.Prop);
            if (!_byKind.TryGetValue(kind, out var list))
                _byKind[kind] = list = new List<Family>();
            // By position, the hull arrays go to Parts and the Fracture objects to Fractured.
            list.Add(new Family(def, meshes.ToArray(), hulls, partHulls,
                fractures is null || fractures.All(f => f is null) ? null : fractures));
        }

        // Licensed beats handmade when both cover the same prop kind; handmade remains the fallback.
        PreferLicensed();
    }

    private static Fracture LoadFracture(string basePath)
    {
        var json = $"{basePath}.pieces.json";
        // With no piece list the variant has no fracture.
        if (!Godot.FileAccess.FileExists(json)) return null;
        var data = DepositPieces.FromJson(Godot.FileAccess.GetFileAsString(json));
        var loaded = PropModels.LoadPieces($"{basePath}_frac.glb", data.Count);
        if (loaded is not { } p)
        {
            GD.PushWarning($"{basePath}_frac.glb does not have the {data.Count} pieces of its list");
            return null;
        }
        var fracture = new Fracture(p.Item1, p.Item2, p.Item3, data);
        DepositNode.Prepare(fracture);
        return fracture;
    }

    public bool Draws(PropKind kind) => _byKind.ContainsKey(kind);

    /// <summary>When a prop kind has any licensed model, the handmade ones drop out of it; the
    /// placeholders stay only where the licensed library has nothing yet.</summary>
    private void PreferLicensed()
    {
        // A list that keeps anything here still holds at least its licensed families.
        foreach (var list in _byKind.Values)
            if (list.Any(f => f.Def.Folder.StartsWith("licensed/")))
                list.RemoveAll(f => !f.Def.Folder.StartsWith("licensed/"));
    }

    /// <summary>Every family, decoration included.</summary>
    public IEnumerable<Family> Families => _byKind.Values.SelectMany(f => f);

    /// <summary>The moss texture handed to every pack model; null when the project does not have it.</summary>
    private static readonly Texture2D MossPicture =
        ResourceLoader.Exists("res://assets/foliage/moss.png", "")
            ? GD.Load<Texture2D>("res://assets/foliage/moss.png") : null;

    /// What one placement draws: the family, the variant, the size.
    public readonly record struct Choice(Family Family, int Variant, float Size);

    /// A deterministic pick per placement id. The families that allow the biome compete by weight;
    /// when none does, the whole prop kind competes.
    public Choice Pick(PropPlacement p, string biome)
    {
        // Throws for a kind with no family; Draws tells whether one exists.
        var list = _byKind[p.Kind];
        // A family with null Biomes is allowed in every biome.
        var here = list.Where(f => f.Def.Biomes == null || f.Def.Biomes.Contains(biome)).ToList();
        var pool = here.Count > 0 ? here : list;
        var total = pool.Sum(f => f.Def.Weight);
        // Each salt (1 family, 2 variant, 3 size) draws its own number from the same id, so one
        // placement always gets the same choice and the three are not tied together. With weights
        // 2 and 1, a hash of 0.5 gives 1.5 and picks the first family.
        var pick = Hash01(p.Id, 1u) * total;
        // Fallback when the loop runs out without a pick, as when float rounding leaves a
        // remainder past the last weight or every weight is zero.
        var family = pool[^1];
        foreach (var candidate in pool)
        {
            if (pick < candidate.Def.Weight) { family = candidate; break; }
            pick -= candidate.Def.Weight;
        }
        // The modulo keeps the index inside the array even if the product reaches Length. With 3
        // variants, a hash of 0.7 gives (int)2.1 = 2.
        var variant = (int)(Hash01(p.Id, 2u) * family.Variants.Length) % family.Variants.Length;
        var size = Mathf.Lerp(family.Def.Size[0], family.Def.Size[1], Hash01(p.Id, 3u));
        return new Choice(family, variant, size);
    }

    private static float Hash01(long id, uint salt) =>
        TerrainNoise.Hash01((int)(id >> 32), (int)id, 7700u + salt);

    /// <summary>A copy of the mesh in which every vertex's normal becomes the average of the normals
    /// at that position across all surfaces.</summary>
    private static ArrayMesh SmoothNormals(ArrayMesh source)
    {
        var sums = new Dictionary<Vector3I, Vector3>();
        var surfaces = new List<Godot.Collections.Array>();
        for (var s = 0; s < source.GetSurfaceCount(); s++)
        {
            var arrays = source.SurfaceGetArrays(s);
            surfaces.Add(arrays);
            var verts = (Vector3[])arrays[(int)Mesh.ArrayType.Vertex];
            var normals = (Vector3[])arrays[(int)Mesh.ArrayType.Normal];
            for (var v = 0; v < verts.Length; v++)
                sums[Key(verts[v])] = sums.GetValueOrDefault(Key(verts[v])) + normals[v];
        }

        var mesh = new ArrayMesh();
        for (var s = 0; s < surfaces.Count; s++)
        {
            var arrays = surfaces[s];
            var verts = (Vector3[])arrays[(int)Mesh.ArrayType.Vertex];
            // Every key exists in sums because they came from these same vertex arrays.
            arrays[(int)Mesh.ArrayType.Normal] = verts.Select(v => sums[Key(v)].Normalized()).ToArray();
            // The old tangents no longer fit the new normals, so they are dropped.
            arrays[(int)Mesh.ArrayType.Tangent] = default;
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            // Materials are copied by surface index, which matches because surfaces are added in
            // the same order.
            mesh.SurfaceSetMaterial(s, source.SurfaceGetMaterial(s));
        }
        return mesh;
    }

    // Positions rounded to thousandths, so vertices at the same place on different surfaces share a key.
    internal static Vector3I Key(Vector3 v) =>
        new(Mathf.RoundToInt(v.X * 1000f), Mathf.RoundToInt(v.Y * 1000f), Mathf.RoundToInt(v.Z * 1000f));
}
