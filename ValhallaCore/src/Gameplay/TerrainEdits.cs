/*
 * Stores hand-made terrain height offsets and ground-kind paint on an integer grid of
 * Spacing-sized cells, each kept in a concurrent dictionary keyed by grid coordinates. Dig,
 * Flatten, Smooth and Raise all go through Shape, which visits the grid points inside a circle,
 * asks a per-point callback for the new offset and clamps it to ±MaxDepth. Readers sample either
 * map bilinearly between the four surrounding grid points, and HeightAt adds that interpolated
 * offset to the generator's height. Restores, painting and shaping raise Changed with a
 * world-space rectangle so listeners can refresh that area.
 */
using System.Collections.Concurrent;
using Valhalla.Core.World;

namespace Valhalla.Core.Gameplay;

/// <summary>Digging, shaping and ground painting layered on generated terrain.</summary>
public sealed class TerrainEdits
{
    /// <summary>
    /// Grid points sit one Spacing apart in world units, so grid coordinates times Spacing give
    /// world positions.
    /// </summary>
    public const float Spacing = 1f, MaxDepth = 8f;
    /// <summary>
    /// Paint kinds. PaintGround will not let Earth overwrite a Paved point unless replace is set.
    /// </summary>
    public const byte Earth = 1, Paved = 2;

    /// <summary>
    /// Offset per grid point. Missing keys read as zero through Offset.
    /// </summary>
    private readonly ConcurrentDictionary<(int X, int Z), float> _offsets = new();
    /// <summary>
    /// Kind per grid point. Missing keys count as 0 in PaintAt's blend for every kind.
    /// </summary>
    private readonly ConcurrentDictionary<(int X, int Z), byte> _paint = new();

    /// <summary>
    /// Invoked synchronously on whichever thread made the edit, with grid bounds scaled to world
    /// units.
    /// </summary>
    public event Action<(float MinX, float MinZ, float MaxX, float MaxZ)>? Changed;

    public IReadOnlyDictionary<(int X, int Z), float> Offsets => _offsets;
    public bool IsEmpty => _offsets.IsEmpty;

    /// <summary>Applies saved offsets and reports the touched area.</summary>
    public void Restore(IEnumerable<(int X, int Z, float Offset)> offsets)
    {
        // any stops an empty sequence from reporting the inverted rectangle left by the
        // MaxValue/MinValue seeds.
        var any = false;
        float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
        foreach (var (x, z, dy) in offsets)
        {
            // Saved values replace current ones and are not clamped, unlike Shape's output.
            _offsets[(x, z)] = dy; any = true;
            minX = MathF.Min(minX, x); minZ = MathF.Min(minZ, z);
            maxX = MathF.Max(maxX, x); maxZ = MathF.Max(maxZ, z);
        }
        if (any) Changed?.Invoke((minX * Spacing, minZ * Spacing, maxX * Spacing, maxZ * Spacing));
    }

    public float Offset(int gx, int gz) => _offsets.TryGetValue((gx, gz), out var dy) ? dy : 0f;

    /// <summary>Optional per-point ground kinds.</summary>
    public IReadOnlyDictionary<(int X, int Z), byte> Paint => _paint;

    public void PaintGround(float x, float z, float radius, byte kind, bool replace = false)
    {
        // These are grid bounds covering the circle. For example, x=2.5 and radius=1 give x0=1 and
        // x1=4, and the distance test below drops the points that lie outside the circle.
        int x0 = (int)MathF.Floor((x - radius) / Spacing), x1 = (int)MathF.Ceiling((x + radius) / Spacing);
        int z0 = (int)MathF.Floor((z - radius) / Spacing), z1 = (int)MathF.Ceiling((z + radius) / Spacing);
        for (int gz = z0; gz <= z1; gz++)
        for (int gx = x0; gx <= x1; gx++)
        {
            float dx = gx * Spacing - x, dz = gz * Spacing - z;
            // Comparing squared distances avoids a square root. Points exactly on the rim are
            // included.
            if (dx * dx + dz * dz > radius * radius) continue;
            if (kind == Earth && !replace && _paint.TryGetValue((gx, gz), out var old) && old == Paved) continue;
            _paint[(gx, gz)] = kind;
        }
        // Reports the whole bounding box, even when no point changed.
        Changed?.Invoke((x0 * Spacing, z0 * Spacing, x1 * Spacing, z1 * Spacing));
    }

