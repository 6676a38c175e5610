/*
 * Keeps a sampled density field for editable terrain, where a positive value is solid and zero or
 * below is air, and builds block meshes from it. A sample's value comes from the sparse map of
 * edits when one exists, and otherwise from the height function and the placed rock shapes.
 * Density, TopAt, GroundBelow and InCave read that field for placement and physics. Carve,
 * CarveBlock, Level and Restore write samples, while AddSolid lists shapes; each marks every block
 * whose mesh reads the change, registers those blocks and their columns, then raises Changed with
 * the set. Cut and Level first let Crumble remove solid that lost its connection, and Mesh
 * rebuilds a block's surface through Nets.
 */
namespace Valhalla.Core.World;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;

/// Ground that can be dug, levelled and built on. It starts as a height field, clamped to a
/// band around the surface. Changed samples are kept in a sparse map, and solid shapes can
/// be added on top. Blocks of Cells³ samples are meshed into surfaces.
public sealed class CaveGround
{
    /// Distance between samples, in metres.
    public const float Voxel = 0.5f;

    /// Edge length of a block, in metres.
    public const float BlockSize = Voxel * Cells;

    /// Samples along a block's side.
    public const int Cells = 32;

    /// Extra reach, in metres, that the check for loose rock has beyond the changed region.
    public const float Unsupported = Voxel * 6f;

/// <summary>
/// The height function takes world X and Z in metres and returns the surface height; a sample at
/// index (ix, iy, iz) reads it at (ix * Voxel, iz * Voxel), so with Voxel 0.5 index 10 reads 5 m.
/// </summary>
public CaveGround(Func<float, float, float> height) => this._height = height;
    private readonly Func<float, float, float> _height;
    /// <summary>
    /// Set of block keys that have been edited or reached by a shape; the byte value is always 0
    /// and only the keys matter. Mesh uses it to decide which shared faces a neighbour covers, and
    /// Covers, InCave and GroundBelow use it to skip untouched ground.
    /// </summary>
    private readonly ConcurrentDictionary<(int X, int Y, int Z), byte> _blocks = new();

    /// Block columns (X, Z) that hold any change or solid shape.
    private readonly ConcurrentDictionary<(int X, int Z), byte> _columns = new();

    /// <summary>
    /// Raised after an edit that changed anything, with the block keys whose meshes read a changed
    /// sample, including neighbours across a shared face.
    /// </summary>
    public event Action<IReadOnlyCollection<(int X, int Y, int Z)>>? Changed;

    public IReadOnlyCollection<RockSolid> Solids => (IReadOnlyCollection<RockSolid>)this._solids.Values;

    /// <summary>
    /// Edited samples by integer sample index; a stored value replaces the computed one in Sample,
    /// so an edit stays even when it equals the original ground.
    /// </summary>
    private readonly ConcurrentDictionary<(int X, int Y, int Z), float> _changed = new();

    /// The solid shapes that have been placed, by id.
    private readonly ConcurrentDictionary<long, RockSolid> _solids = new();

    /// Solid shapes by the blocks they reach into.
    private readonly ConcurrentDictionary<(int X, int Y, int Z), RockSolid[]> _solidsIn = new();

    /// <summary>
    /// Registers a shape once per Id: a shape whose Id is already present is ignored and raises
    /// nothing. Every block that the shape's box, grown by 1 m on each side, overlaps is listed in
    /// _solidsIn, registered with its column and reported through Changed. Example: a box from 0 to
    /// 4 m in X spans X blocks BlockOf(-1) = -1 to BlockOf(5) = 0.
    /// </summary>
    public void AddSolid(RockSolid solid)
            {
                if (!this._solids.TryAdd(solid.Id, solid)) return;
                var touched = new HashSet<(int X, int Y, int Z)>();
                var reach = new Vector3(1, 1, 1);
                var (loX, loY, loZ) = BlockOf(new Vector3(solid.Box[0] - reach.X, solid.Box[1] - reach.Y, solid.Box[2] - reach.Z));
                var (hiX, hiY, hiZ) = BlockOf(new Vector3(solid.Box[3] + reach.X, solid.Box[4] + reach.Y, solid.Box[5] + reach.Z));
                for (var x = loX; x <= hiX; x++) for (var y = loY; y <= hiY; y++) for (var z = loZ; z <= hiZ; z++)
                {
                    // Each update builds a new array with the shape appended instead of changing
                    // the old one, so an array RockDensity is already looping over stays as it
                    // was.
                    this._solidsIn.AddOrUpdate((x, y, z), new[] { solid }, (_, old) => [.. old, solid]);
                    touched.Add((x, y, z));
                }
                foreach (var block in touched)
                {
                    this._blocks.TryAdd(block, 0);
                    this._columns.TryAdd((block.X, block.Z), 0);
                }
                Changed?.Invoke(touched);
            }

