using Godot;

namespace Valhalla.World;

public static partial class PropMeshes
{
    // --- trees ---------------------------------------------------------------

    /// <summary>A pine: a short bare trunk under three stacked cones of needles, each tier narrower and lighter than the one below.</summary>
    private static Mesh Pine()
    {
        var st = Begin();
        Cylinder(st, 0f, 1.6f, 0.18f, 0.1f, 6, Bark);
        // Each tier's base sits below the tip of the one beneath it, so the crown reads as one
        // stepped cone; the lowest base at 1.1 hides the trunk top.
        Cone(st, 1.1f, 3.8f, 1.3f, 7, PineNeedles);
        Cone(st, 2.4f, 4.9f, 1.0f, 7, PineNeedles.Lightened(0.05f));
        Cone(st, 3.6f, 5.9f, 0.65f, 7, PineNeedles.Lightened(0.1f));
        return End(st);
    }

    /// <summary>A birch: a slender pale trunk with two dark-barked limbs and a loose crown of three leaf masses.</summary>
    private static Mesh Birch()
    {
        var st = Begin();
        Cylinder(st, 0f, 4.2f, 0.13f, 0.05f, 6, BirchBark);
        // A dark band low on the trunk, as on old birches.
        Cylinder(st, 0f, 0.5f, 0.14f, 0.13f, 6, BirchBark.Darkened(0.55f));
        // Both limbs start on the trunk axis, so they join it.
        Branch(st, new Vector3(0, 2.2f, 0), new Vector3(0.7f, 3.1f, 0.25f), 0.05f, BirchBark.Darkened(0.2f));
        Branch(st, new Vector3(0, 2.6f, 0), new Vector3(-0.6f, 3.4f, -0.3f), 0.045f, BirchBark.Darkened(0.2f));
        // The masses overlap, top one lightest, so the crown is lit from above.
        Blob(st, new Vector3(0, 3.4f, 0), new Vector3(1.1f, 0.95f, 1.05f), BirchLeaves);
        Blob(st, new Vector3(0.55f, 2.9f, 0.2f), new Vector3(0.75f, 0.65f, 0.7f), BirchLeaves.Darkened(0.08f));
        Blob(st, new Vector3(-0.35f, 4.1f, -0.2f), new Vector3(0.7f, 0.6f, 0.7f), BirchLeaves.Lightened(0.08f));
        return End(st);
    }

    // --- rocks ---------------------------------------------------------------

    /// <summary>A basalt outcrop: a cluster of six-sided columns of uneven height, the tallest in the middle.</summary>
    private static Mesh Basalt()
    {
        var st = Begin();
        // (x, z, height, radius). The feet start at -0.2, so every column is sunk into the ground.
        (float X, float Z, float Height, float Radius)[] columns =
        {
            (0f, 0f, 1.5f, 0.32f),
            (0.55f, 0.12f, 1.05f, 0.3f),
            (-0.48f, 0.3f, 0.85f, 0.28f),
            (0.1f, -0.55f, 1.2f, 0.3f),
            (-0.35f, -0.4f, 0.6f, 0.26f),
            (0.35f, 0.6f, 0.45f, 0.25f),
        };
        for (var i = 0; i < columns.Length; i++)
        {
            var (x, z, height, radius) = columns[i];
            // Alternate columns are a shade lighter, so neighbours part visibly.
            Column(st, new Vector3(x, -0.2f, z), height + 0.2f, radius, i % 2 == 0 ? BasaltBlack : BasaltBlack.Lightened(0.06f));
        }
        return End(st);
    }

    /// <summary>An ore lump: a rock in <paramref name="rock"/> with raised streaks of <paramref name="vein"/> running up over it and a few nuggets of it.</summary>
    private static Mesh Ore(Color rock, Color vein)
    {
        var st = Begin();
        var center = new Vector3(0, 0.15f, 0);
        var size = new Vector3(0.85f, 0.5f, 0.75f);
        Blob(st, center, size, rock.Darkened(0.15f));
        Blob(st, new Vector3(0.3f, 0.3f, -0.1f), new Vector3(0.45f, 0.35f, 0.4f), rock);

        // A point on the main lump's upper half: u = 0 on its widest ring, 1 at its top. The
        // 1.06 lifts the point just off the faces so the streak shows.
        Vector3 Surface(float angle, float u) => center + new Vector3(
            Mathf.Cos(angle) * size.X * (1 - u), size.Y * u, Mathf.Sin(angle) * size.Z * (1 - u)) * 1.06f;
        for (var i = 0; i < 3; i++)
        {
            var a = i * 2.1f + 0.4f;
            // Each streak climbs from near the ring towards the top, turning as it goes.
            Branch(st, Surface(a, 0.1f), Surface(a + 0.5f, 0.55f), 0.05f, vein);
            Branch(st, Surface(a + 0.5f, 0.55f), Surface(a + 0.8f, 0.85f), 0.04f, vein.Lightened(0.1f));
            Blob(st, Surface(a + 0.25f, 0.3f), new Vector3(0.09f, 0.07f, 0.09f), vein.Lightened(0.15f));
        }
        return End(st);
    }

    /// <summary>A six-sided column standing on <paramref name="foot"/>, with a flat top.</summary>
    private static void Column(SurfaceTool st, Vector3 foot, float height, float radius, Color color)
    {
        var top = foot + new Vector3(0, height, 0);
        for (var i = 0; i < 6; i++)
        {
            var a = foot + Ring(i, 6, radius, 0);
            var b = foot + Ring(i + 1, 6, radius, 0);
            var c = top + Ring(i, 6, radius, 0);
            var d = top + Ring(i + 1, 6, radius, 0);
            Tri(st, color, a, b, c);
            Tri(st, color, b, d, c);
            // The cap winds like a cone side with its tip lowered to the rim, so it faces up.
            Tri(st, color.Lightened(0.08f), c, d, top);
        }
    }
}
