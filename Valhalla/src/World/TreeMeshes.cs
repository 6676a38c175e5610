/*
 * Builds seeded, repeatable meshes for trees, bushes, fallen logs, stumps and cut wood. Each
 * builder seeds a Godot RandomNumberGenerator from the variant and draws geometry into two
 * SurfaceTools. The first gets bark from tubes, trunks, limbs and berry balls; the second gets
 * leaf or needle cards. Commit then packs them as surface 0 and surface 1 of one ArrayMesh, each
 * with a cached foliage material. Every shape comes from the order of draws on one generator, so
 * adding, removing or moving a draw changes every later value for that seed.
 */
using System.Collections.Generic;
using Godot;
using Valhalla.Core.World;
using static Godot.Mathf;

namespace Valhalla.World;

/// <summary>
/// Hand-built, fully-deterministic tree meshes. Each mesh has two surfaces: the
/// bark, built from tubes and rings, and the leaves, built from flat cards, each
/// with its own foliage material.
/// </summary>
public static partial class TreeMeshes
{
    /// <summary>
    /// Loaded once, when the class is first touched; every material made by Material points at this
    /// one shader.
    /// </summary>
    static readonly Shader Shader = GD.Load<Shader>("res://shaders/foliage_card.gdshader");

    public const int Variants = 6;

    private const float BirchPictureWidth = 162f;
    private const float BirchPictureHeight = 97f;
    private const float BirchPixel = 0.055f;

    static readonly (float X, float Y, float W)[] BirchSprays =
    [
        (  0, 0, 96),
        ( 97, 0, 64),
        ( 97, 65, 32),
        (130, 65, 32),
    ];

    /// <summary>Fade-in point of the far beech and oak materials, and fade-out
    /// point of the near ones.</summary>
    public static readonly Vector2 HandOver = new(27f, 33f);

    /// <summary>Fade-out point of every material that is not given its own.</summary>
    public static readonly Vector2 ToPicture = new(65f, 75f);

    /// <summary>
    /// Picks the builder for a kind and passes the variant on as its seed. Pine is built by Spruce,
    /// and any kind not listed gets null, so callers must handle a null mesh.
    /// </summary>
    public static Mesh Build(PropKind kind, int variant) => kind switch
    {
        PropKind.Pine => Spruce(variant),
        PropKind.Birch => Birch(variant),
        PropKind.Beech => Beech(variant),
        PropKind.Bush => Bush(variant),
        PropKind.SmallSpruce => SmallSpruce(variant),
        PropKind.TallPine => TallPine(variant),
        PropKind.Oak => Oak(variant),
        PropKind.Juniper => Juniper(variant),
        PropKind.Log => Log(variant),
        PropKind.Stump => Stump(variant),
        PropKind.SmallBeech => SmallBeech(variant),
        _ => null,
    };

    /// Far LOD meshes, for the trees that have one. Null for everything else.
    public static Mesh BuildFar(PropKind kind, int variant) => kind switch
    {
        PropKind.Beech => Beech(variant, far: true),
        PropKind.Oak => Oak(variant, far: true),
        _ => null,
    };

    // -- the coniferous ----------------------------------------------------

    public static Mesh Spruce(int seed)
    {
        // Multiplying and adding gives each builder its own seed stream for the same variant.
        // Under C#'s default unchecked arithmetic a large variant wraps instead of throwing, and a
        // negative product becomes a large ulong.
        var rng = new RandomNumberGenerator { Seed = (ulong)(seed * 7919 + 11) };
        // The height is drawn here, before Conifer makes any draws of its own, so it is always the
        // stream's first value.
        return Conifer(rng, rng.RandfRange(20f, 26f), radius: 0.62f, crownFrom: 0.4f,
            whorls: 15, reach: 5.8f, pitchLow: -0.3f, pitchHigh: 0.25f, sag: 0.3f, stubs: 8);
    }

    public static Mesh SmallSpruce(int seed)
    {
        // Mixes the variant into a seed with its own multiplier and offset, separate from
        // Spruce's.
        var rng = new RandomNumberGenerator { Seed = (ulong)(seed * 6007 + 3) };
        float height = rng.RandfRange(2.5f, 6f);
        // Reach is tied to height, so at height 4 the lowest boughs get 4 × 0.3 = 1.2 before
        // Conifer's own scaling. A radius of 0.09 is under Conifer's 0.2 flare threshold, and
        // stubs 0 leaves the bare trunk clean.
        return Conifer(rng, height, radius: 0.09f, crownFrom: 0.25f,
            whorls: 12, reach: height * 0.3f, pitchLow: -0.2f, pitchHigh: 0.3f, sag: 0.25f, stubs: 0);
    }

    public static Mesh TallPine(int seed)
    {
        var rng = new RandomNumberGenerator { Seed = (ulong)(seed * 4127 + 17) };
        // C# evaluates arguments left to right, so the height is drawn before crownFrom. The crown
        // therefore begins 66–76 % of the way up, and the 16 dead stubs fill the long bare stretch
        // below it.
        return Conifer(rng, rng.RandfRange(28f, 34f), radius: 0.72f, crownFrom: rng.RandfRange(0.66f, 0.76f),
            whorls: 9, reach: 4.2f, pitchLow: -0.18f, pitchHigh: 0.35f, sag: 0.2f, stubs: 16);
    }

    /// Low tangle: a short trunk from which a fan of long, thin boughs grows
    /// outward and upward.
    public static Mesh Juniper(int seed)
    {
        // Each builder has its own multiplier and offset, so the same variant gives unrelated
        // shapes across kinds.
        var rng = new RandomNumberGenerator { Seed = (ulong)(seed * 9973 + 13) };
        float height = rng.RandfRange(1.2f, 2.8f);
        var bark = Begin();
        var leaves = Begin();

        // The woody trunk reaches only half the height and has no flare; the boughs supply the
        // rest of the bulk.
        Trunk(bark, height * 0.5f, radius: 0.06f, rng, Vector3.Zero, flare: false);

        // One random `along` per bough sets its height, length and shade together. With height 2,
        // along 0 gives start 0 and reach 0.28 × 2 + 0.1 = 0.66. Along 1 gives start 1.9 and reach
        // 0.2 × 2 × 0.28 + 0.1 = 0.212, which is what makes the fan shape.
        int boughs = 46;
        for (int i = 0; i < boughs; i++)
        {
            float along = rng.Randf();
            float start = along * height * 0.95f;                                   // up the trunk
            float reach = (1f - along * 0.8f) * height * 0.28f + 0.1f;             // the fan
            // Headings are independent uniform draws, so boughs can bunch on one side of the
            // trunk.
            float heading = rng.Randf() * Tau;
            var outward = new Vector3(Cos(heading), 0f, Sin(heading));
            // Shade rises from 0.55 at the foot to 1.0 at the top and is jittered ±; it is scaled
            // by 0.85 again when passed to Bough.
            float shade = Lerp(0.55f, 1.0f, along) * rng.RandfRange(0.85f, 1.05f);
            // Boughs start 0.05 off the axis and leave at 0.6–1.1 rad, so they climb steeply, and
            // their small sag barely bends them. They go to the leaf surface only, with no bark of
            // their own.
            Bough(leaves, new Vector3(0f, start, 0f) + outward * 0.05f,
                outward, reach * rng.RandfRange(0.9f, 1.3f), pitch: rng.RandfRange(0.6f, 1.1f), sag: 0.05f,
                shade: shade * 0.85f, row: rng.RandiRange(0, 2));
        }

        // Reuses the spruce bark and needle textures.
        return Commit(bark, leaves, "bark_spruce", leafTexture: "spruce_branches");
    }

    // -- the others ---------------------------------------------------------

    /// A fallen tree, lying along X on the ground, with a few broken limbs and
    /// some leaves scattered on top.
    public static Mesh Log(int seed)
    {
        var rng = new RandomNumberGenerator { Seed = (ulong)(seed * 7121 + 19) };
        float length = rng.RandfRange(5f, 9f);
        float radius = rng.RandfRange(0.28f, 0.45f);
        var bark = Begin();
        var leaves = Begin();

        // Rotating −π/2 about Vector3.Back (+Z) sends the upright +Y axis to +X. The shift by
        // −length/2 centres the log on the origin, and the lift of only 0.75 × radius leaves it
        // partly sunk into the ground.
        var lay = new Transform3D(new Basis(Vector3.Back, -Pi / 2f), new Vector3(-length / 2f, radius * 0.75f, 0f));

        // The trunk and limbs are built standing in their own SurfaceTool so the whole piece can
        // be laid down with one transform.
        var upright = Begin();
        Trunk(upright, length, radius, rng, Vector3.Zero, flare: true);
        for (int i = 0; i < 4; i++)
        {
            // Limbs grow from 30–90 % of the length, which after laying is the +X half of the log.
            float at = rng.RandfRange(length * 0.3f, length * 0.9f);
            float h = rng.Randf() * Tau;
            Limb(upright, new Vector3(0f, at, 0f), new Vector3(Cos(h), 0.4f, Sin(h)).Normalized(), rng.RandfRange(0.4f, 1.2f), radius * 0.25f);
        }
        // Copies surface 0 of the upright mesh into the bark tool with `lay` applied, so every
        // upright vertex and normal ends up horizontal.
        bark.AppendFrom(upright.Commit(), 0, lay);

        for (int i = 0; i < 14; i++)
        {
            // The leaf cards are placed directly in the laid frame with no transform: X runs along
            // the log, and the range −0.45L to 0.4L keeps them off the very ends.
            float along = rng.RandfRange(-length * 0.45f, length * 0.4f);
            var foot = new Vector3(along, radius * 1.6f + 0.05f, rng.RandfRange(-radius * 0.4f, radius * 0.4f));
            float reach = rng.RandfRange(0.4f, 0.8f);
            // The outward half-width is a random horizontal direction scaled by half the reach, so
            // each card stands vertically at a random heading.
            var outward = new Vector3(rng.RandfRange(-1f, 1f), 0f, rng.RandfRange(-1f, 1f)).Normalized() * reach * 0.5f;
            var up = new Vector3(0f, 1f, 0f) * reach * 0.35f;
            float shade = rng.RandfRange(0.55f, 0.85f);
            // Corners are foot−out, raised, raised, foot+out, which makes a vertical quad lit as
            // if facing straight up.
            Card(leaves, foot - outward, foot - outward + up, foot + outward + up, foot + outward,
                Vector3.Up, new Color(shade * 0.8f, shade, shade * 0.7f, 1f), uvAlong: false);
        }

        // Bark and leaves borrow the spruce and birch textures.
        return Commit(bark, leaves, "bark_spruce", leafTexture: "birch_leaves");
    }