    /// <summary>
    /// True until the first edit or shape; TopAt and GroundBelow then answer straight from the
    /// height function.
    /// </summary>
    public bool IsEmpty => this._changed.IsEmpty && this._solids.IsEmpty;

    /// <summary>
    /// Returns float.MinValue when no shape is listed for the sample's block, so the Max in
    /// Untouched keeps the height term. Otherwise each listed shape that passes Near(p, 2) gives
    /// its negated Distance clamped to -2..2, and the largest wins; a Distance of -0.5 gives 0.5,
    /// solid, and 3 gives -2.
    /// </summary>
    private float RockDensity(int ix, int iy, int iz)
            {
                if (this._solids.IsEmpty) return float.MinValue;
                // FloorDiv is used instead of integer division so negative indices fall in the
                // block below zero: index -1 belongs to block -1.
                if (!this._solidsIn.TryGetValue((FloorDiv(ix, Cells), FloorDiv(iy, Cells), FloorDiv(iz, Cells)), out var near)) return float.MinValue;
                var p = new Vector3(ix, iy, iz) * Voxel;
                var best = float.MinValue;
                foreach (var s in near)
                    if (s.Near(p, 2f))
                        best = MathF.Max(best, Math.Clamp(-s.Distance(p), -2f, 2f));
                return best;
            }

    public IReadOnlyDictionary<(int X, int Y, int Z), float> Changes => this._changed;
    public IEnumerable<(int X, int Y, int Z)> Blocks => this._blocks.Keys;
    public IEnumerable<(int X, int Z)> Columns => this._columns.Keys;
    public bool HasColumn(int blockX, int blockZ) => this._columns.ContainsKey((blockX, blockZ));

    /// <summary>
    /// Floors each coordinate over BlockSize, 16 m: X 15.9 is block 0, 16 is block 1 and -0.1 is
    /// block -1.
    /// </summary>
    public static (int X, int Y, int Z) BlockOf(Vector3 p) => ((int)MathF.Floor(p.X / BlockSize),
                                                              (int)MathF.Floor(p.Y / BlockSize),
                                                              (int)MathF.Floor(p.Z / BlockSize));

/// <summary>
/// The stored edit wins when present; otherwise the value is computed on each call from the height
/// and the shapes.
/// </summary>
public float Sample(int ix, int iy, int iz) =>
        this._changed.TryGetValue((ix, iy, iz), out var d) ? d : Untouched(ix, iy, iz);

    /// The height field clamped to a band around the surface, or a solid shape where that
    /// is higher.
    private float Untouched(int ix, int iy, int iz) =>
        MathF.Max(Math.Clamp(this._height(ix * Voxel, iz * Voxel) - iy * Voxel, -2f, 2f),
            RockDensity(ix, iy, iz));

    /// <summary>
    /// Interpolates the eight samples of the cell holding p, so readings between samples change
    /// smoothly. Example: p.X 0.25 m gives gx 0.5 and tx 0.5, halfway between X indices 0 and 1.
    /// </summary>
    public float Density(Vector3 p)
        {
            var gx = p.X / Voxel; var gy = p.Y / Voxel; var gz = p.Z / Voxel;
            var x0 = (int)MathF.Floor(gx); var y0 = (int)MathF.Floor(gy); var z0 = (int)MathF.Floor(gz);
            var tx = gx - x0; var ty = gy - y0; var tz = gz - z0;
            float F(int x, int y, int z) => Sample(x0 + x, y0 + y, z0 + z);
            // trilinear between the eight samples around p
            var c00 = T(F(0, 0, 0), F(1, 0, 0), tx); var c10 = T(F(0, 1, 0), F(1, 1, 0), tx);
            var c01 = T(F(0, 0, 1), F(1, 0, 1), tx); var c11 = T(F(0, 1, 1), F(1, 1, 1), tx);
            return T(T(c00, c10, ty), T(c01, c11, ty), tz);
        }

    internal static float T(float a, float b, float t) => a + (b - a) * t;

