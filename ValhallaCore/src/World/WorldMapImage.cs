/*
 * Renders a square window of the world as a row-major RGB byte array, three bytes per pixel, by
 * sampling height, biome, lakes and paths at each pixel centre. Rows are filled in parallel, and
 * each row writes only its own bytes. Streams are then stamped over the finished ground in a
 * single pass. The short overload centres the window on the origin and spans the map's Size.
 * ToWorld and ToMap convert between that full-map picture's 0..1 coordinates and world metres.
 */
using System.Globalization;
using Valhalla.Core.Data;

namespace Valhalla.Core.World;

/// <summary>Renders the world map as raw RGB bytes: ground coloured by biome and height, water shaded by depth, roads and streams drawn over it.</summary>
public static class WorldMapImage
{
    public static byte[] Render(TerrainGenerator terrain, int pixels)
        => Render(terrain, pixels, -terrain.Map.Size / 2f, -terrain.Map.Size / 2f, terrain.Map.Size);

    public static byte[] Render(TerrainGenerator terrain, int pixels, float minX, float minZ, float size)
    {
        // Metres per pixel: a size of 4096 over 1024 pixels gives 4 m per pixel.
        float step = size / pixels;
        var rgb = new byte[pixels * pixels * 3];
        System.Threading.Tasks.Parallel.For(0, pixels, py =>
        {
            for (int px = 0; px < pixels; px++)
            {
                // Samples the pixel centre: with minX -2048 and step 4, pixel 0 reads x = -2046.
                float x = minX + (px + 0.5f) * step, z = minZ + (py + 0.5f) * step;
                float height = terrain.HeightAt(x, z);
                var biome = terrain.BiomeAt(x, z);
                // Lakes are looked up only on ground at or above zero; anything lower is drawn as
                // sea.
                Lake? lake = height >= 0 ? terrain.Lakes.At(x, z) : null;
                (float R, float G, float B) color;
                if (lake is not null)
                {
                    // standing water, shaded by depth
                    float depth = Math.Clamp((lake.Level - height) / 4, 0, 1);
                    // Lake colour reaches its darkest at 4 m below the lake's level.
                    color = Lerp((0.32f, 0.58f, 0.72f), (0.14f, 0.36f, 0.56f), depth);
                }
                else if (height < 0)
                {
                    float below = Math.Clamp(-height / 8, 0, 1);
                    // Sea colour reaches its darkest at 8 m below zero.
                    color = Lerp((0.3f, 0.45f, 0.48f), (0.05f, 0.12f, 0.2f), below);
                }
                else
                {
                    // roads read at their own width, drawn before the slope shading so they sit in the ground
                    color = terrain.Paths.DistanceTo(x, z) < step * 0.6f
                        ? (0.45f, 0.36f, 0.24f)
                        : Hex(height > 27 ? biome.Palette.Snow : height < 0.6f ? biome.Palette.Sand : biome.Palette.Grass);
                    // a cheap slope shade so the ground reads as relief
                    float slope = Math.Clamp(1f + (terrain.HeightAt(x - step, z - step) - height) * -0.08f, 0.6f, 1.3f);
                    // The factor compares this point with the sample one pixel up and to the left,
                    // darkening it by 8% per metre that neighbour stands higher, clamped to
                    // 0.6..1.3; a neighbour 5 m higher hits the 0.6 floor.
                    color = (color.R * slope, color.G * slope, color.B * slope);
                }
                // Row-major offset: three bytes for each pixel before this one.
                int i = (py * pixels + px) * 3;
                rgb[i] = ToByte(color.R);
                rgb[i + 1] = ToByte(color.G);
                rgb[i + 2] = ToByte(color.B);
            }
        });
        // Runs after the parallel pass, so stream pixels overwrite ground, lakes and roads.
        DrawStreams(terrain, rgb, pixels, step, minX, minZ);
        return rgb;
    }

