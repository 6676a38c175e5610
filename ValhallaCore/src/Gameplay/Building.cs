namespace Valhalla.Core.Gameplay;

using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using Valhalla.Core.Data;
using Valhalla.Core.World;

public static class Building
{
    public const float Cell = 2f;
    public const float WallHeight = 2f;
    public const float Reach = 6f;
    public const float JoinDistance = 3.2f;
    public const float SnapDistance = 3.5f;
    public const float SnapReach = 0.5f;
    public const float AimReach = 1.5f;

    public const float StairsReach = 1.3f;

    public const float PanelOffset = 0.22f;

    // How far from the aim a roof looks for what it joins
    public const float RoofReach = Cell * 0.75f;

    // How far across a bearer a frame piece's centre may lie
    public const float FrameReach = 0.6f;

    public const float SupportRadius = 40f;

    // Where a piece goes when aimed at a surface.
    // 'point' names one of the piece's own points to anchor on; -1 picks
    // by where the aim falls
    public static Placement Place(BuildingPieceDef piece, (float X, float Y, float Z) hit,
        (float X, float Y, float Z) normal, int turn, IEnumerable<PlacedPiece> nearby,
        IReadOnlyDictionary<string, BuildingPieceDef> defs, Func<float, float, float> groundHeight,
        bool free = false, int point = -1)
    {
        // Materialised once because the pieces are walked many times over.
        var nearbyPieces = nearby as IReadOnlyCollection<PlacedPiece> ?? nearby.ToList();
        // Folds any whole number into 0..15 sixteenths of a turn, so -1 becomes 15 and 17 becomes
        // 1.
        turn = ((turn % 16) + 16) % 16;
        var rotation = turn * MathF.PI / 8f;

        // Roofs, gables and stairs try their own joins first. They fall through to the general
        // search only when none is found. free skips every join.
        if (!free && piece.Shape == "roof" && RoofSnap(piece, hit.X, hit.Y, hit.Z, turn, nearbyPieces, defs) is { } roofed)
            return roofed;
        if (!free && piece.Shape == "gable" && UnderRoof(piece, hit.X, hit.Z, nearbyPieces) is { } end)
            return end;
        if (!free && piece.Shape == "stairs" && StairsSnap(piece, hit.X, hit.Y, hit.Z, nearbyPieces, defs, groundHeight) is { } foot)
            return foot;

        var points = SnapPoints(piece);
        // An index out of range is treated like -1.
        var anchored = point >= 0 && point < points.Count;
        (float X, float Y, float Z) position;
        if (anchored)
        {
            var offset = PointOf(0, 0, 0, rotation, points[point].X, points[point].Y, points[point].Z);
            // Places the piece so the chosen point sits exactly on the aim.
            position = (hit.X - offset.X, hit.Y - offset.Y, hit.Z - offset.Z);
        }
        else position = Against(piece, hit, normal, rotation);
        var aimed = At(piece, position.X, position.Y, position.Z, rotation, turn);
        // Props and stations never join to other pieces.
        if (free || piece.Shape is "prop" or "station") return aimed;

        // An anchored piece joins only by its chosen point
        var chosen = anchored ? new List<(string Name, float X, float Y, float Z)> { points[point] } : points;

        (float X, float Y, float Z) connectionPoint = (hit.X + Norm(normal).X * 0.05f, hit.Y + Norm(normal).Y * 0.05f, hit.Z + Norm(normal).Z * 0.05f);
        // Only an upward face counts, within 15 cm of the ground height at the aim. Only then does
        // sinking add to a score.
        var onGround = Norm(normal).Y > 0.5f && MathF.Abs(hit.Y - groundHeight(hit.X, hit.Z)) < 0.15f;

        // Everything worth trying, scored by how far the pair move and how
        // far the joins miss from where the aim is
        var plans = new List<(Placement Placement, float Score)>
        {
            (aimed,
                BoxDistance(piece, aimed, connectionPoint)
                    + (piece.Shape is "floor" or "stairs" ? 0.5f : 0.3f))
        };
        foreach (var other in nearbyPieces)
        {
            // 100 is 10 m squared, measured across the ground only. Unknown items are skipped.
            if ((other.X - hit.X) * (other.X - hit.X) + (other.Z - hit.Z) * (other.Z - hit.Z) > 100f || !defs.TryGetValue(other.Item, out var kind)) continue;
            var carried = Carried(other, kind, nearbyPieces, defs);
            foreach (var theirPoint in SnapPoints(kind))
            {
                var there = PointOf(other.X, other.Y, other.Z, other.RotationY, theirPoint.X, theirPoint.Y, theirPoint.Z);
                // Floors and stairs are matched across the ground only, and get half a metre of
                // slack, so the height of the aim does not spoil a join.
                var across = piece.Shape is "floor" or "stairs"
                    ? Distance(new(there.X, 0, there.Z), new(hit.X, 0, hit.Z)) - 0.5f
                    : Distance(there, hit);
                foreach (var here in chosen)
                {
                    var ours = PointOf(aimed.X, aimed.Y, aimed.Z, rotation, here.X, here.Y, here.Z);
                    var levels = piece.Shape is "floor" or "stairs"
                        ? Distance(new(there.X, 0, there.Z), new(ours.X, 0, ours.Z))
                        : Distance(there, ours);
                    // A pair is dropped only when the bearer's point is far from the aim and the
                    // two points do not already line up. Far pairs that do line up stay in, scored
                    // at 10 or more, so any near join beats them.
                    if (across > 1.5f && levels > 0.5f)
                        continue;
                    var origin = PointOf(0, 0, 0, rotation, here.X, here.Y, here.Z);
                    // Shifts the piece so that its own point lands exactly on the bearer's point.
                    var at = At(piece, there.X - origin.X, there.Y - origin.Y, there.Z - origin.Z, rotation, turn);
                    // A piece is not hung by a high point from the foot of
                    // a carried bearer so that it ends up below it
                    if (carried && here.Y > 0.01f && theirPoint.Y < 0.01f
                        && at.Y + piece.Size[1] <= other.Y + 0.05f)
                        continue;

                    var score = across > 1.5f ? 10f + levels
                        : piece.Shape is "floor" or "stairs"
                            ? BoxDistance(piece, at, new(connectionPoint.X, at.Y, connectionPoint.Z)) + 0.25f * levels + 0.25f * MathF.Abs(at.Y - aimed.Y)
                            : BoxDistance(piece, at, connectionPoint) + 0.01f * across + sinking(at);
                    plans.Add((at, score));
                }
            }
        }

        // Whether a plan runs into what stands or lies wholly in the ground
        bool buried(Placement at) =>
            Overlaps(piece, at, nearbyPieces, defs)
                || (piece.Shape is not "floor" and not "stairs" && InGround(piece, at, groundHeight));

        // Aimed at open ground, how far a piece sinks into it, as a share of its height
        float sinking(Placement at)
        {
            if (!onGround) return 0f;
            var box = Support.BoundsOf(piece, new(0, piece.Item, at.X, at.Y, at.Z, at.RotationY, false));
            return MathF.Max(0, groundHeight(at.X, at.Z) - box.MinY - 0.1f) / MathF.Max(0.1f, box.MaxY - box.MinY);
        }

        // OrderBy is a stable sort, so on equal scores the earlier plan wins, and the unsnapped
        // aim comes first.
        foreach (var plan in plans.OrderBy(p => p.Score))
        {
            var placement = plan.Placement;
            if (buried(placement)) continue;
            // Aimed at from above, a piece may not end up below the surface
            // it was aimed at
            if (Norm(normal).Y > 0.5f && piece.Shape is not "floor" and not "stairs"
                && Support.BoundsOf(piece, new(0, piece.Item, placement.X, placement.Y, placement.Z, placement.RotationY, false)).MaxY
                < hit.Y + 0.1f) continue;
            return placement;
        }
        // When every plan is refused, the raw aim is still returned.
        return aimed;
    }

