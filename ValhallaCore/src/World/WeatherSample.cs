using Valhalla.Core.Data;

namespace Valhalla.Core.World;

/// <summary>
/// What is in the sky at one moment: the weather there now and the one it is
/// turning to, and how far between them. <see cref="Blend"/> is <c>0</c> steady
/// and rises to <c>1</c> as <see cref="Next"/> finishes taking over — the same
/// number the shader renders the passing with, so what the ground says and what
/// the world does about it agree frame for frame.
/// </summary>
public readonly record struct WeatherSample(WeatherDef Current, WeatherDef Next, float Blend);