    /// A cut stump of the given radius, flared at the foot, with its rings on top.
    public static Mesh CutStump(PropKind kind, float radius)
    {
        var bark = Begin();
        var ring = Begin();
        // The cut sits at CutHeight, the same height that method reports to other callers.
        float top = CutHeight(radius);

        // Maps the top disc's X and Z from [−radius, radius] onto [0, 1]: the centre lands at 0.5
        // and the rim at 0 or 1.
        Vector2 Uv(Vector3 v) => new(v.X / radius * 0.5f + 0.5f, v.Z / radius * 0.5f + 0.5f);

        // The tube starts 0.6 below ground at 1.6 × radius, narrows to 1.15 × just above ground,
        // and reaches the plain radius at the cut.
        var path = new List<Vector3> { new(0f, -0.6f, 0f), new(0f, 0.05f, 0f), new(0f, top * 0.5f, 0f), new(0f, top, 0f) };
        var radii = new List<float> { radius * 1.6f, radius * 1.15f, radius * 1.02f, radius };
        // Stumps wider than 1 wrap the bark texture twice round, so it stretches less.
        Tube(bark, path, radii, sides: 12, wraps: radius > 1f ? 2 : 1);

        // Alpha 0, the same as every other bark-side vertex here.
        var face = new Color(1f, 1f, 1f, 0f);
        // A 12-triangle fan closes the top. The order centre, c1, c0 decides which side is the
        // front, and it must agree with the up normal.
        for (int i = 0; i < 12; i++)
        {
            float a0 = i / 12f * Tau, a1 = (i + 1) / 12f * Tau;
            var c0 = new Vector3(Cos(a0) * radius, top, Sin(a0) * radius);
            var c1 = new Vector3(Cos(a1) * radius, top, Sin(a1) * radius);
            var c2 = new Vector3(0f, top, 0f);
            Vertex(ring, c2, Uv(c2), Vector3.Up, face);
            Vertex(ring, c1, Uv(c1), Vector3.Up, face);
            Vertex(ring, c0, Uv(c0), Vector3.Up, face);
        }

        // For oak and birch a foot texture comes back; for beech and everything else it is null,
        // and Material then sets no foot parameters.
        var (trunk, foot) = BarkOf(kind);
        // The ring top is passed in the leaf slot, so it becomes surface 1 and gets the 0.45 alpha
        // cut rather than the bark's 0.01.
        return Commit(bark, ring, trunk, "stump_top", footTexture: foot);
    }

    /// <summary>
    /// The height is 0.65 × radius, clamped to 0.35–0.85. A radius of 0.4 gives 0.26, which rises
    /// to 0.35; a radius of 1 gives 0.65; a radius of 2 gives 1.3, which is capped at 0.85.
    /// </summary>
    public static float CutHeight(float radius) => Clamp(radius * 0.65f, 0.35f, 0.85f);

    public static Mesh LogPiece(PropKind kind, float radius, float length)
    {
        var bark = Begin();
        var face = Begin();
        // The piece lies along +X from 0 to length, with its centre line at Y = 0 and Z = 0.
        var path = new List<Vector3> { Vector3.Zero, new(length * 0.5f, 0f, 0f), new(length, 0f, 0f) };
        // It tapers slightly, ending at 0.94 × radius.
        var radii = new List<float> { radius, radius * 0.97f, radius * 0.94f };
        Tube(bark, path, radii, sides: 12, wraps: radius > 1f ? 2 : 1);

        var none = new Color(1f, 1f, 1f, 0f);
        // There are two end caps. The one at x = 0 has the full radius and faces −X; the one at
        // `length` uses 0.94 × radius, matching the tube's last ring, and faces +X.
        foreach (var (along, r, nx) in new[] { (0f, radius, Vector3.Left), (length, radius * 0.94f, Vector3.Right) })
        {
            // The caps lie in the YZ plane, so UVs come from Y and Z and are scaled by that cap's
            // own radius.
            Vector2 Uv(Vector3 v) => new(v.Y / r * 0.5f + 0.5f, v.Z / r * 0.5f + 0.5f);
            for (int i = 0; i < 12; i++)
            {
                float a0 = i / 12f * Tau, a1 = (i + 1) / 12f * Tau;
                var center = new Vector3(along, 0f, 0f);
                var c0 = new Vector3(along, Cos(a0) * r, Sin(a0) * r);
                var c1 = new Vector3(along, Cos(a1) * r, Sin(a1) * r);
                // The winding is reversed between the two caps so that each one's front faces
                // along its own normal, outward.
                if (nx.X < 0)
                { Vertex(face, center, Uv(center), nx, none); Vertex(face, c0, Uv(c0), nx, none); Vertex(face, c1, Uv(c1), nx, none); }
                else
                { Vertex(face, center, Uv(center), nx, none); Vertex(face, c1, Uv(c1), nx, none); Vertex(face, c0, Uv(c0), nx, none); }
            }
        }

        // No foot texture is passed, so cut pieces never get the foot blend.
        return Commit(bark, face, BarkOf(kind).Trunk, "stump_top");
    }

    /// The bark texture of a kind's cut wood, and the foot texture that goes with it.
    private static (string Trunk, string Foot) BarkOf(PropKind kind) => kind switch
    {
        PropKind.Oak => ("bark_oak_painted", "bark_oak_moss"),
        PropKind.Beech or PropKind.SmallBeech => ("bark_beech_painted", null),
        PropKind.Birch => ("bark_birch_painted", "bark_birch_foot"),
        _ => ("bark_spruce", null),
    };

    /// An old stump with a few leaf cards standing round its foot.
    public static Mesh Stump(int seed)
    {
        // The height and radius are drawn first, and the trunk is built from them before any leaf
        // card is placed.
        var rng = new RandomNumberGenerator { Seed = (ulong)(seed * 5003 + 23) };
        var bark = Begin();
        var leaves = Begin();
        float height = rng.RandfRange(0.4f, 0.9f);
        float radius = rng.RandfRange(0.3f, 0.5f);
        // Dividing the height by 0.85 and multiplying the radius by 1.6 feeds Trunk a taller,
        // fatter shape. Trunk then tapers it and flares the foot below 0.9 m.
        Trunk(bark, height / 0.85f, radius * 1.6f, rng, Vector3.Zero, flare: true);

        // Eight cards stand on a circle of 1.2 × radius. Each is tangent to the circle, because
        // `side` is the heading turned a quarter round.
        for (int i = 0; i < 8; i++)
        {
            float heading = rng.Randf() * Tau;
            var foot = new Vector3(Cos(heading) * radius * 1.2f, rng.RandfRange(0f, 0.2f), Sin(heading) * radius * 1.2f);
            float size = rng.RandfRange(0.35f, 0.6f);
            var side = new Vector3(-Sin(heading), 0f, Cos(heading)) * size * 0.5f;
            float shade = rng.RandfRange(0.5f, 0.8f);
            // The cards are twice as wide as they are tall. Their normal is foot + Up, normalised,
            // so it tilts outward from the stump.
            Card(leaves, foot - side, foot - side + Vector3.Up * size * 0.5f, foot + side + Vector3.Up * size * 0.5f, foot + side,
                (foot + Vector3.Up).Normalized(), new Color(shade * 0.8f, shade, shade * 0.7f, 1f), uvAlong: false);
        }

        // These arguments are positional: bark_spruce for the bark, birch_leaves for the cards.
        return Commit(bark, leaves, "bark_spruce", "birch_leaves");
    }

    // -- the conifers --------------------------------------------------------

    /// Spruce and pine: a tall straight shaft with horizontal boughs in whorls
    /// coming off it, each one drooping by its own weight and each with two rows
    /// of needle-branch cards along it. The boughs are longest at the bottom of
    /// the crown and shorten towards the top, so the tree reads as a cone.
    private static Mesh Conifer(RandomNumberGenerator rng, float height, float radius,
        float crownFrom, int whorls, float reach, float pitchLow, float pitchHigh, float sag, int stubs)
    {
        // Needle cards go into the second SurfaceTool, which becomes the leaf surface.
        var bark = Begin();
        var needles = Begin();

        // A few degrees of lean: planted trees are never vertical, and it breaks
        // the symmetry when a grove comes into line.
        var lean = new Vector3(rng.RandfRange(-0.3f, 0.3f), 0f, rng.RandfRange(-0.3f, 0.3f)) * (height / 20f);
        // The axis offset grows with (y/height)², the same t² rule Trunk uses for its lean. Boughs
        // and stubs therefore land roughly on the bent trunk: at half height they sit a quarter of
        // the lean off vertical.
        Vector3 AxisAt(float y) => new Vector3(lean.X, 0f, lean.Z) * (y / height) * (y / height) + Vector3.Up * y;

        // Only the trunks of Spruce and TallPine flare, because their radius is over 0.2.
        Trunk(bark, height, radius, rng, lean, flare: radius > 0.2f);

        // Dead stubs on the bare trunk below the crown.
        for (int i = 0; i < stubs; i++)
        {
            // Stubs grow between 25 % of the height and the bottom of the crown. When crownFrom is
            // below 0.25, this range runs backwards.
            float y = height * rng.RandfRange(0.25f, crownFrom);
            float h = rng.Randf() * Tau;
            var outward = new Vector3(Cos(h), rng.RandfRange(-0.4f, 0.1f), Sin(h)).Normalized();
            Limb(bark, AxisAt(y), outward, rng.RandfRange(0.5f, 1.6f), radius: 0.05f);
        }

        float crownBottom = crownFrom * height;
        for (int w = 0; w < whorls; w++)
        {
            // Spreads the whorls evenly from the crown bottom (t = 0) to the top (t = 1). It needs
            // at least two whorls, since one whorl would give 0/0.
            float t = (float)w / (whorls - 1);
            // The top whorl sits at 95 % of the height, and every whorl is jittered by up to ±0.2
            // m.
            float y = crownBottom + t * (height * 0.95f - crownBottom) + rng.RandfRange(-0.2f, 0.2f);
            // For Spruce, with reach 5.8: t = 0 gives 5.8 × 1.12 ≈ 6.5; t = 0.5 gives 0.574 × 5.8
            // + 0.7 ≈ 4.0; t = 1 gives only 0.7. That taper is what makes the cone.
            float armLength = Pow(1f - t, 0.8f) * reach + reach * 0.12f;
            // Whorls in the lower 60 % of the crown get seven arms; the upper ones get five.
            int armsThisWhorl = t < 0.6f ? 7 : 5;
            // Pitch runs from pitchLow at the crown bottom to pitchHigh at the top, so low boughs
            // droop and high ones lift.
            float pitch = Lerp(pitchLow, pitchHigh, t);
            for (int a = 0; a < armsThisWhorl; a++)
            {
                // Each whorl is turned 0.9 rad more than the one below, so arms do not stack in
                // vertical columns.
                float heading = a / (float)armsThisWhorl * Tau + w * 0.9f + rng.RandfRange(-0.3f, 0.3f);
                var dir = new Vector3(Cos(heading), 0f, Sin(heading));
                float shade = Lerp(0.6f, 1.05f, t) * rng.RandfRange(0.88f, 1.08f);
                // Boughs start 0.4 × radius out from the axis. Their sag falls to zero at the top
                // whorl, and `row` picks one of three texture rows.
                Bough(needles, AxisAt(y) + dir * radius * 0.4f, dir,
                    armLength * rng.RandfRange(0.8f, 1.15f), pitch + rng.RandfRange(-0.08f, 0.08f),
                    sag * (1f - t) * rng.RandfRange(0.7f, 1.3f), shade, rng.RandiRange(0, 2));
            }
        }

        // A little tuft at the very top: two crossed cards.
        for (int t = 0; t < 2; t++)
        {
            // The two tuft cards are a quarter turn apart, so together they cross like a plus sign
            // seen from above.
            float heading = t * Pi / 2;
            // The half-width is 2.2 % of the height, but never under 0.2; a 23 m tree gets a card
            // about 1.0 m wide.
            var out0 = new Vector3(Cos(heading), 0f, Sin(heading)) * Max(0.2f, height * 0.022f);
            var w0 = AxisAt(height * 0.93f);
            // The tuft runs from 93 % of the height to 6 % above the top, overshooting the trunk
            // tip.
            var w1 = AxisAt(height) + Vector3.Up * height * 0.06f;
            Vector3 w0i = w0 - out0, w0o = w0 + out0, w1o = w1 + out0, w1i = w1 - out0;
            // Green above 1 brightens the tip slightly.
            var leafColor = new Color(1f, 1.05f, 0.95f, 1f);
            // The tuft uses V from 0.75 to 1, the top quarter of the needle texture, which Bough's
            // rows 0–2 never reach.
            Vertex(needles, w0i, new(0f, 0.75f), Vector3.Up, leafColor);
            Vertex(needles, w1i, new(1f, 0.75f), Vector3.Up, leafColor);
            Vertex(needles, w1o, new(1f, 1f), Vector3.Up, leafColor);
            Vertex(needles, w0i, new(0f, 0.75f), Vector3.Up, leafColor);
            Vertex(needles, w1o, new(1f, 1f), Vector3.Up, leafColor);
            Vertex(needles, w0o, new(0f, 1f), Vector3.Up, leafColor);
        }

        return Commit(bark, needles, "bark_spruce", leafTexture: "spruce_branches");
    }