    public void RestorePaint(IEnumerable<(int X, int Z, byte Kind)> paint)
    {
        var any = false;
        float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
        foreach (var (x, z, kind) in paint)
        {
            _paint[(x, z)] = kind; any = true;
            minX = MathF.Min(minX, x); minZ = MathF.Min(minZ, z);
            maxX = MathF.Max(maxX, x); maxZ = MathF.Max(maxZ, z);
        }
        if (any) Changed?.Invoke((minX * Spacing, minZ * Spacing, maxX * Spacing, maxZ * Spacing));
    }

    /// <summary>0..1 blend of a ground kind under this world position, bilinear over the edit grid.</summary>
    public float PaintAt(float x, float z, byte kind)
    {
        if (_paint.IsEmpty) return 0;
        float fx = x / Spacing, fz = z / Spacing;
        int gx = (int)MathF.Floor(fx), gz = (int)MathF.Floor(fz);
        float tx = fx - gx, tz = fz - gz;
        // h is 1 where the stored kind matches and 0 elsewhere, including at unpainted points.
        float h(int a, int b) => _paint.TryGetValue((a, b), out var k) && k == kind ? 1f : 0f;
        float s = h(gx, gz) + (h(gx + 1, gz) - h(gx, gz)) * tx;
        float n = h(gx, gz + 1) + (h(gx + 1, gz + 1) - h(gx, gz + 1)) * tx;
        // Example: only (0,0) matches, at x=0.25, z=0: s = 1 + (0-1)*0.25 = 0.75, n = 0, tz = 0,
        // so the result is 0.75.
        return s + (n - s) * tz;
    }

    /// <summary>The generated base height plus hand-made changes at this position.</summary>
    public float HeightAt(TerrainGenerator terrain, float x, float z) =>
        terrain.GeneratedHeightAt(x, z) + OffsetAt(x, z);

    public float OffsetAt(float x, float z) // bilinear over four edit samples: strokes show no grid
    {
        if (_offsets.IsEmpty) return 0f;
        float fx = x / Spacing, fz = z / Spacing;
        int gx = (int)MathF.Floor(fx), gz = (int)MathF.Floor(fz);
        float tx = fx - gx, tz = fz - gz;
        // Example: Offset(0,0)=-2 and the neighbours are 0, at x=z=0.5: south = -2 + 2*0.5 = -1,
        // north = 0, so the result is -0.5.
        float south = Offset(gx, gz) + (Offset(gx + 1, gz) - Offset(gx, gz)) * tx;
        float north = Offset(gx, gz + 1) + (Offset(gx + 1, gz + 1) - Offset(gx, gz + 1)) * tx;
        return south + (north - south) * tz;
    }

    /// <summary>Lowers terrain; returns the touched area for a single broadcast. Amounts clamp to the depth cap.</summary>
    public (float MinX, float MinZ, float MaxX, float MaxZ) Dig(float x, float z, float radius, float amount) =>
        Shape(x, z, radius, (gx, gz, falloff) => Offset(gx, gz) - amount * falloff);

    /// <summary>Pulls touched samples toward one height.</summary>
    public (float MinX, float MinZ, float MaxX, float MaxZ) Flatten(
        TerrainGenerator terrain, float x, float z, float radius, float height, float strength) =>
        Shape(x, z, radius, (gx, gz, falloff) =>
        {
            // current is the actual surface height at the grid point, so the pull closes the gap
            // to height.
            float current = terrain.GeneratedHeightAt(gx * Spacing, gz * Spacing) + Offset(gx, gz);
            // The factor is capped at 1 so the point lands on height without passing it. For
            // example, current 10, height 6 and factor 0.5 move the offset by -2.
            return Offset(gx, gz) + (height - current) * MathF.Min(1f, strength * falloff);
        });