    // Whether a different piece already takes this exact place
    static bool Taken(Placement at, IEnumerable<PlacedPiece> pieces, IReadOnlyDictionary<string, BuildingPieceDef> defs) =>
        pieces.Any(p => defs.TryGetValue(p.Item, out var def) && KeyOf(def, p) == at.Key);

    // Whether a piece would be built into a standing one
    public static bool Overlaps(BuildingPieceDef piece, Placement at,
        IEnumerable<PlacedPiece> pieces, IReadOnlyDictionary<string, BuildingPieceDef> defs)
    {
        var ours = Support.BoundsOf(piece, new(0, piece.Item, at.X, at.Y, at.Z, at.RotationY, false));
        foreach (var other in pieces)
        {
            if (!defs.TryGetValue(other.Item, out var kind)) continue;
            // Pieces are compared only within one class: panels with panels, roofs with roofs,
            // rafters with rafters, and everything else among itself.
            if ((piece.Shape == "panel") != (kind.Shape == "panel")) continue;
            // Panels only clash with panels turned the same way
            if (piece.Shape == "panel" && Sixteenths(other.RotationY) != Sixteenths(at.RotationY)) continue;
            if ((piece.Shape == "roof") != (kind.Shape == "roof")) continue;
            // Floors only clash with floors turned alike within a quarter turn
            if (piece.Shape == "floor" && kind.Shape == "floor" && Sixteenths(other.RotationY) % 4 != Sixteenths(at.RotationY) % 4) continue;
            if ((piece.Shape == "rafter") != (kind.Shape == "rafter")) continue;
            var theirs = Support.BoundsOf(kind, other);
            if (Overlap(ours.MinX, ours.MaxX, theirs.MinX, theirs.MaxX)
                && Overlap(ours.MinY, ours.MaxY, theirs.MinY, theirs.MaxY)
                && Overlap(ours.MinZ, ours.MaxZ, theirs.MinZ, theirs.MaxZ)) return true;
        }
        return false;

        // Flush faces may touch; only a real share of the smaller span counts
        static bool Overlap(float a0, float a1, float b0, float b1)
        {
            var shared = MathF.Min(a1, b1) - MathF.Max(a0, b0);
            // Spans 0..2 and 1.5..3.5 share 0.5, which is below 0.6 × 2 = 1.2, so they do not
            // clash. Both the 4 cm floor and the share of the smaller span must be passed.
            return shared > 0.04f && shared > FrameReach * MathF.Min(a1 - a0, b1 - b0);
        }
    }

