using System.Collections.Generic;
using Godot;

namespace Valhalla.World;

/// <summary>Meadow grass blade geometry. The meshes are flat clumps of crossed vertical quads with the
/// texture baked in as vertex colour (the standard technique for performant mass foliage), per seed
/// and integer height band so the world can batch them into a handful of multimeshes.</summary>
public static class GrassMeshes
{
    /// <summary>Species shown in the world. Short and Tall are cards of a painted grass strip
    /// (<c>res://assets/foliage/grass_short/_tall.png</c>); Flowers are painted heads on thin stems;
    /// Reeds are cards of a painted reed strip.</summary>
    public enum Variant { Short, Tall, Flowers, Reeds, Fern }

    /// <summary>
    /// Every variant in declaration order; a new enum member must be added here as well to appear
    /// in this list.
    /// </summary>
    public static readonly Variant[] All = { Variant.Short, Variant.Tall, Variant.Flowers, Variant.Reeds, Variant.Fern };
    /// <summary>
    /// One material per variant key, filled lazily by CardMaterial and shared by every mesh drawn
    /// with it.
    /// </summary>
    private static readonly Dictionary<Variant, ShaderMaterial> CardMaterials = new();

    /// <summary>Mass multimeshes get a random per-instance tint (meadow variety) rather than a
    /// uniform modulate; reeds and ferns stay as planted. Card-backed variants use
    /// a per-variant shader material.</summary>
    public static bool Tinted(Variant variant) => variant is Variant.Short or Variant.Tall or Variant.Flowers;
    public static bool IsCard(Variant variant) => variant is Variant.Short or Variant.Tall;

    public static ShaderMaterial CardMaterial(Variant variant)
    {
        // Shader and texture load only on the first request for a variant; later calls return the
        // same instance.
        if (CardMaterials.TryGetValue(variant, out var mat)) return mat;
        mat = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/grass_card.gdshader") };
        // Every variant other than Tall gets the short strip, so a non-card variant passed here
        // caches a short-grass material under its own key.
        string name = variant == Variant.Tall ? "tall" : "short";
        mat.SetShaderParameter("albedo_texture",
            GD.Load<Texture2D>($"res://assets/foliage/grass_{name}.png"));
        return CardMaterials[variant] = mat;
    }

    private static ShaderMaterial? _reedMaterial;

    /// <summary>The reed strip's shared material, created once.</summary>
    public static ShaderMaterial ReedMaterial()
    {
        if (_reedMaterial != null) return _reedMaterial;
        _reedMaterial = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/reed_card.gdshader") };
        _reedMaterial.SetShaderParameter("albedo_texture",
            GD.Load<Texture2D>("res://assets/foliage/reeds.png"));
        return _reedMaterial;
    }

    /// <summary>A reed clump: five stems of two perpendicular quads each, rooted just below the floor.
    /// UVs address the painted reed strip (res://assets/foliage/reeds.png): roughly 3 stems in 10 take
    /// its right half, the rest its left half, and each quad is mirrored at random.</summary>
    public static Mesh ReedClump(ulong seed, float low, float high)
    {
        // A fixed seed always rebuilds the same clump; Build passes a constant, so all reed
        // instances share one shape.
        var rng = new RandomNumberGenerator { Seed = seed };
        var st = new SurfaceTool();
        void V(Vector3 p, float u, float v)
        {
            // Every vertex points straight up, so a card shades alike whichever way it faces.
            st.SetNormal(Vector3.Up);
            st.SetUV(new Vector2(u, v));
            st.AddVertex(p);
        }
        st.Begin(Mesh.PrimitiveType.Triangles);
        for (int i = 0; i < 5; i++)
        {
            // Stems scatter over a one-unit square centred on the clump origin.
            var offset = new Vector3(rng.RandfRange(-0.5f, 0.5f), 0f, rng.RandfRange(-0.5f, 0.5f));
            // Half a turn is enough: the second quad adds a quarter turn, so the crossed pair
            // covers every heading.
            var yaw = rng.Randf() * Mathf.Pi;
            var height = rng.RandfRange(low, high);
            // For example, a 1.6-high stem is 0.8 wide, so the side vector reaches 0.4 each way.
            var width = height * 0.5f;
            // Either 0 (left half of the strip) or 0.5 (right half).
            float halfU = rng.Randf() < 0.3f ? 0.5f : 0f;
            for (int j = 0; j < 2; j++)
            {
                var dir = yaw + j * Mathf.Pi / 2;
                var side = new Vector3(Mathf.Cos(dir), 0f, Mathf.Sin(dir)) * width / 2;
                var root = offset + Vector3.Down * 0.1f;
                var tip = offset + Vector3.Up * height;
                bool flip = rng.Randf() < 0.5f;
                // For example, halfU 0.5 with flip gives u0 = 1 and u1 = 0.5, which mirrors the
                // right half.
                float u0 = halfU + (flip ? 0.5f : 0f), u1 = halfU + (flip ? 0f : 0.5f);
                // v is 1 at the root and 0 at the tip, so the top of the image sits at the stem's
                // tip.
                V(root - side, u0, 1f); V(root + side, u1, 1f); V(tip + side, u1, 0f);
                V(root - side, u0, 1f); V(tip + side, u1, 0f); V(tip - side, u0, 0f);
            }
        }
        return st.Commit();
    }