    // -- the birch ------------------------------------------------------------

    /// A birch: a slender, swaying trunk with a few scaffold limbs, long branches
    /// off the trunk and the limbs, and hanging sprays along all of them.
    public static Mesh Birch(int seed)
    {
        // Everything the birch helpers share travels in one struct passed by ref, so it is not
        // copied on every call. The generator and both SurfaceTools inside it are the same objects
        // throughout.
        var tree = new BirchTree { Rng = new RandomNumberGenerator { Seed = (ulong)(seed * 104729 + 7) } };
        var rng = tree.Rng;
        tree.Height = rng.RandfRange(21f, 27f);
        tree.Bark = Begin();
        tree.Leaves = Begin();
        // R0 is the radius just above the flare; both the tube radii and BirchRadiusAt taper from
        // it.
        tree.R0 = rng.RandfRange(0.24f, 0.4f);
        float flare = rng.RandfRange(1.2f, 1.55f);
        float leanHeading = rng.Randf() * Tau;
        float wobbleHeading = rng.Randf() * Tau;
        var lean = new Vector3(Cos(leanHeading), 0f, Sin(leanHeading)) * rng.RandfRange(0.4f, 2.2f);
        var wobble = new Vector3(Cos(wobbleHeading), 0f, Sin(wobbleHeading)) * rng.RandfRange(0.3f, 1.1f);

        // The path starts 0.6 m below ground. Three fixed points build the foot, then eight more
        // points follow.
        tree.Path = new List<Vector3> { new(0f, -0.6f, 0f), new(0f, 0.1f, 0f), new(0f, 0.8f, 0f) };
        // The foot ring is flare × 1.08 × R0, the ground ring is flare × R0, and at 0.8 m only 35
        // % of the flare is left.
        var radii = new List<float> { tree.R0 * flare * 1.08f, tree.R0 * flare, tree.R0 * (1f + (flare - 1f) * 0.35f) };
        for (int i = 1; i <= 8; i++)
        {
            float t = i / 8f;
            // Lean grows linearly with t. Wobble follows three quarters of a sine cycle, so the
            // trunk bends one way and then partly back.
            tree.Path.Add(new Vector3(0f, Lerp(0.8f, tree.Height * 0.97f, t), 0f) + lean * t + wobble * Sin(t * Tau * 0.75f));
            // Radii shrink toward 0.035 at the top; BirchRadiusAt uses the same curve to match
            // limbs to the trunk.
            radii.Add(Lerp(tree.R0, 0.035f, Pow(t, 0.85f)));
        }
        Tube(tree.Bark, tree.Path, radii, sides: 8);

        tree.Crown = BirchAxisAt(tree.Height * 0.65f, ref tree);
        // A darker brown with alpha 0, given to twig tubes instead of the default white tint.
        tree.Dark = new Color(0.42f, 0.33f, 0.27f, 0f);
        var crestMix = (0.6f, 0.35f);
        tree.AtTip = (0.4f, 0.45f);
        tree.Midway = (0.2f, 0.5f);
        tree.Deep = (0.1f, 0.4f);
        tree.Small = (1f, 0f);

        // A few scaffold limbs climbing out of the trunk.
        var scaffolds = new List<(Vector3 Root, Vector3 Mid, Vector3 Tip, Vector3 Out, float Radius)>();
        // Two to four scaffolds, so the scaffold branch below always has a list to pick from.
        int scaffoldCount = rng.RandiRange(2, 4);
        for (int i = 0; i < scaffoldCount; i++)
        {
            float y = tree.Height * rng.RandfRange(0.3f, 0.58f);
            // Headings are spaced evenly round the trunk and jittered by up to 0.3 of a step.
            float heading = (i + rng.RandfRange(-0.3f, 0.3f)) / scaffoldCount * Tau;
            var outDir = new Vector3(Cos(heading), 0f, Sin(heading));
            float length = tree.Height * rng.RandfRange(0.2f, 0.3f);
            var root = BirchAxisAt(y, ref tree);
            // Each scaffold climbs steeply. Root to mid goes 0.32 L out and 0.5 L up; mid to tip
            // goes only 0.14 L out and another 0.5 L up.
            var mid = root + outDir * length * 0.32f + Vector3.Up * length * 0.5f;
            var tip = mid + outDir * length * 0.14f + Vector3.Up * length * 0.5f;
            // The radius is 60 % of the trunk radius at the root's height, and it tapers to 0.03
            // at the tip.
            float radius = BirchRadiusAt(y, ref tree) * 0.6f;
            Tube(tree.Bark, [root, mid, tip], [radius, radius * 0.62f, 0.03f], sides: 6);
            scaffolds.Add((root, mid, tip, outDir, radius));
        }

        // The branches: some off the scaffold limbs, the rest spiralling up the trunk.
        int branches = rng.RandiRange(16, 19);
        // `t` spreads the trunk branches evenly from bottom to top, even though about 40 % of the
        // iterations go to scaffolds instead.
        for (int i = 0; i < branches; i++)
        {
            float t = i / (branches - 1f);
            if (rng.Randf() < 0.4f)
            {
                var scaffold = scaffolds[rng.RandiRange(0, scaffolds.Count - 1)];
                float along = rng.RandfRange(0.25f, 0.95f);
                // The first half of `along` walks root→mid and the second half walks mid→tip. For
                // example, along 0.75 lands halfway from mid to tip.
                var foot = along < 0.5f ? scaffold.Root.Lerp(scaffold.Mid, along * 2f) : scaffold.Mid.Lerp(scaffold.Tip, (along - 0.5f) * 2f);
                // The branch swings up to ±1.7 rad about the vertical, away from the scaffold's
                // own heading.
                var dir = scaffold.Out.Rotated(Vector3.Up, rng.RandfRange(-1.7f, 1.7f));
                // Branches get shorter toward the scaffold tip: at along 0.95 the length is scaled
                // by 1 − 0.35 × 0.95 ≈ 0.67.
                BirchBranch(foot, dir, rng.RandfRange(3f, 5f) * (1f - 0.35f * along), scaffold.Radius * Lerp(0.5f, 0.25f, along) + 0.01f, ref tree);
            }
            else
            {
                float y = tree.Height * Lerp(0.32f, 0.93f, t) + rng.RandfRange(-0.3f, 0.3f);
                // A 2.4 rad step between successive branches spirals them round the trunk.
                float heading = i * 2.4f + rng.RandfRange(-0.4f, 0.4f);
                var dir = new Vector3(Cos(heading), 0f, Sin(heading));
                // Length rises from 5.2 at the bottom to 7 at t = 0.25, then falls to 2.6 at the
                // top. At t = 0.625: ((0.375 / 0.75) ^ 1.1) ≈ 0.467, and Lerp(7, 2.6, 0.467) ≈
                // 4.95 before the random scale.
                float length = (t < 0.25f ? Lerp(5.2f, 7f, t / 0.25f) : Lerp(7f, 2.6f, Pow((t - 0.25f) / 0.75f, 1.1f))) * rng.RandfRange(0.85f, 1.1f);
                // The branch radius is 45 % of the trunk's at that height.
                BirchBranch(BirchAxisAt(y, ref tree), dir, length, BirchRadiusAt(y, ref tree) * 0.45f, ref tree);
            }
        }

        // Tufts straight off the trunk, to fill the crown's middle.
        for (int i = 0; i < 7; i++)
        {
            // Uses the same 2.4 rad spiral step as the branches, with up to 1 rad of jitter.
            float heading = i * 2.4f + rng.Randf();
            var outDir = new Vector3(Cos(heading), 0f, Sin(heading));
            BirchTuft(BirchAxisAt(tree.Height * rng.RandfRange(0.45f, 0.9f), ref tree),
                (Vector3.Up * rng.RandfRange(0.5f, 1f) + outDir).Normalized(), tree.Deep, 2, ref tree);
        }

        // The crest.
        var crest = BirchAxisAt(tree.Height * 0.95f, ref tree);
        // Four crest sprays are spaced a quarter turn apart, with a random offset.
        for (int i = 0; i < 4; i++)
        {
            float heading = i / 4f * Tau + rng.Randf();
            var outDir = new Vector3(Cos(heading), 0f, Sin(heading));
            // Each crest spray mostly points up, tilted half a unit outward. Only the first two
            // iterations also hang tufts just below the top.
            BirchSpray(crest, (Vector3.Up + outDir * 0.5f).Normalized(), crestMix, null, ref tree);
            if (i < 2)
                BirchHang(BirchAxisAt(tree.Height * rng.RandfRange(0.88f, 0.96f), ref tree), outDir, crestMix, 2, ref tree);
        }

        // Commit's arguments here are bark, then the branch card texture, then the foot texture
        // for the base.
        return Commit(tree.Bark, tree.Leaves, "bark_birch_painted", "birch_branch", footTexture: "bark_birch_foot");
    }