    // Whether a piece would lie wholly below the ground
    static bool InGround(BuildingPieceDef piece, Placement at, Func<float, float, float> groundHeight)
    {
        var box = Support.BoundsOf(piece, new(0, piece.Item, at.X, at.Y, at.Z, at.RotationY, false));
        // Ground is sampled only under the piece's centre, so a piece on a slope is judged by that
        // one height.
        return box.MaxY <= groundHeight(at.X, at.Z) + 0.05f;
    }

    // Whether a standing piece rests on what is already there:
    // a floor at its foot or a beam beneath it
    static bool Carried(PlacedPiece p, BuildingPieceDef def, IReadOnlyCollection<PlacedPiece> pieces, IReadOnlyDictionary<string, BuildingPieceDef> defs) =>
        (OnEdge(def.Shape) || def.Shape == "pole") && pieces.Any(o => o != p && defs.TryGetValue(o.Item, out var other) && ((other.Shape == "floor" && MathF.Abs(o.Y - p.Y) < 0.2f && MathF.Sqrt((o.X - p.X) * (o.X - p.X) + (o.Z - p.Z) * (o.Z - p.Z)) < 1.15f)
            || (other.Shape == "beam" && MathF.Abs(o.Y + WallHeight - p.Y) < 0.2f && MathF.Sqrt((o.X - p.X) * (o.X - p.X) + (o.Z - p.Z) * (o.Z - p.Z)) < FrameReach)));

    // The placement in which a piece resting on the aimed surface keeps
    // that surface's plane to itself
    static (float X, float Y, float Z) Against(BuildingPieceDef piece, (float X, float Y, float Z) hit,
        (float X, float Y, float Z) normal, float rotation)
    {
        var outward = Norm(normal);
        var box = Support.BoundsOf(piece, new(0, piece.Item, 0, 0, 0, rotation, false));
        // First its middle well out from the aim, then back until its
        // bearing face meets the aimed point
        var cx = hit.X + outward.X * 50f;
        var cy = hit.Y + outward.Y * 50f;
        var cz = hit.Z + outward.Z * 50f;
        var clampedX = Math.Clamp(hit.X, cx + box.MinX, cx + box.MaxX);
        var clampedY = Math.Clamp(hit.Y, cy + box.MinY, cy + box.MaxY);
        var clampedZ = Math.Clamp(hit.Z, cz + box.MinZ, cz + box.MaxZ);
        // The clamped value is the box's point nearest the aim. Moving the centre by the aim minus
        // that point puts the bearing face on the aim. This holds only while the piece is under 50
        // deep along the normal.
        return (cx + hit.X - clampedX, cy + hit.Y - clampedY, cz + hit.Z - clampedZ);
    }

