/*
 * Builds the meshes and local-space collision boxes for world structures, crafting stations and
 * building pieces. Each public builder first makes a procedural placeholder, then tries an
 * imported .glb model through PropModels.Load. The colliders come from the placeholder whether or
 * not a model loads, and the placeholder mesh is used when none does. Placeholders are assembled
 * with one SurfaceTool: Begin, then Box, Quad and Tri calls, then End. Station and piece models
 * are cached in static dictionaries keyed by item, and RampOf supplies a separate sloped box for
 * roof, stair and rafter pieces.
 */
using System.Collections.Generic;
using Godot;
using Valhalla.Core.Data;
using Valhalla.Core.World;

namespace Valhalla.World;

/// <summary>
/// Build-or-buy structure mesh factory. Tries <c>res://assets/buildings/{kind}.glb</c> first;
/// falls back to a local procedural build so the shell never depends on asset readiness.
/// Every path returns the mesh + local-space collision AABBs.
/// </summary>
public static partial class StructureMeshes
{
    public static (Mesh Mesh, (Vector3 Center, Vector3 Size)[] Colliders) Build(StructureKind kind)
    {
        // The placeholder is built on every call, even when a model will replace its mesh, because
        // its colliders are always the ones returned.
        var placeholder = BuildPlaceholder(kind);
        string name;
        switch (kind)
        {
            case StructureKind.Hut: name = "hut"; break;
            case StructureKind.Longhouse: name = "longhouse"; break;
            case StructureKind.FirePit: name = "fire_pit"; break;
            case StructureKind.StandingStone: name = "standing_stone"; break;
            // Any kind not listed above, including values added to StructureKind later, maps to
            // the barrow entrance file and, below, to the barrow placeholder.
            default: name = "barrow_entrance"; break;
        }
        // Building models get a 180-degree turn on load; the fire pit and standing stone load as authored.
        var yaw = kind is StructureKind.FirePit or StructureKind.StandingStone
            ? Transform3D.Identity
            : new Transform3D(new Basis(Vector3.Up, Mathf.Pi), Vector3.Zero);
        // The ?? fallback runs when Load yields null, so a missing or unloadable file still
        // produces a usable structure with the same colliders.
        var mesh = PropModels.Load($"res://assets/buildings/{name}.glb", false, yaw, false)
            ?? placeholder.Mesh;
        return (mesh, placeholder.Colliders);
    }

    private static (Mesh Mesh, (Vector3 Center, Vector3 Size)[] Colliders) BuildPlaceholder(StructureKind kind) => kind switch
    {
        StructureKind.Hut => House(4f, 3.2f, 2f, 2.2f),
        StructureKind.Longhouse => House(11f, 5f, 2.4f, 3.2f),
        StructureKind.FirePit => FirePit(),
        StructureKind.StandingStone => StandingStone(),
        _ => BarrowEntrance(),
    };

    // ── building pieces ───────────────────────────────

    /// <summary>
    /// The model of a crafting station from <c>res://assets/stations/{item}.glb</c>, with the
    /// placeholder's colliders; the placeholder itself when no model exists.
    /// </summary>
    public static (Mesh Mesh, (Vector3 Center, Vector3 Size)[] Colliders, bool Hearth) Station(string item)
    {
        // A cached entry skips the file-existence check. The model path is only tried when the
        // item is cached or its .glb exists, so items with no file go straight to the fallback
        // without a load attempt.
        if (StationModels.TryGetValue(item, out var mesh) || ResourceLoader.Exists($"res://assets/stations/{item}.glb"))
        {
            // ??= loads only when nothing usable came from the cache. The result, null included,
            // is then stored under the item.
            mesh ??= PropModels.Load($"res://assets/stations/{item}.glb", false, Transform3D.Identity, true);
            StationModels[item] = mesh;
            if (mesh is not null)
            {
                // Colliders and the Hearth flag come from the two-argument overload even when
                // the model supplies the mesh.
                var fallback = Station(item, true);
                return (mesh, fallback.Colliders, fallback.Hearth);
            }
        }
        return Station(item, true);      // fallback building
    }

