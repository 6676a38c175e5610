using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Valhalla.Core.World;
using Mesh = Godot.Mesh;

namespace Valhalla.World;

/// GPU-instanced props and their static colliders, chunk by chunk.
public partial class TerrainWorld : Node3D
{
    public IReadOnlyDictionary<long, byte[]> Deposits => _depositHealth;

    /// The model the library picks for a placement in its biome.
    private ModelLibrary.Choice Pick(PropPlacement p) => _library.Pick(p, _terrain.BiomeAt(p.X, p.Z).Id);

    /// A model's fracture, where it knows one; null for kinds the library
    /// doesn't draw or models without one.
    public ModelLibrary.Fracture FractureOf(PropPlacement p)
    {
        if (!_library.Draws(p.Kind)) return null;
        var c = Pick(p);
        // Fractured may be null, and so may the variant's entry.
        return c.Family.Fractured?[c.Variant];
    }

    /// The standing model's transform — the placement's own rotation and the
    /// model's size, sunk into the slope at the spot.
    private Transform3D PlaceOf(PropPlacement p)
    {
        var c = Pick(p);
        // The 0.1 sink and the slope sink match the collider placement in BuildModelColliders.
        return new Transform3D(new Basis(Vector3.Up, p.RotationY).Scaled(Vector3.One * c.Size),
            new Vector3(p.X, p.Y - 0.1f - SlopeSink(p, c.Family.Variants[c.Variant], c.Size), p.Z));
    }

    /// The standing piece within reach, the nearest first — a piece already
    /// cut is not offered again.
    public int? DepositPieceAt(PropPlacement p, Vector3 at, float reach)
    {
        var f = FractureOf(p);
        if (f == null) return null;
        var t = PlaceOf(p);
        _depositHealth.TryGetValue(p.Id, out var h);
        int? best = null;
        // Starting from reach means only pieces strictly closer than reach can win.
        var bestD = reach;
        for (var i = 0; i < f.Middles.Length; i++)
        {
            // No health record means every piece stands. With a record, a piece past its end or at
            // zero health counts as cut.
            if (h != null && (i >= h.Length || h[i] == 0)) continue;
            var d = (t * f.Middles[i]).DistanceTo(at);
            if (d < bestD) { bestD = d; best = i; }
        }
        return best;
    }

    /// Where a click through the screen lands on a deposit: the first physics
    /// hit along the camera ray, if it lies within the deposit's footprint.
    public Vector3? DepositAim(Camera3D camera, Vector2 screen, PropPlacement p, Rid? exclude = null)
    {
        if (FractureOf(p) == null) return null;
        var o = camera.ProjectRayOrigin(screen);
        var q = PhysicsRayQueryParameters3D.Create(o, o + camera.ProjectRayNormal(screen) * 200f);
        if (exclude is Rid r) q.Exclude = [r];
        var hit = GetWorld3D().DirectSpaceState.IntersectRay(q);
        if (hit.Count == 0) return null;
        var aim = hit["position"].AsVector3();
        // Only horizontal distance counts, with 0.3 of slack past the body radius.
        return new Vector2(aim.X - p.X, aim.Z - p.Z).Length() <= BodyRadius(p) + 0.3f
            ? aim
            : null;
    }

    /// The piece's middle in the world, or the placement itself when there
    /// is no such piece.
    public Vector3 DepositPieceMiddle(PropPlacement p, int piece)
    {
        var f = FractureOf(p);
        // An out-of-range piece falls back to the placement's own position.
        return f == null || piece < 0 || piece >= f.Middles.Length
            ? new Vector3(p.X, p.Y, p.Z) : PlaceOf(p) * f.Middles[piece];
    }

    /// Applies a deposit's piece health: all zero forgets it and frees its
    /// standing model; otherwise the health is stored and shown on the open
    /// model, or the model is opened if its node is loaded.
    public void ShowDeposit(long nodeId, byte[] health)
    {
        // An empty array also passes All, so it is treated like all-zero health and the deposit is
        // forgotten.
        if (health.All(h => h == 0))
        {
            _depositHealth.Remove(nodeId);
            if (_depositNodes.Remove(nodeId, out var node)) node.QueueFree();
            return;
        }
        // The stored copy stays unaffected by later writes to the caller's array.
        _depositHealth[nodeId] = (byte[])health.Clone();
        if (_depositNodes.TryGetValue(nodeId, out var d)) d.Show(health);
        else if (LoadedNode(nodeId) is PropPlacement p) OpenDeposit(p);
    }