    /// The birch trunk's own axis at a height.
    private static Vector3 BirchAxisAt(float y, ref BirchTree tree)
    {
        // The segment search works because the path's Y rises from point to point. Past the last
        // point the top point is returned.
        for (int i = 1; i < tree.Path.Count; i++)
            if (tree.Path[i].Y >= y)
                return tree.Path[i - 1].Lerp(tree.Path[i], InverseLerp(tree.Path[i - 1].Y, tree.Path[i].Y, y));
        return tree.Path[^1];
    }

    /// The birch trunk's radius at a height.
    private static float BirchRadiusAt(float y, ref BirchTree tree) =>
        Lerp(tree.R0, 0.035f, Pow(Clamp(y / tree.Height, 0f, 1f), 0.85f));

    /// A few sprays from one foot round an axis, turned evenly about it.
    private static void BirchTuft(Vector3 foot, Vector3 axis, (float, float) mix, int count, ref BirchTree tree)
    {
        // `side` is a random direction perpendicular to the tuft axis. RandomInSphere never
        // returns a vector of length 0.1 or less.
        var side = axis.Cross(RandomInSphere(tree.Rng)).Normalized();
        for (int i = 0; i < count; i++)
        {
            var dir = (axis + RandomInSphere(tree.Rng) * 0.28f).Normalized();
            // Spray i is turned i·π/count about the axis, plus jitter. With count 2 the two sprays
            // sit about a quarter turn apart.
            var turned = side.Rotated(axis, i * Pi / count + tree.Rng.RandfRange(-0.25f, 0.25f));
            BirchSpray(foot, dir, mix, turned, ref tree);
        }
    }

    /// A hanging tuft, sometimes with a small spray standing up from the same foot.
    private static void BirchHang(Vector3 foot, Vector3 outDir, (float, float) mix, int count, ref BirchTree tree)
    {
        // The tuft axis points mostly down, pulled up to 0.25 outward and jittered.
        BirchTuft(foot, (Vector3.Down + outDir * tree.Rng.RandfRange(0f, 0.25f) + RandomInSphere(tree.Rng) * 0.12f).Normalized(), mix, count, ref tree);
        // Half the time a small upright spray is added at the same foot, using the `Small` mix.
        if (tree.Rng.Randf() < 0.5f)
            BirchSpray(foot, (Vector3.Up * tree.Rng.RandfRange(0.4f, 1f) + outDir * tree.Rng.RandfRange(0.3f, 0.9f) + RandomInSphere(tree.Rng) * 0.3f).Normalized(),
                tree.Small, null, ref tree);
    }

    /// One birch branch: up, out and drooping at the end, with twigs to both
    /// sides and sprays hanging from all of it.
    private static void BirchBranch(Vector3 p0, Vector3 outDir, float length, float radius, ref BirchTree tree)
    {
        // The four points make a branch that rises, runs out, then droops. For length 4: P1 = P0 +
        // 1 out, 2 up; P2 = P1 + 1.2 out, 0.4 up; P3 = P2 + 0.8 out, 0.48 down.
        var curve = new BranchCurve { P0 = p0 };
        curve.P1 = curve.P0 + outDir * length * 0.25f + Vector3.Up * length * 0.5f;
        curve.P2 = curve.P1 + outDir * length * 0.3f + Vector3.Up * length * 0.1f;
        curve.P3 = curve.P2 + outDir * length * 0.2f - Vector3.Up * length * 0.12f;
        // A four-sided tube that tapers from the given radius to 0.012 at P3.
        Tube(tree.Bark, [curve.P0, curve.P1, curve.P2, curve.P3], [radius, radius * 0.6f, radius * 0.34f, 0.012f], sides: 4);
        // One hanging tuft goes 55–75 % along the branch and a bigger one goes at the tip. The
        // curve is piecewise linear, so At gives points on the tube's own segments.
        BirchHang(curve.At(tree.Rng.RandfRange(0.55f, 0.75f)), outDir, tree.Midway, 2, ref tree);
        BirchHang(curve.P3, outDir, tree.AtTip, 3, ref tree);

        // `side` is horizontal and perpendicular to the branch heading, because every outDir
        // passed here is horizontal.
        var side = outDir.Cross(Vector3.Up);
        // Branches longer than 2.6 get three twigs; shorter ones get two.
        int twigs = length > 2.6f ? 3 : 2;
        for (int i = 0; i < twigs; i++)
        {
            var foot = curve.At(tree.Rng.RandfRange(0.35f, 0.85f));
            // Even twigs go to one side and odd twigs to the other, each leaning somewhat forward
            // along the branch.
            var dir = (side * (i % 2 == 0 ? 1f : -1f) * tree.Rng.RandfRange(0.6f, 1f) + outDir * tree.Rng.RandfRange(0.1f, 0.6f)).Normalized();
            float twigLength = length * tree.Rng.RandfRange(0.3f, 0.45f);
            // Each twig runs 0.6 of its length out and slightly up to the bend, then 0.4 out and
            // down to the tip.
            var bend = foot + dir * twigLength * 0.6f + Vector3.Up * twigLength * 0.15f;
            var tip = bend + dir * twigLength * 0.4f - Vector3.Up * twigLength * 0.2f;
            // A 0.006 floor keeps twig tubes visible even on thin branches, and they get the Dark
            // tint.
            Tube(tree.Bark, [foot, bend, tip], [radius * 0.3f + 0.006f, radius * 0.16f + 0.006f, 0.008f], sides: 3, tint: tree.Dark);
            BirchHang(tip, dir, tree.AtTip, 2, ref tree);
        }

        // One more upward tuft on every branch.
        var up = (Vector3.Up * tree.Rng.RandfRange(0.5f, 1f) + outDir * tree.Rng.RandfRange(0.3f, 0.8f) + RandomInSphere(tree.Rng) * 0.3f).Normalized();
        BirchTuft(curve.At(tree.Rng.RandfRange(0.3f, 0.8f)), up, tree.Deep, 2, ref tree);
    }

    /// <summary>
    /// Holds the state shared by the birch helpers. Path and R0 describe the trunk for BirchAxisAt
    /// and BirchRadiusAt; Bark, Leaves and Rng receive every draw. The pairs and Dark are the
    /// per-tree styles passed down to sprays and twigs.
    /// </summary>
    private struct BirchTree
    {
        public List<Vector3> Path;
        public float R0;
        public float Height;
        public RandomNumberGenerator Rng;
        public Vector3 Crown;
        public SurfaceTool Leaves;
        public (float, float) Small;
        public SurfaceTool Bark;
        public (float, float) Midway;
        public (float, float) AtTip;
        public Color Dark;
        public (float, float) Deep;
    }

    /// <summary>
    /// Three straight segments, not a smooth curve. At splits the 0–1 range at 0.4 and 0.75; for
    /// example, f = 0.5 gives P1.Lerp(P2, 0.1 / 0.35 ≈ 0.29).
    /// </summary>
    private struct BranchCurve
    {
        public Vector3 P0;
        public Vector3 P1;
        public Vector3 P2;
        public Vector3 P3;

        /// A point along the branch, from 0 at its foot to 1 at its tip.
        public readonly Vector3 At(float f) =>
            f < 0.4f ? P0.Lerp(P1, f / 0.4f)
            : f < 0.75f ? P1.Lerp(P2, (f - 0.4f) / 0.35f)
            : P2.Lerp(P3, (f - 0.75f) / 0.25f);
    }

    // -- the beech ------------------------------------------------------------

    /// A beech: one smooth shaft with a fork and a few secondary limbs, twigs
    /// off all that wood, and a crown of leaf cards over it.
    public static Mesh Beech(int seed) => Beech(seed, far: false);

