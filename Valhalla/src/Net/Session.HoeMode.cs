using Godot;

namespace Valhalla.Net;

public partial class Session : Node
{
    /// <summary>How a hoe shapes the ground.</summary>
    public enum HoeMode
    {
        /// <summary>
        /// Members take the values 0 to 3 in listed order, so reordering renumbers them.
        /// </summary>
        Level,
        Raise,
        Path,
        Paved
    }
}
