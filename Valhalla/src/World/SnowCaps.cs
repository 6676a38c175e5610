using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Valhalla.World;

/// <summary>
/// The one look for snow everywhere: a white top face with soft ramps that slope
/// down over each roof's eaves, plus a shared shader material.
/// </summary>
public static class SnowCaps
{
    /// <summary>Icicle toggle.</summary>
    public static bool Icicles { get; set; }

    private static ShaderMaterial? _material;
    private static ShaderMaterial? _ice;

    /// <summary>The shared icicle shader material.</summary>
    public static ShaderMaterial IceMaterial => _ice ??= new ShaderMaterial
    {
        Shader = GD.Load<Shader>("res://shaders/icicle.gdshader"),
    };

    /// <summary>The shared snow-cap shader material.</summary>
    public static ShaderMaterial Material =>
        _material ??= new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/snow_cap.gdshader") };

    /// <summary>
    /// Keyed by instance id. A null result is stored too, so a mesh that yields no cap isn't
    /// rebuilt.
    /// </summary>
    private static readonly Dictionary<ulong, ArrayMesh> Made = new();

    /// <summary>Snow cap for a single prop mesh, cached per mesh instance.</summary>
    public static ArrayMesh? For(Mesh source) =>
        Made.TryGetValue(source.GetInstanceId(), out var m)
            ? m
            : Made[source.GetInstanceId()] = Build(new[] { (source, Transform3D.Identity) });

    /// <summary>
    /// Not cached: each call builds a new mesh.
    /// </summary>
    public static ArrayMesh? ForParts(IEnumerable<(Mesh, Transform3D)> parts) => Build(parts);

    private static readonly Dictionary<string, ArrayMesh> Roofs = new();
    private static readonly HashSet<ArrayMesh> RoofTiles = new();

    /// <summary>A plain thin box ON a ramp becomes the sloped roof face: same tile,
    /// aligned to the same ramp as its cells, so the roof is one surface instead of
    /// a second, floating plane above it.</summary>
    public static ArrayMesh? RoofSurface(Core.Data.BuildingPieceDef def)
    {
        // Only successful results are cached; a def without a ramp is retried each call.
        if (Roofs.TryGetValue(def.Item, out var m)) return m;
        if (StructureMeshes.RampOf(def, out var size) is not { } ramp) return null;
        // Maps corners in -1..1 onto the box's top face in ramp space.
        Vector3 C(float x, float z) => ramp * new Vector3(x * size.X / 2, size.Y / 2, z * size.Z / 2);
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        var n = ramp.Basis.Y.Normalized();
        foreach (var p in new[] { C(-1, -1), C(1, -1), C(1, 1), C(-1, -1), C(1, 1), C(-1, 1) })
        {
            st.SetNormal(n);
            st.AddVertex(p);
        }
        var mesh = st.Commit();
        // Build recognises roof tiles by this reference and lets them drive the margin.
        RoofTiles.Add(mesh);
        return Roofs[def.Item] = mesh;
    }

    /// <summary>True when any surface uses a shader with an alpha cut above 0 (grass tufts / straw).</summary>
    public static bool HasStraw(Mesh mesh)
    {
        for (int s = 0; s < mesh.GetSurfaceCount(); s++)
            if (mesh.SurfaceGetMaterial(s) is ShaderMaterial sm && sm.GetShaderParameter("alpha_cut").AsSingle() > 0) return true;
        return false;
    }

