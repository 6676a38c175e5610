namespace Valhalla.Core.World;

/// <summary>
/// The seeded noise the world is made of: a hash per grid point, value noise between them, and
/// octaves of it summed. The same seed gives the same numbers on every machine.
/// </summary>
public static class TerrainNoise
{
    /// <summary>A repeatable number in [0, 1) for one grid point and seed.</summary>
    public static float Hash01(int x, int z, uint seed)
    {
        unchecked
        {
            var h = seed * 0x9E3779B1u ^ (uint)x * 0x85EBCA77u ^ (uint)z * 0xC2B2AE3Du;
            h ^= h >> 15; h *= 0x2C1B3C6Du;
            h ^= h >> 12; h *= 0x297A2D39u;
            h ^= h >> 15;
            return (h >> 8) / 16777216f;
        }
    }

    /// <summary>Hermite step from 0 at <paramref name="edge0"/> to 1 at <paramref name="edge1"/>, clamped; the edges may run either way.</summary>
    public static float SmoothStep(float edge0, float edge1, float x)
    {
        var t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3 - 2 * t);
    }

    /// <summary>Fractal value noise of about −1..1: <paramref name="octaves"/> layers, each twice as fine and half as strong.</summary>
    public static float Fbm(float x, float z, int octaves, uint seed)
    {
        float sum = 0, amplitude = 1, total = 0;
        for (var i = 0; i < octaves; i++)
        {
            sum += amplitude * Value(x, z, seed + (uint)i * 101u);
            total += amplitude;
            amplitude *= 0.5f;
            x = x * 2 + 17.3f;
            z = z * 2 - 9.1f;
        }
        return total > 0 ? sum / total : 0;
    }

    // Smoothly blended hashes at the four grid corners around (x, z), in −1..1.
    private static float Value(float x, float z, uint seed)
    {
        int x0 = (int)MathF.Floor(x), z0 = (int)MathF.Floor(z);
        float fx = x - x0, fz = z - z0;
        fx = fx * fx * (3 - 2 * fx);
        fz = fz * fz * (3 - 2 * fz);
        var a = Hash01(x0, z0, seed) + (Hash01(x0 + 1, z0, seed) - Hash01(x0, z0, seed)) * fx;
        var b = Hash01(x0, z0 + 1, seed) + (Hash01(x0 + 1, z0 + 1, seed) - Hash01(x0, z0 + 1, seed)) * fx;
        return (a + (b - a) * fz) * 2 - 1;
    }
}
