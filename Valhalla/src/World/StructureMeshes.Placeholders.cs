using System.Collections.Generic;
using Godot;

namespace Valhalla.World;

public static partial class StructureMeshes
{
    // ── settlement placeholders ───────────────────────────────────────────────

    /// <summary>
    /// A timber house, <paramref name="len"/> along X and <paramref name="width"/> along Z, with
    /// walls <paramref name="wall"/> high and a thatched gable roof rising <paramref name="roof"/>
    /// above them to a ridge along X. The door is a gap in the middle of the +Z wall; every wall
    /// collides, the roof does not.
    /// </summary>
    private static (Mesh Mesh, (Vector3 Center, Vector3 Size)[] Colliders) House(float len, float width, float wall, float roof)
    {
        var st = Begin();
        var colliders = new List<(Vector3, Vector3)>();
        const float thick = 0.2f;
        // The door is at most 1.2 m wide and leaves a lintel of at least 0.1 m.
        float door = Mathf.Min(1.2f, len * 0.3f), doorTop = Mathf.Min(1.9f, wall - 0.1f);

        // The back wall and the two end walls run the full length and width; the end walls
        // overlap the corners, which the posts hide.
        Solid(st, colliders, new Vector3(0, wall / 2, -width / 2 + thick / 2), new Vector3(len, wall, thick), Timber);
        Solid(st, colliders, new Vector3(-len / 2 + thick / 2, wall / 2, 0), new Vector3(thick, wall, width), Timber);
        Solid(st, colliders, new Vector3(len / 2 - thick / 2, wall / 2, 0), new Vector3(thick, wall, width), Timber);
        // The front wall is two pieces either side of the door, with a lintel over it.
        float piece = (len - door) / 2;
        Solid(st, colliders, new Vector3(-len / 2 + piece / 2, wall / 2, width / 2 - thick / 2), new Vector3(piece, wall, thick), Timber);
        Solid(st, colliders, new Vector3(len / 2 - piece / 2, wall / 2, width / 2 - thick / 2), new Vector3(piece, wall, thick), Timber);
        Box(st, new Vector3(0, (doorTop + wall) / 2, width / 2 - thick / 2), new Vector3(door, wall - doorTop, thick), Timber);

        // Dark corner posts, a little proud of the walls.
        foreach (var sx in new[] { -1f, 1f })
            foreach (var sz in new[] { -1f, 1f })
                Box(st, new Vector3(sx * (len / 2 - 0.1f), (wall + 0.1f) / 2, sz * (width / 2 - 0.1f)), new Vector3(0.3f, wall + 0.1f, 0.3f), DarkTimber);

        Roof(st, new Vector3(0, wall, 0), len, width, roof, 0.4f);
        return (End(st), colliders.ToArray());
    }

    /// <summary>A single weathered standing stone, mossy, on a few low footing stones; it collides as one box.</summary>
    private static (Mesh Mesh, (Vector3 Center, Vector3 Size)[] Colliders) StandingStone()
    {
        var st = Begin();
        // The slab's foot is sunk 0.2 m, so it stands 2.4 m out of the ground.
        var body = new Vector3(0, 1.1f, 0);
        var size = new Vector3(0.9f, 2.6f, 0.45f);
        Box(st, body, size, MossStone);
        // A narrower, slightly turned cap rounds off the top.
        Box(st, new Vector3(0.05f, 2.45f, 0), new Vector3(0.7f, 0.3f, 0.38f), MossStone.Lightened(0.06f), 0.12f);
        // Footing stones half buried round the base.
        Box(st, new Vector3(0.55f, 0.05f, 0.2f), new Vector3(0.45f, 0.3f, 0.4f), Stone, 0.5f);
        Box(st, new Vector3(-0.5f, 0.03f, -0.25f), new Vector3(0.4f, 0.25f, 0.35f), Stone.Darkened(0.1f), 1.1f);
        return (End(st), new[] { (body, size) });
    }

    /// <summary>
    /// The entrance of a barrow: a dark passage mouth facing +Z between two upright stones under a
    /// lintel, set into a stepped mossy mound behind it. The stones and the mound collide, so the
    /// passage cannot be entered.
    /// </summary>
    private static (Mesh Mesh, (Vector3 Center, Vector3 Size)[] Colliders) BarrowEntrance()
    {
        var st = Begin();
        var colliders = new List<(Vector3, Vector3)>();
        // The mound: three steps, each smaller and a shade lighter; its front stops 0.4 m behind
        // the entrance so the passage mouth stands out of it.
        Solid(st, colliders, new Vector3(0, 0.6f, -2.4f), new Vector3(5f, 1.4f, 4f), MossStone.Darkened(0.1f));
        Solid(st, colliders, new Vector3(0, 1.5f, -2.6f), new Vector3(3.6f, 0.8f, 3f), MossStone);
        Solid(st, colliders, new Vector3(0, 2.05f, -2.7f), new Vector3(2.2f, 0.5f, 2f), MossStone.Lightened(0.05f));
        // The passage: a near-black block between the uprights, its face at z = 0.
        Solid(st, colliders, new Vector3(0, 0.85f, -0.3f), new Vector3(1.2f, 1.7f, 0.6f), DarkTimber.Darkened(0.7f));
        // The uprights flank the passage exactly; the lintel spans both.
        Solid(st, colliders, new Vector3(-0.85f, 0.9f, 0.1f), new Vector3(0.5f, 2f, 0.6f), Stone);
        Solid(st, colliders, new Vector3(0.85f, 0.9f, 0.1f), new Vector3(0.5f, 2f, 0.6f), Stone);
        Solid(st, colliders, new Vector3(0, 2.05f, 0.1f), new Vector3(2.3f, 0.45f, 0.75f), Stone.Darkened(0.05f));
        return (End(st), colliders.ToArray());
    }