    /// <summary>Card-strip grass: a few tufts of two perpendicular quads sharing a vertical axis,
    /// each card mapping the whole painted grass strip with its top at the tuft's tip.</summary>
    private static Mesh Cards(int tufts, float width, float minHeight, float maxHeight, ulong seed)
    {
        var rng = new RandomNumberGenerator { Seed = seed };
        var st = new SurfaceTool();
        void V(Vector3 p, float u, float v)
        {
            st.SetNormal(Vector3.Up);
            st.SetUV(new Vector2(u, v));
            st.AddVertex(p);
        }
        st.Begin(Mesh.PrimitiveType.Triangles);
        for (int i = 0; i < tufts; i++)
        {
            var root = new Vector3(rng.RandfRange(-0.5f, 0.5f), 0f, rng.RandfRange(-0.5f, 0.5f));
            var yaw = rng.Randf() * Mathf.Pi;
            // Card width varies by ±20% around the requested width.
            var w = width * rng.RandfRange(0.8f, 1.2f);
            var h = rng.RandfRange(minHeight, maxHeight);
            for (int j = 0; j < 2; j++)
            {
                var dir = yaw + j * Mathf.Pi / 2;
                var side = new Vector3(Mathf.Cos(dir), 0f, Mathf.Sin(dir)) * w / 2;
                var a = root + Vector3.Down * 0.06f; // root just under the floor so no tuft floats
                var c = root + Vector3.Up * h;
                V(a - side, 0f, 1f); V(a + side, 1f, 1f); V(c + side, 1f, 0f);
                V(a - side, 0f, 1f); V(c + side, 1f, 0f); V(c - side, 0f, 0f);
            }
        }
        return st.Commit();
    }

    /// <summary>
    /// Short, Tall and Reeds use fixed seeds, so each is one deterministic mesh; Flowers and Fern
    /// are built by Effects.
    /// </summary>
    public static Mesh Build(Variant variant) => variant switch
    {
        Variant.Short => Cards(7, 0.85f, 0.35f, 0.6f, 21),
        Variant.Tall => Cards(7, 1f, 0.6f, 1.1f, 22),
        Variant.Reeds => ReedClump(23, 1.4f, 2f),
        _ => Effects(variant),
    };