    /// <summary>
    /// The near and far meshes use the same seed. Tube draws nothing from the generator, so the two
    /// versions share every draw until their card counts differ.
    /// </summary>
    private static Mesh Beech(int seed, bool far)
    {
        var rng = new RandomNumberGenerator { Seed = (ulong)(seed * 15485863 + 3) };
        float height = rng.RandfRange(24f, 32f);
        var bark = Begin();
        var leaves = Begin();
        // A fixed base radius; the trunk, fork, limb and twig radii are all fractions of it.
        float r0 = 0.75f;
        var lean = new Vector3(rng.RandfRange(-0.5f, 0.5f), 0f, rng.RandfRange(-0.5f, 0.5f));
        var wobble = new Vector3(rng.RandfRange(-1f, 1f), 0f, rng.RandfRange(-1f, 1f)) * 0.6f;

        // Three fixed points set the root flare, from 1 m below ground to 1.6 m.
        var path = new List<Vector3> { new(0f, -1f, 0f), new(0f, 0.3f, 0f), new(0f, 1.6f, 0f) };

        // The trunk's own axis at a height.
        Vector3 OnTrunk(float y)
        {
            // Interpolates along the trunk path by height. Above the last point it returns the top
            // point.
            for (int i = 1; i < path.Count; i++)
                if (path[i].Y >= y) return path[i - 1].Lerp(path[i], InverseLerp(path[i - 1].Y, path[i].Y, y));
            return path[^1];
        }

        // The foot is flared to 1.7 × r0, then 1.25 × at 0.3 m.
        var radii = new List<float> { r0 * 1.7f, r0 * 1.25f, r0 };
        for (int i = 1; i <= 5; i++)
        {
            float t = i / 5f;
            // Five more points rise to 97 % of the height. Each gets the linear lean, a half-sine
            // wobble and its own ±0.25 m jitter.
            path.Add(new Vector3(0f, Lerp(1.6f, height * 0.97f, t), 0f) + lean * t
                     + wobble * Sin(t * Pi) + new Vector3(rng.RandfRange(-0.25f, 0.25f), 0f, rng.RandfRange(-0.25f, 0.25f)));
            // Tapers linearly from r0 to 0.12 × r0 at the top.
            radii.Add(Lerp(r0, r0 * 0.12f, t));
        }
        // The far mesh uses fewer sides on every tube.
        Tube(bark, path, radii, sides: far ? 6 : 8);

        // The wood the crown grows from: the trunk above its foot, and every limb
        // and twig added below.
        var trunk = new List<(Vector3, Vector3)>();
        // Starting at index 3 begins the list at the 1.6 m point, so no twigs or cards grow from
        // the root flare.
        for (int i = 3; i < path.Count; i++) trunk.Add((path[i - 1], path[i]));

        // First fork a little off-centre, so the crown is not a tuning fork.
        {
            // The fork leaves at 38–50 % of the height and climbs 43 % of the height, nearly
            // vertical.
            float forkY = height * rng.RandfRange(0.38f, 0.5f);
            float h0 = rng.Randf() * Tau;
            var out0 = new Vector3(Cos(h0), 0f, Sin(h0));
            var f0 = OnTrunk(forkY);
            var f1 = f0 + out0 * height * 0.08f + Vector3.Up * height * 0.18f;
            var f2 = f1 + out0 * height * 0.04f + Vector3.Up * height * 0.25f;
            Tube(bark, new() { f0, f1, f2 }, new() { r0 * 0.55f, r0 * 0.38f, r0 * 0.08f },
                sides: far ? 5 : 7);
            trunk.Add((f0, f1));
            trunk.Add((f1, f2));
        }

        // Secondary limbs leaving at lower levels but still up the main stem.
        {
            // Three to five limbs, spaced evenly round the trunk with jitter, leaving between 18 %
            // and 50 % of the height.
            int count = rng.RandiRange(3, 5);
            for (int i = 0; i < count; i++)
            {
                float lvlY = height * rng.RandfRange(0.18f, 0.5f);
                float heading = (i + rng.RandfRange(-0.3f, 0.3f)) / count * Tau;
                var out0 = new Vector3(Cos(heading), 0f, Sin(heading));
                var org = OnTrunk(lvlY);
                var p1 = org + out0 * height * 0.12f + Vector3.Up * height * 0.12f;
                var p2 = p1 + out0 * height * 0.05f + Vector3.Up * height * 0.22f;
                Tube(bark, new() { org, p1, p2 }, new() { r0 * 0.38f, r0 * 0.24f, r0 * 0.06f },
                    sides: far ? 4 : 5);
                trunk.Add((org, p1));
                trunk.Add((p1, p2));
            }
        }

        // Twigs off the wood above the lowest part of the trunk, each with a
        // whisker off its side; only the near mesh draws their bark.
        var limbs = new List<(Vector3, Vector3)>(trunk);
        for (int i = 0; i < 40; i++)
        {
            var (a, b) = limbs[rng.RandiRange(0, limbs.Count - 1)];
            var at = a.Lerp(b, rng.RandfRange(0.1f, 0.95f));
            // Rejected points below 18 % of the height are redrawn; the decrement keeps the count
            // at exactly 40 twigs.
            if (at.Y < height * 0.18f) { i--; continue; }

            var heading = rng.Randf() * Tau;
            var tilt = new Vector3(Cos(heading), rng.RandfRange(0.25f, 0.75f), Sin(heading)).Normalized();
            // Reach shrinks from full at the ground to half at the top, so upper twigs are
            // shorter.
            float reach = rng.RandfRange(3.5f, 6.5f) * Lerp(1f, 0.5f, at.Y / height);

            var bend = at + tilt * reach;
            // Both meshes record the twig segment for the crown, but only the near mesh draws its
            // bark.
            if (!far)
                Tube(bark, [at, at.Lerp(bend, 0.5f) + Vector3.Up * reach * 0.08f, bend],
                    [r0 * 0.13f, r0 * 0.07f, r0 * 0.02f], sides: 4);
            trunk.Add((at, bend));

            // Each whisker points along the twig with strong random scatter and a slight upward
            // pull.
            var into = (tilt + RandomInSphere(rng) * 0.8f + Vector3.Up * 0.3f).Normalized();
            var whisker = at.Lerp(bend, rng.RandfRange(0.4f, 0.8f));
            var end = whisker + into * reach * 0.45f;
            if (!far)
                Tube(bark, [whisker, end], [r0 * 0.05f, r0 * 0.015f], sides: 3);
            trunk.Add((whisker, end));
        }

        // The crown: leaf cards all over the wood, facing away from its middle.
        var middle = new Vector3(0f, height * 0.6f, 0f);
        // The far mesh uses 70 larger cards (×1.75) instead of 200 (×1.4), covering the same crown
        // with less geometry.
        int cards = far ? 70 : 200;
        float fill = far ? 1.75f : 1.4f;
        for (int i = 0; i < cards; i++)
        {
            var (a, b) = trunk[rng.RandiRange(0, trunk.Count - 1)];
            var p = a.Lerp(b, rng.RandfRange(0.2f, 1f));
            // Points below 3 m are redrawn, and the decrement keeps the card count fixed.
            if (p.Y < 3f) { i--; continue; }
            // Cards get shorter higher up, down to 75 % at the top.
            float reach = rng.RandfRange(3.8f, 5.4f) * fill * Lerp(1f, 0.75f, p.Y / height);
            var outward = new Vector3(p.X, 0f, p.Z);
            // A point almost on the axis has no horizontal direction, so a random one is used
            // instead.
            if (outward.LengthSquared() < 0.01f) outward = new(rng.RandfRange(-1f, 1f), 0f, rng.RandfRange(-1f, 1f));
            // Lift goes from slightly down at the ground to strongly up at the top.
            float lift = Lerp(-0.15f, 0.6f, p.Y / height);
            var dir = (outward.Normalized() + RandomInSphere(rng) * 0.5f + Vector3.Up * lift).Normalized();
            // The half-width is perpendicular to the card's direction, at a random roll, and half
            // the reach long.
            var tilt = dir.Cross(RandomInSphere(rng)).Normalized() * reach * 0.5f;
            var tip = p + dir * reach;
            // shade runs from 0.6 at 4 up to 1.05 at the top, so the crown is darker low down.
            float shade = Lerp(0.6f, 1.05f, Clamp((p.Y - 4f) / (height - 4f), 0f, 1f)) * rng.RandfRange(0.9f, 1.06f);
            // The normal points from the crown middle through the card's centre, not across the
            // card's own plane.
            var fromTop = (p + dir * reach * 0.5f - middle).Normalized();
            // Alpha 0 at the card's foot and 1 at its tip.
            Color at0 = new(shade, shade, shade * 0.95f, 0f), at1 = new(shade, shade, shade * 0.95f, 1f);
            Vertex(leaves, p - tilt, new(0f, 1f), fromTop, at0);
            Vertex(leaves, tip - tilt, new(0f, 0f), fromTop, at1);
            Vertex(leaves, tip + tilt, new(1f, 0f), fromTop, at1);
            Vertex(leaves, p - tilt, new(0f, 1f), fromTop, at0);
            Vertex(leaves, tip + tilt, new(1f, 0f), fromTop, at1);
            Vertex(leaves, p + tilt, new(1f, 1f), fromTop, at0);
        }

        // The far version fades in at HandOver and out at ToPicture. The near one fades out at
        // HandOver and uses the default fade-in of zero, so the two hand over between 27 and 33.
        return far
            ? Commit(bark, leaves, "bark_beech_painted", "beech_branch", HandOver, ToPicture)
            : Commit(bark, leaves, "bark_beech_painted", "beech_branch", fadeOut: HandOver);
    }

    /// A tube along a path, one ring per point with that point's radius. The
    /// ring's frame is carried along from point to point so it does not twist,
    /// and V runs with the distance travelled along the path.
    private static void Tube(SurfaceTool st, List<Vector3> path, List<float> radii, int sides,
        int wraps = 1, Color? tint = null)
    {
        // One frame per path point: a ring of positions, a ring of normals and the V value.
        var frames = new List<(Vector3[] Ring, Vector3[] Normal, float V)>();
        var b = Vector3.Zero;
        float v = 0f;
        // `path` needs at least two points, because a single point has no direction. `radii` needs
        // one entry per point.
        for (int i = 0; i < path.Count; ++i)
        {
            // Each ring faces the next segment; the last ring faces the previous segment.
            var dir = (i < path.Count - 1 ? path[i + 1] - path[i] : path[i] - path[i - 1]).Normalized();
            // V accumulates the true distance along the path.
            if (i > 0) v += (path[i] - path[i - 1]).Length();
            // The first binormal comes from crossing with Forward. When the direction is within
            // about 25° of Forward, Right is used so the cross product stays well defined.
            b = i == 0
                ? dir.Cross(Abs(dir.Dot(Vector3.Forward)) < 0.9f ? Vector3.Forward : Vector3.Right).Normalized()
                : (b - dir * b.Dot(dir)).Normalized();               // keep the ring from flipping round
            // The ring's second axis completes the frame, perpendicular to both the direction and
            // b.
            var n = dir.Cross(b);
            // `sides + 1` points per ring, so the seam repeats its first point with its own U
            // value.
            var ring = new Vector3[sides + 1];
            var normal = new Vector3[sides + 1];
            for (int j = 0; j <= sides; ++j)
            {
                float t = j / (float)sides * Tau;
                normal[j] = b * Cos(t) + n * Sin(t);
                ring[j] = path[i] + normal[j] * radii[i];
            }
            // Dividing by 4 repeats the bark texture every 4 m along the tube.
            frames.Add((ring, normal, v / 4f));
        }

        // Untinted bark is white with alpha 0, matching Trunk and Limb.
        var tintColor = tint ?? new Color(1f, 1f, 1f, 0f);
        for (int i = 0; i < frames.Count - 1; ++i)
            for (int j = 0; j < sides; ++j)
            {
                // U runs from 0 to `wraps` round the ring, so with wraps 2 the texture repeats
                // twice.
                float t0 = j * wraps / (float)sides, t1 = (j + 1) * wraps / (float)sides;
                var (p0, n0, v0) = frames[i];
                var (p1, n1, v1) = frames[i + 1];
                // V is negated, so the texture runs upward along the path.
                Vertex(st, p0[j], new(t0, -v0), n0[j], tintColor);
                Vertex(st, p1[j], new(t0, -v1), n1[j], tintColor);
                Vertex(st, p1[j + 1], new(t1, -v1), n1[j + 1], tintColor);
                Vertex(st, p0[j], new(t0, -v0), n0[j], tintColor);
                Vertex(st, p1[j + 1], new(t1, -v1), n1[j + 1], tintColor);
                Vertex(st, p0[j + 1], new(t1, -v0), n0[j + 1], tintColor);
            }
    }