    /// <summary>
    /// Ignores Shape's falloff and uses 1 - (d/radius)^power scaled by strength. lowerOnly zeroes
    /// any upward pull, so the stroke only cuts down.
    /// </summary>
    public (float MinX, float MinZ, float MaxX, float MaxZ) Smooth(
        TerrainGenerator terrain, float x, float z, float radius, float height,
        float power = 1f, float strength = 1f, bool lowerOnly = false) =>
        Shape(x, z, radius, (gx, gz, _) =>
        {
            float d = MathF.Sqrt((gx * Spacing - x) * (gx * Spacing - x) + (gz * Spacing - z) * (gz * Spacing - z));
            float falloff = (1f - MathF.Pow(MathF.Min(d / radius, 1f), power)) * strength;
            float current = terrain.GeneratedHeightAt(gx * Spacing, gz * Spacing) + Offset(gx, gz);
            float pull = (height - current) * falloff;
            if (lowerOnly && pull > 0f) pull = 0f;
            return Offset(gx, gz) + pull;
        });

    /// <summary>Raises by up to `step` at the centre, fading out to `radius`, and never above `height` plus that step.</summary>
    public (float MinX, float MinZ, float MaxX, float MaxZ) Raise(
        TerrainGenerator terrain, float x, float z, float radius, float height, float step, float power) =>
        Shape(x, z, radius, (gx, gz, _) =>
        {
            float d = MathF.Sqrt((gx * Spacing - x) * (gx * Spacing - x) + (gz * Spacing - z) * (gz * Spacing - z));
            float falloff = MathF.Pow(MathF.Max(0f, 1f - d / radius), power);
            float current = terrain.GeneratedHeightAt(gx * Spacing, gz * Spacing) + Offset(gx, gz);
            // The first term caps the result at height plus the faded step, and the second limits
            // the rise to one faded step per call. With height 5, step 2 and falloff 0.5, current
            // 4 gives min(6,5)=5, a rise of 1, while current 6.5 gives 6, which is below current,
            // so the point stays as it is.
            float target = MathF.Min(height + step * falloff, current + step * falloff);
            return target > current ? Offset(gx, gz) + (target - current) : Offset(gx, gz);
        });

    /// <summary>
    /// change gets the grid point and the quadratic falloff 1 - (d/radius)^2, and it returns the
    /// new absolute offset, not a delta.
    /// </summary>
    private (float MinX, float MinZ, float MaxX, float MaxZ) Shape(float x, float z, float radius,
        Func<int, int, float, float> change)
    {
        int x0 = (int)MathF.Floor((x - radius) / Spacing), x1 = (int)MathF.Ceiling((x + radius) / Spacing);
        int z0 = (int)MathF.Floor((z - radius) / Spacing), z1 = (int)MathF.Ceiling((z + radius) / Spacing);
        for (int gz = z0; gz <= z1; gz++)
        for (int gx = x0; gx <= x1; gx++)
        {
            float dx = gx * Spacing - x, dz = gz * Spacing - z;
            float d = MathF.Sqrt(dx * dx + dz * dz);
            if (d > radius) continue;
            float t = d / radius, falloff = 1f - t * t;
            // The clamp keeps every stored shaped offset within ±MaxDepth of the generated height.
            _offsets[(gx, gz)] = Math.Clamp(change(gx, gz, falloff), -MaxDepth, MaxDepth);
        }
        // The broadcast and returned area is the bounding box, not only the points inside the
        // circle.
        var area = (x0 * Spacing, z0 * Spacing, x1 * Spacing, z1 * Spacing);
        Changed?.Invoke(area);
        return area;
    }
}