    /// <summary>The (mesh, colliders) of a building piece, from its data definition — the converted model.</summary>
    public static (Mesh Mesh, (Vector3 Center, Vector3 Size)[] Colliders) Piece(BuildingPieceDef def, int variant = 0)
    {
        // Station pieces bypass the piece cache and variants entirely, so the variant argument is
        // ignored for them.
        if (def.Shape == "station")
        {
            var st = Station(def.Item);                     // a crafting station — its own model and scale
            return (st.Mesh, st.Colliders);
        }
        // Built on every call, like in Build, because the returned colliders always come from the
        // procedural shape even when a model supplies the mesh.
        var placeholder = PiecePlaceholder(def);
        // The cache is keyed by def.Item alone. Two definitions sharing an Item share one mesh
        // array, including the first one's placeholder when no model exists.
        if (!PieceModels.TryGetValue(def.Item, out var meshes))
        {
            // A piece's model ships as <item>.glb, with optional alternates <item>_1.glb,
            // <item>_2.glb, … picked by variant.
            var list = new List<Mesh>();
            var primary = PropModels.Load($"res://assets/pieces/{def.Item}.glb", false, Transform3D.Identity, true);
            if (primary is not null)
                list.Add(primary);
            // Alternates are probed only after the primary loaded (list.Count > 0). Probing stops
            // at the first missing index, so a gap such as _1 and _3 without _2 loses _3. A file
            // that exists but fails to load is skipped while probing continues.
            for (int v = 1; list.Count > 0 && ResourceLoader.Exists($"res://assets/pieces/{def.Item}_{v}.glb"); v++)
            {
                var alt = PropModels.Load($"res://assets/pieces/{def.Item}_{v}.glb", false, Transform3D.Identity, true);
                if (alt is not null)
                    list.Add(alt);
            }
            // Fall back to the placeholder when no model exists.
            meshes = list.Count > 0 ? list.ToArray() : new[] { placeholder.Mesh };
            // For example, with meshes.Length 3, variant -1 gives (-1 % 3 + 3) % 3 = 2 and variant
            // 7 gives (1 + 3) % 3 = 1.
            PieceModels[def.Item] = meshes;
        }
        // Wrap the variant into range, negatives included.
        return (meshes[((variant % meshes.Length) + meshes.Length) % meshes.Length], placeholder.Colliders);
    }

    /// <summary>The sloped box of a roof, stair or rafter piece, in the piece's local frame; null for other shapes.</summary>
    public static Transform3D? RampOf(BuildingPieceDef def, out Vector3 size)
    {
        size = Vector3.Zero;
        switch (def.Shape)
        {
            case "roof":
            {
                // A roof uses a fixed 2 m horizontal run, while the box depth is the piece depth
                // stretched by 1/cos of the slope. With rise 2 and depth 2 the angle is 45° and
                // the depth becomes about 2.83.
                float run = 2f, rise = def.Rise, len = def.Size[0], wid = def.Size[2];
                var sloped = Mathf.Atan2(rise, run);
                size = new Vector3(len, 0.2f, wid / Mathf.Cos(sloped));
                var rampBasis = new Basis(Vector3.Right, -sloped);
                // The box is 0.2 thick. Shifting its centre 0.1 down along the tilted up axis puts
                // its top face on the line through the slope's mid-height at rise/2.
                return new Transform3D(rampBasis, new Vector3(0, rise / 2f, 0) - rampBasis.Y * 0.1f);
            }
            case "stairs":
            {
                // Stairs slope over their own depth (Size[2]) and height (Size[1]), unlike the
                // roof's fixed run.
                float run = def.Size[2], rise = def.Size[1], wid = def.Size[0], span = def.Size[2];
                var sloped = Mathf.Atan2(rise, run);
                size = new Vector3(wid, 0.2f, span / Mathf.Cos(sloped));
                var rampBasis = new Basis(Vector3.Right, -sloped);
                return new Transform3D(rampBasis, new Vector3(0, rise / 2f, 0) - rampBasis.Y * 0.1f);
            }
            case "rafter":
            {
                var tilt = Mathf.Atan2(def.Rise, 2f);
                // The length is the hypotenuse of the 2 m run and the rise plus 0.12 of overhang.
                // For rise 1.5: sqrt(4 + 2.25) = 2.5, then 2.62.
                var len = Mathf.Sqrt(4f + def.Rise * def.Rise) + 0.12f;
                size = new Vector3(len, def.Size[1], def.Size[2]);
                // The tilt is about the Z axis, so the rafter's length runs along local X, whereas
                // roof and stairs tilt about X and slope along Z.
                var basis = new Basis(Vector3.Back, tilt);
                return new Transform3D(basis, new Vector3(0, def.Rise / 2f, 0) + basis.Y * (0.15f - def.Size[1] / 2f));
            }
            default:
                return null;
        }
    }