    /// <summary>
    /// A density of exactly 0 counts as air, the same rule Nets uses for corners.
    /// </summary>
    public bool IsSolid(Vector3 p) => Density(p) > 0;

    /// <summary>
    /// True only for points whose block has been registered by an edit or a shape.
    /// </summary>
    public bool Covers(float x, float y, float z) =>
        !this._blocks.IsEmpty && this._blocks.ContainsKey(BlockOf(new Vector3(x, y, z)));

    /// Subtracts a sphere from the ground (negative values are cut away).
    public IReadOnlyCollection<(int X, int Y, int Z)> Carve(Vector3 centre, float radius) =>
        Cut(centre, radius, p => Vector3.Distance(p, centre) - radius);

    /// <summary>
    /// Cuts a box of half-size half whose edges are rounded by rounding, using a rounded-box
    /// distance: inner is the box shrunk by rounding, and the rounding is added back as a shell.
    /// Example: half 1 and rounding 0.25 give inner 0.75; a point 1 m along X from the centre gives
    /// q (0.25, -0.75, -0.75), outer length 0.25, inner term 0 and result 0, on the face.
    /// </summary>
    public IReadOnlyCollection<(int X, int Y, int Z)> CarveBlock(Vector3 centre, float half, float rounding)
        {
            var inner = MathF.Max(0, half - rounding);
            // 1.733 is just above the square root of 3, so the radius reaches the box's corners
            // from its centre.
            return Cut(centre, half * 1.733f, p =>
            {
                var q = Vector3.Abs(p - centre) - new Vector3(inner);
                return Vector3.Max(q, Vector3.Zero).Length() + MathF.Min(MathF.Max(q.X, MathF.Max(q.Y, q.Z)), 0) - rounding;
            });
        }

/// <summary>
/// Set by each Cut to the number of samples that went from solid to air where the shape term
/// exceeded the clamped height term.
/// </summary>
public int LastRockHewn { get; private set; }

/// <summary>
/// Lowers each sample in the box around the shape to the minimum of its value and the shape's
/// distance, so digging never adds material. Example for Carve with radius 2: a sample 1 m from the
/// centre with old value 2 gets -1, while one 3 m away gets 1 and keeps an old value of 0.5.
/// Crumble runs before blocks are registered because it can add more blocks to the same set.
/// </summary>
private IReadOnlyCollection<(int X, int Y, int Z)> Cut(Vector3 centre, float radius, Func<Vector3, float> shape)
        {
            var touched = new HashSet<(int X, int Y, int Z)>();
            LastRockHewn = 0;
            var reach = radius + 2 * Voxel;
            // The range runs two samples past the radius because the min can still lower samples
            // just outside it.
            var minX = (int)MathF.Floor((centre.X - reach) / Voxel); var maxX = (int)MathF.Ceiling((centre.X + reach) / Voxel);
            var minY = (int)MathF.Floor((centre.Y - reach) / Voxel); var maxY = (int)MathF.Ceiling((centre.Y + reach) / Voxel);
            var minZ = (int)MathF.Floor((centre.Z - reach) / Voxel); var maxZ = (int)MathF.Ceiling((centre.Z + reach) / Voxel);
            for (var iz = minZ; iz <= maxZ; iz++)
                for (var iy = minY; iy <= maxY; iy++)
                    for (var ix = minX; ix <= maxX; ix++)
                    {
                        var p = new Vector3(ix, iy, iz) * Voxel;
                        var old = Sample(ix, iy, iz);
                        var proposed = MathF.Min(old, shape(p));
                        if (proposed >= old) continue; // digging only cuts
                        // Counted only when the sample crosses from solid to air and the rock
                        // shapes, not the height field, gave the larger density at that spot.
                        if (old > 0 && proposed <= 0 && RockDensity(ix, iy, iz) > Math.Clamp(this._height(ix * Voxel, iz * Voxel) - iy * Voxel, -2f, 2f)) LastRockHewn++;
                        this._changed[(ix, iy, iz)] = proposed;
                        // A sample on the face two blocks share, or the last one before it, is
                        // read by both blocks, so both are marked. Example: X index 64 marks
                        // blocks 2 and 1, and X index 63 marks blocks 1 and 2.
                        foreach (var dx in Readers(ix))
                            foreach (var dy in Readers(iy))
                                foreach (var dz in Readers(iz))
                                    touched.Add((FloorDiv(ix, Cells) + dx, FloorDiv(iy, Cells) + dy, FloorDiv(iz, Cells) + dz));
                    }

            // Crumble's reach is the radius plus Unsupported, 3 m, so loose rock beyond the cut
            // itself is also checked.
            if (touched.Count > 0) Crumble(centre, radius + Unsupported, touched);
            foreach (var block in touched)
            {
                this._blocks.TryAdd(block, 0);
                this._columns.TryAdd((block.X, block.Z), 0);
            }
            // The event is skipped when nothing changed, and the returned set is empty then.
            if (touched.Count > 0) Changed?.Invoke(touched);
            return touched;
        }

