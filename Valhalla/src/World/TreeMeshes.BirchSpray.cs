using Godot;
using static Godot.Mathf;

namespace Valhalla.World;

public static partial class TreeMeshes
{
    /// One spray of the painted birch branch: a card cut from one of the squares in
    /// BirchSprays, its foot on the wood and its tip out along `dir`. `mix` holds the
    /// odds of a small spray and of the middle one, the rest being the big one, so
    /// (1, 0) gives only small sprays. `turned` is the card's sideways direction;
    /// null turns it at random about `dir`.
    private static void BirchSpray(Vector3 foot, Vector3 dir, (float, float) mix, Vector3? turned, ref BirchTree tree)
    {
        var rng = tree.Rng;
        // BirchSprays holds the big square first, the middle one second and two small
        // ones last; a small pick takes either of those at even odds.
        float roll = rng.Randf();
        int pick = roll < mix.Item1 ? 2 + rng.RandiRange(0, 1)
            : roll < mix.Item1 + mix.Item2 ? 1
            : 0;
        var (x, y, w) = BirchSprays[pick];
        // The picture is painted at BirchPixel metres a pixel, so the 96-pixel spray is
        // about 5.3 m long and a 32-pixel one 1.8 m, before a little jitter.
        float length = w * BirchPixel * rng.RandfRange(0.85f, 1.1f);

        var side = turned ?? dir.Cross(RandomInSphere(rng));
        // Only the part across the spray counts, so a card never leans along its own
        // length; a side that runs with it falls back to a fixed one.
        side -= dir * side.Dot(dir);
        if (side.LengthSquared() < 1e-6f) side = dir.Cross(Abs(dir.Y) < 0.9f ? Vector3.Up : Vector3.Right);
        side = side.Normalized() * length * 0.5f;
        var tip = foot + dir * length;

        // The square's corners in the picture. V runs down the image, so the foot takes
        // the bottom edge and the tip the top, as on the other leaf cards.
        float u0 = x / BirchPictureWidth, u1 = (x + w) / BirchPictureWidth;
        float v0 = y / BirchPictureHeight, v1 = (y + w) / BirchPictureHeight;

        // Darker low in the tree, lighter towards the crest.
        float shade = Lerp(0.62f, 1.05f, Clamp(foot.Y / tree.Height, 0f, 1f)) * rng.RandfRange(0.9f, 1.05f);
        // Normals point from the crown's heart through the card's middle, so the crown
        // shades as one rounded mass.
        var fromCrown = (foot + dir * length * 0.5f - tree.Crown).Normalized();
        // Vertex alpha is 0 at the foot and 1 at the tip, so the tip sways most.
        Color at0 = new(shade, shade, shade * 0.9f, 0f), at1 = new(shade, shade, shade * 0.9f, 1f);
        Vertex(tree.Leaves, foot - side, new(u0, v1), fromCrown, at0);
        Vertex(tree.Leaves, tip - side, new(u0, v0), fromCrown, at1);
        Vertex(tree.Leaves, tip + side, new(u1, v0), fromCrown, at1);
        Vertex(tree.Leaves, foot - side, new(u0, v1), fromCrown, at0);
        Vertex(tree.Leaves, tip + side, new(u1, v0), fromCrown, at1);
        Vertex(tree.Leaves, foot + side, new(u1, v1), fromCrown, at0);
    }
}