    /// <summary>A box that collides: drawn, and its bounds added to the colliders.</summary>
    private static void Solid(SurfaceTool st, List<(Vector3, Vector3)> colliders, Vector3 center, Vector3 size, Color color)
    {
        Box(st, center, size, color);
        colliders.Add((center, size));
    }

    // ── crafting stations ─────────────────────────────────────────────────────

    /// <summary>
    /// The procedural stand-in of a crafting station: its mesh when <paramref name="placeholder"/>
    /// is set (null otherwise), its collision boxes, and whether it holds a hearth the world
    /// lights with a fire (the oven). Unknown items get a plain crate.
    /// </summary>
    public static (Mesh Mesh, (Vector3 Center, Vector3 Size)[] Colliders, bool Hearth) Station(string item, bool placeholder)
    {
        var st = Begin();
        var colliders = new List<(Vector3, Vector3)>();
        bool hearth = false;
        switch (item)
        {
            case "workbench":
            {
                // A 2 × 1 m top at 0.91 m on four legs, a shelf below and a whetstone on top.
                Box(st, new Vector3(0, 0.85f, 0), new Vector3(2f, 0.12f, 1f), Timber.Lightened(0.05f));
                foreach (var sx in new[] { -1f, 1f })
                    foreach (var sz in new[] { -1f, 1f })
                        Box(st, new Vector3(sx * 0.85f, 0.4f, sz * 0.38f), new Vector3(0.12f, 0.8f, 0.12f), DarkTimber);
                Box(st, new Vector3(0, 0.25f, 0), new Vector3(1.8f, 0.06f, 0.8f), DarkTimber);
                Box(st, new Vector3(0.6f, 0.97f, 0.2f), new Vector3(0.3f, 0.12f, 0.2f), Stone, 0.3f);
                colliders.Add((new Vector3(0, 0.455f, 0), new Vector3(2f, 0.91f, 1f)));
                break;
            }
            case "garden_plot":
            {
                // A 2 × 2 m bed: a low plank frame round dark soil. It is low enough to step onto.
                var soil = Linear(0.30f, 0.22f, 0.15f);
                Box(st, new Vector3(0, 0.07f, 0), new Vector3(1.8f, 0.14f, 1.8f), soil);
                foreach (var s in new[] { -1f, 1f })
                {
                    Box(st, new Vector3(0, 0.1f, s * 0.95f), new Vector3(2f, 0.2f, 0.1f), Timber);
                    Box(st, new Vector3(s * 0.95f, 0.1f, 0), new Vector3(0.1f, 0.2f, 1.8f), Timber);
                }
                colliders.Add((new Vector3(0, 0.1f, 0), new Vector3(2f, 0.2f, 2f)));
                break;
            }
            case "water_mill":
            {
                // The wheel (MillWheel) turns about X at the origin, 1.15 m up, reaching 1.3 m
                // round and 0.45 m to either side, so the mill house stands clear of it on +X.
                Solid(st, colliders, new Vector3(1.8f, 0.1f, 0), new Vector3(2.6f, 0.4f, 2.6f), Stone);
                Solid(st, colliders, new Vector3(1.8f, 1.4f, 0), new Vector3(2.4f, 2.2f, 2.4f), Timber);
                Roof(st, new Vector3(1.8f, 2.5f, 0), 2.4f, 2.4f, 1.2f, 0.25f);
                // The axle's bearing in the house wall and a post carrying its outer end.
                Box(st, new Vector3(0.52f, 1.15f, 0), new Vector3(0.2f, 0.3f, 0.3f), DarkTimber);
                Box(st, new Vector3(-0.6f, 0.6f, 0), new Vector3(0.2f, 1.3f, 0.25f), DarkTimber);
                break;
            }
            case "barrel":
            {
                // Two boxes turned an eighth apart make an eight-sided barrel, hooped twice.
                foreach (var turn in new[] { 0f, Mathf.Pi / 4 })
                {
                    Box(st, new Vector3(0, 0.6f, 0), new Vector3(0.8f, 1.2f, 0.8f), Timber, turn);
                    foreach (var y in new[] { 0.25f, 0.95f })
                        Box(st, new Vector3(0, y, 0), new Vector3(0.84f, 0.07f, 0.84f), DarkTimber, turn);
                }
                colliders.Add((new Vector3(0, 0.6f, 0), new Vector3(0.85f, 1.2f, 0.85f)));
                break;
            }
            case "oven":
            {
                // A stone oven with its mouth on -Z. TerrainWorld lights the fire at
                // (0, 0.85, -1.07) with its flame sunk onto the plinth at 0.57, and puts the smoke at
                // the chimney top (0.22, 2.44, 0.5); the shape below matches those points.
                hearth = true;
                Solid(st, colliders, new Vector3(0, 0.28f, 0), new Vector3(2f, 0.56f, 2.3f), Stone);
                Solid(st, colliders, new Vector3(0, 1.1f, 0.1f), new Vector3(1.8f, 1.1f, 2f), Stone.Lightened(0.05f));
                Solid(st, colliders, new Vector3(0, 1.8f, 0.15f), new Vector3(1.3f, 0.4f, 1.6f), Stone.Lightened(0.08f));
                // The mouth: sooty back, two jambs and a lintel.
                Box(st, new Vector3(0, 0.88f, -0.93f), new Vector3(0.7f, 0.64f, 0.1f), Linear(0.08f, 0.07f, 0.06f));
                Box(st, new Vector3(-0.5f, 0.9f, -1f), new Vector3(0.3f, 0.7f, 0.25f), Stone.Darkened(0.1f));
                Box(st, new Vector3(0.5f, 0.9f, -1f), new Vector3(0.3f, 0.7f, 0.25f), Stone.Darkened(0.1f));
                Box(st, new Vector3(0, 1.35f, -1f), new Vector3(1.3f, 0.25f, 0.3f), Stone.Darkened(0.1f));
                Box(st, new Vector3(0.22f, 2.05f, 0.5f), new Vector3(0.35f, 0.8f, 0.35f), Stone.Darkened(0.05f));
                break;
            }
            default:
                // A plain banded crate.
                Solid(st, colliders, new Vector3(0, 0.5f, 0), new Vector3(1f, 1f, 1f), Timber);
                Box(st, new Vector3(0, 0.5f, 0), new Vector3(1.04f, 0.08f, 1.04f), DarkTimber);
                break;
        }
        return (placeholder ? End(st) : null, colliders.ToArray(), hearth);
    }

