using System.Collections.Generic;
using System.Numerics;

namespace Valhalla.Core.World;

/// <summary>One point along a stream's course.</summary>
public readonly record struct StreamPoint(float X, float Z, float Bed, float Surface, float Width, float Reach, float Fade = 1);

/// <summary>A brook running along its points, between the lakes it leaves and enters.</summary>
public sealed class Stream
{
    /// <summary>
    /// Starts at -1 and can only be set within this assembly.
    /// </summary>
    public int Joins { get; internal set; } = -1;

    public Stream(int id, List<StreamPoint> points, string ends)
    {
        Id = id;
        // The caller's list is kept, not copied, so later changes to it show through Points.
        Points = points;
        Ends = ends;
    }

    public int Id { get; }
    public IReadOnlyList<StreamPoint> Points { get; }
    public string Ends { get; }
    public float Run { get; internal set; }
    public Lake? Into { get; internal set; }
    public Lake? From { get; internal set; }
}

/// <summary>Water coming up out of the ground and feeding <paramref name="Into"/>.</summary>
public readonly record struct Spring(float X, float Z, float Litres, Stream Stream, Lake Into);