    /// <summary>
    /// Divides as floats and floors, so negative indices round down: -1 / 32 gives -1, -32 gives -1
    /// and -33 gives -2.
    /// </summary>
    private static int FloorDiv(int a, int b) => (int)MathF.Floor((float)a / b);

    /// <summary>
    /// The blocks along one axis whose meshes read sample index i: its own, the one before when i
    /// lies on their shared face, and the one after when i is the last sample before that face,
    /// which the next block reads for its ring. C# % keeps the sign, hence the second modulo.
    /// </summary>
    private static int[] Readers(int i) => i % Cells == 0 ? [0, -1] : (i % Cells + Cells) % Cells == Cells - 1 ? [0, 1] : [0];

    /// Moves the samples within the radius towards a flat pad at the given height: strongest
    /// at the centre and fading out to nothing at the edge.
    public IReadOnlyCollection<(int X, int Y, int Z)> Level(Vector3 centre, float radius, float height, float strength = 0.6f)
        {
            // Works column by column: each sample column within the horizontal radius is pulled
            // towards the density of flat ground at height, which is height - y, by the weight
            // min(1, strength * fall).
            var touched = new HashSet<(int X, int Y, int Z)>();
            var minX = (int)MathF.Floor((centre.X - radius) / Voxel); var maxX = (int)MathF.Ceiling((centre.X + radius) / Voxel);
            var minZ = (int)MathF.Floor((centre.Z - radius) / Voxel); var maxZ = (int)MathF.Ceiling((centre.Z + radius) / Voxel);
            // Only samples from 0.8 m below to 1 m above the pad change.
            var minY = (int)MathF.Floor((height - 0.8f) / Voxel); var maxY = (int)MathF.Ceiling((height + Voxel * 2) / Voxel);
            for (var iz = minZ; iz <= maxZ; iz++)
                for (var ix = minX; ix <= maxX; ix++)
                {
                    var dx = ix * Voxel - centre.X; var dz = iz * Voxel - centre.Z;
                    var d = MathF.Sqrt(dx * dx + dz * dz);
                    if (d > radius) continue;
                    // fall is 1 - (d/r)², which is 1 at the centre, 0.75 at half the radius and 0
                    // at the edge. With the default strength 0.6 the half-radius weight is 0.45,
                    // so a sample at 2 moving towards a target of 0 becomes 1.1.
                    var fall = 1 - d / radius * (d / radius);
                    for (var iy = minY; iy <= maxY; iy++)
                    {
                        var old = Sample(ix, iy, iz);
                        var proposed = old + (height - iy * Voxel - old) * MathF.Min(1, strength * fall);
                        // Changes below 0.0001 are dropped so the sparse map does not fill with
                        // samples that barely moved.
                        if (MathF.Abs(proposed - old) < 0.0001f) continue;
                        this._changed[(ix, iy, iz)] = proposed;
                        foreach (var ox in Readers(ix))
                            foreach (var oy in Readers(iy))
                                foreach (var oz in Readers(iz))
                                    touched.Add((FloorDiv(ix, Cells) + ox, FloorDiv(iy, Cells) + oy, FloorDiv(iz, Cells) + oz));
                    }
                }
            // Crumble is centred on the pad height, not on centre.Y.
            if (touched.Count > 0) Crumble(new Vector3(centre.X, height, centre.Z), radius + Unsupported, touched);
            foreach (var block in touched)
            {
                this._blocks.TryAdd(block, 0);
                this._columns.TryAdd((block.X, block.Z), 0);
            }
            if (touched.Count > 0) Changed?.Invoke(touched);
            return touched;
        }

