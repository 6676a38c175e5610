/*
 * Builds small low-poly meshes for world props, chosen by PropKind in Build and coloured per
 * triangle or per vertex instead of textured. Most builders open a triangle SurfaceTool with
 * Begin, add shapes through Cone, Cylinder, Blob and Branch, which all emit triangles through Tri,
 * and close with End, which generates face normals and commits. Grass instead writes each vertex
 * with its own colour and an upward normal, and commits without generating normals. Colours are
 * written as sRGB triples and turned into linear space by Linear.
 */
using Godot;
using Valhalla.Core.World;

namespace Valhalla.World;

/// <summary>Simple low-poly mesh per prop kind, coloured per vertex.</summary>
public static partial class PropMeshes
{
    /// <summary>
    /// Kinds without a case fall back to the rock mesh. The three grain kinds differ only in
    /// colours, stalk height, ear length and awn length. Hemp's awn of 0.06 clears the 0.04
    /// threshold in Grain, but WildBarley's 0.03 does not, so barley gets no awns.
    /// </summary>
    public static Mesh Build(PropKind kind) => kind switch
    {
        PropKind.Pine => Pine(),
        PropKind.Birch => Birch(),
        PropKind.DeadTree => DeadTree(),
        PropKind.Bush => Bush(),
        PropKind.Rock => Rock(),
        PropKind.Reed => Reed(),
        PropKind.Juniper => Juniper(),
        PropKind.Basalt => Basalt(),
        PropKind.Grass => Grass(),
        PropKind.Flax => Flax(),
        PropKind.WildRye => Grain(Linear(0.62f, 0.55f, 0.28f), Linear(0.82f, 0.68f, 0.32f), 1.05f, 0.12f, 0.2f),
        PropKind.Hemp => Grain(Linear(0.5f, 0.55f, 0.4f), Linear(0.66f, 0.66f, 0.5f), 1.45f, 0.15f, 0.06f),
        PropKind.WildBarley => Grain(Linear(0.68f, 0.58f, 0.27f), Linear(0.88f, 0.68f, 0.28f), 1.2f, 0.13f, 0.03f),
        PropKind.CopperOre => Ore(Linear(0.72f, 0.42f, 0.22f), Linear(0.35f, 0.55f, 0.45f)),
        PropKind.TinOre => Ore(Linear(0.78f, 0.78f, 0.74f), Linear(0.55f, 0.56f, 0.6f)),
        PropKind.BogIron => BogIron(),
        _ => Rock(),
    };

    // --- grass ---------------------------------------------------------------

    /// <summary>A tuft: five blades leaning outward.
    /// Each blade carries a shade gradient (dark base, bright tip).</summary>
    private static Mesh Grass()
    {
        // Begin is bypassed here, so no flat smooth group is set and the normals come from Vertex
        // rather than End.
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        for (var k = 0; k < 5; k++)
        {
            // The base angle is scaled by 2.1, so blade bases scatter around the 0.12 ring out of
            // blade order. The tip offset (sin a, 0, -cos a) is perpendicular to the width
            // direction b1, so each blade bends across its own face. Odd blades reach 0.62 high
            // and even ones 0.5.
            var a = k * Mathf.Tau / 5 + 0.3f;
            var b0 = new Vector3(Mathf.Cos(a * 2.1f), 0, Mathf.Sin(a * 2.1f)) * 0.12f; // shifted base
            var b1 = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 0.07f;               // half-width
            var tip = b0 + new Vector3(Mathf.Sin(a), 0, -Mathf.Cos(a)) * 0.18f + new Vector3(0, 0.5f + 0.12f * (k % 2), 0);
            Vertex(st, b0 - b1, 0.8f);
            Vertex(st, b0 + b1, 0.8f);
            Vertex(st, tip, 1.25f);
        }
        return st.Commit();
    }

    /// <summary>
    /// Every vertex gets the same up normal, so all blades light alike whichever way they face. The
    /// brightness goes into all three channels as a grey that tints the vertex.
    /// </summary>
    private static void Vertex(SurfaceTool st, Vector3 position, float brightness)
    {
        st.SetColor(new Color(brightness, brightness, brightness));
        st.SetNormal(Vector3.Up);
        st.AddVertex(position);
    }

    /// <summary>Flax: thin stems, each topped by a small blue flower head.</summary>
    private static Mesh Flax()
    {
        var st = Begin();
        var stem = Linear(0.45f, 0.55f, 0.25f);
        var flower = Linear(0.45f, 0.55f, 0.9f);
        for (var i = 0; i < 6; i++)
        {
            // Stepping 2.2 radians per stem scatters six stems around a 0.2 ring. Each tip sits
            // 1.4 times further out, at a height of 0.75, 0.83 or 0.91 depending on i mod 3, and
            // carries the flower blob.
            var a = i * 2.2f;
            var b = new Vector3(Mathf.Cos(a) * 0.2f, 0, Mathf.Sin(a) * 0.2f);
            var tip = b * 1.4f + new Vector3(0, 0.75f + 0.08f * (i % 3), 0);
            Branch(st, b, tip, 0.015f, stem);
            Blob(st, tip, new Vector3(0.08f, 0.05f, 0.08f), flower);
        }
        return End(st);
    }