    /// <summary>Procedural stand-in meshes and collision boxes for building pieces that have no model.</summary>
    private static (Mesh Mesh, (Vector3 Center, Vector3 Size)[] Colliders) PiecePlaceholder(BuildingPieceDef def)
    {
        var st = Begin();
        // Data colours are parsed as HTML hex and converted from sRGB to linear, matching the
        // Linear helper used for the built-in palette.
        var col = Color.FromHtml(def.Color).SrgbToLinear();
        var size = new Vector3(def.Size[0], def.Size[1], def.Size[2]);
        var colliders = new List<(Vector3, Vector3)>();
        switch (def.Shape)
        {
            case "floor":
                // The floor slab is lifted to size.Y/2 - 0.05, so its top sits 0.05 below size.Y
                // and its bottom 0.05 below the origin.
                Box(st, new Vector3(0, size.Y / 2 - 0.05f, 0), size, col);
                colliders.Add((new Vector3(0, size.Y / 2 - 0.05f, 0), size));
                break;
            case "wall":
                // The bands below sit at 1/4, 1/2 and 3/4 of the height and are 0.02 wider and
                // deeper than the wall, so they stand out of its faces.
                Box(st, new Vector3(0, size.Y / 2, 0), size, col);
                // Horizontal lath bands.
                for (int i = 1; i < 4; i++)
                    Box(st, new Vector3(0, size.Y * i / 4, 0), new Vector3(size.X + 0.02f, 0.05f, size.Z + 0.02f), col.Darkened(0.25f));
                colliders.Add((new Vector3(0, size.Y / 2, 0), size));
                break;
            case "panel":                                       // a thin wall-panel layer for depth
            {
                var c = new Vector3(0, size.Y / 2, 0.22f);
                Box(st, c, size, col);
                colliders.Add((c, size));
                break;
            }
            case "door":
            {
                var post = 0.45f;                               // a post at each end, a lintel, and the door
                Box(st, new Vector3(-size.X / 2 + post / 2, size.Y / 2, 0), new Vector3(post, size.Y, size.Z), col);
                Box(st, new Vector3(size.X / 2 - post / 2, size.Y / 2, 0), new Vector3(post, size.Y, size.Z), col);
                Box(st, new Vector3(0, size.Y - 0.25f, 0), new Vector3(size.X, 0.5f, size.Z), col);
                Box(st, new Vector3(-size.X / 2 + post + 0.05f, 0.95f, -0.5f), new Vector3(0.08f, 1.9f, 0.9f), col.Darkened(0.2f));  // swung open
                // Only the two posts collide. The lintel and the open door leaf are drawn but get
                // no box, so the gap between the posts stays passable.
                colliders.Add((new Vector3(-size.X / 2 + post / 2, size.Y / 2, 0), new Vector3(post, size.Y, size.Z)));
                colliders.Add((new Vector3(size.X / 2 - post / 2, size.Y / 2, 0), new Vector3(post, size.Y, size.Z)));
                break;
            }
            case "prop":                                        // chests, anvils …
                Box(st, new Vector3(0, size.Y / 2, 0), size, col);
                colliders.Add((new Vector3(0, size.Y / 2, 0), size));
                break;
            case "pole":
                Box(st, new Vector3(0, size.Y / 2, 0), size, col);
                colliders.Add((new Vector3(0, size.Y / 2, 0), size));
                break;
            case "beam":                                        // hangs with its top at 2 m
            {
                var center = new Vector3(0, 2f - size.Y / 2f, 0);
                Box(st, center, size, col);
                colliders.Add((center, size));
                break;
            }
            // This case adds no colliders. It draws only the top face and an underside copy
            // dropped by size.Y, with no side faces.
            case "roof":                                        // a sloped strip from the back wall toward the ridge
            {
                float rise = def.Rise;
                var a = new Vector3(-size.X / 2, 0, -size.Z / 2);
                var b = new Vector3(size.X / 2, 0, -size.Z / 2);
                var c = new Vector3(size.X / 2, rise, size.Z / 2);
                var d = new Vector3(-size.X / 2, rise, size.Z / 2);
                Quad(st, a, d, c, b, col);                       // outer face
                // The underside lists its corners in the reverse order of the outer face, so the
                // two faces point in opposite directions.
                Quad(st, a + Vector3.Down * size.Y, b + Vector3.Down * size.Y, c + Vector3.Down * size.Y,
                    d + Vector3.Down * size.Y, col.Darkened(0.3f));
                break;
            }
            case "gable":                                       // fills the triangle under a strip
            {
                var a = new Vector3(-size.X / 2, 0, 0);
                var b = new Vector3(size.X / 2, 0, 0);
                var c = new Vector3(size.X / 2, def.Rise, 0);
                // With b and c equal, Quad gives one degenerate triangle (a, c, c) and one real
                // triangle (a, c, b).
                Quad(st, a, c, c, b, col);
                for (int i = 0; i < 4; i++)                     // four stepped boxes under the slope
                {
                    float across = (i + 0.5f) / 4;
                    float height = def.Rise * (i + 1) / 4;
                    // For width 4 and rise 2 this gives four 1 m-wide boxes centred at x = -1.5,
                    // -0.5, 0.5 and 1.5, with heights 0.5, 1, 1.5 and 2, approximating the slope
                    // as steps.
                    colliders.Add((new Vector3(-size.X / 2 + size.X * across, height / 2, 0), new Vector3(size.X / 4, height, size.Z)));
                }
                break;
            }
            case "ridge":
                Box(st, new Vector3(0, size.Y / 2, 0), size, col);
                colliders.Add((new Vector3(0, size.Y / 2, 0), size));
                break;
            case "window":
            {
                float glass = 0.9f, sill = 1f;
                Box(st, new Vector3(0, sill / 2, 0), new Vector3(size.X, sill, size.Z), col);
                Box(st, new Vector3(0, 2.1f, 0), new Vector3(size.X, 0.6f, size.Z), col);
                // The two side posts share whatever width the 0.9 m glass opening leaves. Width 2
                // gives posts of 0.55 that fill the height from 1 to 1.8 between the sill and the
                // lintel.
                float post = (size.X - glass) / 2;
                Box(st, new Vector3(-size.X / 2 + post / 2, sill + 0.4f, 0), new Vector3(post, 0.8f, size.Z), col);
                Box(st, new Vector3(size.X / 2 - post / 2, sill + 0.4f, 0), new Vector3(post, 0.8f, size.Z), col);
                colliders.Add((new Vector3(0, sill / 2, 0), new Vector3(size.X, sill, size.Z)));
                colliders.Add((new Vector3(0, 2.1f, 0), new Vector3(size.X, 0.6f, size.Z)));
                colliders.Add((new Vector3(-size.X / 2 + post / 2, sill + 0.4f, 0), new Vector3(post, 0.8f, size.Z)));
                colliders.Add((new Vector3(size.X / 2 - post / 2, sill + 0.4f, 0), new Vector3(post, 0.8f, size.Z)));
                break;
            }
            case "stairs":
                const int treads = 8;
                for (int i = 0; i < treads; i++)
                {
                    // Tread i has its top at size.Y*(i+1)/8 and steps forward from the back edge.
                    // With height 2 the first tread top is 0.25 and the last is 2.
                    float rise = size.Y * (i + 1) / treads;
                    var c = new Vector3(0, rise - 0.1f, -size.Z / 2 + size.Z * (i + 0.5f) / treads);
                    Box(st, c, new Vector3(size.X, 0.2f, size.Z / treads), col);
                }
                break;
        }
        // Shapes not matched above reach here with no geometry added and an empty collider array.
        return (End(st), colliders.ToArray());
    }