    /// True inside a changed block when there is air just above the point and solid ground
    /// somewhere overhead.
    public bool InCave(Vector3 p)
        {
            // Without any edit, or outside a registered block, nothing counts as a cave.
            if (this._changed.IsEmpty || !this._blocks.ContainsKey(BlockOf(p))) return false;
            if (Density(p + new Vector3(0, 0.6f, 0)) >= 0) return false;
            // Probes upward from 1.2 m in 0.4 m steps to about 4 m; the first solid reading
            // answers true.
            for (var d = 1.2f; d <= 4; d += 0.4f)
                if (Density(p + new Vector3(0, d, 0)) > 0) return true;
            return false;
        }

/// <summary>
/// Set by each Crumble: how many samples it turned to air and their mean position, or zero and the
/// crumble centre when there were none.
/// </summary>
public (int Size, Vector3 At) LastCrumbled { get; private set; }

/// Turns into air the solid samples within reach that are no longer connected, through
    /// solid samples, to the edge of the region; records how many were cut and where.
    private void Crumble(Vector3 centre, float reach, HashSet<(int X, int Y, int Z)> touched)
        {
            // Works on a box of samples reaching reach metres each way from centre; with a Cut
            // radius of 2 the reach is 5 m, about 21 samples per axis and 9261 in all.
            LastCrumbled = (0, centre);
            var minX = (int)MathF.Floor((centre.X - reach) / Voxel); var maxX = (int)MathF.Ceiling((centre.X + reach) / Voxel);
            var minY = (int)MathF.Floor((centre.Y - reach) / Voxel); var maxY = (int)MathF.Ceiling((centre.Y + reach) / Voxel);
            var minZ = (int)MathF.Floor((centre.Z - reach) / Voxel); var maxZ = (int)MathF.Ceiling((centre.Z + reach) / Voxel);
            var nx = maxX - minX + 1; var ny = maxY - minY + 1; var nz = maxZ - minZ + 1;
            var solid = new bool[nx, ny, nz];
            var kept = new bool[nx, ny, nz];
            var queue = new Queue<(int X, int Y, int Z)>();
            // The first pass records which samples are solid and seeds the queue with every solid
            // sample on the box's faces.
            for (var iz = 0; iz < nz; iz++)
                for (var iy = 0; iy < ny; iy++)
                    for (var ix = 0; ix < nx; ix++)
                    {
                        solid[ix, iy, iz] = Sample(minX + ix, minY + iy, minZ + iz) > 0;
                        if (!solid[ix, iy, iz]) continue;
                        // solid samples on the region's faces count as attached
                        if (ix is 0 || iy is 0 || iz is 0 || ix == nx - 1 || iy == ny - 1 || iz == nz - 1)
                        { kept[ix, iy, iz] = true; queue.Enqueue((ix, iy, iz)); }
                    }
            var steps = new (int X, int Y, int Z)[] { (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1) };
            // A breadth-first flood through the six face neighbours marks every solid sample
            // joined to a face seed; samples that touch only diagonally are not connected.
            while (queue.Count > 0)
            {
                var (x, y, z) = queue.Dequeue();
                foreach (var (dx, dy, dz) in steps)
                {
                    var sx = x + dx; var sy = y + dy; var sz = z + dz;
                    if (sx < 0 || sy < 0 || sz < 0 || sx >= nx || sy >= ny || sz >= nz || kept[sx, sy, sz] || !solid[sx, sy, sz]) continue;
                    kept[sx, sy, sz] = true;
                    queue.Enqueue((sx, sy, sz));
                }
            }
            var at = Vector3.Zero; var n = 0;
            // Solid samples the flood did not reach are set to -Voxel, which is air, and their
            // reader blocks are added to the caller's touched set, which the caller then registers
            // and reports.
            for (var z = 0; z < nz; z++)
                for (var y = 0; y < ny; y++)
                    for (var x = 0; x < nx; x++)
                    {
                        if (!solid[x, y, z] || kept[x, y, z]) continue;
                        var wx = minX + x; var wy = minY + y; var wz = minZ + z;
                        this._changed[(wx, wy, wz)] = -Voxel;
                        at += new Vector3(wx, wy, wz) * Voxel;
                        n++;
                        foreach (var ox in Readers(wx))
                            foreach (var oy in Readers(wy))
                                foreach (var oz in Readers(wz))
                                    touched.Add((FloorDiv(wx, Cells) + ox, FloorDiv(wy, Cells) + oy, FloorDiv(wz, Cells) + oz));
                    }
            // Mean position in metres over the removed samples.
            if (n > 0) LastCrumbled = (n, at / n);
        }