    private void OpenDeposit(PropPlacement p)
    {
        var f = FractureOf(p);
        if (f == null || !_depositHealth.TryGetValue(p.Id, out var health)) return;
        // The instanced drawing is hidden so that only the opened deposit model shows.
        SetNodeVisible(p.Id, false);
        var d = new DepositNode(f, PlaceOf(p), health) { Name = $"Deposit{p.Id}" };
        AddChild(d);
        _depositNodes[p.Id] = d;
    }

    private void OpenDeposits(List<PropPlacement> props)
    {
        // Skips scanning the chunk when no deposit has stored health.
        if (_depositHealth.Count == 0) return;
        foreach (var p in props)
            if (_depositHealth.ContainsKey(p.Id) && !_depositNodes.ContainsKey(p.Id))
                OpenDeposit(p);
    }

    private void CloseDeposits(List<PropPlacement> props)
    {
        // Health is kept, so the deposit reopens when its chunk loads again.
        foreach (var p in props)
            if (_depositNodes.Remove(p.Id, out var d)) d.QueueFree();
    }

    /// The node in whichever chunk is loaded now.
    public PropPlacement? LoadedNode(long nodeId)
    {
        // Linear scan over every placement in every loaded chunk.
        foreach (var props in _chunkProps.Values)
            foreach (var p in props)
                if (p.Id == nodeId) return p;
        return null;
    }

    /// A tree node as drawn: its placement, its loaded chunk, and its first
    /// drawing's multimesh and transform — or null when any is missing.
    private (PropPlacement, Node3D, MultiMesh, Transform3D)? TreeAt(long nodeId)
    {
        // The id encodes the scatter cell, so the tree is derived again from the terrain rather
        // than looked up.
        var (cx, cz) = PropPlacement.CellOf(nodeId);
        if (VegetationScatter.At(_terrain, cx, cz) is not { } tree || !IsTree(tree.Kind)) return null;
        if (!_chunks.TryGetValue(ChunkOf(new Vector3(tree.X, 0f, tree.Z)), out var chunk)) return null;
        if (!_nodeInstances.TryGetValue(nodeId, out var drawings) || drawings.Count == 0) return null;
        var (mm, _, t) = drawings[0];
        return (tree, chunk, mm, t);
    }

    /// The standing tree nearest (x, z) within strike reach, bar the two
    /// excluded kinds and any already depleted.
    public PropPlacement? StrikeTarget(float x, float z)
    {
        // Scans every 2.5-unit scatter cell under the square around (x, z). With a reach of 5 and
        // x = 10, columns 2 to 6 are visited.
        const float cell = VegetationScatter.CellSize;
        var from = Mathf.FloorToInt((x - StrikeReach) / cell);
        var to = Mathf.FloorToInt((x + StrikeReach) / cell);
        var cz0 = Mathf.FloorToInt((z - StrikeReach) / cell);
        var cz1 = Mathf.FloorToInt((z + StrikeReach) / cell);
        PropPlacement? best = null;
        // Squared distances are compared, which avoids a square root per cell.
        var bestD = StrikeReach * StrikeReach;
        for (var cz = cz0; cz <= cz1; cz++)
            for (var cx = from; cx <= to; cx++)
            {
                if (VegetationScatter.At(_terrain, cx, cz) is not { } t
                    || !IsTree(t.Kind)
                    || t.Kind is PropKind.Pine or PropKind.TallPine
                    || Changes?.IsDepleted(t.Id) == true)
                    continue;
                var d = (t.X - x) * (t.X - x) + (t.Z - z) * (t.Z - z);
                if (d < bestD) { bestD = d; best = t; }
            }
        return best;
    }

    /// The top of a tree's drawing, or an estimate from its placement when
    /// it isn't drawn.
    public Vector3 TreeTop(PropPlacement tree)
    {
        if (TreeAt(tree.Id) is (_, var parent, var mm, var t))
        {
            var xf = parent.Transform * t;
            // Basis.Y carries the instance scale, so this is 92% of the scaled mesh height along
            // the trunk.
            return xf.Origin + xf.Basis.Y * mm.Mesh.GetAabb().End.Y * 0.92f;
        }
        return new Vector3(tree.X, tree.Y + 18f * tree.Scale, tree.Z);
    }