    public static Mesh SmallBeech(int seed)
    {
        // These are captured by the local functions below and assigned further down. The
        // assignments come before the first call to Spray.
        float reach, warm, cool;
        var rng = new RandomNumberGenerator { Seed = (ulong)(seed * 2750159 + 7) };
        float height = rng.RandfRange(3f, 6f);
        var bark = Begin();
        var leaves = Begin();
        var lean = new Vector3(rng.RandfRange(-0.25f, 0.25f), 0f, rng.RandfRange(-0.25f, 0.25f)) * (height / 5f);
        var wobble = new Vector3(rng.RandfRange(-1f, 1f), 0f, rng.RandfRange(-1f, 1f)) * 0.07f * height;

        // The path starts 0.3 m below ground, and the stem points are added below once Radius is
        // defined.
        var path = new List<Vector3> { new(0f, -0.3f, 0f), new(0f, 0.15f, 0f) };

        // Tapers from 0.075 to 0.012 and scales with size. At height 5 the factor is 1.4, giving
        // 0.105 at the foot.
        float Radius(float y) => Lerp(0.075f, 0.012f, Clamp(y / height, 0f, 1f)) * (height / 5f + 0.4f);

        // The trunk's own axis at a height, for leaning the sprays back on it.
        Vector3 OnStem(float y)
        {
            // Same lookup as Beech's OnTrunk: interpolate by height, or return the top point above
            // it.
            for (int i = 1; i < path.Count; i++)
                if (path[i].Y >= y) return path[i - 1].Lerp(path[i], InverseLerp(path[i - 1].Y, path[i].Y, y));
            return path[^1];
        }

        // One spray card from its foot along a direction, shaded darker low
        // down and close to the stem.
        void Spray(Vector3 foot, Vector3 along, Vector3 face, float size)
        {
            // Half-width across the card, perpendicular to both its direction and its facing.
            var side = along.Cross(face).Normalized() * size * 0.5f;
            var tip = foot + along * size;
            var axis = OnStem(foot.Y);
            // Horizontal distance of the foot from the stem, as a share of `reach`, clamped to
            // 0–1.
            float inward = Clamp(new Vector2(foot.X - axis.X, foot.Z - axis.Z).Length() / reach, 0f, 1f);
            // Shade is an even blend of relative height and that distance. A foot at half height
            // and half reach gives 0.25 + 0.25 = 0.5, so Lerp(0.74, 1, 0.5) = 0.87 before the
            // jitter.
            float shade = Lerp(0.74f, 1f, 0.5f * foot.Y / height + 0.5f * inward) * rng.RandfRange(0.94f, 1f);
            // Normals point away from a spot 0.4 m above the stem at 55 % of the height, for
            // rounded crown lighting.
            var fromTop = (foot + along * size * 0.5f - OnStem(height * 0.55f) + Vector3.Up * 0.4f).Normalized();
            // Warm scales red and cool scales blue, per tree. Alpha is 0 at the foot and 1 at the
            // tip, as in Beech.
            Color at0 = new(shade * warm, shade, shade * cool, 0f), at1 = new(shade * warm, shade, shade * cool, 1f);
            Vertex(leaves, foot - side, new(0f, 1f), fromTop, at0);
            Vertex(leaves, tip - side, new(0f, 0f), fromTop, at1);
            Vertex(leaves, tip + side, new(1f, 0f), fromTop, at1);
            Vertex(leaves, foot - side, new(0f, 1f), fromTop, at0);
            Vertex(leaves, tip + side, new(1f, 0f), fromTop, at1);
            Vertex(leaves, foot + side, new(1f, 1f), fromTop, at0);
        }

        // Gives a spray's facing normal. It draws from the same generator, so each call shifts
        // every later draw.
        Vector3 Face(Vector3 outDir)
        {
            // Most sprays lie nearly flat, tipped a little outward; a quarter
            // stand up on their edge.
            var radial = RandomInSphere(rng);
            if (rng.Randf() < 0.25f) return (Vector3.Up + radial * 0.7f).Normalized();  // turned up, standing on an edge
            var inThePlane = radial;
            inThePlane.Y *= 0.3f;                                                       // mostly lying in the plane
            // The facing is pushed slightly along the branch, so flat sprays tip outward.
            inThePlane += outDir * 0.2f;
            return inThePlane.Normalized();
        }

        var radii = new List<float> { Radius(0f) * 1.6f, Radius(0f) * 1.15f };
        for (int i = 1; i <= 6; i++)
        {
            float t = i / 6f;
            path.Add(new Vector3(0f, Lerp(0.15f, height, t), 0f) + lean * t + wobble * Sin(t * Pi));
            radii.Add(Radius(height * t));
        }
        // Six sides; the first two radii give the 1.6 × and 1.15 × root flare.
        Tube(bark, path, radii, sides: 6);

        warm = rng.RandfRange(0.94f, 1f);
        cool = rng.RandfRange(0.7f, 0.82f);
        // Reach is the typical crown radius that Spray's distance shading is measured against.
        reach = height * 0.2f + 0.8f;
        // Spray size grows with the tree: height 3 gives 1.25, height 6 gives 1.75.
        float sc = 0.75f + height / 6f;
        // Height 4 gives 6 whorls and height 6 gives 9. At height 3, 4.5 rounds and is then
        // clamped to at least 5.
        int whorls = Clamp(RoundToInt(height * 1.5f), 5, 9);
        for (int w = 0; w < whorls; w++)
        {
            float t = w / (whorls - 1f);
            // Whorls run from 28 % to 90 % of the height, jittered by ±4 % of it.
            float y = height * Lerp(0.28f, 0.9f, t) + rng.RandfRange(-0.04f, 0.04f) * height;
            // The topmost whorls, with t over 0.85, get two or three arms; the rest get three or
            // four.
            int arms = t > 0.85f ? rng.RandiRange(2, 3) : rng.RandiRange(3, 4);
            float whorlHeading = w * 2.4f + rng.Randf() * 0.5f;

            for (int a = 0; a < arms; a++)
            {
                float heading = whorlHeading + a / (float)arms * Tau + rng.RandfRange(-0.25f, 0.25f);
                var dir = new Vector3(Cos(heading), 0f, Sin(heading));
                // Branch length falls from 20 % to 7 % of the height toward the top. The lowest
                // whorl is cut to 80 %.
                float size = height * Lerp(0.2f, 0.07f, Pow(t, 1.3f)) * rng.RandfRange(0.8f, 1.1f) * (w == 0 ? 0.8f : 1f);

                var branch = OnStem(y);
                // Each branch runs 55 % of its size outward and rises, then the rest runs nearly
                // flat to the tip.
                var outer = branch + dir * size * 0.55f + Vector3.Up * size * 0.22f;
                var tip = outer + dir * size * 0.45f + Vector3.Up * size * 0.02f;
                float stem = Radius(y);
                Tube(bark, [branch, outer, tip], [stem * 0.45f, stem * 0.28f, 0.005f], sides: 3);

                // Sprays along the branch, alternating to either side, the last one at its end.
                var across = dir.Cross(Vector3.Up);
                // Branches longer than 0.8 get four sprays; the rest get three.
                int count = size > 0.8f ? 4 : 3;
                for (int s = 0; s < count; s++)
                {
                    // Sprays sit from 30 % of the way out to the very tip.
                    float along = Lerp(0.3f, 1f, s / (count - 1f));
                    // The first 55 % of `along` walks branch→outer and the rest walks outer→tip,
                    // matching the two tube segments.
                    var foot = along < 0.55f ? branch.Lerp(outer, along / 0.55f) : outer.Lerp(tip, (along - 0.55f) / 0.45f);
                    // Sprays alternate between the two sides; the last one, at the tip, points
                    // straight on.
                    var swing = s == count - 1 ? Vector3.Zero : across * (s % 2 == 0 ? 1f : -1f) * rng.RandfRange(0.5f, 0.9f);
                    var sprayDir = (dir * rng.RandfRange(0.6f, 1f) + swing + Vector3.Up * rng.RandfRange(0.35f, 0.9f) + RandomInSphere(rng) * 0.15f).Normalized();
                    // Sprays shorten to 75 % at the top whorl.
                    float sprayLength = rng.RandfRange(0.65f, 0.95f) * Lerp(1f, 0.75f, t) * sc;
                    Spray(foot, sprayDir, Face(dir), sprayLength);
                }
            }
        }

        // A few sprays at the top of the stem.
        for (int i = 0; i < 3; i++)
        {
            // Three sprays a third of a turn apart, with a random offset, at 93 % of the stem.
            float heading = i / 3f * Tau + rng.Randf();
            var edge = new Vector3(Cos(heading), 0f, Sin(heading));
            Spray(OnStem(height * 0.93f), (Vector3.Up + edge * 0.45f).Normalized(),
                (edge + RandomInSphere(rng) * 0.4f).Normalized(),
                rng.RandfRange(0.6f, 0.8f) * sc);
        }

        // No fade pair is given, so Commit applies the default fade-out ToPicture.
        return Commit(bark, leaves, "bark_beech_painted", "beech_branch");
    }

    // -- the oak ------------------------------------------------------------------

    public static Mesh Oak(int seed) => Oak(seed, far: false);