    /// Puts saved samples back exactly as they were kept.
    public void Restore(IEnumerable<(int X, int Y, int Z, float Density)> samples)
    {
            // Writes each given density straight into the edit map with no minimum or crumble
            // step, so a saved state comes back unchanged; a later entry for the same index
            // overwrites an earlier one.
            var touched = new HashSet<(int X, int Y, int Z)>();
            foreach (var (x, y, z, density) in samples)
                {
                    this._changed[(x, y, z)] = density;
                    foreach (var dx in Readers(x))
                        foreach (var dy in Readers(y))
                            foreach (var dz in Readers(z))
                                touched.Add((FloorDiv(x, Cells) + dx, FloorDiv(y, Cells) + dy, FloorDiv(z, Cells) + dz));
                }
            foreach (var block in touched)
            {
                this._blocks.TryAdd(block, 0);
                this._columns.TryAdd((block.X, block.Z), 0);
            }
            if (touched.Count > 0) Changed?.Invoke(touched);
        }

/// <summary>
/// Finds the highest solid surface at (x, z) by marching down a field interpolated bilinearly
/// across the four surrounding sample columns and linearly in Y. Outside any registered column it
/// returns the height function directly.
/// </summary>
public float TopAt(float x, float z)
        {
            var surface = this._height(x, z);
            if (IsEmpty || !this._columns.ContainsKey(((int)MathF.Floor(x / BlockSize), (int)MathF.Floor(z / BlockSize)))) return surface;
            var gx = x / Voxel; var gz = z / Voxel;
            var x0 = (int)MathF.Floor(gx); var z0 = (int)MathF.Floor(gz);
            var tx = gx - x0; var tz = gz - z0;
            // The four corner heights are read once and passed to L, which rebuilds the untouched
            // value as Untouched does without calling the height function again.
            var h00 = this._height(x0 * Voxel, z0 * Voxel);
            var h10 = this._height((x0 + 1) * Voxel, z0 * Voxel);
            var h01 = this._height(x0 * Voxel, (z0 + 1) * Voxel);
            var h11 = this._height((x0 + 1) * Voxel, (z0 + 1) * Voxel);
            const float Step = Voxel / 2;

            float L(int i, int j, int iy, float h) =>
                this._changed.TryGetValue((x0 + i, iy, z0 + j), out var d) ? d
                                : MathF.Max(Math.Clamp(h - iy * Voxel, -2f, 2f), RockDensity(x0 + i, iy, z0 + j));
            float G(int iy)
            {
                var along = L(0, 0, iy, h00) + (L(1, 0, iy, h10) - L(0, 0, iy, h00)) * tx;
                var across = L(0, 1, iy, h01) + (L(1, 1, iy, h11) - L(0, 1, iy, h01)) * tx;
                return along + (across - along) * tz;
            }

            float F(float y)
            {
                var uf = y / Voxel;
                var iy = (int)MathF.Floor(uf);
                var f = G(iy);
                return f + (G(iy + 1) - f) * (uf - iy);
            }

            // start above the highest solid shape standing over this point
            var top = surface;
            // Shape boxes within 1 m of the point in X and Z raise the start to their top, Box[4],
            // so the march begins above them.
            foreach (var s in this._solids.Values)
                if (x >= s.Box[0] - 1 && x <= s.Box[3] + 1 &&
                    z >= s.Box[2] - 1 && z <= s.Box[5] + 1)
                    top = MathF.Max(top, s.Box[4]);
            var start = top + 0.75f;
            var above = F(start);
            // If the start is already solid there is no crossing to find, and the plain surface
            // height is returned.
            if (above > 0) return surface;
            // Steps of 0.25 m go down to 48 m below the height surface; surface - 48 is returned
            // when no solid is found.
            for (var y = start; y > surface - 48; y -= Step)
            {
                var below = F(y - Step);
                if (below > 0)
                {
                    // Linear zero crossing between the two readings. Example: above = -0.2 at y
                    // and below = 0.3 at y - 0.25 give y - 0.25 + 0.25 * 0.6 = y - 0.1. Hits
                    // within 0.1 m of the height surface snap to it.
                    var hit = y - Step + Step * (below / (below - above));
                    return MathF.Abs(hit - surface) < 0.1f ? surface : hit;
                }
                above = below;
            }
            return surface - 48;
        }