    /// <summary>Draws every stream segment that touches the picture as a line of discs at the stream's width.</summary>
    static void DrawStreams(TerrainGenerator terrain, byte[] rgb, int pixels, float step, float minX, float minZ)
    {
        (float r, float g, float b) water = (0.24f, 0.55f, 0.78f);
        foreach (var stream in terrain.Streams.All)
        {
            for (int i = 0; i < stream.Points.Count - 1; i++)
            {
                var a = stream.Points[i];
                var b = stream.Points[i + 1];
                // Skips segments whose bounding box lies wholly outside the window plus a 4 m
                // margin.
                if (MathF.Max(a.X, b.X) < minX - 4 || MathF.Min(a.X, b.X) > minX + pixels * step + 4
                    || MathF.Max(a.Z, b.Z) < minZ - 4 || MathF.Min(a.Z, b.Z) > minZ + pixels * step + 4) continue;
                // One disc per segment at 4 m per pixel, four at 0.5 m. Discs run from point a
                // towards b without reaching b, which the next segment starts from, and each uses
                // a's width.
                int steps = Math.Max(1, (int)MathF.Ceiling(2f / step));
                for (int k = 0; k < steps; k++)
                {
                    DrawDisc(a.X + (b.X - a.X) * k / steps, a.Z + (b.Z - a.Z) * k / steps, a.Width, rgb, pixels, step, minX, minZ, water.r, water.g, water.b);
                }
            }
        }
    }

    /// <summary>Map picture coordinates (0..1) → world coordinates (metres).</summary>
    public static (float X, float Z) ToWorld(TerrainGenerator terrain, float u, float v)
        => ((u - 0.5f) * terrain.Map.Size, (v - 0.5f) * terrain.Map.Size);

    /// <summary>World coordinates (metres) → map picture coordinates (0..1).</summary>
    public static (float U, float V) ToMap(TerrainGenerator terrain, float x, float z)
        => (x / terrain.Map.Size + 0.5f, z / terrain.Map.Size + 0.5f);

    /// <summary>Parses a #rrggbb colour.</summary>
    static (float R, float G, float B) Hex(string hex)
    {
        // Bits 16..23 hold red, 8..15 green and 0..7 blue.
        int value = int.Parse(hex.TrimStart('#'), NumberStyles.HexNumber);
        return ((value >> 16 & 255) / 255f, (value >> 8 & 255) / 255f, (value & 255) / 255f);
    }

    static (float R, float G, float B) Lerp((float R, float G, float B) a, (float R, float G, float B) b, float t)
        => (a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);

    /// <summary>
    /// Truncates rather than rounds; the clamp keeps slope-brightened channels above 1 from
    /// wrapping.
    /// </summary>
    static byte ToByte(float value) => (byte)Math.Clamp((int)(value * 255), 0, 255);

    /// <summary>Stamps a filled square of map pixels; wx/wz are world metres.</summary>
    static void DrawDisc(float wx, float wz, float width, byte[] rgb, int pixels, float step,
        float minX, float minZ, float r, float g, float b)
    {
        // Converts the world point to pixel units, shifted by half a pixel to match the centre
        // sampling in Render.
        float cx = (wx - minX) / step - 0.5f, cy = (wz - minZ) / step - 0.5f;
        // The square spans at least 2 pixels: a width of 3 at 1 m per pixel gives 4.
        int span = Math.Max(2, (int)MathF.Ceiling(width * 1.1f / step));
        for (int y = 0; y < span; y++)
        for (int x = 0; x < span; x++)
        {
            int px = (int)MathF.Floor(cx - span / 2f + 1) + x;
            int py = (int)MathF.Floor(cy - span / 2f + 1) + y;
            // Pixels outside the picture are dropped, so squares at the edge are clipped.
            if (px < 0 || py < 0 || px >= pixels || py >= pixels) continue;
            int i = (py * pixels + px) * 3;
            rgb[i] = ToByte(r);
            rgb[i + 1] = ToByte(g);
            rgb[i + 2] = ToByte(b);
        }
    }
}