    private static (Mesh Mesh, (Vector3 Center, Vector3 Size)[] Colliders) FirePit()
    {
        var st = Begin();
        const int stones = 8;                               // eight stones in a ring
        for (int i = 0; i < stones; i++)
        {
            // The stones are spread 45° apart on a 0.9 m radius, and each is turned by its own
            // angle so it follows the ring.
            var a = i / (float)stones * Mathf.Pi * 2;
            Box(st, new Vector3(Mathf.Cos(a) * 0.9f, 0.12f, Mathf.Sin(a) * 0.9f),
                new Vector3(0.45f, 0.3f, 0.35f), Stone, a);
        }
        // Two logs are rotated 0.4 and 2 radians about the vertical and set at slightly different
        // heights, so they cross without sharing a plane.
        Box(st, new Vector3(0, 0.15f, 0), new Vector3(0.9f, 0.12f, 0.15f), DarkTimber, 0.4f);
        Box(st, new Vector3(0, 0.18f, 0), new Vector3(0.9f, 0.12f, 0.15f), DarkTimber, 2f);
        // The fire pit has no collision boxes.
        return (End(st), System.Array.Empty<(Vector3, Vector3)>());
    }

    // ── mesh toolkit ─────────────────────────────────────────────────────────

    private static SurfaceTool Begin()
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        st.SetSmoothGroup(uint.MaxValue);                   // flat-shaded faceted look
        return st;
    }

    private static Mesh End(SurfaceTool st)
    {
        // Only positions and colours are added, so normals must be generated here before
        // committing. The argument false keeps their direction unflipped.
        st.GenerateNormals(false);
        return st.Commit();
    }

    private static readonly Color Timber = Linear(0.40f, 0.29f, 0.19f);
    private static readonly Color DarkTimber = Linear(0.28f, 0.20f, 0.14f);
    private static readonly Color Thatch = Linear(0.55f, 0.47f, 0.28f);
    private static readonly Color Stone = Linear(0.50f, 0.49f, 0.46f);
    private static readonly Color MossStone = Linear(0.40f, 0.44f, 0.36f);

    // Loaded models, cached per item.
    private static readonly Dictionary<string, Mesh> StationModels = new();
    /// <summary>
    /// Each item maps to its primary model followed by its alternates, or to a one-element array
    /// holding the placeholder.
    /// </summary>
    private static readonly Dictionary<string, Mesh[]> PieceModels = new();

    /// <summary>Converts an sRGB colour to linear space.</summary>
    private static Color Linear(float r, float g, float b) => new Color(r, g, b).SrgbToLinear();

    private static void Box(SurfaceTool st, Vector3 center, Vector3 size, Color color, float rotationY = 0)
    {
        // rotationY turns the box about the vertical axis through its own centre, not the mesh
        // origin.
        var basis = new Basis(Vector3.Up, rotationY);
        var h = size / 2;
        // P maps a corner of the unit cube, given as ±1 per axis, to the scaled, rotated and
        // translated box.
        Vector3 P(float x, float y, float z) => center + (basis * new Vector3(x * h.X, y * h.Y, z * h.Z));
        // Five faces are emitted: top, the two X sides and the two Z sides. There is no bottom
        // face. The top is lightened and the Z faces are darkened by 0.06 for simple shading.
        Quad(st, P(-1, 1, -1), P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), color.Lightened(0.06f));
        Quad(st, P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), P(-1, -1, -1), color);
        Quad(st, P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), P(1, -1, 1), color);
        Quad(st, P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1), P(1, -1, -1), color.Darkened(0.06f));
        Quad(st, P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), P(-1, -1, 1), color.Darkened(0.06f));
    }

    private static void Tri(SurfaceTool st, Color color, Vector3 a, Vector3 b, Vector3 c)
    {
        st.SetColor(color);
        // Vertices go in as a, c, b, the reverse of the argument order, so every caller lists
        // corners in the opposite winding to the one the mesh stores.
        st.AddVertex(a);
        st.AddVertex(c);
        st.AddVertex(b);
    }

    private static void Quad(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color)
    {
        // The quad is split along the a–c diagonal, so its corners must be given in order around
        // the edge.
        Tri(st, color, a, b, c);
        Tri(st, color, a, c, d);
    }
}
