using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Valhalla.Core.Gameplay;
using Valhalla.Core.World;

namespace Valhalla.World;

public partial class TerrainWorld : Node3D
{
    /// <summary>How sheltered a point is by a roof over it, from 0 to 1.</summary>
    float ShelterAt(float x, float z)
    {
        if (float.IsNaN(_trailOrigin.X)) return 0;
        var tx = (int)((x - _trailOrigin.X) / TrailSize * TrailPixels);
        var ty = (int)((z - _trailOrigin.Y) / TrailSize * TrailPixels);
        if (tx < 0 || ty < 0 || tx >= TrailPixels || ty >= TrailPixels) return 0;
        // Channel 2 of each pixel holds shelter. Channel 1 holds prints and channel 0 holds the
        // weight between them.
        return _trail[(ty * TrailPixels + tx) * 4 + 2] / 255f;
    }
    void AddRoof(MeshInstance3D drawn)
    {
        _roofs.Add(drawn);
    }
    void UpdateShelter(double delta)
    {
        // The shelter map is rebuilt from scratch every 2 s, so a roof that is gone stops
        // sheltering.
        if (float.IsNaN(_trailOrigin.X) || (_shelterTimer -= delta) > 0) return;
        _shelterTimer = 2;
        // Clear the shelter channel, then lay every roof back into it.
        for (var i = 2; i < _trail.Length; i += 4) _trail[i] = 0;
        // Freed roofs are dropped before they are cast and read.
        _roofs.RemoveAll(r => !GodotObject.IsInstanceValid(r));
        const float res = TrailPixels / TrailSize;
        foreach (var drawn in _roofs)
        {
            if (!drawn.IsInsideTree() || drawn.Mesh == null) continue;
            var box = drawn.GlobalTransform * drawn.Mesh.GetAabb();
            // A 0.3 m margin lets shelter reach a little past the roof outline.
            var ox = box.Position.X - 0.3f; var ex = box.End.X + 0.3f;
            var oz = box.Position.Z - 0.3f; var ez = box.End.Z + 0.3f;
            if (ex < _trailOrigin.X || ez < _trailOrigin.Y
                || ox > _trailOrigin.X + TrailSize || oz > _trailOrigin.Y + TrailSize) continue;
            for (var ty = Math.Max(0, (int)((oz - _trailOrigin.Y) * res));
                 ty <= Math.Min(TrailPixels - 1, (int)((ez - _trailOrigin.Y) * res)); ty++)
            for (var tx = Math.Max(0, (int)((ox - _trailOrigin.X) * res));
                 tx <= Math.Min(TrailPixels - 1, (int)((ex - _trailOrigin.X) * res)); tx++)
            {
                var wx = _trailOrigin.X + (tx + 0.5f) / res;
                var wz = _trailOrigin.Y + (ty + 0.5f) / res;
                // Edge is the distance from the pixel centre to the nearest side of the padded
                // box. SmoothStep over 0 to 0.9 m makes a pixel at the padded edge 0, one 0.45 m
                // in about 127, and full shelter 0.6 m inside the real roof outline.
                var edge = Mathf.Min(Mathf.Min(wx - ox, ex - wx), Mathf.Min(wz - oz, ez - wz));
                var i = (ty * TrailPixels + tx) * 4 + 2;
                // Max keeps the strongest value where roofs overlap.
                _trail[i] = (byte)Math.Max(_trail[i], (int)(Mathf.SmoothStep(0f, 0.9f, edge) * 255));
            }
        }
        _trailDirty = true;
    }
    float TrailAt(float x, float z)
    {
        if (float.IsNaN(_trailOrigin.X)) return 0;
        var tx = (int)((x - _trailOrigin.X) / TrailSize * TrailPixels);
        var ty = (int)((z - _trailOrigin.Y) / TrailSize * TrailPixels);
        if (tx < 0 || ty < 0 || tx >= TrailPixels || ty >= TrailPixels) return 0;
        return _trail[(ty * TrailPixels + tx) * 4] / 255f;
    }
    /// <summary>Where the snow is lying.</summary>
    public bool SnowLiesAt(float x, float z, float y)
    {
        if (Snow == null) return false;
        var i = _biomeIndex.GetValueOrDefault(_terrain.BiomeAt(x, z).Id, -1);
        // This test is stricter than SnowLevelAt: the amount must be over 0.4, and the point must
        // be 0.5 above the line.
        return i >= 0 && _snowLines[i].Y > 0.4f
            && y > _snowLines[i].X + 0.5f
            && _terrain.UpnessAt(x, z, 1f) > 0.6f   // snow needs a surface, not a wall
            && ShelterAt(x, z) < 0.5f;       // or roof
    }
    void UpdateTrails(double delta)
    {
        UpdateShelter(delta);
        if (Focus == null || _groundMaterial == null) return;
        var f = Focus.GlobalPosition;
        // The origin snaps to an 8-unit grid, so the buffer moves only in whole steps rather than
        // every frame.
        var origin = new Vector2(Mathf.Snapped(f.X, 8) - TrailSize / 2, Mathf.Snapped(f.Z, 8) - TrailSize / 2);
        if (origin != _trailOrigin) MoveTrails(origin);
        if (Treaders != null) foreach (var who in Treaders())
        {
            var p = who.GlobalPosition;
            // Footsteps come from the ground: drifting in the air leaves none.
            var grounded = who is CharacterBody3D cb && cb.IsOnFloor();
            var id = who.GetInstanceId();
            // On first sight, or while airborne, only the position is kept and the next print goes
            // on the right. After landing, the stride is measured from the last airborne spot.
            if (!_treads.TryGetValue(id, out var last) || !grounded)
            {
                _treads[id] = (p, false);
                continue;
            }
            var step = new Vector2(p.X - last.At.X, p.Z - last.At.Z);
            // The last position is left unchanged, so short moves add up until one reaches 0.42 m.
            if (step.Length() < 0.42f) continue;          // standing, or not far enough to print
            var forward = step.Normalized();
            var side = new Vector2(-forward.Y, forward.X) * (last.Left ? 0.13f : -0.13f);
            Stamp(new Vector2(p.X, p.Z) + side, forward, true);      // the planted print
            Stamp(new Vector2(p.X, p.Z), forward, false);            // the body's weight between them
            // Only treads in snow deeper than 0.05 are remembered for RestampTreads.
            if (Now != null && SnowDepthAt(p) > 0.05f)
                Changes?.Tread(p.X, p.Z, Now());
            _treads[id] = (p, !last.Left);
        }
        // Prints fill back in over time, faster while it snows.
        _trailDrift += delta;
        // Fading runs every 2 s, by 1 or by 6 per step. A full print fills in after about 510 s in
        // calm and about 85 s while snowing. The shelter channel is not faded.
        if (_trailDrift > 2)
        {
            var snowing = Atmosphere?.Current.Particles is { } a
                && a.GetValueOrDefault("snow") > 0.2f;
            var ease = snowing ? 6 : 1;   // falling snow fills a line back in sooner
            for (var i = 0; i < _trail.Length; i += 4)
            {
                // The arithmetic is done in int and floored at 0 so a byte never wraps round to
                // 255.
                _trail[i] = (byte)Math.Max(0, _trail[i] - ease);
                _trail[i + 1] = (byte)Math.Max(0, _trail[i + 1] - ease);
            }
            _trailDrift = 0;
            _trailDirty = true;
        }
        // The upload happens at most ten times a second, and only when something changed.
        if ((_trailTimer -= delta) > 0 || !_trailDirty) return;
        _trailTimer = 0.1;
        _trailDirty = false;
        // The texture is created and bound once. Later uploads refresh that same texture with the
        // same size and format.
        if (_trailImage == null)
        {
            _trailImage = Image.CreateFromData(TrailPixels, TrailPixels, false, Image.Format.Rgba8, _trail);
            _trailTexture = ImageTexture.CreateFromImage(_trailImage);
            _groundMaterial.SetShaderParameter("snow_trail", _trailTexture);
        }
        else { _trailImage.SetData(TrailPixels, TrailPixels, false, Image.Format.Rgba8, _trail); _trailTexture.Update(_trailImage); }
        _groundMaterial.SetShaderParameter("snow_trail_rect", new Vector3(_trailOrigin.X, _trailOrigin.Y, TrailSize));
    }
    void MoveTrails(Vector2 origin)
    {
        if (!float.IsNaN(_trailOrigin.X))
        {
            // The shift is in whole pixels. New pixel (x, y) reads old pixel (x+dx, y+dy), which
            // is the same world point.
            var dx = Mathf.RoundToInt((origin.X - _trailOrigin.X) / TrailSize * TrailPixels);
            var dy = Mathf.RoundToInt((origin.Y - _trailOrigin.Y) / TrailSize * TrailPixels);
            var was = (byte[])_trail.Clone();
            // The buffer is cleared first so pixels with no source come in blank. Alpha is never
            // copied and stays 0.
            System.Array.Clear(_trail, 0, _trail.Length);
            for (var y = 0; y < TrailPixels; y++)
            {
                var sy = y + dy;
                if (sy < 0 || sy >= TrailPixels) continue;
                for (var x = 0; x < TrailPixels; x++)
                {
                    var sx = x + dx;
                    if (sx < 0 || sx >= TrailPixels) continue;
                    var to = (y * TrailPixels + x) * 4; var from = (sy * TrailPixels + sx) * 4;
                    _trail[to] = was[from]; _trail[to + 1] = was[from + 1]; _trail[to + 2] = was[from + 2];
                }
            }
        }
        _trailOrigin = origin;
        // Treads that come into the moved area are laid back down from what is remembered of them.
        RestampTreads();
        _trailDirty = true;
    }
    /// <summary>Where the player has been, printed again from the memory rather than from where they stand.
    /// A stamp still fading goes down at its fading strength, and a print faces the way the treads
    /// around it ran.</summary>
    public void RestampTreads()
    {
        if (Changes == null || Now == null || float.IsNaN(_trailOrigin.X)) return;
        var now = Now();
        var c = _trailOrigin + new Vector2(TrailSize / 2, TrailSize / 2);
        // A radius of 0.75 × TrailSize reaches past the square's corners (half-diagonal ≈ 0.707 ×
        // size), so the whole area is covered.
        var marks = Changes.TreadsNear(c.X, c.Y, TrailSize * 0.75f).ToList();
        var spots = marks.Select(t => new Vector2(t.X, t.Z)).ToList();
        for (var i = 0; i < marks.Count; i++)
        {
            var (x, z, age) = marks[i];
            var strength = WorldChanges.TrailLeft(age, now);
            if (strength <= 0.05f) continue;
            var at = new Vector2(x, z);
            Stamp(at, Vector2.Right, false, strength);
            // which way: toward the farthest neighbouring tread close by, or right when there is none
            var heading = System.Linq.Enumerable.DefaultIfEmpty(spots
                .Where(o => { var d = o.DistanceTo(at); return d > 0.3f && d < 1.2f; })
                .Select(o => o - at), Vector2.Right).OrderByDescending(d => d.Length()).First().Normalized();
            // Plus binds tighter than &, so this is the parity of the half-metre cell the tread
            // lies in. The same spot picks the same foot every time it is restamped.
            var side = ((int)Math.Floor(x * 2) + (int)Math.Floor(z * 2) & 1) == 0 ? 0.13f : -0.13f;
            Stamp(at + new Vector2(-heading.Y, heading.X) * side, heading, true, strength * 0.9f);
        }
        _trailDirty = true;
    }
    void Stamp(Vector2 at, Vector2 along, bool print, float strength = 1f)
    {
        const float res = TrailPixels / TrailSize;
        var cx = (at.X - _trailOrigin.X) * res;
        var cy = (at.Y - _trailOrigin.Y) * res;
        // a print reaches about fourteen centimetres out, the weight between prints forty-five
        var rx = (print ? 0.14f : 0.45f) * res;
        // The bounding square uses the larger radius plus a pixel on each side. Pixels outside the
        // shape are skipped below.
        for (var ty = (int)(cy - rx - 1); ty <= (int)(cy + rx + 1); ty++)
            for (var tx = (int)(cx - rx - 1); tx <= (int)(cx + rx + 1); tx++)
            {
                if (tx < 0 || ty < 0 || tx >= TrailPixels || ty >= TrailPixels) continue;
                var delta = new Vector2(tx + 0.5f - cx, ty + 0.5f - cy) / res;
                float falloff;
                if (print)
                {
                    // The boot's sole along its own run (0.13 m) and across it (0.07 m).
                    var u = delta.Dot(along) / 0.13f;
                    var v = delta.Dot(new Vector2(-along.Y, along.X)) / 0.07f;
                    var d2 = u * u + v * v;
                    if (d2 > 1f) continue;
                    // The falloff is 1 at the centre of the sole and 0.5 at its rim.
                    falloff = 1f - d2 * 0.5f;   // the sole deepest, the rim shallow
                }
                else
                {
                    var d = delta.Length() / 0.45f;
                    if (d > 1f) continue;
                    // The weight between the prints: lighter than a boot.
                    falloff = 0.75f * (1f - d * d);
                }
                // Prints go to channel 1 and the weight between them to channel 0.
                var i = (ty * TrailPixels + tx) * 4 + (print ? 1 : 0);
                // Max means stamping again never deepens a mark beyond its strongest stamp.
                _trail[i] = (byte)Math.Max(_trail[i], (int)(falloff * strength * 255));
            }
        _trailDirty = true;
    }
    /// <summary>Gives a building piece a cap for the snow to lie on, hidden until the snow reaches it.</summary>
    void AddSnowCap(Node3D owner, MeshInstance3D drawn, StaticBody3D body, long piece = -1, Mesh surface = null)
    {
        var mesh = drawn.Mesh;
        var capMesh = mesh == null ? null : SnowCaps.For(surface ?? mesh);
        if (capMesh == null) return;
        var cap = new MeshInstance3D { Name = "Snow", Mesh = capMesh, Position = drawn.Position, Visible = false };
        owner.AddChild(cap);
        // Top is the highest point of the piece's bounds and is where the roof ray starts.
        var entry = new CapEntry { Owner = owner, Cap = cap, Drawn = drawn, Body = body, Top = mesh.GetAabb().End.Y, Piece = piece };
        if (SnowCaps.HasStraw(mesh)) entry.Straws.Add(drawn);
        _caps.Add(entry);
        // Only pieces with an id of 0 or more can be looked up by HeavySnowOn.
        if (piece >= 0) _capOfPiece[piece] = entry;
    }
    /// <summary>Whether the cap on a piece carries heavy snow under the open sky.</summary>
    public bool HeavySnowOn(long piece)
        => _capOfPiece.TryGetValue(piece, out var e) && GodotObject.IsInstanceValid(e.Owner)
           && !e.Roofed && e.Level >= 0.85f;
    /// <summary>Snow build-up at a point out in the world – the same reading a cap is given.</summary>
    float SnowLevelAt(Vector3 at)
    {
        if (Snow == null) return 0;
        var i = _biomeIndex.GetValueOrDefault(_terrain.BiomeAt(at.X, at.Z).Id, -1);
        if (i < 0) return 0;
        // Build-up ramps from 0 at 0.6 below the snow line to full at 0.6 above it. The amount
        // reaches full at 0.625, so an amount of 0.5 gives 0.8.
        return TerrainNoise.SmoothStep(_snowLines[i].X - 0.6f, _snowLines[i].X + 0.6f, at.Y)
             * Mathf.Clamp(_snowLines[i].Y * 1.6f, 0, 1);
    }
    /// <summary>The snow sits on a building: it reaches onto the faces that are allowed to take it
    /// and lies over no roof.</summary>
    void UpdateCaps(double delta)
    {
        if (Focus == null || _caps.Count == 0) return;
        if ((_capTimer -= delta) > 0) return;
        _capTimer = 0.25;
        var now = Godot.Time.GetTicksMsec() / 1000.0;
        var user = Focus.GlobalPosition;
        var space = GetWorld3D().DirectSpaceState;
        // Four passes a second look at no more than 64 caps each, round robin. With 256 caps, each
        // one is revisited about once a second.
        for (var looked = 0; looked < 64 && _caps.Count > 0; looked++)
        {
            _capCursor %= _caps.Count;
            var cap = _caps[_capCursor];
            if (!GodotObject.IsInstanceValid(cap.Owner) || !GodotObject.IsInstanceValid(cap.Cap) || !cap.Owner.IsInsideTree())
            {
                // A freed entry is removed without moving the cursor, because RemoveAt shifts the
                // next entry into this slot. An entry that is out of the tree is kept and stepped
                // past.
                if (!GodotObject.IsInstanceValid(cap.Owner) || !GodotObject.IsInstanceValid(cap.Cap)) _caps.RemoveAt(_capCursor);
                else _capCursor++;
                continue;
            }
            _capCursor++;
            var at = cap.Owner.GlobalTransform * cap.Foot;
            if (at.DistanceSquaredTo(user) > 90 * 90) { cap.Cap.Visible = false; Bury(cap, false); continue; }
            var level = SnowLevelAt(at) * (1 - HeatAt(at));
            if (level < 0.02f) { cap.Cap.Visible = false; cap.Level = 0; Bury(cap, false); continue; }
            if (!cap.Open && now >= cap.NextRoofCheck)
            {
                // The ray starts 5 cm above the piece's own top and skips its own body, so a piece
                // never counts as its own roof.
                var start = at + Vector3.Up * (cap.Top + 0.05f);
                var q = PhysicsRayQueryParameters3D.Create(start, start + Vector3.Up * 40, uint.MaxValue);
                if (cap.Body != null) q.Exclude = new Godot.Collections.Array<Godot.Rid> { cap.Body.GetRid() };
                cap.Roofed = space.IntersectRay(q).Count > 0;
                // The check repeats every 4 to 4.7 s. It is staggered by hash so the caps do not
                // all cast their rays on the same frame.
                cap.NextRoofCheck = now + 4 + (cap.GetHashCode() & 7) * 0.1;
                cap.Drawn?.SetInstanceShaderParameter("snow_cover", cap.Roofed ? 0f : 1f);
            }
            cap.Cap.Visible = !cap.Roofed;
            // Under a roof, Level stays 0, so HeavySnowOn is false there.
            cap.Level = cap.Roofed ? 0 : level;
            cap.Cap.SetInstanceShaderParameter("snow_level", level);
            // Straws are only buried once the snow shows and its level is over 0.25.
            Bury(cap, cap.Cap.Visible && level > 0.25f);
        }
    }
    static void Bury(CapEntry cap, bool buried)
    {
        // This acts only on a change of state, and only for caps that have straws.
        if (cap.Buried == buried || cap.Straws.Count == 0) return;
        cap.Buried = buried;
        var eave = cap.Cap.Mesh.HasMeta("eave") ? cap.Cap.Mesh.GetMeta("eave").AsSingle() : 0f;
        // When buried, the depth is the eave's world height plus 0.08. Otherwise it is set to
        // 100000.
        var depth = buried ? (cap.Cap.GlobalTransform * new Vector3(0, eave, 0)).Y + 0.08f : 100000f;
        foreach (var straw in cap.Straws)
        {
            if (GodotObject.IsInstanceValid(straw))
                straw.SetInstanceShaderParameter("straw_bury", depth);
        }
    }
    void UpdateHeat(double delta)
    {
        if (Focus == null || (_heatTimer -= delta) > 0) return;
        _heatTimer = 1;
        var focus = Focus.GlobalPosition;
        var near = GetTree().GetNodesInGroup("fires").OfType<FireLight>()
            .Where(f => f.IsInsideTree() && f.GlobalPosition.DistanceSquaredTo(focus) < 60 * 60)
            .OrderBy(f => f.GlobalPosition.DistanceSquaredTo(focus)).Take(4).ToList();
        // Unused slots get radius 0 at y −1000, and HeatAt skips those.
        for (var i = 0; i < 4; i++)
        {
            _heat[i] = i < near.Count ? new Vector4(near[i].GlobalPosition.X, near[i].GlobalPosition.Y,
                near[i].GlobalPosition.Z, near[i].MeltRadius) : new Vector4(0, -1000, 0, 0);
            RenderingServer.GlobalShaderParameterSet($"snow_heat_{i}", _heat[i]);
        }
    }
    /// <summary>How much warmth is at a point: 1 close by a fire, 0 past its reach.</summary>
    float HeatAt(Vector3 at)
    {
        var best = 0f;
        foreach (var h in _heat)
        {
            if (h.W <= 0) continue;
            // Heat is full within 0.55 of the radius and gone at the radius. For a radius of 10,
            // that is full within 5.5 m and nothing at 10 m.
            best = Mathf.Max(best, 1f - TerrainNoise.SmoothStep(h.W * 0.55f, h.W,
                at.DistanceTo(new Vector3(h.X, h.Y, h.Z))));
        }
        return best;
    }
    WaterField _field
    {
        get => _waters.Field;
        set
        {
            var touched = new HashSet<Vector2I>();
            // The water carries on from what was showing, or starts out still.
            var moving = _waters == null
                ? MovingWater.Still(value)
                : _waters.Moving.Next(value, _now);
            // Cells are grouped in 64-cell chunks. Floor puts cell −1 in chunk −1, not 0.
            void dirty((int, int) cell) { touched.Add(new Vector2I((int)Mathf.Floor(cell.Item1 / 64f), (int)Mathf.Floor(cell.Item2 / 64f))); }
            // Mark what the flow, the pits and the moving water touch.
            foreach (var key in value.Flow.Cells.Keys) { dirty(key); }
            foreach (var key in value.Pits.FromLakes.Keys) { dirty(key); }
            foreach (var key in moving.Motions.Keys) { dirty(key); }
            _waters = new Waters(value, touched, moving);
            // With caves or cave water about, the cave surfaces are stale.
            _caveStale = !_terrain.Caves.IsEmpty || _caveWater.Columns.Count > 0;
        }
    }
    ShaderMaterial SurfaceMaterial()
    {
        if (_surfaceMaterial == null)
        {
            var water = WaterMaterial();
            // With no water material this returns null, and the next call tries again.
            if (water == null) return _surfaceMaterial;
            _surfaceMaterial = (ShaderMaterial)water.Duplicate();
            _surfaceMaterial.SetShaderParameter("field", 1f);
        }
        return _surfaceMaterial;
    }
    /// <summary>The body of water standing at a point as it shows now, or null on dry land.</summary>
    public Water? WaterAt(float x, float z)
        => _waters.Moving.At(x, z, _now);
    /// <summary>The standing water at a world point. Below the open ground, where there are caves,
    /// it is the cave water.</summary>
    public Water? WaterAt(Vector3 p)
    {
        // A point more than 1 m below the open ground counts as being in a cave.
        if (!_terrain.Caves.IsEmpty && p.Y < _terrain.OpenHeightAt(p.X, p.Z) - 1)
            return _caveWater.LevelAt(new System.Numerics.Vector3(p.X, p.Y + 0.1f, p.Z)) is { } level
                ? new Water(WaterKind.Cave, level, level - p.Y) : null;
        return WaterAt(p.X, p.Z);
    }

    /// <summary>The surface a column shows (or will show once it has finished rising), or
    /// null when there's no water.</summary>
    static float? ShownSurface(TerrainGenerator terrain, MovingWater moving, double now, float x, float z)
    {
        var at = moving.Target.SurfaceAt(x, z);
        if (moving.Motions.TryGetValue((Mathf.RoundToInt(x), Mathf.RoundToInt(z)), out var m) && !m.Done(now))
        {
            // While a column is moving, it shows the highest of where it started, where it goes
            // and its floor.
            var to = Mathf.Max(Mathf.Max(m.From, m.To), m.Floor);
            // A moving column only shows through when it stands above the open ground.
            if (at == null || to > at) return to > terrain.OpenHeightAt(x, z) ? to : at;
        }
        return at;
    }
}
