using Valhalla.Core.Data;

namespace Valhalla.Core.Gameplay;

/// Grain waiting to be ground and flour ready at a mill, with the grinding progress.
public sealed class MillStore
{
    public Dictionary<string, int> Grain { get; init; } = new(); // item → units
    public Dictionary<string, int> Flour { get; init; } = new();
    public float Progress { get; set; }
    /// <summary>
    /// Units over every grain kind, not the number of kinds.
    /// </summary>
    public int GrainCount => Grain.Values.Sum();
}