    /// A lightning strike killed the tree: it is marked scorched, and a brief
    /// fire at its foot gutters out on its own.
    public void LightningFelled(long nodeId)
    {
        // Recorded before the drawing lookup, so a tree that isn't drawn is still marked scorched.
        _scorched.Add(nodeId);
        if (TreeAt(nodeId) is not (_, var parent, _, var t)) return;
        var xf = parent.Transform * t;
        var fire = new FireLight
        {
            Size = 1.1f, Energy = 2.5f, Range = 12f, Shadows = false,
            FlameOffset = 0.5f, Position = xf.Origin,
        };
        AddChild(fire);
        var tween = fire.CreateTween();
        // Burns at full size for 7 s, shrinks to 15% over 6 s, then frees itself, about 13 s in
        // all.
        tween.TweenInterval(7.0);
        tween.TweenProperty(fire, "scale", Vector3.One * 0.15f, 6.0);
        tween.TweenCallback(Callable.From(fire.QueueFree));
    }

    /// A felling tree's bursting leaves: one CPU particle burst in the
    /// canopy, freed after it has played.
    private void LeafBurst(Vector3 at, float size)
    {
        var ps = new CpuParticles3D
        {
            Position = at,
            Emitting = false,
            OneShot = true,
            Explosiveness = 0.9f,
            Amount = 140,
            Lifetime = 2.2,
            Mesh = new QuadMesh { Size = new Vector2(0.22f, 0.16f), Material = LeafMaterial },
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = Mathf.Max(size, 2f),
            Direction = Vector3.Up,
            Spread = 70f,
            InitialVelocityMin = 1.5f,
            InitialVelocityMax = 4.5f,
            Gravity = new Vector3(0f, -3.2f, 0f),
            DampingMin = 1.5f,
            DampingMax = 3f,
            AngularVelocityMin = -260f,
            AngularVelocityMax = 260f,
            ScaleAmountMin = 0.6f,
            ScaleAmountMax = 1.4f,
            Color = new Color(0.9f, 1f, 0.85f, 1f),
            ColorInitialRamp = new Gradient
            {
                Colors = [new Color(0.75f, 1f, 0.7f, 1f), new Color(1.1f, 1f, 0.6f, 1f)],
            },
        };
        AddChild(ps);
        // Emitting starts false, so the one-shot burst only begins once the node is in the tree.
        ps.Restart();
        // 3 s outlasts the 2.2 s lifetime. The validity check covers the emitter being freed
        // sooner along with this node.
        GetTree().CreateTimer(3.0).Timeout += () =>
        {
            if (GodotObject.IsInstanceValid(ps)) ps.QueueFree();
        };
    }

    /// A strike landed: after the delay the impact plays, and a drawn tree's
    /// trunk sways briefly away from the blow.
    public void Impact(long nodeId, Vector3 at, Vector3 from, Effects.Impacts.Material material, float delay)
    {
        GetTree().CreateTimer(delay).Timeout += () =>
        {
            Effects.Impacts.Play(this, at, from, material);
            // Drawings are looked up when the timer fires, not when the strike lands.
            if (nodeId == NoNode || !_nodeInstances.TryGetValue(nodeId, out var drawings)
                || TreeAt(nodeId) is not { } tree) return;
            var flat = new Vector3(at.X - from.X, 0f, at.Z - from.Z);
            // The horizontal blow direction crossed with up gives a level axis across the blow. If
            // the blow is almost vertical, Forward stands in so a zero vector is never normalized.
            var side = Vector3.Up.Cross(flat.LengthSquared() > 0.01f ? flat.Normalized() : Vector3.Forward);
            var axis = side.Normalized();
            CreateTween().TweenMethod(Callable.From((float t) =>
            {
                // If the tree is depleted mid-sway, writing stops, so its Hidden transform is not
                // overwritten with a standing one.
                if (Changes?.IsDepleted(nodeId) == true) return;
                // This is a 0.03 rad swing damped by exp(−5t). At t = 0.9 the envelope is about
                // 0.011, so the trunk is close to rest when the tween ends.
                var a = 0.03f * Mathf.Sin(t * Slack) * Mathf.Exp(-t * 5f);
                foreach (var (mm, index, t0) in drawings)
                    mm.SetInstanceTransform(index, new Transform3D(new Basis(axis, a) * t0.Basis, t0.Origin));
            }), 0f, 0.9f, 0.9);
        };
    }