    private static Mesh Oak(int seed, bool far)
    {
        var rng = new RandomNumberGenerator { Seed = (ulong)(seed * 3141593 + 11) };
        float height = rng.RandfRange(20f, 26f);
        var bark = Begin();
        var leaves = Begin();
        // A fixed base radius; trunk, limb, bough and twig radii are all fractions of it.
        float r0 = 1.3f;
        // The fork, where the limbs spread, is at 24–30 % of the height.
        float fork = height * rng.RandfRange(0.24f, 0.3f);
        var lean = new Vector3(rng.RandfRange(-0.4f, 0.4f), 0f, rng.RandfRange(-0.4f, 0.4f));

        // The trunk: a flared foot and a short, thick bole up to the fork.
        var path = new List<Vector3>
        {
            new(0f, -1f, 0f), new(0f, 0.4f, 0f), new(0f, 1.8f, 0f),
            lean * 0.5f + new Vector3(0f, fork * 0.6f, 0f), lean + new Vector3(0f, fork, 0f),
        };
        // Positional arguments here are sides (8 or 10) and wraps 2. The five radii match the five
        // path points.
        Tube(bark, path, [r0 * 1.9f, r0 * 1.3f, r0, r0 * 0.92f, r0 * 0.85f], far ? 8 : 10, 2);

        // The top of the bole, where every limb and bough begins.
        var top = path[^1];
        // Collects every wood segment that can carry leaf cards.
        var sprays = new List<(Vector3 A, Vector3 B)>();

        // The limbs: spread round the fork, each rising more steeply as it goes out.
        int limbs = rng.RandiRange(5, 7);
        for (int r = 0; r < limbs; r++)
        {
            float h = (r + rng.RandfRange(-0.3f, 0.3f)) / limbs * Tau;
            var outDir = new Vector3(Cos(h), 0f, Sin(h));
            float limbLength = height * rng.RandfRange(0.32f, 0.45f);
            // Limbs leave up to 15 % of the fork height below the top.
            var point = top + Vector3.Down * rng.RandfRange(0f, fork * 0.15f);
            var limbPath = new List<Vector3> { point };
            for (int i = 1; i <= 4; i++)
            {
                float u = i / 4f;
                var wander = outDir.Cross(Vector3.Up) * rng.RandfRange(-1f, 1f) * limbLength * 0.08f;
                // The vertical step grows with u². At u = 0.25 the rise is 0.114 × limb length; at
                // u = 1 it is 0.32 ×. Meanwhile the outward step stays a quarter of the length, so
                // the limbs curve upward.
                point += outDir * limbLength / 4f + Vector3.Up * limbLength * (0.1f + 0.22f * u * u) + wander;
                limbPath.Add(point);
            }
            // Five radii for the five limbPath points.
            Tube(bark, limbPath, [r0 * 0.6f, r0 * 0.42f, r0 * 0.28f, r0 * 0.15f, r0 * 0.04f], far ? 5 : 7);
            for (int s = 1; s < limbPath.Count; ++s)
                sprays.Add((limbPath[s - 1], limbPath[s]));
        }

        // Boughs climbing out of the fork into the middle of the crown.
        int forks = rng.RandiRange(3, 4);
        for (int i = 0; i < forks; i++)
        {
            // The half-step offset puts the bough headings between evenly spaced positions.
            var heading2 = (i + 0.5f + rng.RandfRange(-0.3f, 0.3f)) / forks * Tau;
            var out2 = new Vector3(Cos(heading2), 0f, Sin(heading2));
            // The length left above the fork, so the boughs rise to roughly the full height.
            float bough = height - fork;
            var root = top + out2 * height * 0.06f + Vector3.Up * bough * 0.35f + RandomInSphere(rng) * 0.6f;
            var mid = root + out2 * height * 0.08f + Vector3.Up * bough * 0.3f + RandomInSphere(rng) * 0.8f;
            var end = mid + out2 * height * 0.06f + Vector3.Up * bough * 0.22f;
            // Each bough tube starts at the fork top. Its first segment is also recorded for leaf
            // cards.
            Tube(bark, [top, root, mid, end], [r0 * 0.45f, r0 * 0.28f, r0 * 0.14f, r0 * 0.03f],
                far ? 5 : 7);
            sprays.Add((top, root));
            sprays.Add((root, mid));
            sprays.Add((mid, end));
        }

        // The twigs: side shoots off the limbs and boughs, each with a whisker;
        // only the near mesh draws their bark.
        var boughs = new List<(Vector3 A, Vector3 B)>(sprays);
        for (int iter = 0; iter < 48; ++iter)
        {
            var (a, b) = boughs[rng.RandiRange(0, boughs.Count - 1)];
            var p = a.Lerp(b, rng.RandfRange(0.1f, 0.95f));
            float heading = rng.Randf() * Tau;
            var outDir = new Vector3(p.X, 0f, p.Z).Normalized();
            // Twig direction is a random heading with some upward rise, pulled outward from the
            // trunk axis.
            var dir = (new Vector3(Cos(heading), rng.RandfRange(0.15f, 0.6f), Sin(heading)) + outDir * 0.6f).Normalized();
            float reach = rng.RandfRange(3f, 5.5f);
            var c = p + dir * reach;
            var middle = p.Lerp(c, 0.5f) + RandomInSphere(rng) * reach * 0.12f;
            // As in Beech, only the near mesh draws twig bark. Both meshes record the segments
            // that carry leaves.
            if (!far)
                Tube(bark, [p, middle, c], [r0 * 0.09f, r0 * 0.05f, r0 * 0.015f], 4);
            sprays.Add((p, middle));
            sprays.Add((middle, c));
            var into = (dir + RandomInSphere(rng) * 0.8f + Vector3.Up * 0.3f).Normalized();
            var whisker = middle.Lerp(c, rng.RandfRange(0f, 0.6f));
            var end = whisker + into * reach * 0.45f;
            if (!far)
                Tube(bark, [whisker, end], [r0 * 0.035f, r0 * 0.01f], 3);
            sprays.Add((whisker, end));
        }

        // The canopy proper: leaf cards all over the wood above the fork.
        var crownMiddle = new Vector3(lean.X, height * 0.62f, lean.Z);
        // The far mesh uses 80 larger cards (×1.75) instead of 230 (×1.4).
        int cards = far ? 80 : 230;
        float fill = far ? 1.75f : 1.4f;
        for (int i = 0; i < cards; i++)
        {
            var (a, b) = sprays[rng.RandiRange(0, sprays.Count - 1)];
            var p = a.Lerp(b, rng.RandfRange(0.25f, 1f));
            // Cards are kept at least 1 m above the fork; rejected points are redrawn, so the
            // count stays fixed.
            if (p.Y < fork + 1f) { i--; continue; }
            float reach = rng.RandfRange(3.6f, 5f) * fill;
            var outward = new Vector3(p.X - crownMiddle.X, 0f, p.Z - crownMiddle.Z);
            if (outward.LengthSquared() < 0.01f) outward = new(rng.RandfRange(-1f, 1f), 0f, rng.RandfRange(-1f, 1f));
            // Lift and shade both run over the crown's span from fork to top, not from the ground.
            // At the fork, lift is −0.1 and shade is 0.58.
            float lift = Lerp(-0.1f, 0.9f, Clamp((p.Y - fork) / (height - fork), 0f, 1f));
            var dir = (outward.Normalized() + RandomInSphere(rng) * 0.5f + Vector3.Up * lift).Normalized();
            var tilt = dir.Cross(RandomInSphere(rng)).Normalized() * reach * 0.5f;
            var tip = p + dir * reach;
            float shade = Lerp(0.58f, 1.05f, Clamp((p.Y - fork) / (height - fork), 0f, 1f)) * rng.RandfRange(0.9f, 1.06f);
            var fromTop = (p + dir * reach * 0.5f - crownMiddle).Normalized();
            Color at0 = new(shade, shade, shade * 0.95f, 0f), at1 = new(shade, shade, shade * 0.95f, 1f);
            Vertex(leaves, p - tilt, new(0f, 1f), fromTop, at0);
            Vertex(leaves, tip - tilt, new(0f, 0f), fromTop, at1);
            Vertex(leaves, tip + tilt, new(1f, 0f), fromTop, at1);
            Vertex(leaves, p - tilt, new(0f, 1f), fromTop, at0);
            Vertex(leaves, tip + tilt, new(1f, 0f), fromTop, at1);
            Vertex(leaves, p + tilt, new(1f, 1f), fromTop, at0);
        }

        // Oak gets the same near/far hand-over as Beech, plus the moss foot texture.
        return far
            ? Commit(bark, leaves, "bark_oak_painted", "oak_branch", HandOver, ToPicture, "bark_oak_moss")
            : Commit(bark, leaves, "bark_oak_painted", "oak_branch", fadeOut: HandOver, footTexture: "bark_oak_moss");
    }

    // -- sprawling -------------------------------------------------------------

    public static Mesh Bush(int seed)
    {
        var rng = new RandomNumberGenerator { Seed = (ulong)(seed * 7907 + 5) };
        var bark = Begin();
        var leaves = Begin();
        // The bush is only 1–1.4 m tall.
        float height = rng.RandfRange(1f, 1.4f);
        // Five thin stems rise from just below ground, tilted up to about 27° off vertical.
        for (int i = 0; i < 5; i++)
        {
            float heading = rng.Randf() * Tau;
            var dir = new Vector3(Cos(heading) * 0.5f, 1f, Sin(heading) * 0.5f).Normalized();
            Limb(bark, new Vector3(0f, -0.1f, 0f), dir, height * 0.8f, 0.025f);
        }

        // Leaves and berries cluster round a point 55 % up the bush.
        var center = new Vector3(0f, height * 0.55f, 0f);
        for (int i = 0; i < 26; i++)
        {
            // Positions fill an ellipsoid 0.75 wide and 0.5 tall round the centre.
            var p = center + RandomInSphere(rng) * new Vector3(0.75f, 0.5f, 0.75f);
            float size = rng.RandfRange(0.55f, 0.85f);
            var dir = RandomInSphere(rng).Normalized();
            // Uses Up for the cross product, or Right when the card faces nearly straight up or
            // down, so the cross product stays well defined.
            var tilt = dir.Cross(Abs(dir.Y) < 0.9f ? Vector3.Up : Vector3.Right).Normalized() * size * 0.5f;
            var across = dir.Cross(tilt).Normalized() * size * 0.5f;
            // Darker low down: 0.5 at the foot to 1.05 at the top.
            float shade = Lerp(0.5f, 1.05f, Clamp((p.Y + 0.1f) / (height + 0.1f), 0f, 1f)) * rng.RandfRange(0.9f, 1.05f);
            var fromTop = (p - center + Vector3.Up * 0.4f).Normalized();
            Card(leaves, p - tilt - across, p - tilt + across, p + tilt + across, p + tilt - across,
                fromTop, new Color(shade, shade, shade * 0.95f, 1f), uvAlong: false);
        }

        // Red over 1 and alpha 0. The berries go into the bark surface, so they use the bark
        // material.
        var berry = new Color(1.6f, 0.15f, 0.2f, 0f);
        for (int i = 0; i < 18; i++)
        {
            var dir = RandomInSphere(rng).Normalized();
            // Folding Y to its absolute value and scaling by 0.6 keeps berries on the upper half,
            // near the sides.
            dir.Y = Abs(dir.Y) * 0.6f;
            // Berries sit just inside the leaf ellipsoid's edge, at 0.85–1.05 of a slightly
            // smaller shell.
            var p = center + dir.Normalized() * new Vector3(0.68f, 0.45f, 0.68f) * rng.RandfRange(0.85f, 1.05f);
            Ball(bark, p, 0.035f, berry);
        }

        return Commit(bark, leaves, "bark_spruce", "birch_leaves");
    }

    // -- primitives -----------------------------------------------------------

    private static void Ball(SurfaceTool st, Vector3 at, float r, Color color)
    {
        // An octahedron: 24 indices give 8 triangles. Each vertex's normal is its own direction
        // from the centre, and all share one UV point.
        var pts = new[] { Vector3.Up, Vector3.Down, Vector3.Left, Vector3.Right, Vector3.Forward, Vector3.Back };
        int[] tris = [0, 2, 4, 0, 4, 3, 0, 3, 5, 0, 5, 2, 1, 4, 2, 1, 3, 4, 1, 5, 3, 1, 2, 5];
        foreach (int i in tris) Vertex(st, at + pts[i] * r, new(0.5f, 0.5f), pts[i], color);
    }

    /// A horizontal bough: two crossed strips of needle-branch card along a curve
    /// that leaves at `pitch` and droops by `sag`; `row` picks the texture row.
    private static void Bough(SurfaceTool st, Vector3 start, Vector3 dir,
        float length, float pitch, float sag, float shade, int row)
    {
        // A parabola. At u = 1 the bough is length × cos(pitch) out and length × (sin(pitch) −
        // sag) up, so the sag pulls the end down.
        Vector3 Along(float u) => start + dir * length * u * Cos(pitch)
            + Vector3.Up * (length * u * Sin(pitch) - sag * length * u * u);

        // Horizontal and perpendicular to the heading; it sets the width of the flat strip.
        var axis = dir.Cross(Vector3.Up).Normalized();
        // One shared normal, tilted up, for every vertex of both strips.
        var face = (dir + Vector3.Up * 0.7f).Normalized();
        var rib = new Color(shade, shade, shade * 0.92f, 1f);
        float spread = length * 0.95f;
        // Two strips, the first flat and 0.95 × length wide, the second mostly upright with a
        // half-width of 0.32 × spread. Each is split into three segments.
        foreach (var across in new[] { axis * spread * 0.5f, (Vector3.Up * 0.85f + axis * 0.3f).Normalized() * spread * 0.32f })
        for (int i = 0; i < 3; i++)
        {
            float t0 = i / 3f, t1 = (i + 1) / 3f;
            var a0 = Along(t0);
            var a1 = Along(t1);
            // Shade runs from 75 % at the root to full at the end. Multiplying the colour also
            // scales alpha, so the next line sets alpha back to 1.
            var c0 = rib * Lerp(0.75f, 1f, t0);
            var c1 = rib * Lerp(0.75f, 1f, t1);
            c0.A = c1.A = 1f;
            // Each row is a quarter of the texture height; rows 0–2 use V 0–0.75.
            float v0 = row * 0.25f, v1 = v0 + 0.25f;
            Vertex(st, a0 - across, new(t0, v0), face, c0);
            Vertex(st, a1 - across, new(t1, v0), face, c1);
            Vertex(st, a1 + across, new(t1, v1), face, c1);
            Vertex(st, a0 - across, new(t0, v0), face, c0);
            Vertex(st, a1 + across, new(t1, v1), face, c1);
            Vertex(st, a0 + across, new(t0, v1), face, c0);
        }
    }