    private static ArrayMesh? Build(IEnumerable<(Mesh, Transform3D)> parts)
    {
        var tris = new List<(Vector3 a, Vector3 b, Vector3 c, Vector3 n)>();
        var roofPoints = new List<Vector3>(); // roof geometry drives the margin
        foreach (var (m, xf) in parts)
        {
            for (int s = 0; s < m.GetSurfaceCount(); s++)
            {
                // Grass/straw (alpha-cut) shows only its own tufts — never a snow
                // slab over the middle.
                if (m.SurfaceGetMaterial(s) is ShaderMaterial sm && sm.GetShaderParameter("alpha_cut").AsSingle() > 0) continue;
                var arr = m.SurfaceGetArrays(s);
                var verts = (Vector3[])arr[(int)Mesh.ArrayType.Vertex];
                var smooth = arr[(int)Mesh.ArrayType.Normal].VariantType == Variant.Type.Nil ? null : (Vector3[])arr[(int)Mesh.ArrayType.Normal];
                // Without an index array the vertices are a plain triangle list.
                var indices = arr[(int)Mesh.ArrayType.Index].VariantType == Variant.Type.Nil
                    ? Enumerable.ToArray(Enumerable.Range(0, verts.Length))
                    : (int[])arr[(int)Mesh.ArrayType.Index];
                // The i + 2 bound drops a trailing partial triangle.
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    var a = xf * verts[indices[i]];
                    var b = xf * verts[indices[i + 1]];
                    var c = xf * verts[indices[i + 2]];
                    // Indexed meshes share vertices with their normals: flat
                    // shading would put snow on one facet of a barrel or spire.
                    var n = smooth == null
                        ? (b - a).Cross(c - a).Normalized()
                        : (xf.Basis * (smooth[indices[i]] + smooth[indices[i + 1]] + smooth[indices[i + 2]])).Normalized();
                    // A cross product below 1e-10 squared means an area under about 5e-6.
                    if ((b - a).Cross(c - a).LengthSquared() < 1e-10f) continue; // degenerate
                    tris.Add((a, b, c, n));
                    if (m is ArrayMesh am && RoofTiles.Contains(am)) roofPoints.AddRange(new[] { a, b, c });
                }
            }
        }
        if (tris.Count == 0) return null;

        // Fixed-width footprint bins, so each grid point only tests the
        // triangles whose bounds overlap its bin.
        const float binSize = 0.5f;
        var bins = new Dictionary<(int, int), List<int>>();
        for (int k = 0; k < tris.Count; k++)
        {
            var (a, b, c, _) = tris[k];
            // A triangle is listed in every 0.5 bin its XZ bounds touch: x from 0.1 to 1.3 spans
            // bins 0 to 2.
            int gx0 = (int)Mathf.Floor(Mathf.Min(a.X, Mathf.Min(b.X, c.X)) / binSize);
            int gx1 = (int)Mathf.Floor(Mathf.Max(a.X, Mathf.Max(b.X, c.X)) / binSize);
            int gz0 = (int)Mathf.Floor(Mathf.Min(a.Z, Mathf.Min(b.Z, c.Z)) / binSize);
            int gz1 = (int)Mathf.Floor(Mathf.Max(a.Z, Mathf.Max(b.Z, c.Z)) / binSize);
            for (int ix = gx0; ix <= gx1; ix++)
                for (int iz = gz0; iz <= gz1; iz++)
                {
                    if (!bins.TryGetValue((ix, iz), out var l)) bins[(ix, iz)] = l = new();
                    l.Add(k);
                }
        }
        // Footprint bounds over all triangles.
        float minX = tris.Min(t => Mathf.Min(t.a.X, Mathf.Min(t.b.X, t.c.X)));
        float maxX = tris.Max(t => Mathf.Max(t.a.X, Mathf.Max(t.b.X, t.c.X)));
        float minZ = tris.Min(t => Mathf.Min(t.a.Z, Mathf.Min(t.b.Z, t.c.Z)));
        float maxZ = tris.Max(t => Mathf.Max(t.a.Z, Mathf.Max(t.b.Z, t.c.Z)));
        // When roof tiles are present, only their extent sets the grid, not the props around them.
        if (roofPoints.Count > 0)
        {
            // Roof geometry drives the margin.
            minX = roofPoints.Min(v => v.X); maxX = roofPoints.Max(v => v.X);
            minZ = roofPoints.Min(v => v.Z); maxZ = roofPoints.Max(v => v.Z);
        }
        // The pitch is at most 0.2. A 1.0 span gives 6 points 0.2 apart, and a 1.1 span gives 7
        // points about 0.183 apart.
        int nx = Mathf.CeilToInt((maxX - minX) / 0.2f) + 1;
        int nz = Mathf.CeilToInt((maxZ - minZ) / 0.2f) + 1;
        // A zero span still needs a pitch so the margin has width.
        float sx = nx > 1 ? (maxX - minX) / (nx - 1) : 0.2f;
        float sz = nz > 1 ? (maxZ - minZ) / (nz - 1) : 0.2f;
        int margin = roofPoints.Count > 0 ? 2 : 0;
        // The margin widens both sides: the origin moves back by margin steps and the count grows
        // by twice that.
        minX -= margin * sx;
        minZ -= margin * sz;
        nx += 2 * margin;
        nz += 2 * margin;
        // Caps a cap at 40000 points. nx < 2 catches a zero-width footprint when there is no
        // margin.
        if (nx < 2 || nz < 2 || nx * nz > 400 * 100) return null; // keep meshes bounded.

