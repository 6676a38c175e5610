using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Valhalla.Core.Data;
using Valhalla.Core.World;
using Valhalla.Core.Gameplay;

namespace Valhalla.World;

// The terrain node: its ground, the props on it, felled logs and snow.
public partial class TerrainWorld : Node3D
{
    public event System.Action<long, Transform3D> LogMoving;
    public event System.Action<Valhalla.Core.Gameplay.FelledLog> LogSettled;
    public Valhalla.Core.World.SnowCover Snow { get; set; }
    public BiomeAtmosphere Atmosphere { get; set; }
    private Vector2 _coverOrigin = new(float.NaN, float.NaN);

    /// <summary>
    /// Show the stump a felled tree leaves, with a collider the size of its cut, or take it away again.
    /// </summary>
    private void ShowStump(long nodeId, bool show)
    {
        if (!show)
        {
            // Taking a stump away also forgets that it was burnt.
            if (_stumps.Remove(nodeId, out var gone) && Godot.GodotObject.IsInstanceValid(gone)) gone.QueueFree();
            _scorched.Remove(nodeId);
            return;
        }
        if (_stumps.ContainsKey(nodeId) || TreeAt(nodeId) is not var (pl, parent, mm, xf)) return;
        if (!_stumpMeshes.TryGetValue(pl.Kind, out var m)) _stumpMeshes[pl.Kind] = m = TreeMeshes.CutStump(pl.Kind, TrunkRadius(pl.Kind));
        var mesh = new MeshInstance3D { Mesh = m, Transform = xf };
        if (_scorched.Contains(nodeId)) mesh.MaterialOverride = Char; // a fire takes more than the tree standing
        float girth = Girth(pl), height = TreeMeshes.CutHeight(TrunkRadius(pl.Kind)) * xf.Basis.Y.Length();
        // The box is height + 0.6 tall and centred at (height - 0.6)/2. It reaches from 0.6 below
        // the stump's origin to its cut, and it is 1.6 times the girth across.
        var body = new StaticBody3D { Position = xf.Origin + Vector3.Up * (height - 0.6f) / 2 };
        body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(girth * 1.6f, height + 0.6f, girth * 1.6f) } });
        mesh.TopLevel = false;
        parent.AddChild(mesh);
        parent.AddChild(body);
        // Only the mesh is kept in _stumps, so its collider is freed when the mesh leaves the
        // tree.
        mesh.TreeExiting += () => { if (Godot.GodotObject.IsInstanceValid(body)) body.QueueFree(); };
        _stumps[nodeId] = mesh;
    }

    /// <summary>
    /// Ground that has been built over (floors and stairs), as a mask texture over the world around the focus
    /// that the ground shader reads.
    /// </summary>
    private static void MarkGroundCover(Node3D node, Valhalla.Core.Data.BuildingPieceDef def)
    {
        switch (def.Shape)
        {
            case "floor": case "stairs": break; // stepped on; a wall's footprint is already the ground it stands on
            default: return;
        }
        node.AddToGroup(GroundCoverGroup);
        // The meta holds half-width, half-depth and how far the piece sits above its underside:
        // 0.05 plus Sink for floors, 0 for stairs.
        node.SetMeta("cover", new Vector3(def.Size[0] / 2, def.Size[2] / 2, def.Shape == "floor" ? 0.05f + def.Sink : 0));
    }

    private void UpdateGroundCover(double delta)
    {
        if (Focus == null) return;
        var center = new Vector2(Focus.GlobalPosition.X, Focus.GlobalPosition.Z);
        _coverTimer -= delta;
        // A NaN origin forces the first placement. After that the mask window moves only when the
        // focus strays a quarter of CoverSize from its centre.
        bool recenter = float.IsNaN(_coverOrigin.X) || (center - (_coverOrigin + Vector2.One * CoverSize / 2)).Length() > CoverSize / 4;
        if (_coverTimer > 0 && !recenter) return;
        _coverTimer = 0.5;
        if (recenter) _coverOrigin = center - Vector2.One * CoverSize / 2;
        _coverImage ??= Image.CreateEmpty(256, 256, false, Image.Format.L8);
        // The whole mask is redrawn from every cover node on each pass.
        _coverImage.Fill(Colors.Black);
        const float cell = CoverSize / 256;
        foreach (Node3D node in GetTree().GetNodesInGroup(GroundCoverGroup).OfType<Node3D>())
        {
            if (!node.IsInsideTree() || !node.HasMeta("cover")) continue;
            Vector3 size = (Vector3)node.GetMeta("cover");
            Vector3 pos = node.GlobalPosition;
            // A piece whose underside is more than 0.6 above the terrain is left off the mask.
            if (pos.Y - size.Z > _terrain.HeightAt(pos.X, pos.Z) + 0.6f) continue; // an upper story doesn't cover the ground
            float yaw = node.GlobalRotation.Y, co = Mathf.Cos(yaw), sn = Mathf.Sin(yaw);
            // halfX + halfZ is at least the half-diagonal, so this box holds the rectangle at any
            // yaw.
            float reach = size.X + size.Y + CoverMargin;
            int x0 = Mathf.FloorToInt((pos.X - reach - _coverOrigin.X) / cell), x1 = Mathf.CeilToInt((pos.X + reach - _coverOrigin.X) / cell);
            int y0 = Mathf.FloorToInt((pos.Z - reach - _coverOrigin.Y) / cell), y1 = Mathf.CeilToInt((pos.Z + reach - _coverOrigin.Y) / cell);
            for (int ix = Mathf.Max(x0, 0); ix <= Mathf.Min(x1, 255); ix++)
            for (int iy = Mathf.Max(y0, 0); iy <= Mathf.Min(y1, 255); iy++)
            {
                float lx = _coverOrigin.X + (ix + 0.5f) * cell - pos.X, lz = _coverOrigin.Y + (iy + 0.5f) * cell - pos.Z;
                float x = lx * co - lz * sn, z = lx * sn + lz * co; // into the shape's own frame
                if (Mathf.Abs(x) <= size.X + CoverMargin && Mathf.Abs(z) <= size.Y + CoverMargin)
                    _coverImage.SetPixel(ix, iy, Colors.White);
            }
        }
        // The texture is made once and then updated in place. This relies on the image staying
        // 256×256 L8.
        if (_coverTexture == null) { _coverTexture = ImageTexture.CreateFromImage(_coverImage); RenderingServer.GlobalShaderParameterSet("built_mask", _coverTexture); }
        else _coverTexture.Update(_coverImage);
        RenderingServer.GlobalShaderParameterSet("built_mask_rect", new Vector3(_coverOrigin.X, _coverOrigin.Y, CoverSize));
    }

    public bool SimulatesLogs { get; set; }

    /// <summary>
    /// Where a log lies: from its start point along its direction, centred on its length and rolled about
    /// its own axis.
    /// </summary>
    public static Transform3D PoseOf(FelledLog l)
    {
        var dir = new Vector3(l.DirX, l.DirY, l.DirZ).Normalized();
        // Logs with Tree 0 get lifted by 0.82 of their radius (0.615 at radius 0.75). WithPose
        // turns a Tree of 0 into -1, so a pose read back from a body is never lifted a second
        // time.
        float y = l.Tree == 0 ? l.Y + l.Radius * 0.82f : l.Y;
        var center = new Vector3(l.X, y, l.Z) + dir * (l.Length / 2);
        return new Transform3D(BasisOf(dir, l.Roll), center);
    }

    /// <summary>The log data for a pose: the line's stump end, rolled by however much the Y axis ended up turned about it.</summary>
    public static Valhalla.Core.Gameplay.FelledLog WithPose(Valhalla.Core.Gameplay.FelledLog l, Transform3D t)
    {
        var dir = t.Basis.X.Normalized();
        var left = t.Origin - dir * (l.Length / 2);
        var y = BasisOf(dir, 0).Y;
        // Roll is measured against the unrolled frame BasisOf builds for the same direction, so
        // PoseOf(WithPose(l, t)) gives back t's orientation.
        float roll = y.SignedAngleTo(t.Basis.Y.Normalized(), dir);
        return l with { X = left.X, Y = left.Y, Z = left.Z, DirX = dir.X, DirY = dir.Y, DirZ = dir.Z, Roll = roll, Tree = l.Tree == 0 ? -1 : l.Tree };
    }

    private static Basis BasisOf(Vector3 dir, float roll)
    {
        // Near vertical, Up has almost nothing left once its part along dir is taken away, so Back
        // is used as the reference there.
        var up = Mathf.Abs(dir.Y) > 0.98f ? Vector3.Back : Vector3.Up;
        var y = (up - dir * up.Dot(dir)).Normalized();
        // The log's length runs along local X, the same axis RoundShape and PieceMesh lay the
        // pieces along.
        return new Basis(dir, y, dir.Cross(y)) * new Basis(Vector3.Right, roll);
    }

    /// <summary>
    /// Put a committed log in the world as a body made of its pieces. A falling log starts where its tree
    /// was cut, leaning as the tree did; pushed as well, it first tips over about its foot.
    /// </summary>
    public void AddLog(Valhalla.Core.Gameplay.FelledLog log, bool falling = false, Vector3? push = null, bool loose = false)
    {
        if (_logs.ContainsKey(log.Id)) { UpdateLog(log); return; }
        var kind = Valhalla.Core.World.VegetationScatter.ParseKind(log.Prop);
        float pieceLength = log.PieceLength;
        var body = new RigidBody3D
        {
            Name = $"Log_{log.Id}",
            Mass = Mathf.Clamp(100f * log.Length / 12 * Mathf.Pow(log.Radius / 0.75f, 2), 25, 900),
            LinearDamp = 0.35f,
            AngularDamp = 1.6f,
            PhysicsMaterialOverride = LogPhysics,
            CanSleep = true,
            Freeze = !SimulatesLogs || !(falling || loose),
            FreezeMode = SimulatesLogs ? RigidBody3D.FreezeModeEnum.Static : RigidBody3D.FreezeModeEnum.Kinematic, // a copy that isn't simulated is moved to the poses it is sent
        };
        var pieces = new Dictionary<int, (Node3D, CollisionShape3D)>();
        // Left is a bitmask of the remaining pieces, so a whole 4-piece log has Left 15. A whole
        // log draws one mesh and keeps null meshes per piece.
        bool whole = log.Left == (1 << log.Pieces) - 1;
        for (int p = 0; p < log.Pieces; p++)
        {
            if (!log.Has(p)) continue;
            float x0 = -log.Length / 2 + p * pieceLength;
            var shape = new CollisionShape3D { Shape = RoundShape(log.Radius * 0.96f, x0, pieceLength) }; // a touch thinner than the wood
            body.AddChild(shape);
            pieces[p] = (whole ? null : PieceMesh(body, kind, log, x0, pieceLength), shape);
        }
        AddChild(body);
        if (_scorched.Contains(log.Tree)) { CharIt(body); body.ChildEnteredTree += CharIt; } // pieces added later go black as they're placed
        var pose = PoseOf(log);
        (Vector3, Vector3)? launch = loose && push is { } shove ? (shove, Vector3.Zero) : null; // a loose log leaves with the blow's speed
        Topple tipping = null;
        if (falling && log.Tree != 0 && TreeAt(log.Tree) is var (pl, tp, _, txf)) // the tree carried the log: one body falls, it doesn't swap one for the other
        {
            if (_nodeColliders.TryGetValue(log.Tree, out var col)) col.Disabled = true; // the trunk comes down with it
            var cut = (tp.Transform * txf) * new Vector3(0, TreeMeshes.CutHeight(TrunkRadius(pl.Kind)), 0) + Vector3.Up * 0.05f;
            var dir = TreeLean(pl.Id) * Vector3.Up; dir = dir.Normalized();
            pose = new Transform3D(BasisOf(dir, 0), cut + dir * (log.Length / 2));
            if (push is { } dv && SimulatesLogs)
            {
                // The log tips over an edge of its foot: mostly the way the tree leans, turned a little
                // toward where the blow came from.
                var toward = new Vector3(dv.X, 0, dv.Z); toward = toward.LengthSquared() > 0.001f ? toward.Normalized() : Vector3.Forward;
                // The lean counts four times as much as the blow's direction, so the blow only
                // turns the fall a little.
                var lift = (toward + new Vector3(dir.X, 0, dir.Z) * 4).Normalized();
                var hit = cut + lift * (log.Radius * 0.96f);
                // A positive turn about Up × lift carries the top of the log toward lift.
                tipping = new Topple(hit, Vector3.Up.Cross(lift).Normalized(), pose);
                body.Freeze = true; body.FreezeMode = RigidBody3D.FreezeModeEnum.Kinematic; // it turns about its foot from here, under its weight, until it is a falling log
            }
        }
        body.GlobalTransform = pose; body.CanSleep = false; // awake until it has had a second to settle
        _logs[log.Id] = new LogView
        {
            Body = body,
            Pieces = pieces,
            Log = falling ? WithPose(log, pose) : log,
            Push = launch,
            Tipping = tipping,
            Whole = whole ? PieceMesh(body, kind, log, -log.Length / 2, log.Length) : null,
        };
    }

    private static ConvexPolygonShape3D RoundShape(float radius, float x0, float length)
    {
        var pts = new Vector3[24];
        for (int i = 0; i < 12; i++)
        {
            float a = i / 12f * Mathf.Tau;
            var r = new Vector3(
                0,
                Mathf.Cos(a) * radius,
                Mathf.Sin(a) * radius);
            pts[i] = r + new Vector3(x0, 0, 0);
            pts[i + 12] = r + new Vector3(x0 + length, 0, 0);
        }
        return new ConvexPolygonShape3D { Points = pts };
    }

    private Godot.Node3D PieceMesh(Godot.Node3D body, Valhalla.Core.World.PropKind kind, Valhalla.Core.Gameplay.FelledLog log, float x0, float length)
    {
        // Radius is rounded to 0.05 and length to 0.1, so close sizes share the mesh built for the
        // first of them.
        var key = (kind, Mathf.RoundToInt(log.Radius * 20), Mathf.RoundToInt(length * 10));
        if (!_logMeshes.TryGetValue(key, out var m)) _logMeshes[key] = m = TreeMeshes.LogPiece(kind, log.Radius, length);
        var mesh = new MeshInstance3D { Mesh = m, Position = new Vector3(x0, 0, 0) };
        body.AddChild(mesh);
        return mesh;
    }

    /// <summary>
    /// How far a standing tree leans out of plumb, as a basis: a tilt of up to four degrees about a level
    /// axis. Deterministic from the tree's id, so every client in a session sees the same leaning trees
    /// without the wire carrying it.
    /// </summary>
    private static Basis TreeLean(long id)
    {
        var axis = new Godot.Vector3(TreeHash(id, 3) - 0.5f, 0, TreeHash(id, 4) - 0.5f).Normalized();
        // The zero vector Normalized gives when both hashes sit at 0.5 falls back to Right.
        return new Godot.Basis(axis.LengthSquared() > 0.5f ? axis : Godot.Vector3.Right, Mathf.DegToRad(4 * TreeHash(id, 5)));
    }

    public void UpdateLog(Valhalla.Core.Gameplay.FelledLog log)
    {
        if (!_logs.TryGetValue(log.Id, out var drawn)) { AddLog(log); return; }
        bool cut = false;
        // The list copy lets pieces be removed while iterating.
        foreach (var (piece, (mesh, shape)) in drawn.Pieces.ToList())
        {
            if (log.Has(piece)) continue;
            mesh?.QueueFree(); shape.QueueFree(); drawn.Pieces.Remove(piece); cut = true;
        }
        // The first cut swaps the single whole-log mesh for one mesh per remaining piece.
        if (cut && drawn.Whole != null)
        {
            drawn.Whole.QueueFree(); drawn.Whole = null; // split pieces have their own visuals now
            var kind = Valhalla.Core.World.VegetationScatter.ParseKind(log.Prop);
            foreach (int piece in drawn.Pieces.Keys.ToList())
            {
                var (_, shape) = drawn.Pieces[piece];
                drawn.Pieces[piece] = (PieceMesh(drawn.Body, kind, log, -log.Length / 2 + piece * log.PieceLength, log.PieceLength), shape);
            }
        }
        if (SimulatesLogs)
        {
            // The pieces come from the update; where the log lies stays what the body says.
            drawn.Log = log with { X = drawn.Log.X, Y = drawn.Log.Y, Z = drawn.Log.Z, DirX = drawn.Log.DirX, DirY = drawn.Log.DirY, DirZ = drawn.Log.DirZ, Roll = drawn.Log.Roll };
            if (cut) Wake(drawn); // what's left may no longer rest where it lay
        }
        else { drawn.Log = log; drawn.Target = PoseOf(log); }
    }

    /// <summary>A blow at a log this side simulates: wake it and shove it.</summary>
    public void PushLog(long id, Vector3 at, Vector3 direction)
    {
        if (!SimulatesLogs || !_logs.TryGetValue(id, out var drawn)) return;
        Wake(drawn);
        // Scaling by mass gives every log the same 0.25 change in speed. Striking off-centre also
        // spins it.
        drawn.Body.ApplyImpulse(direction.Normalized() * drawn.Body.Mass * 0.25f, at - drawn.Body.GlobalPosition);
    }

    private static void Wake(LogView drawn)
    {
        drawn.Body.Freeze = false;
        // This restarts the one-second wait before it may sleep.
        drawn.Body.CanSleep = false;
        drawn.Body.Sleeping = false;
        drawn.Awake = 0; drawn.Still = 0;
    }

    public void MoveLog(long id, Transform3D pose)
    {
        if (_logs.TryGetValue(id, out var drawn)) drawn.Target = pose; // the body is eased toward it each physics frame
    }

    public void RemoveLog(long id)
    {
        if (_logs.Remove(id, out var drawn)) drawn.Body.QueueFree();
    }

    /// <summary>The log as this side last knew it, pose included; null when there is none.</summary>
    public Valhalla.Core.Gameplay.FelledLog CurrentLog(long id)
        => _logs.TryGetValue(id, out var d) ? d.Log : null;

    private void TickLogs(double delta)
    {
        foreach (var (id, drawn) in _logs)
        {
            var body = drawn.Body;
            if (!SimulatesLogs)
            {
                // 1 - e^(-14·dt) closes about 21% of the gap per frame at 60 fps, independent of
                // frame rate.
                if (drawn.Target is { } target) body.GlobalTransform = body.GlobalTransform.InterpolateWith(target, 1f - Mathf.Exp(-14f * (float)delta));
                continue;
            }
            switch (drawn.Tipping)
            {
                case { } toppling:
                    // A log tipping over its foot: it turns about that edge under its own weight, faster the
                    // further over it is, until past the tipping point the physics takes it with the speed it has.
                    toppling.Speed += (float)delta * Mathf.Max(0.25f, 9.8f / (drawn.Log.Length * 0.66f) * Mathf.Sin(toppling.Angle));
                    toppling.Angle += toppling.Speed * (float)delta;
                    var roll = new Basis(toppling.Axis, toppling.Angle);
                    body.GlobalTransform = new Transform3D(roll * toppling.Start.Basis, toppling.Foot + roll * (toppling.Start.Origin - toppling.Foot));
                    if (toppling.Angle >= TippingPoint)
                    {
                        drawn.Tipping = null;
                        body.FreezeMode = RigidBody3D.FreezeModeEnum.Static; body.Freeze = false;
                        body.AngularVelocity = toppling.Axis * toppling.Speed;
                        // The release velocity is the rigid turn about the foot (ω × r), so
                        // nothing jumps when physics takes over.
                        body.LinearVelocity = (toppling.Axis * toppling.Speed).Cross(body.GlobalPosition - toppling.Foot);
                    }
                    // A tipping log reports its pose while it turns, at the same fifteen-a-second
                    // rate.
                    if ((drawn.SendTimer -= delta) <= 0)
                    {
                        drawn.SendTimer = 1.0 / 15;
                        LogMoving?.Invoke(id, body.GlobalTransform);
                    }
                    break;

                case null when !body.Freeze:
                    if (drawn.Push is { } push) { drawn.Push = null; body.LinearVelocity += push.Item1; body.AngularVelocity += push.Item2; }
                    drawn.Awake += delta;
                    if (drawn.Awake > 1) body.CanSleep = true;
                    // The data follows the body, so what is reported is where the log lies now.
                    drawn.Log = WithPose(drawn.Log, body.GlobalTransform);
                    bool quiet = body.LinearVelocity.Length() < 0.08f && body.AngularVelocity.Length() < 0.08f;
                    drawn.Still = quiet ? drawn.Still + delta : 0;
                    // && binds tighter than ||. A log settles once it is past one second awake and
                    // either sleeping or quiet for 0.8 s, or after 20 s whatever it is doing. Once
                    // frozen it drops out of this case, so LogSettled fires once per wake.
                    if (drawn.Awake > 1 && (body.Sleeping || drawn.Still > 0.8) || drawn.Awake > 20)
                    { body.Freeze = true; LogSettled?.Invoke(drawn.Log); }
                    else if ((drawn.SendTimer -= delta) <= 0)
                    {
                        drawn.SendTimer = 1.0 / 15; // fifteen reports a second
                        LogMoving?.Invoke(id, body.GlobalTransform);
                    }
                    break;
            }
        }
    }

    public override void _PhysicsProcess(double delta) => TickLogs(delta);

    /// <summary>The nearest lying log to a screen point, and which of its pieces that point is over.</summary>
    public (Valhalla.Core.Gameplay.FelledLog log, int piece)? FindLogOnScreen(Camera3D camera, Vector2 screen, float maxPixels,
        System.Func<Vector3, float, bool> visible = null)
    {
        (Valhalla.Core.Gameplay.FelledLog, int)? best = null;
        foreach (var drawn in _logs.Values)
        {
            var log = drawn.Log;
            foreach (int piece in drawn.Pieces.Keys)
            {
                var (x, y, z) = log.PieceCenter3(piece);
                var p = new Vector3(x, y + log.Radius * 0.5f, z); // half a radius above the piece's centre
                // Pieces over 40 away or behind the camera are not picked.
                if (!(camera.GlobalPosition.DistanceTo(p) > PickDistance) && !camera.IsPositionBehind(p))
                {
                    float d = camera.UnprojectPosition(p).DistanceTo(screen);
                    // The threshold shrinks to each hit, so the nearest piece on screen wins.
                    if (d < maxPixels && (visible == null || visible(p, log.Radius + 1.2f))) { maxPixels = d; best = (log, piece); }
                }
            }
        }
        return best;
    }

    /// <summary>Every lying log with a piece within reach of a point on the ground.</summary>
    public IEnumerable<Valhalla.Core.Gameplay.FelledLog> LogsNear(Vector3 position, float reach)
        => _logs.Values.Select(d => d.Log)
            .Where(l => { var (p, d) = l.Nearest(position.X, position.Z); return p >= 0 && d <= reach; });

    /// <summary>The closest lying log to a point on the ground, within reach.</summary>
    public Valhalla.Core.Gameplay.FelledLog FindLogNear(Vector3 position, float reach)
    {
        Valhalla.Core.Gameplay.FelledLog best = null;
        foreach (var drawn in _logs.Values)
        {
            var log = drawn.Log;
            var (piece, dist) = log.Nearest(position.X, position.Z);
            // The reach shrinks to each hit, so the closest log wins.
            if (piece >= 0 && dist <= reach) { reach = dist; best = log; }
        }
        return best;
    }


    // ---- snow ---------------------------------------------------------------

    public Func<IEnumerable<Node3D>> Treaders { get; set; }

    /// <summary>
    /// Forces every biome's snow to this depth (none at zero or below) instead of the depth the calendar gives.
    /// </summary>
    public static float? SnowOverride { get; set; }

    /// <summary>The index of the biome at (x, z) in the order the snow lines are kept.</summary>
    private float BiomeIndex(float x, float z) => _biomeIndex.GetValueOrDefault(_terrain.BiomeAt(x, z).Id);

    private void IndexBiomes(GameData data)
    {
        // Only the first eight biomes get a snow index. The others fall to 0 in BiomeIndex and to
        // no snow in SnowDepthAt.
        _biomeOrder = data.Biomes.Values.Take(8).ToArray();
        for (int i = 0; i < _biomeOrder.Length; i++) _biomeIndex[_biomeOrder[i].Id] = i;
    }

    private void UpdateSnow(double delta)
    {
        UpdateTrails(delta);
        UpdateHeat(delta);
        UpdateCaps(delta);
        if (Snow == null || Now == null || _groundMaterial == null) return;
        if ((_snowTimer -= delta) <= 0)
        {
            _snowTimer = 3; double now = Now();
            for (int i = 0; i < _biomeOrder.Length; i++)
            {
                float depth = 0f;
                // With an override, a positive depth puts the line at 0.5 and zero or less gives
                // 1000. Any line over 500 counts as no snow.
                float line = SnowOverride is float h ? (depth = h) > 0 ? .5f : 1000 : Snow.SnowLine(_biomeOrder[i], now, out depth);
                // Without snow the depth eases to zero while the line holds still, so snow thins
                // where it is. On the first pass it starts at 1000.
                _snowTargets[i] = line > 500 ? new Vector4(_snowStarted ? _snowLines[i].X : 1000, 0, 0, 0)
                                             : new Vector4(line, depth, 0, 0);
                // The first pass takes its targets at once, so loading in doesn't show snow easing
                // in.
                if (!_snowStarted) _snowLines[i] = _snowTargets[i];
            }
            _snowStarted = true;
        }
        // An exponential approach: a new snow line is reached quickly at first and settles in gently.
        float rate = 1 - Mathf.Exp(-(float)delta / 1.5f);
        for (int i = 0; i < _biomeOrder.Length; i++)
        {
            // When no snow lies, the line jumps straight to the new one, so a fresh fall appears
            // in place instead of sweeping across from where the last snow melted.
            if (_snowLines[i].Y <= 0.001f && _snowTargets[i].Y > 0) _snowLines[i].X = _snowTargets[i].X; // a fresh snowfall lands where new snow goes
            _snowLines[i] = _snowLines[i].Lerp(_snowTargets[i], rate);
        }
        _groundMaterial.SetShaderParameter("snow_lines", _snowLines);
        if (Focus is { } f && _biomeIndex.TryGetValue(_terrain.BiomeAt(f.GlobalPosition.X, f.GlobalPosition.Z).Id, out int here))
            RenderingServer.GlobalShaderParameterSet("snow_here", _snowLines[here]);
    }

    /// <summary>
    /// How much snow is actually underfoot right now: the same line, depth and smooth edge the ground is drawn
    /// with, as a figure instead of a colour.
    /// </summary>
    public float SnowDepthAt(Godot.Vector3 at)
    {
        if (Snow == null || _terrain == null) return 0;
        int i = _biomeIndex.GetValueOrDefault(_terrain.BiomeAt(at.X, at.Z).Id, -1);
        if (i < 0 || _snowLines[i].Y <= 0.001f) return 0;
        float h = _terrain.HeightAt(at.X, at.Z);
        // Snow fades in over ±0.6 around the line and only on ground whose upness is above 0.5.
        float flat = TerrainNoise.SmoothStep(_snowLines[i].X - .6f, _snowLines[i].X + .6f, h)
                   * TerrainNoise.SmoothStep(.5f, .72f, _terrain.UpnessAt(at.X, at.Z)); // not on a wall or a lip
        // Depth is capped at 2, so flat ground with no trail, heat or shelter holds at most 0.64.
        return Mathf.Min(_snowLines[i].Y, 2) * flat * .32f * (1 - TrailAt(at.X, at.Z) * .85f) * (1 - HeatAt(at)) * (1 - ShelterAt(at.X, at.Z));
    }
}