    /// <summary>
    /// A thatched gable roof on walls whose top centre is <paramref name="center"/>: two slopes
    /// meeting at a ridge <paramref name="rise"/> above, running along X, carried on past the
    /// walls by <paramref name="overhang"/>, with timber gable ends and a ridge beam.
    /// </summary>
    private static void Roof(SurfaceTool st, Vector3 center, float len, float width, float rise, float overhang)
    {
        float x = len / 2 + overhang, z = width / 2 + overhang;
        // The slopes continue past the wall line, so the eaves drop below the wall top by the
        // same slope and no gap opens over the long walls.
        float eave = -rise * overhang / (width / 2);
        var ridge0 = center + new Vector3(-x, rise, 0);
        var ridge1 = center + new Vector3(x, rise, 0);
        var down = new Vector3(0, -0.15f, 0);
        foreach (var s in new[] { 1f, -1f })
        {
            var e0 = center + new Vector3(-x, eave, s * z);
            var e1 = center + new Vector3(x, eave, s * z);
            // The corner order flips with the side, so both slopes face outward and up; the
            // underside is the same slab dropped 0.15 m, wound the other way.
            if (s > 0)
            {
                Quad(st, e0, e1, ridge1, ridge0, Thatch);
                Quad(st, e0 + down, ridge0 + down, ridge1 + down, e1 + down, Thatch.Darkened(0.35f));
            }
            else
            {
                Quad(st, e1, e0, ridge0, ridge1, Thatch);
                Quad(st, e1 + down, ridge1 + down, ridge0 + down, e0 + down, Thatch.Darkened(0.35f));
            }
        }
        // Gable ends, on the wall line, wound to face out with a darker face inside.
        float hx = len / 2, hz = width / 2;
        var top0 = center + new Vector3(-hx, rise, 0);
        var top1 = center + new Vector3(hx, rise, 0);
        Tri(st, Timber, center + new Vector3(hx, 0, hz), center + new Vector3(hx, 0, -hz), top1);
        Tri(st, Timber.Darkened(0.3f), center + new Vector3(hx, 0, -hz), center + new Vector3(hx, 0, hz), top1);
        Tri(st, Timber, center + new Vector3(-hx, 0, -hz), center + new Vector3(-hx, 0, hz), top0);
        Tri(st, Timber.Darkened(0.3f), center + new Vector3(-hx, 0, hz), center + new Vector3(-hx, 0, -hz), top0);
        Box(st, center + new Vector3(0, rise, 0), new Vector3(len + overhang * 2, 0.2f, 0.2f), DarkTimber);
    }
}