    /// A felled tree sheds its leaves from the upper part of its crown.
    public void FellTree(long nodeId, Vector3 from)
    {
        if (TreeAt(nodeId) is not (_, var parent, var mm, var t)) return;
        var xf = parent.Transform * t;
        // Mesh top times the basis Y length gives the scaled height. Leaves burst at 68% of it,
        // over a radius of 25% of it with a floor of 2.
        var top = mm.Mesh.GetAabb().End.Y * xf.Basis.Y.Length();
        LeafBurst(xf.Origin + Vector3.Up * top * 0.68f, top * 0.25f);
    }

    /// Overrides every mesh under root with the charred material.
    private static void CharIt(Node root)
    {
        if (root is MeshInstance3D mi) mi.MaterialOverride = Char;
        foreach (Node c in root.GetChildren(false)) CharIt(c);
    }

    private float SlopeSink(PropPlacement p, Mesh mesh, float size)
    {
        var box = mesh.GetAabb();
        var radius = Mathf.Max(box.Size.X, box.Size.Z) * 0.5f * size;
        var upness = Mathf.Clamp(_terrain.UpnessAt(p.X, p.Z, Mathf.Max(radius, 0.5f)), 0.3f, 1f);
        // Upness is the cosine of the slope angle, so sqrt(1 − u²)/u is its tangent. The clamp at
        // 0.3 caps the tangent near 3.18 and keeps the division away from zero. Example: u = 0.8
        // gives tilt 0.75, so a 1-unit radius sinks 0.825, capped at 45% of the height, plus 8% of
        // the height.
        var tilt = Mathf.Sqrt(1f - upness * upness) / upness;
        return Mathf.Min(radius * tilt * 1.1f, box.Size.Y * size * 0.45f) + 0.08f * box.Size.Y * size;
    }

    private static Color ReedShade(float x, float z)
    {
        var s = 0.82f + 0.3f * TerrainNoise.Hash01(
            (int)(x * 7f), (int)(z * 7f), 9203);
        return new Color(s, s, s);
    }

    /// The ground colour under a tuft, brightened by one noise field and
    /// shifted greener or warmer by another.
    private Color GrassTint(GroundCoverPlacement t)
    {
        var baseCol = GroundColor(t.X, t.Z, t.Y, 1f);
        var glow = TerrainNoise.Fbm(t.X / 7f, t.Z / 7f, 2, 9201);
        var chroma = TerrainNoise.Fbm(t.X / 23f, t.Z / 23f, 2, 9202);
        var c = baseCol * (0.92f + 0.3f * glow);
        // Positive chroma pulls greener and negative pulls warmer. Each clamp zeroes the other
        // lerp, so at most one applies.
        c = c.Lerp(new Color(baseCol.R * 0.75f, baseCol.G * 1.05f, baseCol.B * 0.8f), Mathf.Clamp(chroma, 0f, 1f) * 0.6f);
        c = c.Lerp(new Color(baseCol.R * 1.15f, baseCol.G * 1f, baseCol.B * 0.7f), Mathf.Clamp(-chroma, 0f, 1f) * 0.6f);
        // Multiplying the colour also scaled alpha, so it is reset.
        c.A = 1f;
        return c;
    }