    /// <summary>
    /// Marches down from p in 0.25 m steps for at most 400 steps, or 100 m, using Density, and
    /// interpolates the crossing as TopAt does. With no crossing, or outside a registered block, it
    /// returns the height function.
    /// </summary>
    public float GroundBelow(Vector3 p)
        {
            if (IsEmpty || !this._blocks.ContainsKey(BlockOf(p))) return this._height(p.X, p.Z);
            const float Step = 0.25f;
            var y = p.Y;
            var below = Density(p);
            if (below > 0) return p.Y; // standing already inside the ground: stay
            for (var i = 0; i < 400; i++)
            {
                var next = Density(new Vector3(p.X, y - Step, p.Z));
                if (next > 0) return y - Step + Step * (next / (next - below));
                below = next;
                y -= Step;
            }
            return this._height(p.X, p.Z);
        }

/// <summary>
/// A registered neighbour in +X, +Y or +Z lowers that end to Cells - 1. The edges at index Cells
/// are that neighbour's index 0, so its own mesh emits them and the shared face appears once.
/// </summary>
public CaveMesh Mesh((int X, int Y, int Z) block) =>
        Nets(block, Sample,
            this._blocks.ContainsKey((block.X + 1, block.Y, block.Z)) ? Cells - 1 : Cells,
            this._blocks.ContainsKey((block.X, block.Y + 1, block.Z)) ? Cells - 1 : Cells,
            this._blocks.ContainsKey((block.X, block.Y, block.Z + 1)) ? Cells - 1 : Cells);

/// Builds the surface of one block: a vertex in every cell the surface crosses, at the mean
    /// of its edge crossings, and a quad across every edge whose ends differ in sign, up to
    /// the given ends.
public static CaveMesh Nets((int X, int Y, int Z) block, Func<int, int, int, float> sample, int endX, int endY, int endZ)
        {
            // Copies sample indices -1 to Cells + 1 on each axis, 35 per axis, into a flat array
            // so each sample is fetched once.
            var ox = block.X * Cells; var oy = block.Y * Cells; var oz = block.Z * Cells;
            const int N = Cells + 3; // the cells and a one-wide ring of samples around them
            var data = new float[N * N * N];
            for (var z = -1; z <= Cells + 1; z++)
                for (var y = -1; y <= Cells + 1; y++)
                    for (var x = -1; x <= Cells + 1; x++)
                        data[Index(x, y, z)] = sample(ox + x, oy + y, oz + z);

            // One vertex slot per cell from -1 to Cells, 34 per axis, with -1 meaning no vertex;
            // the extra cells let quads at the block's faces reach vertices in the ring.
            const int M = Cells + 2;
            var vertex = new int[M * M * M];
            for (var i = 0; i < vertex.Length; i++) vertex[i] = -1;
            var directVertices = new List<Vector3>();
            var directNormals = new List<Vector3>();
            // Corner i takes X from bit 0, Y from bit 1 and Z from bit 2; edges pairs the corners
            // that differ in one bit.
            var cube = new[] { (0, 0, 0), (1, 0, 0), (0, 1, 0), (1, 1, 0),
                               (0, 0, 1), (1, 0, 1), (0, 1, 1), (1, 1, 1) };
            var edges = new[] { (0, 1), (2, 3), (4, 5), (6, 7), (0, 2), (1, 3), (4, 6), (5, 7), (0, 4), (1, 5), (2, 6), (3, 7) };
            var corner = new float[8];
            for (var z = -1; z <= Cells; z++)
                for (var y = -1; y <= Cells; y++)
                    for (var x = -1; x <= Cells; x++)
                    {
                        var solid = false; var empty = false;
                        for (var i = 0; i < 8; i++)
                        {
                            corner[i] = data[Index(x + cube[i].Item1, y + cube[i].Item2, z + cube[i].Item3)];
                            if (corner[i] > 0) solid = true; else empty = true;
                        }
                        // Cells whose corners are all solid or all air get no vertex.
                        if (!solid || !empty) continue;
                        var sum = Vector3.Zero; var n = 0;
                        foreach (var (a, b) in edges)
                        {
                            if (corner[a] > 0 == corner[b] > 0) continue;
                            // t is where the straight line between the two values crosses zero:
                            // values 1 and -1 give 0.5, and 3 and -1 give 0.75.
                            var t = corner[a] / (corner[a] - corner[b]);
                            var pa = new Vector3(cube[a].Item1, cube[a].Item2, cube[a].Item3);
                            var pb = new Vector3(cube[b].Item1, cube[b].Item2, cube[b].Item3);
                            sum += pa + (pb - pa) * t; n++;
                        }
                        // n is never zero here, because a cell with both solid and air corners has
                        // at least one edge that changes sign.
                        var p = sum / n;
                    vertex[Vertex(z, y, x)] = directVertices.Count;
                        directVertices.Add((new Vector3(ox + x, oy + y, oz + z) + p) * Voxel);
                    // the gradient across the cell, pointing from solid into air
                    var gradient = new Vector3(
                        corner[1] + corner[3] + corner[5] + corner[7] - (corner[0] + corner[2] + corner[4] + corner[6]),
                        corner[2] + corner[3] + corner[6] + corner[7] - (corner[0] + corner[1] + corner[4] + corner[5]),
                        corner[4] + corner[5] + corner[6] + corner[7] - (corner[0] + corner[1] + corner[2] + corner[3]));
                    // The normal is the normalised negated gradient, with straight up used when
                    // the corners are almost equal.
                    directNormals.Add(gradient.LengthSquared() > 1e-8f ? Vector3.Normalize(-gradient) : Vector3.UnitY);
                }

            var indices = new List<int>();
            // Each sample from 0 to the end owns the three edges that leave it in +X, +Y and +Z;
            // an edge whose ends differ in sign gets a quad over the four cells around it.
            for (var z = 0; z <= Cells; z++)
                for (var y = 0; y <= Cells; y++)
                    for (var x = 0; x <= Cells; x++)
                    {
                        if (x > endX || y > endY || z > endZ) continue;
                        var a0 = data[Index(x, y, z)];
                        var a1 = data[Index(x + 1, y, z)];
                        // An X edge at (x, y, z) is shared by the cells at (x, y-1..y, z-1..z);
                        // the Vertex arguments go in z, y, x order.
                        if (a0 > 0 != a1 > 0) Quad(vertex[Vertex(z - 1, y - 1, x)], vertex[Vertex(z - 1, y, x)],
                                vertex[Vertex(z, y - 1, x)], vertex[Vertex(z, y, x)], a0 > 0, indices);
                        var a2 = data[Index(x, y + 1, z)];
                        if (a0 > 0 != a2 > 0) Quad(vertex[Vertex(z - 1, y, x - 1)], vertex[Vertex(z, y, x - 1)],
                                vertex[Vertex(z - 1, y, x)], vertex[Vertex(z, y, x)], a0 > 0, indices);
                        var a4 = data[Index(x, y, z + 1)];
                        if (a0 > 0 != a4 > 0) Quad(vertex[Vertex(z, y - 1, x - 1)], vertex[Vertex(z, y - 1, x)],
                                vertex[Vertex(z, y, x - 1)], vertex[Vertex(z, y, x)], a0 > 0, indices);
                    }

            // keep only the vertices the triangles use, in the order they are first used
            var renumber = new int[directVertices.Count];
            for (var i = 0; i < renumber.Length; i++) renumber[i] = -1;
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            // Vertices in cells whose quads were all skipped are dropped here, and the indices are
            // rewritten to the compact numbering.
            for (var i = 0; i < indices.Count; i++)
            {
                var v = indices[i];
                if (renumber[v] < 0) { renumber[v] = vertices.Count; vertices.Add(directVertices[v]); normals.Add(directNormals[v]); }
                indices[i] = renumber[v];
            }
            return new(vertices.ToArray(), normals.ToArray(), indices.ToArray());

            // Both index helpers shift by one so that index -1 lands on slot 0.
            int Index(int x, int y, int z) => ((z + 1) * N + (y + 1)) * N + x + 1;
            int Vertex(int z, int y, int x) => ((z + 1) * M + (y + 1)) * M + x + 1;
        }

    /// <summary>
    /// Emits two triangles, a-b-c and b-e-c, with the winding reversed when flip is false; flip is
    /// true when the edge's lower-index end is solid, so the facing follows which side is solid.
    /// </summary>
    private static void Quad(int a, int b, int c, int e, bool flip, List<int> indices)
    {
        // a corner without a vertex: no quad here
        if (a < 0 || b < 0 || c < 0 || e < 0) return;
        if (flip) indices.AddRange([a, b, c, b, e, c]);
        else indices.AddRange([a, c, b, b, c, e]);
    }
}