    /// <summary>A stand of grain stalks, each with an ear; an awn is added only when it is longer than 0.04.</summary>
    private static Mesh Grain(Color stalk, Color ear, float height, float earLength, float awn)
    {
        var st = Begin();
        for (var i = 0; i < 18; i++)
        {
            // Stepping 2.4 radians, close to the golden angle, spreads the 18 stalks around the
            // centre. The radius cycles through 0.08, 0.13, 0.18 and 0.23, and the height factor
            // through 0.88, 0.94 and 1.0.
            var a = i * 2.4f;
            var r = 0.08f + 0.05f * (i % 4);
            var b = new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r);
            var lean = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (0.08f + 0.04f * (i % 2));
            var tip = b + lean + new Vector3(0, height * (0.88f + 0.06f * (i % 3)), 0);
            Branch(st, b, tip, 0.02f, stalk);
            // The ear tilts partly along the stalk's lean and is rescaled to exactly earLength. It
            // starts a fifth of that length back from the tip so that it overlaps the stalk.
            var dir = (lean * 0.6f + new Vector3(0, earLength, 0)).Normalized() * earLength;
            Branch(st, tip - dir * 0.2f, tip + dir, 0.04f, ear);
            // The awn runs from the ear's end to tip + dir * (1 + awn / earLength), so it is awn
            // long. For Hemp the factor is 1 + 0.06 / 0.15 = 1.4.
            if (awn > 0.04f) Branch(st, tip + dir, tip + dir * (1 + awn / earLength), 0.012f, ear.Lightened(0.1f));
        }
        return End(st);
    }

    /// <summary>A bog-iron lump: rounded, rust-coloured, a couple of shades so it reads as a stone rather than a ball.</summary>
    private static Mesh BogIron()
    {
        var st = Begin();
        var rust = Linear(0.45f, 0.22f, 0.1f);
        Blob(st, new Vector3(0, 0.05f, 0), new Vector3(0.8f, 0.3f, 0.7f), rust.Darkened(0.3f));
        Blob(st, new Vector3(0.25f, 0.2f, 0.1f), new Vector3(0.35f, 0.2f, 0.3f), rust);
        Blob(st, new Vector3(-0.3f, 0.15f, -0.2f), new Vector3(0.3f, 0.18f, 0.25f), rust.Lightened(0.08f));
        return End(st);
    }

    // --- trees ---------------------------------------------------------------

    private static Mesh DeadTree()
    {
        var st = Begin();
        // The trunk tapers from radius 0.16 to 0.05 over 3.2 units, and cylinders have no end
        // caps.
        Cylinder(st, 0f, 3.2f, 0.16f, 0.05f, 5, DeadWood);
        Branch(st, new Vector3(0, 1.8f, 0), new Vector3(0.9f, 2.6f, 0.2f), 0.05f, DeadWood);
        Branch(st, new Vector3(0, 2.3f, 0), new Vector3(-0.7f, 3f, -0.4f), 0.04f, DeadWood);
        return End(st);
    }

    /// <summary>A clump of reeds.</summary>
    private static Mesh Reed() => GrassMeshes.ReedClump(24, 1.5f, 2.1f);

    /// <summary>A juniper: a short trunk under one narrow cone.</summary>
    private static Mesh Juniper()
    {
        var st = Begin();
        Cylinder(st, 0f, 0.3f, 0.08f, 0.06f, 5, Bark);
        // The cone starts at 0.2, below the trunk top at 0.3, so no gap shows between them.
        Cone(st, 0.2f, 2.0f, 0.45f, 6, JuniperGreen);
        return End(st);
    }

    // --- shrubs and rocks ----------------------------------------------------

    /// <summary>A single squat mass of leaves.</summary>
    private static Mesh Bush()
    {
        var st = Begin();
        Blob(st, new Vector3(0, 0.35f, 0), new Vector3(0.7f, 0.5f, 0.7f), BushLeaves);
        return End(st);
    }

    private static Mesh Rock()
    {
        var st = Begin();
        Blob(st, new Vector3(0, 0.2f, 0), new Vector3(0.9f, 0.6f, 0.75f), Stone);
        return End(st);
    }

    // --- shapes --------------------------------------------------------------

    private static SurfaceTool Begin()
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        st.SetSmoothGroup(uint.MaxValue); // flat per face
        return st;
    }

    private static Mesh End(SurfaceTool st)
    {
        // Normals are computed here from the triangles, so the shapes leave them unset. This call
        // has to come before Commit.
        st.GenerateNormals();
        return st.Commit();
    }

    private static void Cone(SurfaceTool st, float baseY, float tipY, float radius, int sides, Color color)
    {
        var tip = new Vector3(0, tipY, 0);
        // Each side adds a slope triangle to the tip and a darker base triangle to the centre. The
        // base triangle is wound b, a so that it faces downward.
        for (var i = 0; i < sides; i++)
        {
            var a = Ring(i, sides, radius, baseY);
            var b = Ring(i + 1, sides, radius, baseY);
            Tri(st, color, a, b, tip);
            Tri(st, color.Darkened(0.25f), b, a, new Vector3(0, baseY, 0));
        }
    }

    private static void Cylinder(SurfaceTool st, float y0, float y1, float r0, float r1, int sides, Color color)
    {
        // When i = sides - 1 the next index equals sides, which Ring maps to a full turn, so the
        // last quad closes the loop at the first vertex.
        for (var i = 0; i < sides; i++)
        {
            var a = Ring(i, sides, r0, y0);
            var b = Ring(i + 1, sides, r0, y0);
            var c = Ring(i, sides, r1, y1);
            var d = Ring(i + 1, sides, r1, y1);
            Tri(st, color, a, b, c);
            Tri(st, color, b, d, c);
        }
    }

    /// <summary>A lumpy ball: slightly wider near the middle, a bit shaded below.</summary>
    private static void Blob(SurfaceTool st, Vector3 center, Vector3 size, Color color)
    {
        for (var i = 0; i < 6; i++)
        {
            // The unit ring is scaled per axis by size, which gives an ellipse at the equator. The
            // top peak sits size.Y above the centre, and the darker bottom peak only 0.6 of that
            // below it.
            var a = center + Ring(i, 6, 1f, 0) * size;
            var b = center + Ring(i + 1, 6, 1f, 0) * size;
            var top = center + new Vector3(0, size.Y, 0);
            var bottom = center - new Vector3(0, size.Y * 0.6f, 0);
            Tri(st, color, a, b, top);
            Tri(st, color.Darkened(0.2f), b, a, bottom);
        }
    }

    /// <summary>A thin four‑sided column between two points.</summary>
    private static void Branch(SurfaceTool st, Vector3 a, Vector3 b, float radius, Color color)
    {
        var axis = (b - a).Normalized();
        // right and up form a square cross-section perpendicular to the axis. The far-end ring is
        // shrunk to 0.4, so branches taper, and both ends are left open.
        var right = axis.Cross(Vector3.Forward).Normalized() * radius;
        var up = axis.Cross(right).Normalized() * radius;
        Vector3[] ring = { right, up, -right, -up };
        for (var i = 0; i < 4; i++)
        {
            var p = ring[i];
            var q = ring[(i + 1) % 4];
            Tri(st, color, a + p, a + q, b + p * 0.4f);
            Tri(st, color, a + q, b + q * 0.4f, b + p * 0.4f);
        }
    }

    private static Vector3 Ring(int i, int sides, float radius, float y)
    {
        // The angle is the fraction i / sides of a full turn; for 6 sides, i = 1 gives 60 degrees.
        var a = i / (float)sides * Mathf.Tau;
        return new Vector3(Mathf.Cos(a) * radius, y, Mathf.Sin(a) * radius);
    }

    private static void Tri(SurfaceTool st, Color color, Vector3 a, Vector3 b, Vector3 c)
    {
        // The colour is set once and applies to all three vertices that follow, so each triangle
        // gets a single flat colour.
        st.SetColor(color);
        st.AddVertex(a);
        st.AddVertex(b);
        st.AddVertex(c);
    }

    private static readonly Color Bark = Linear(0.36f, 0.26f, 0.18f);
    private static readonly Color BirchBark = Linear(0.78f, 0.76f, 0.7f);
    private static readonly Color PineNeedles = Linear(0.2f, 0.34f, 0.2f);
    private static readonly Color BirchLeaves = Linear(0.42f, 0.52f, 0.2f);
    private static readonly Color BushLeaves = Linear(0.22f, 0.34f, 0.14f);
    private static readonly Color Stone = Linear(0.45f, 0.44f, 0.42f);
    private static readonly Color DeadWood = Linear(0.36f, 0.33f, 0.29f);
    private static readonly Color JuniperGreen = Linear(0.17f, 0.27f, 0.2f);
    private static readonly Color BasaltBlack = Linear(0.16f, 0.14f, 0.13f);

    /// <summary>
    /// Converts values picked in sRGB into linear colour.
    /// </summary>
    static Color Linear(float r, float g, float b) => new Color(r, g, b).SrgbToLinear();
}