    /// Picks a tuft's model from its height, biome and openness, with a
    /// hashed roll and a noise bias.
    private static GrassMeshes.Variant GrassVariant(GroundCoverPlacement t)
    {
        var roll = TerrainNoise.Hash01((int)Mathf.Floor(t.X * 3.1f), (int)Mathf.Floor(t.Z * 2.7f), 9101);
        var bias = TerrainNoise.Fbm(t.X / 9f, t.Z / 9f, 2, 9102);
        // Below 1.3 height only reeds or tall grass grow, whatever the biome.
        if (t.Y < 1.3f) return roll < 0.55f ? GrassMeshes.Variant.Reeds : GrassMeshes.Variant.Tall;
        // This is a substring match, so any biome name containing "forest" takes this branch,
        // ahead of openness.
        if (t.Biome.Contains("forest"))
            return roll < 0.3f ? GrassMeshes.Variant.Fern
                : roll < 0.55f ? GrassMeshes.Variant.Tall : GrassMeshes.Variant.Short;
        if (t.Open > 0.5f)
        {
            if (bias > 0.25f && roll < 0.7f) return GrassMeshes.Variant.Tall;
            return t.Biome == "meadows" && bias < -0.2f && roll < 0.3f
                ? GrassMeshes.Variant.Flowers : GrassMeshes.Variant.Short;
        }
        if (bias > -0.05f) return roll < 0.8f ? GrassMeshes.Variant.Tall : GrassMeshes.Variant.Short;
        return t.Biome == "meadows" && bias < -0.2f && roll < 0.3f ? GrassMeshes.Variant.Flowers
            : roll < 0.45f ? GrassMeshes.Variant.Tall : GrassMeshes.Variant.Short;
    }

    /// One instanced mesh for all placements of a kind in a chunk, each
    /// instance registered as its node's drawing; depleted nodes start hidden.
    /// With vary, instances get a hashed lean, stretch and tint.
    private MultiMeshInstance3D BuildProps(PropKind kind, List<PropPlacement> placements, Vector3 chunkOrigin,
        Mesh mesh, float scale, float from, float to, Func<PropPlacement, float> sizeOf = null,
        bool vary = false, bool crossFade = false, bool picture = false)
    {
        var mm = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            Mesh = mesh ?? _propMeshes[kind],
            UseColors = vary,
            InstanceCount = placements.Count,
        };
        for (var i = 0; i < placements.Count; i++)
        {
            var p = placements[i];
            // sizeOf replaces the placement's own scale. Its presence also turns on slope sinking
            // below.
            var size = sizeOf != null ? sizeOf(p) : p.Scale;
            var basis = new Basis(Vector3.Up, p.RotationY).Scaled(Vector3.One * size * scale);
            if (vary)
            {
                var tall = 0.85f + 0.35f * TreeHash(p.Id, 1u);
                var wide = 0.85f + 0.3f * TreeHash(p.Id, 2u);
                basis = picture
                    ? Basis.FromScale(new Vector3(wide, tall, wide) * p.Scale * scale)
                    : TreeLean(p.Id) * basis * Basis.FromScale(new Vector3(wide, tall, wide));
            }
            var origin = new Vector3(p.X,
                p.Y - 0.1f - (sizeOf == null ? 0f : SlopeSink(p, mm.Mesh, sizeOf(p))), p.Z) - chunkOrigin;
            var transform = new Transform3D(basis, origin);
            if (!_nodeInstances.TryGetValue(p.Id, out var drawings))
                _nodeInstances[p.Id] = drawings = new();
            // The unhidden transform is stored so later sways start from the standing pose.
            drawings.Add((mm, i, transform));
            mm.SetInstanceTransform(i, Changes?.IsDepleted(p.Id) == true ? Hidden : transform);
            if (vary)
            {
                var shade = 0.82f + 0.3f * TreeHash(p.Id, 6u);
                var warm = TreeHash(p.Id, 7u) - 0.5f;
                mm.SetInstanceColor(i, new Color(shade * (1f + warm * 0.12f), shade, shade * (1f - warm * 0.15f),
                    picture && TreeHash(p.Id, 9u) < 0.5f ? 0f : 1f));
            }
        }

