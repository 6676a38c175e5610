namespace Valhalla.Core.Data;

/// <summary>
/// The closed set of item categories.
/// </summary>
public static class ItemCategory
{
    /// <summary>Raw matter, mostly materials.</summary>
    public const string Raw = "raw";

    /// <summary>Work happens at one.</summary>
    public const string Station = "station";

    /// <summary>Held in your hand.</summary>
    public const string Tool = "tool";
}