        // Top-most triangle surface under each grid point.
        var top = new float[nx, nz];
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < nz; j++)
            {
                var p = new Vector2(minX + i * sx, minZ + j * sz);
                float y = float.NaN;
                // Only the point's own bin is searched; a triangle is in every bin its bounds
                // overlap.
                if (bins.TryGetValue(((int)Mathf.Floor(p.X / binSize), (int)Mathf.Floor(p.Y / binSize)), out var cand))
                    foreach (var k in cand)
                    {
                        var (a, b, c, _) = tris[k];
                        if (Barycentric(p, new Vector2(a.X, a.Z), new Vector2(b.X, b.Z), new Vector2(c.X, c.Z)) is not { } w) continue;
                        float sum = a.Y * w.X + b.Y * w.Y + c.Y * w.Z;
                        // The highest hit wins, so snow lies on the top surface and not on floors
                        // beneath it.
                        if (float.IsNaN(y) || sum > y) y = sum;
                    }
                // The margin ring starts empty.
                top[i, j] = Rim(i, j) ? float.NaN : y;
            }

        // 5x5 median over the covered points.
        var cover = new float[nx, nz];
        var window = new List<float>(25);
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < nz; j++)
            {
                // The centre point is always in the window, so it is never empty. For an even
                // count, Count / 2 takes the upper of the two middle values, index 2 of 4.
                if (float.IsNaN(top[i, j])) { cover[i, j] = float.NaN; continue; }
                window.Clear();
                for (int di = -2; di <= 2; di++)
                    for (int dj = -2; dj <= 2; dj++)
                    {
                        int a = i + di, b = j + dj;
                        if (a < 0 || b < 0 || a >= nx || b >= nz || float.IsNaN(top[a, b])) continue;
                        window.Add(top[a, b]);
                    }
                window.Sort();
                cover[i, j] = window[window.Count / 2]; // median filter
            }
        // Two 3x3 smoothing passes over covered points; empty points stay empty
        // and are never averaged in.
        for (int pass = 0; pass < 2; pass++)
        {
            // A new buffer, so a pass reads only the previous pass's values.
            var next = new float[nx, nz];
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < nz; j++)
                {
                    if (float.IsNaN(cover[i, j])) { next[i, j] = float.NaN; continue; }
                    float s = 0;
                    int n = 0;
                    for (int di = -1; di <= 1; di++)
                        for (int dj = -1; dj <= 1; dj++)
                        {
                            int a = i + di, b = j + dj;
                            if (a < 0 || b < 0 || a >= nx || b >= nz || float.IsNaN(cover[a, b])) continue;
                            s += cover[a, b];
                            n++;
                        }
                    // n is at least 1, since the centre point is always counted.
                    next[i, j] = s / n;
                }
            cover = next;
        }
        // Eaves: margin points beside a drop hang down from the rim, lower the
        // farther out they are; a level rim gets a slightly lowered edge.
        var outOver = new int[nx, nz];
        if (margin > 0)
        {
            var nb = new (int di, int dj)[] { (1, 0), (-1, 0), (0, 1), (0, -1) };
            for (int m = 1; m <= margin; m++)
            {
                // Each ring reads the previous ring's cover and writes into a copy, so points
                // filled in this ring don't feed the same ring; pass m reaches one ring farther
                // out.
                var prev = (float[,])cover.Clone();
                for (int i = 0; i < nx; i++)
                    for (int j = 0; j < nz; j++)
                    {
                        float hang = float.NaN;
                        foreach (var (di, dj) in nb)
                        {
                            // a is the neighbour one step toward the grid's inside and a2 the
                            // point beyond it, so dz < 0 means the surface already falls toward
                            // this point. With cover 1.0 at a and 1.1 at a2, dz is -0.1 and h is
                            // 0.865 on ring 1 and 0.83 on ring 2.
                            int a = i + di, b = j + dj, a2 = i + 2 * di, b2 = j + 2 * dj;
                            if (a2 < 0 || b2 < 0 || a2 >= nx || b2 >= nz || float.IsNaN(cover[a, b]) || float.IsNaN(cover[a2, b2])) continue;
                            float dz = cover[a, b] - cover[a2, b2];
                            float h;
                            if (dz < -0.04f) h = cover[a, b] + dz * (1 + 0.35f * m); // drip, farther = lower
                            else if (dz <= 0.04f && m == 1) h = cover[a, b] - 0.03f; // flush at the very rim: level, slightly lower
                            else continue;
                            if (float.IsNaN(hang) || h > hang) hang = h;
                        }
                        if (float.IsNaN(hang)) continue; // no eaves here: point as-is
                        // Only points that are empty or well below the hang are replaced.
                        if (float.IsNaN(cover[i, j]) || cover[i, j] < hang - 0.3f) { prev[i, j] = hang; outOver[i, j] = m; }
                    }
                cover = prev;
            }
        }

        // Snow lies only where the slope is gentle enough.
        var lies = new bool[nx, nz];
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < nz; j++) lies[i, j] = LiesAt(i, j);

        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        int quads = 0;
        // Depth per point: 2 where all four surrounding cells are covered,
        // dropping to 1 next to anything shallower or the grid's edge.
        var inside = new int[nx, nz];
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < nz; j++)
                inside[i, j] = Cov(i, j) && Cov(i - 1, j) && Cov(i, j - 1) && Cov(i - 1, j - 1) ? 2 : 0;
        // Runs once: any depth-2 point touching a depth-0 point or the grid's edge drops to 1.
        // Points dropped this way don't cascade, since 1 is not below 1.
        for (int pass = 1; pass < 2; pass++)
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < nz; j++)
                    if (inside[i, j] >= pass)
                    {
                        bool edge = false;
                        for (int di = -1; di <= 1 && !edge; di++)
                            for (int dj = -1; dj <= 1 && !edge; dj++)
                            {
                                int a = i + di, b = j + dj;
                                edge = a < 0 || b < 0 || a >= nx || b >= nz || inside[a, b] < pass;
                            }
                        if (edge) inside[i, j] = pass;
                    }

        // Top faces per covered cell; each side that borders an uncovered cell
        // is recorded as an edge with its outward direction.
        var edges = new List<((int, int), (int, int), Godot.Vector2)>();
        var outAt = new Dictionary<(int, int), Godot.Vector2>(); // outward direction per edge endpoint
        for (int i = 0; i < nx - 1; i++)
            for (int j = 0; j < nz - 1; j++)
            {
                if (!Cov(i, j)) continue;
                quads++;
                float lift = Lift(i, j);
                float la = Lift(i + 1, j);
                float lc = Lift(i, j + 1);
                float ld = Lift(i + 1, j + 1);
                // Two triangles per cell, in the same order as the roof tile's quad.
                Vert(i, j, lift);
                Vert(i + 1, j, la);
                Vert(i + 1, j + 1, ld);
                Vert(i, j, lift);
                Vert(i + 1, j + 1, ld);
                Vert(i, j + 1, lc);
                // Edge endpoints run around the cell; each endpoint sums the outward directions of
                // its edges.
                if (!Cov(i, j - 1))
                    Rule((i, j), (i + 1, j), new Godot.Vector2(0, -1));
                if (!Cov(i, j + 1))
                    Rule((i + 1, j + 1), (i, j + 1), new Godot.Vector2(0, 1));
                if (!Cov(i - 1, j))
                    Rule((i, j + 1), (i, j), new Godot.Vector2(-1, 0));
                if (!Cov(i + 1, j))
                    Rule((i + 1, j), (i + 1, j + 1), new Godot.Vector2(1, 0));
            }

        // Underside of every covered cell, facing down.
        for (int i = 0; i < nx - 1; i++)
            for (int j = 0; j < nz - 1; j++)
            {
                if (!Cov(i, j)) continue;
                // Same corners in reverse order so the face points down, offset below the top by
                // S.
                Under(i, j);
                Under(i + 1, j + 1);
                Under(i + 1, j);
                Under(i, j);
                Under(i, j + 1);
                Under(i + 1, j + 1);
            }

        // Rounded bands along the edges: the normal turns from up, through the
        // outward direction, to down over six steps.
        foreach (var (pa, pb, outward) in edges)
        {
            var at = P(pa.Item1, pa.Item2);
            var bt = P(pb.Item1, pb.Item2);
            float liftA = Lift(pa.Item1, pa.Item2);
            float liftB = Lift(pb.Item1, pb.Item2);
            // A corner with two open sides gets the sum of both outward directions (a diagonal).
            // Where they cancel, the edge's own direction is used.
            var oa = outAt[pa].LengthSquared() > 0.01f ? outAt[pa].Normalized() : outward;
            var ob = outAt[pb].LengthSquared() > 0.01f ? outAt[pb].Normalized() : outward;
            for (int k = 0; k < 6; k++)
            {
                // The normal turns from up (t 0) through outward to down (t 1) as the vertex sinks
                // by the underside depth. Alpha fades from lift to 0 to meet the underside's
                // alpha.
                float t0 = k / 6f, t1 = (k + 1) / 6f;
                Band(at, oa, liftA, t0);
                Band(bt, ob, liftB, t0);
                Band(bt, ob, liftB, t1);
                Band(at, oa, liftA, t0);
                Band(bt, ob, liftB, t1);
                Band(at, oa, liftA, t1);
            }
        }
        // Icicle spots: position, length, width.
        var icicles = new List<(Vector3 p, float h, float w)>();
        // Nothing covered: no mesh, even though the tool has begun.
        if (quads == 0) return null;
        // Lowest covered height away from the margin.
        float eaveCover = float.MaxValue;
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < nz; j++)
                if (lies[i, j] && !Rim(i, j)) eaveCover = Mathf.Min(eaveCover, cover[i, j]);

        var mesh = st.Commit();
        // Stored as "eave" metadata on the mesh.
        mesh.SetMeta("eave", eaveCover);
        mesh.SurfaceSetMaterial(0, Material);
        if (icicles.Count > 0)
        {
            var sti = new SurfaceTool();
            sti.Begin(Mesh.PrimitiveType.Triangles);
            // Each icicle: four faces from a square ring down to a tip.
            foreach (var (p, h, w) in icicles)
            {
                var baseP = p - Vector3.Up * h;
                // Each icicle has four faces from a square ring at p down to a tip h below. U
                // holds the length, and V runs from 0 at the ring to 1 at the tip.
                var corners = new[] { new Vector3(w, 0, 0), new Vector3(0, 0, w), new Vector3(-w, 0, 0), new Vector3(0, 0, -w) };
                for (int k = 0; k < 4; k++)
                {
                    var c0 = p + corners[k];
                    var c1 = p + corners[(k + 1) % 4];
                    // The face normal points midway between its two corners.
                    var n = (corners[k] + corners[(k + 1) % 4]).Normalized();
                    sti.SetNormal(n);
                    sti.SetUV(new Vector2(h, 0));
                    sti.AddVertex(c0);
                    sti.SetNormal(n);
                    sti.SetUV(new Vector2(h, 0));
                    sti.AddVertex(c1);
                    sti.SetNormal(n);
                    sti.SetUV(new Vector2(h, 1));
                    sti.AddVertex(baseP);
                }
            }
            sti.SetMaterial(IceMaterial);
            // Adds the ice as a second surface of the same snow mesh.
            sti.Commit(mesh);
        }
        return mesh;

        bool Rim(int i, int j) => i < margin || j < margin || i >= nx - margin || j >= nz - margin;
        bool Overhang(int i, int j, int di, int dj) => // snow pulled from behind a tile
            !float.IsNaN(cover[i, j]) && !float.IsNaN(cover[Mathf.Clamp(i + di, 0, nx - 1), Mathf.Clamp(j + dj, 0, nz - 1)])
            && cover[i, j] < cover[Mathf.Clamp(i + di, 0, nx - 1), Mathf.Clamp(j + dj, 0, nz - 1)] - 0.03f;
        float S(int i, int j) => 0.05f;
        bool LiesAt(int i, int j)
        {
            if (i < 0 || j < 0 || i >= nx || j >= nz || float.IsNaN(cover[i, j])) return false;
            float dzx = (Field(i + 1, j) - Field(i - 1, j)) / (2 * sx);
            float dzz = (Field(i, j + 1) - Field(i, j - 1)) / (2 * sz);
            // This is the vertical part of the unit surface normal, the cosine of the slope. It
            // passes above 0.48, so slopes up to about 61 degrees, or a gradient of about 1.83,
            // hold snow.
            return 1f / Mathf.Sqrt(1 + dzx * dzx + dzz * dzz) > 0.48f;
        }
        float Field(int i, int j)
        {
            // Outside the grid the nearest edge point is used. An empty point reads as 0, so a
            // point beside empty ones sees a steep drop.
            if (i >= 0 && j >= 0 && i < nx && j < nz && !float.IsNaN(cover[i, j])) return cover[i, j];
            float v = cover[Mathf.Clamp(i, 0, nx - 1), Mathf.Clamp(j, 0, nz - 1)];
            return float.IsNaN(v) ? 0f : v;
        }
        bool Cov(int i, int j) =>
            i >= 0 && j >= 0 && i + 1 < nx && j + 1 < nz
            && lies[i, j] && lies[i + 1, j] && lies[i, j + 1] && lies[i + 1, j + 1];

        float Lift(int i, int j)
        {
            // Deeper snow reads brighter,
            float depth = 0.85f + 0.15f * Mathf.SmoothStep(0, 2, inside[i, j]);
            float rimShade = outOver[i, j] switch { 0 => 1f, 1 => 0.6f, _ => 0.3f }; // darker near the rim
            return depth * rimShade;
        }

        Vector3 P(int i, int j) => new(minX + i * sx, cover[i, j], minZ + j * sz);

        Vector3 N(int i, int j) =>
            new Vector3(-(Field(i + 1, j) - Field(i - 1, j)) / (2 * sx), 1, -(Field(i, j + 1) - Field(i, j - 1)) / (2 * sz)).Normalized();

        void Vert(int i, int j, float lift)
        {
            st.SetNormal(N(i, j));
            // Vertex alpha carries the brightness factor to the shader.
            st.SetColor(new Color(1, 1, 1, lift));
            st.SetUV(Vector2.Zero);
            st.AddVertex(P(i, j));
        }

        void Under(int i, int j)
        {
            st.SetNormal(Vector3.Down);
            st.SetColor(new Color(1, 1, 1, 0));
            st.SetUV(Vector2.Zero);
            st.AddVertex(P(i, j) - Vector3.Up * S(i, j));
        }

        void Band(Vector3 at, Godot.Vector2 d, float lift, float t)
        {
            var th = Mathf.Pi * t;
            var o = new Vector3(d.X, 0, d.Y);
            st.SetNormal((o * Mathf.Sin(th) + Vector3.Up * Mathf.Cos(th)).Normalized());
            st.SetColor(new Color(1, 1, 1, lift * (1 + Mathf.Cos(th)) * 0.5f));
            // UV holds the outward offset, largest at the side of the band; top faces use zero.
            st.SetUV(d * 0.22f * Mathf.Sin(th));
            st.AddVertex(at - Vector3.Up * S(0, 0) * t);
        }

        void Rule((int, int) a, (int, int) b, Godot.Vector2 outward)
        {
            edges.Add((a, b, outward));
            outAt[a] = outAt.GetValueOrDefault(a) + outward;
            outAt[b] = outAt.GetValueOrDefault(b) + outward;
        }
    }

    private static float Hash(float v) =>
        Mathf.Abs(Mathf.Sin(v * 12.9898f + 78.233f) * 43758.547f) % 1f;

    private static Vector3? Barycentric(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        // d is twice the signed area in XZ; near zero means a triangle seen edge-on from above,
        // which gets no hit.
        float d = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
        if (Mathf.Abs(d) < 1e-8f) return null;
        float u = ((b.Y - c.Y) * (p.X - c.X) + (c.X - b.X) * (p.Y - c.Y)) / d;
        float v = ((c.Y - a.Y) * (p.X - c.X) + (a.X - c.X) * (p.Y - c.Y)) / d;
        float w = 1f - u - v;
        // The small negative tolerance keeps points exactly on shared edges from falling between
        // two triangles.
        return u < -0.001f || v < -0.001f || w < -0.001f ? null : new Vector3(u, v, w);
    }
}