        var rock = kind is PropKind.Rock or PropKind.Boulder;
        // The shared rock or foliage override is used only for default meshes of kinds without
        // models.
        var instance = mesh == null && !_modelled.Contains(kind)
            ? new MultiMeshInstance3D { Multimesh = mm, MaterialOverride = rock ? _rockMaterial : _foliageMaterial }
            : new MultiMeshInstance3D { Multimesh = mm };
        // Cross-fading ranges get no margin and no Self fade mode. Other ranges fade over 4 units.
        var margin = crossFade ? 0f : 4f;
        if (from > 0f)
        {
            instance.VisibilityRangeBegin = from;
            instance.VisibilityRangeBeginMargin = margin;
        }
        if (to > 0f)
        {
            instance.VisibilityRangeEnd = to;
            instance.VisibilityRangeEndMargin = margin;
        }
        if (!crossFade && (from > 0f || to > 0f))
            instance.VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self;
        return instance;
    }

    /// The modelled props' colliders in one stone body: the model's convex
    /// parts where it has them, else its single hull.
    private StaticBody3D BuildModelColliders(List<PropPlacement> props, Vector3 chunkOrigin)
    {
        var body = new StaticBody3D { Name = "Models" };
        body.SetMeta(StepMeta, "stone");
        body.AddToGroup(AnchorGroup);
        foreach (var p in props)
        {
            if (!_library.Draws(p.Kind)) continue;
            var c = Pick(p);
            var place = new Transform3D(new Basis(Vector3.Up, p.RotationY).Scaled(Vector3.One * c.Size),
                new Vector3(p.X, p.Y - 0.1f - SlopeSink(p, c.Family.Variants[c.Variant], c.Size), p.Z) - chunkOrigin);
            // Depleted nodes start with their colliders disabled.
            var gone = Changes?.IsDepleted(p.Id) == true;
            var parts = c.Family.Parts?[c.Variant];
            if (parts != null && parts.Length > 0)
            {
                var shapes = parts
                    .Select(part => new CollisionShape3D { Shape = part, Transform = place, Disabled = gone })
                    .ToList();
                foreach (var shape in shapes) body.AddChild(shape);
                // The first part is the node's main collider and the rest are kept alongside it.
                _nodeColliders[p.Id] = shapes[0];
                _nodeMoreColliders[p.Id] = shapes.Skip(1).ToList();
            }
            else if (c.Family.Hulls[c.Variant] is { } hull)
            {
                var col = new CollisionShape3D { Shape = hull, Transform = place, Disabled = gone };
                body.AddChild(col);
                _nodeColliders[p.Id] = col;
            }
        }
        return body;
    }

    private StaticBody3D BuildTrunks(List<PropPlacement> props, Vector3 chunkOrigin)
    {
        var body = new StaticBody3D { Name = "Trunks" };
        body.SetMeta(StepMeta, "wood");
        foreach (var p in props)
        {
            if (p.Kind == PropKind.DeadTree && _cardTrees.TryGetValue(PropKind.DeadTree, out var deadCards))
            {
                // A dead tree's card blocks with a box sized to its drawing.
                var box = deadCards[(int)((ulong)(p.Id * 2654435761L) % (ulong)deadCards.Length)].GetAabb();
                var col = new CollisionShape3D
                {
                    Shape = new BoxShape3D { Size = new Vector3(box.Size.X * 0.9f, box.Size.Y * 0.6f, Mathf.Min(box.Size.Z, 1f)) * p.Scale },
                    Transform = new Transform3D(new Basis(Vector3.Up, p.RotationY),
                        new Vector3(p.X, p.Y + box.Size.Y * 0.3f * p.Scale, p.Z) - chunkOrigin),
                    Disabled = Changes?.IsDepleted(p.Id) == true,
                };
                body.AddChild(col);
                _nodeColliders[p.Id] = col;
            }
            else if (IsTree(p.Kind))
            {
                // Centred at 1.1 × scale and 2.4 × scale tall, the cylinder runs from 0.1 × scale
                // below the base up to 2.3 × scale.
                var scale = p.Scale * VisualScale(p.Kind);
                var col = new CollisionShape3D
                {
                    Shape = new CylinderShape3D { Radius = TrunkRadius(p.Kind) * p.Scale, Height = 2.4f * scale },
                    Position = new Vector3(p.X, p.Y + 1.1f * scale, p.Z) - chunkOrigin,
                    Disabled = Changes?.IsDepleted(p.Id) == true,
                };
                body.AddChild(col);
                _nodeColliders[p.Id] = col;
            }
        }
        return body;
    }

    /// sRGB-declared constants authored as 8-bit swatches, converted to the
    /// linear values the renderer works in.
    private static Color Linear(string hex) => Color.FromHtml(hex).SrgbToLinear();

    private static ShaderMaterial Material(string shaderPath)
    {
        var shader = GD.Load<Shader>(shaderPath);
        var mat = new ShaderMaterial();
        mat.Shader = shader;
        return mat;
    }
}