    // How far a piece's nearest parts lie from a point; 0 inside itself
    static float BoxDistance(BuildingPieceDef piece, Placement at, (float X, float Y, float Z) p)
    {
        var box = Support.BoundsOf(piece, new(0, piece.Item, at.X, at.Y, at.Z, at.RotationY, false));
        var x = MathF.Max(0, MathF.Max(box.MinX - p.X, p.X - box.MaxX));
        var y = MathF.Max(0, MathF.Max(box.MinY - p.Y, p.Y - box.MaxY));
        var z = MathF.Max(0, MathF.Max(box.MinZ - p.Z, p.Z - box.MaxZ));
        return MathF.Sqrt(x * x + y * y + z * z);
    }

    // Direction, pointing the same way but a length of one
    static (float X, float Y, float Z) Norm((float X, float Y, float Z) v)
    {
        var length = MathF.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
        // A zero or near-zero normal is taken as straight up.
        return length < 1e-5f ? (0, 1, 0) : (v.X / length, v.Y / length, v.Z / length);
    }

    static float Distance((float X, float Y, float Z) a, (float X, float Y, float Z) b) =>
        MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));

    // Holds where it was worked out to within a thousandth of a metre
    static Placement At(BuildingPieceDef piece, float x, float y, float z, float rotation, int turn)
    {
        // Rounding to a millimetre makes the same spot, reached by different sums, give the same
        // key.
        x = MathF.Round(x * 1000f) / 1000f;
        y = MathF.Round(y * 1000f) / 1000f;
        z = MathF.Round(z * 1000f) / 1000f;
        return new(x, y, z, rotation, Key(piece, x, y, z, turn));
    }

    // Every point a piece offers to join with, in its own space.
    // Definitions may name their own; the centre is implied otherwise
    public static List<(string Name, float X, float Y, float Z)> SnapPoints(BuildingPieceDef piece) =>
        piece.Snap is { Count: > 0 } points ? points.Select(p => (p.Name, p.X, p.Y, p.Z)).ToList() : [("foten", 0, 0, 0)];

    // A gable stands at either end of the nearest roof, turned across it
    static Placement? UnderRoof(BuildingPieceDef piece, float x, float z, IReadOnlyCollection<PlacedPiece> pieces)
    {
        Placement? best = null;
        // Only roof ends within 1.3 m of the aim are considered.
        var bestDistance = (Cell * 0.65f) * (Cell * 0.65f);
        foreach (var roof in pieces)
        {
            // Roofs are found by item name here, not by shape.
            if (!roof.Item.Contains("roof")) continue;
            // The roof's own x-axis, the same direction Turn(1, 0, ...) gives. The gable goes one
            // cell half-width along it either way.
            var eave = (MathF.Cos(roof.RotationY), -MathF.Sin(roof.RotationY));
            foreach (var side in new[] { -1, 1 })
            {
                float dropX = roof.X + side * eave.Item1 * Cell / 2f,
                    dropZ = roof.Z + side * eave.Item2 * Cell / 2f;
                float d = (dropX - x) * (dropX - x) + (dropZ - z) * (dropZ - z);
                if (d >= bestDistance) continue;
                var lean = roof.RotationY - MathF.PI / 2f;
                // Wraps the angle into 0..2π so a negative result still turns the right way.
                lean = ((lean % (2f * MathF.PI)) + 2f * MathF.PI) % (2f * MathF.PI);
                best = new Placement(dropX, roof.Y, dropZ, lean, Key(piece, dropX, roof.Y, dropZ, Sixteenths(lean)));
                bestDistance = d;
            }
        }
        return best;
    }

    // A flight set square against a walk's edge
    static Placement? StairsSnap(BuildingPieceDef piece, float x, float y, float z, IReadOnlyCollection<PlacedPiece> pieces,
        IReadOnlyDictionary<string, BuildingPieceDef> defs, Func<float, float, float> groundHeight)
    {
        var halfLength = piece.Size[2] / 2f;
        // Its top meets the walk exactly, never floats off it
        var rise = piece.Size[1];
        Placement? chosen = null;
        var chosenScore = StairsReach * StairsReach;
        foreach (var walk in pieces)
        {
            if (!defs.TryGetValue(walk.Item, out var def) || def.Shape != "floor") continue;
            // The walk's top, a hair below its surface
            var top = walk.Y + def.Size[1] - 0.05f;
            var halfTread = def.Size[0] / 2f;
            var halfDepth = def.Size[2] / 2f;
            // Each edge of the walk: its middle, its outward direction and half its length
            foreach (var (edgeX, edgeZ, outX, outZ, halfEdge) in new (float X, float Z, float OutX, float OutZ, float HalfLength)[] {
                (halfTread, 0, 1, 0, halfDepth), (-halfTread, 0, -1, 0, halfDepth),
                (0, halfDepth, 0, 1, halfTread), (0, -halfDepth, 0, -1, halfTread) })
            {
                var (ox, oz) = Turn(edgeX, edgeZ, walk.RotationY);
                var (nx, nz) = Turn(outX, outZ, walk.RotationY);
                var middleX = walk.X + ox;
                var middleZ = walk.Z + oz;
                // The point on the edge nearest the aim
                var along = Math.Clamp((x - middleX) * -nz + (z - middleZ) * nx, -halfEdge, halfEdge);
                var cx = middleX - nz * along;
                var cz = middleZ + nx * along;
                var miss = (x - cx) * (x - cx) + (y - top) * (y - top) + (z - cz) * (z - cz);
                // Height counts in the distance, so the aim must be within StairsReach of the edge
                // in 3D.
                if (miss > chosenScore) continue;
                var yaw = MathF.Atan2(-nx, -nz);
                // Set out from the middle of that edge, facing the walk
                var rx = MathF.Round((middleX + nx * halfLength) * 1000f) / 1000f;
                var ry = MathF.Round((top - rise) * 1000f) / 1000f;
                var rz = MathF.Round((middleZ + nz * halfLength) * 1000f) / 1000f;
                var placement = new Placement(rx, ry, rz, yaw, Key(piece, rx, ry, rz, Sixteenths(yaw)));
                // Refused if the spot is taken, or if the foot would be more than half a metre
                // under the ground.
                if (Taken(placement, pieces, defs) || ry < groundHeight(rx, rz) - Cell * 0.25f) continue;
                chosen = placement;
                chosenScore = miss;
            }
        }
        // Beside a flight already in place, or on from either end of it
        float reach = piece.Size[0];
        foreach (var landing in pieces)
        {
            if (!defs.TryGetValue(landing.Item, out var def) || def.Shape != "stairs") continue;
            foreach (var (side, up, along) in new (float Side, float Up, float Along)[] {
                (reach, 0, 0), (-reach, 0, 0), (0, rise, 2 * halfLength), (0, -rise, -2 * halfLength) })
            {
                var (qx, qz) = Turn(side, along, landing.RotationY);
                var rx = MathF.Round((landing.X + qx) * 1000f) / 1000f;
                var ry = MathF.Round((landing.Y + up) * 1000f) / 1000f;
                var rz = MathF.Round((landing.Z + qz) * 1000f) / 1000f;
                var placement = new Placement(rx, ry, rz, landing.RotationY, Key(piece, rx, ry, rz, Sixteenths(landing.RotationY)));
                // Squared box distance keeps this comparable with the walk joins above. Equal
                // scores let a later candidate win.
                var miss = BoxDistance(piece, placement, (x, y, z));
                if (miss * miss > chosenScore || Taken(placement, pieces, defs) || Overlaps(piece, placement, pieces, defs)
                    || Support.BoundsOf(piece, new(0, piece.Item, placement.X, placement.Y, placement.Z, placement.RotationY, false)).MaxY
                        < groundHeight(placement.X, placement.Z) - Cell * 0.15f) continue;
                chosen = placement;
                chosenScore = miss * miss;
            }
        }
        return chosen;
    }

    static (float X, float Z) Turn(float x, float z, float angle)
    {
        var cos = MathF.Cos(angle);
        var sin = MathF.Sin(angle);
        // Turning (1, 0) by a quarter turn gives (0, -1).
        return (x * cos + z * sin, -x * sin + z * cos);
    }

    /// <summary>
    /// The &amp; 15 wraps both ways: a full turn gives 16 and becomes 0, while -π/8 gives -1 and
    /// becomes 15.
    /// </summary>
    static int Sixteenths(float rotation) => (int)MathF.Round(rotation / (2 * MathF.PI / 16f)) & 15;

    // Whether a standing piece can hold one with a frame edge
    public static bool OnEdge(string shape) => shape is "wall" or "door" or "window" or "beam" or "gable" or "ridge" or "rafter" or "panel";

    public static bool IsFrame(string shape) => shape is "pole" or "beam" or "rafter";

    // A roof with its eave on a wall's or beam's top, or joined to
    // another roof along its ridge, its eave or its side
    static Placement? RoofSnap(BuildingPieceDef piece, float x, float y, float z, int turn,
        IReadOnlyCollection<PlacedPiece> pieces, IReadOnlyDictionary<string, BuildingPieceDef> defs)
    {
        var rotation = turn * MathF.PI / 8f;
        var (ax, az) = Turn(0, 1, rotation);
        var (sx, sz) = Turn(1, 0, rotation);
        Placement? best = null;
        var bestDistance = RoofReach * RoofReach;
        foreach (var p in pieces)
        {
            if (!defs.TryGetValue(p.Item, out var kind)) continue;
            var pitch = Sixteenths(p.RotationY);
            if (kind.Shape is "wall" or "door" or "window" or "beam")
            {
                // An eave is square with its bearing, so it runs either way
                if (((pitch - turn) % 8 + 8) % 8 != 0) continue;
                var top = p.Y + (kind.Shape == "beam" ? WallHeight : kind.Size[1]);
                var across = Math.Clamp((x - p.X) * sx + (z - p.Z) * sz, -kind.Size[0] / 2f, kind.Size[0] / 2f);
                // The aim is measured against the point on the bearing's top nearest it, clamped
                // to the bearing's width. The roof's centre goes half a cell up-slope from the
                // bearing's middle, at top height.
                Meet(p.X + sx * across, top, p.Z + sz * across, p.X + ax * Cell / 2f, top, p.Z + az * Cell / 2f);
            }
            else
            {
                // Another roof joins only when turned the same way or opposite
                if (kind.Shape != "roof") continue;
                // 0 means turned alike and 8 means turned opposite. Any other turn cannot join
                // this roof.
                var half = ((pitch - turn) % 16 + 16) % 16;
                if (half is not 0 and not 8) continue;
                float theirs = p.RotationY, theirRise = RiseOf(p.Item), ourRise = RiseOf(piece.Item);
                var (ux, uz) = Turn(0, 1, theirs);
                var (vx, vz) = Turn(1, 0, theirs);
                (float X, float Y, float Z) Belly(float across, float up) => (p.X + vx * across + ux * up, p.Y + (up > 0 ? theirRise : 0f), p.Z + vz * across + uz * up);
                var near = (Belly(-1, 1), Belly(1, 1));
                if (half == 0)
                {
                    // Turned alike: on up past its ridge, or down below its eave
                    OnLine(near.Item1, near.Item2,
                        p.X + ux * Cell, p.Y + theirRise, p.Z + uz * Cell);
                    OnLine(Belly(-1, -1), Belly(1, -1),
                        p.X - ux * Cell, p.Y - ourRise, p.Z - uz * Cell);
                    // or beside it
                    foreach (var i in new float[] { -1, 1 })
                        OnLine(Belly(i, -1), Belly(i, 1),
                            p.X + vx * i * Cell, p.Y, p.Z + vz * i * Cell);
                }
                // Turned opposite: ridge against ridge
                else OnLine(near.Item1, near.Item2,
                    p.X + ux * Cell, p.Y + theirRise - ourRise, p.Z + uz * Cell);
            }
        }
        return best;

        // The placement offered from the line's nearest point to the aim
        void OnLine((float X, float Y, float Z) a, (float X, float Y, float Z) b,
            float cx, float cy, float cz)
        {
            var (qx, qy, qz) = Nearest(a, b, (x, y, z));
            Meet(qx, qy, qz, cx, cy, cz);
        }

        // The placement at a chosen point, if its join is nearest the aim so far
        void Meet(float ex, float ey, float ez, float cx, float cy, float cz)
        {
            // Nearest to where it is being aimed at
            float d = (ex - x) * (ex - x) + (ey - y) * (ey - y) + (ez - z) * (ez - z);
            // Equal distances still replace, so among equal joins the last one found is kept.
            if (d > bestDistance) return;
            // Rounded like At, so its key matches one worked out there for the same spot.
            cx = MathF.Round(cx * 1000) / 1000;
            cy = MathF.Round(cy * 1000) / 1000;
            cz = MathF.Round(cz * 1000) / 1000;
            var placement = new Placement(cx, cy, cz, rotation, Key(piece, cx, cy, cz, turn));
            // An occupied spot is skipped without ending the search, so the next nearest free join
            // can still win.
            if (Taken(placement, pieces, defs)) return;
            best = placement;
            bestDistance = d;
        }
    }

    // The nearest point on a line segment
    static (float X, float Y, float Z) Nearest((float X, float Y, float Z) a, (float X, float Y, float Z) b,
        (float X, float Y, float Z) p)
    {
        var (ux, uy, uz) = (b.X - a.X, b.Y - a.Y, b.Z - a.Z);
        float lengthSquared = ux * ux + uy * uy + uz * uz;
        // A segment of nearly no length gives its start point.
        float t = lengthSquared < 1e-6f ? 0 : Math.Clamp(((p.X - a.X) * ux + (p.Y - a.Y) * uy +
            (p.Z - a.Z) * uz) / lengthSquared, 0, 1);
        return (a.X + ux * t, a.Y + uy * t, a.Z + uz * t);
    }

    // Turns an offset about a piece's centre into a world point
    static (float X, float Y, float Z) PointOf(float x, float y, float z, float rotation,
        float px, float py, float pz)
    {
        var (ux, uz) = Turn(px, pz, rotation);
        return (x + ux, y + py, z + uz);
    }

    // How far a roof rises over its depth: steep ones a full cell, others half
    static float RiseOf(string item) => item.EndsWith("_45") ? Cell : 1f;

    // A piece's placement matching what is placed at the same spot
    public static string KeyOf(BuildingPieceDef piece, PlacedPiece placed) =>
        Key(piece, placed.X, placed.Y, placed.Z, Sixteenths(placed.RotationY));

    // Walls, doors and windows share one key so no two stand in one place.
    // Roofs, gables, rafters, stairs and panels tell every sixteenth apart,
    // poles keep their turn modulo four, the rest modulo half a turn
    static string Key(BuildingPieceDef piece, float x, float y, float z, int turn) =>
        $"{(piece.Shape is "wall" or "door" or "window" ? "edge" : piece.Shape)}:{x:0.##}:{y:0.#}:{z:0.##}:{(piece.Shape is "roof" or "gable" or "rafter" or "stairs" or "panel" ? turn : piece.Shape == "pole" ? turn % 4 : turn % 8)}";

    // Whether a piece may go where aimed: the reason, or null
    public static string? Problem(GameData data, BuildingPieceDef piece, Placement placement,
        Inventory inventory, float playerX, float playerZ, IEnumerable<PlacedPiece> existing)
    {
        // Order sets which reason is shown: missing piece, then tool, then reach, then occupied. A
        // free inventory skips the first two.
        if (inventory.Count(piece.Item) < 1 && !inventory.Free) return "Du har ingen " + data.Items[piece.Item].Name.ToLowerInvariant();
        if (Rules.BestTool(data, inventory, "hammer") is null && !inventory.Free) return "Kräver byggklubba";
        // Reach is measured across the ground only; height does not count.
        if (MathF.Sqrt((placement.X - playerX) * (placement.X - playerX) + (placement.Z - playerZ) * (placement.Z - playerZ)) > Reach) return "För långt bort";
        var standing = existing as IReadOnlyCollection<PlacedPiece> ?? existing.ToList();
        // A matching key or a real overlap both count as occupied.
        if (standing.Any(p => data.BuildingPieces.TryGetValue(p.Item, out var def) && KeyOf(def, p) == placement.Key)
            || Overlaps(piece, placement, standing, data.BuildingPieces)) return "Upptaget";
        return null;
    }
}