    private static Mesh Effects(Variant variant)
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        // The seed follows the enum value, for example Flowers (2) gives 19 and Fern (4) gives 21.
        var rng = new RandomNumberGenerator { Seed = (ulong)variant + 17 };
        switch (variant)
        {
            case Variant.Short:
                Blades(st, rng, 38, 0.3f, 0.7f, 0.055f, 0.55f);
                break;
            case Variant.Tall:
                Blades(st, rng, 32, 0.7f, 1.25f, 0.055f, 0.5f);
                for (int i = 0; i < 6; i++) Stem(st, rng, rng.RandfRange(0.9f, 1.35f), 0.012f,
                    new Color(0.62f, 0.55f, 0.32f), new Color(0.78f, 0.68f, 0.42f), 0.14f, 0.035f);
                break;
            case Variant.Flowers:
                Blades(st, rng, 16, 0.25f, 0.5f, 0.045f, 0.5f); // sparse meadow grass among the blooms
                // white, yellow, blue and pink:
                var faces = new[] { new Color(0.95f, 0.95f, 0.9f), new Color(1.0f, 0.85f, 0.25f), new Color(0.55f, 0.5f, 0.95f), new Color(0.95f, 0.55f, 0.75f) };
                var bloom = faces[rng.RandiRange(0, faces.Length - 1)]; // one species per tuft
                for (int i = 0; i < 6; i++)
                    Stem(st, rng, rng.RandfRange(0.35f, 0.6f), 0.010f, new Color(0.35f, 0.50f, 0.22f),
                        bloom, 0.06f, 0.07f);
                break;
            case Variant.Fern:
                // Eight fronds 45° apart, each jittered by up to ±0.2 rad.
                for (int i = 0; i < 8; i++) Frond(st, rng, i / 8f * Mathf.Tau + rng.RandfRange(-0.2f, 0.2f));
                break;
        }
        // These quads carry no explicit normals; they are derived from triangle winding, so vertex
        // order in Quad matters.
        st.GenerateNormals();
        return st.Commit();
    }

    /// <summary>Vertical flat blades of varying height, each leaning a little outward, each a 3-quad
    /// strip fading from a dark root to a light tip. Colours are authored as sRGB and converted per
    /// vertex (<see cref="Quad"/>). Baked in as vertex colour so the multimesh stays a single flat mesh.</summary>
    private static void Blades(SurfaceTool st, RandomNumberGenerator rng, int count, float minHeight,
        float maxHeight, float width, float lean, Color? baseColor = null)
    {
        for (int i = 0; i < count; i++)
        {
            var angle = rng.Randf() * Mathf.Tau;
            // The square root spreads roots evenly over the disc's area; a plain uniform radius
            // would bunch them at the centre.
            var radius = Mathf.Sqrt(rng.Randf()) * 0.45f;
            var root = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            var height = rng.RandfRange(minHeight, maxHeight);
            var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            var facing = rng.Randf() * Mathf.Tau;
            var across = new Vector3(Mathf.Cos(facing), 0f, Mathf.Sin(facing)) * width;
            // The lean scales with blade height, for example height 0.5, lean 0.5 and factor 0.6
            // put the tip 0.15 outward.
            var bend = outward * (rng.RandfRange(0.2f, 1f) * lean * height);
            // Without a base colour, about one blade in four is straw-coloured.
            var tip = baseColor ?? (rng.Randf() < 0.25f ? new Color(0.96f, 0.88f, 0.54f) : new Color(0.85f, 0.9f, 0.74f));
            // The root is 42% as bright as the tip.
            var bottom = tip * 0.42f;
            Strip(st, root, bend, height, across, bottom, tip);
        }
    }

    /// <summary>One seed stem — an untapered 3-quad strip leaning slightly outward — optionally topped
    /// with a head of two crossed quads. Colours are authored as sRGB and converted to linear at
    /// mesh-bake time (<see cref="Quad"/>).</summary>
    private static void Stem(SurfaceTool st, RandomNumberGenerator rng, float height, float width,
        Color color, Color? head, float headLength, float headWidth)
    {
        var angle = rng.Randf() * Mathf.Tau;
        var r = Mathf.Sqrt(rng.Randf()) * 0.4f;
        var root = new Vector3(Mathf.Cos(angle) * r, 0f, Mathf.Sin(angle) * r);
        var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        var bend = direction * rng.RandfRange(0.02f, 0.12f) * height; // always leaning
        var facing = rng.Randf() * Mathf.Tau;
        var across = new Vector3(Mathf.Cos(facing), 0f, Mathf.Sin(facing)) * width;
        Strip(st, root, bend, height, across, color * 0.5f, color, taper: false);
        if (head == null) return;
        var tipBase = root + bend + Vector3.Up * height;
        for (int h = 0; h < 2; h++)
        {
            // The two head quads cross at right angles: one along the stem's face, the other
            // perpendicular to it.
            var face = (h == 0 ? across.Normalized() : across.Normalized().Cross(Vector3.Up)) * headWidth;
            // The head is centred on the stem tip, half above and half below.
            var a0 = tipBase - Vector3.Up * headLength * 0.5f;
            var a1 = tipBase + Vector3.Up * headLength * 0.5f;
            Quad(st, a0 - face, a0 + face, a1 + face, a1 - face, head.Value * 0.85f, head.Value * 1.05f);
        }
    }

    /// <summary>A fern frond: a strip of leaflets arching outward from the centre, rising on a sine
    /// curve and narrowing toward the tip, dark at the base and lighter outward.</summary>
    private static void Frond(SurfaceTool st, RandomNumberGenerator rng, float angle)
    {
        var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        var across = outward.Cross(Vector3.Up);
        var length = rng.RandfRange(0.6f, 0.9f);
        // t runs 0 to 1 along the frond. The sine peaks near t = 0.59 and has fallen by the tip,
        // and the 0.05 lift keeps the base above the floor. For example, length 0.8 peaks at about
        // 0.41 and ends near 0.21.
        Vector3 Point(float t) => outward * length * t +
            Vector3.Up * (Mathf.Sin(t * Mathf.Pi * 0.85f) * 0.45f * length + 0.05f);
        const int segments = 7;
        var dark = new Color(0.08f, 0.17f, 0.1f);
        var lit = new Color(0.2f, 0.36f, 0.2f);
        for (int i = 0; i < segments; i++)
        {
            var t0 = (float)i / segments;
            var t1 = (float)(i + 1) / segments;
            var a = Point(t0);
            var b = Point(t1);
            // From 0.24 at the first segment down to about 0.069 at the last.
            var w = 0.2f * (1 - t0) + 0.04f; // thinner toward the tip
            var drop = Vector3.Down * w * 0.35f; // leaflets droop below the rib
            // One leaflet on each side of the rib.
            Quad(st, a, b, b + across * w * 0.6f + drop, a + across * w + drop, dark.Lerp(lit, t0), lit);
            // Vertex order is mirrored relative to the leaflet above, so both keep the same
            // winding and their generated normals agree.
            Quad(st, a, a - across * w + drop, b - across * w * 0.6f + drop, b, dark.Lerp(lit, t0), lit);
        }
    }

    /// <summary>A vertical strip of three quads rising from the root and bending quadratically toward
    /// <paramref name="bend"/>. `taper` thins the width toward the tip.</summary>
    private static void Strip(SurfaceTool st, Vector3 root, Vector3 bend, float height,
        Vector3 across, Color bottom, Color top, bool taper = true)
    {
        const int quads = 3;
        for (int i = 0; i < quads; i++)
        {
            var t0 = (float)i / quads;
            var t1 = (float)(i + 1) / quads;
            // The bend grows with t squared, so the lower third gets only a ninth of it and the
            // blade curves near the top.
            var lo = root + Vector3.Up * height * t0 + bend * t0 * t0;
            var hi = root + Vector3.Up * height * t1 + bend * t1 * t1;
            var w0 = taper ? 1f - t0 : 1f;
            // Tapered widths run 1, 2/3, 1/3 and then 0.05 of across rather than 0, so the last
            // quad keeps some area.
            var w1 = taper ? (i == quads - 1 ? 0.05f : 1f - t1) : 1f; // near-point tip when tapered
            Quad(st, lo - across * w0, lo + across * w0, hi + across * w1, hi - across * w1, bottom.Lerp(top, t0), bottom.Lerp(top, t1));
        }
    }

    /// <summary>
    /// a and b form the low edge and c and d the high edge, drawn as triangles a-b-c and a-c-d.
    /// Swapping corners flips the winding.
    /// </summary>
    private static void Quad(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color low, Color high)
    {
        // The authored colours are sRGB; convert to linear before baking them as vertex colours.
        low = low.SrgbToLinear();
        high = high.SrgbToLinear();
        st.SetColor(low); st.AddVertex(a);
        st.SetColor(low); st.AddVertex(b);
        st.SetColor(high); st.AddVertex(c);
        st.SetColor(low); st.AddVertex(a);
        st.SetColor(high); st.AddVertex(c);
        st.SetColor(high); st.AddVertex(d);
    }
}