    /// One card from four corners in order, with one normal and one colour;
    /// `uvAlong` turns the texture a quarter round.
    private static void Card(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal, Color color, bool uvAlong)
    {
        // With uvAlong false the corners get (0,1), (0,0), (1,0), (1,1); with it true the same
        // texture is turned a quarter.
        Vector2 bottom = uvAlong ? new Vector2(0f, 0f) : new Vector2(0f, 1f);
        Vector2 foot = uvAlong ? new Vector2(1f, 0f) : new Vector2(0f, 0f);
        Vector2 tip = uvAlong ? new Vector2(1f, 1f) : new Vector2(1f, 0f);
        Vector2 top = uvAlong ? new Vector2(0f, 1f) : new Vector2(1f, 1f);
        Vertex(st, a, bottom, normal, color);
        Vertex(st, b, foot, normal, color);
        Vertex(st, c, tip, normal, color);
        Vertex(st, a, bottom, normal, color);
        Vertex(st, c, tip, normal, color);
        Vertex(st, d, top, normal, color);
    }

    /// A tapering trunk of 13 rings and 10 sides: each ring wobbles a little, the
    /// lean grows with the square of the height, and a flared trunk widens below
    /// 0.9 m. The bark darkens towards the ground.
    private static void Trunk(SurfaceTool st, float height, float radius, RandomNumberGenerator rng,
        Vector3 lean, bool flare)
    {
        // Fourteen offsets, one per ring from 0 to 13, so neighbouring quads share exact ring
        // positions.
        var wobble = new Vector2[14];
        for (int i = 0; i < 14; i++) wobble[i] = new(rng.RandfRange(-0.04f, 0.04f), rng.RandfRange(-0.04f, 0.04f));

        Vector3 Ring(int i, int s, out Vector3 normal)
        {
            float t = i / 13f;
            // Rings run from 0.3 below ground up to `height`.
            float y = -0.3f + t * (height + 0.3f);
            // The radius tapers as (1−t)^0.85. The +0.03 leaves the top ring 0.03 wide instead of
            // a point.
            float r = radius * Pow(1f - t, 0.85f) + 0.03f;
            // The flare is strongest at ground level, ×1.9, and fades to nothing at 0.9 m. At y =
            // 0.45 it is 1 + 0.9 × 0.25 = 1.225.
            if (flare && y < 0.9f) r *= 1f + 0.9f * Pow(1f - Max(y, 0f) / 0.9f, 2f);
            float angle = s / 10f * Tau;
            // Tilting each normal up by 0.15 before normalising follows the taper.
            normal = new Vector3(Cos(angle), 0.15f, Sin(angle)).Normalized();
            // Lean grows with t², while the wobble is fixed per ring.
            return new Vector3(Cos(angle) * r + wobble[i].X + lean.X * t * t, y, Sin(angle) * r + wobble[i].Y + lean.Z * t * t);
        }

        // Thirteen bands between 14 rings. Side index 10 lands back at angle Tau, closing the seam
        // with its own U value.
        for (int ring = 0; ring < 13; ring++)
            for (int side = 0; side < 10; side++)
            {
                var p00 = Ring(ring, side, out var n00);
                var p01 = Ring(ring, side + 1, out var n01);
                var p10 = Ring(ring + 1, side, out var n10);
                var p11 = Ring(ring + 1, side + 1, out var n11);
                // U runs 0 to 2 round the trunk, so the bark texture repeats twice.
                float u0 = side / 10f * 2f, u1 = (side + 1) / 10f * 2f;
                // V follows the world height, repeating every 2.5 m, and is negated below.
                float v0 = p00.Y / 2.5f, v1 = p10.Y / 2.5f;
                // Vertex shade goes from 0.8 at the ground up to full at 4 m, with alpha 0.
                var shade0 = new Color(0.8f, 0.8f, 0.8f, 0f).Lerp(new Color(1f, 1f, 1f, 0f), Clamp(p00.Y / 4f, 0f, 1f));
                var shade1 = new Color(0.8f, 0.8f, 0.8f, 0f).Lerp(new Color(1f, 1f, 1f, 0f), Clamp(p10.Y / 4f, 0f, 1f));
                Vertex(st, p00, new(u0, -v0), n00, shade0);
                Vertex(st, p10, new(u0, -v1), n10, shade1);
                Vertex(st, p11, new(u1, -v1), n11, shade1);
                Vertex(st, p00, new(u0, -v0), n00, shade0);
                Vertex(st, p11, new(u1, -v1), n11, shade1);
                Vertex(st, p01, new(u1, -v0), n01, shade0);
            }
    }

    /// A six-sided limb stub, tapering to a third of its radius at the tip.
    private static void Limb(SurfaceTool bark, Vector3 root, Vector3 dir, float length, float radius)
    {
        // When `dir` is nearly vertical the cross product vanishes, so Right is used instead.
        var side = dir.Cross(Vector3.Up).Normalized();
        if (side.LengthSquared() < 0.01f) side = Vector3.Right;
        var inward = dir.Cross(side).Normalized();
        var no = new Color(1, 1, 1, 0f);
        for (int i = 0; i < 6; i++)
        {
            float a0 = i / 6f * Tau, a1 = (i + 1) / 6f * Tau;
            // s0 and s1 are two adjacent spokes of the hexagon around `dir`, used for both
            // positions and normals.
            var s0 = side * Cos(a0) + inward * Sin(a0);
            var s1 = side * Cos(a1) + inward * Sin(a1);
            var start0 = root + s0 * radius;
            var start1 = root + s1 * radius;
            var tip0 = root + dir * length + s0 * radius * 0.35f;
            var tip1 = root + dir * length + s1 * radius * 0.35f;
            // U spans 0.2 per face and V follows length / 2.5, negated like the trunk's.
            Vertex(bark, start0, new(0f, 0f), s0, no);
            Vertex(bark, tip0, new(0f, -length / 2.5f), s0, no);
            Vertex(bark, tip1, new(0.2f, -length / 2.5f), s1, no);
            Vertex(bark, start0, new(0f, 0f), s0, no);
            Vertex(bark, tip1, new(0.2f, -length / 2.5f), s1, no);
            Vertex(bark, start1, new(0.2f, 0f), s1, no);
        }
    }

    private static SurfaceTool Begin()
    {
        var st = new SurfaceTool();
        // Every surface here is a plain triangle list, three vertices per triangle, with no index
        // buffer.
        st.Begin(Mesh.PrimitiveType.Triangles);
        return st;
    }

    private static void Vertex(SurfaceTool st, Vector3 position, Vector2 uv, Vector3 normal, Color color)
    {
        // SurfaceTool attaches the normal, UV and colour set so far to the next AddVertex, so
        // AddVertex must come last.
        st.SetNormal(normal);
        st.SetUV(uv);
        st.SetColor(color);
        st.AddVertex(position);
    }

    /// <summary>
    /// Commits the bark tool first, making it surface 0, and the leaf tool second, making it
    /// surface 1. The material indices depend on that order.
    /// </summary>
    private static Mesh Commit(SurfaceTool bark, SurfaceTool leaves,
        string barkTexture, string leafTexture,
        Vector2? fadeIn = null, Vector2? fadeOut = null,
        string footTexture = null)
    {
        // Without a given fade-out, a mesh fades at ToPicture; without a fade-in, it uses zero.
        Vector2 fade_out = fadeOut ?? ToPicture;
        Vector2 fade_in = fadeIn ?? Vector2.Zero;
        var mesh = new ArrayMesh();
        bark.Commit(mesh);
        // Bark gets an alpha cut of 0.01 and the leaves 0.45. Only the bark material can get a
        // foot texture.
        mesh.SurfaceSetMaterial(0, Material(barkTexture, 0.01f, fade_in, fade_out, footTexture));
        leaves.Commit(mesh);
        mesh.SurfaceSetMaterial(1, Material(leafTexture, 0.45f, fade_in, fade_out));
        return mesh;
    }

    /// One material per texture, foot texture and fade pair, shared by every mesh that uses it.
    private static readonly Dictionary<(string, Vector2, Vector2), ShaderMaterial> Materials = [];

    /// <summary>
    /// Returns the cached material for this texture, foot texture and fade pair, or builds it the
    /// first time it is asked for.
    /// </summary>
    private static ShaderMaterial Material(string texture, float alphaCut,
        Vector2 fadeIn, Vector2 fadeOut, string foot = null)
    {
        // Texture and foot are joined with '|' in one string, so a material with a foot never
        // shares an entry with one without.
        var key = (foot == null ? texture : $"{texture}|{foot}", fadeIn, fadeOut);
        if (Materials.TryGetValue(key, out var m)) return m;
        m = new ShaderMaterial { Shader = Shader };
        m.SetShaderParameter("albedo_texture", GD.Load<Texture2D>($"res://assets/foliage/{texture}.png"));
        m.SetShaderParameter("alpha_cut", alphaCut);
        m.SetShaderParameter("fade_in", fadeIn);
        m.SetShaderParameter("fade_out", fadeOut);
        // The foot parameters are set only when a foot texture is given; otherwise the shader's
        // defaults apply.
        if (foot != null)
        {
            m.SetShaderParameter("has_foot", true);
            m.SetShaderParameter("foot_texture", GD.Load<Texture2D>($"res://assets/foliage/{foot}.png"));
        }
        // Stores and returns the new material in one step.
        return Materials[key] = m;
    }

    private static Vector3 RandomInSphere(RandomNumberGenerator rng)
    {
        Vector3 v;
        // Rejection sampling inside the unit sphere. Vectors of length 0.1 or less are also
        // rejected, so callers can normalise the result. The number of draws varies per call but
        // is still fixed by the seed.
        do { v = new Vector3(rng.RandfRange(-1f, 1f), rng.RandfRange(-1f, 1f), rng.RandfRange(-1f, 1f)); }
        while (v.LengthSquared() > 1f || v.LengthSquared() <= 0.01f);
        return v;
    }
}
