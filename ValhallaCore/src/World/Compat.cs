namespace Valhalla.Core.World;

/// <summary>What you walk on.</summary>
public enum GroundType
{
    /// <summary>
    /// Sand is zero, the default for an unset GroundType.
    /// </summary>
    Sand = 0,
    Grass = 1,
    Meadow = 2,
    Rock = 3,
    Snow = 4,
    Path = 5,
}

/// <summary>Everything that stands upright in the world.</summary>
public enum PropKind
{
    /// <summary>
    /// Zero is the default, so an unset PropKind reads as Pine.
    /// </summary>
    Pine = 0,
    Birch = 1,
    Bush = 2,
    Rock = 3,
    DeadTree = 4,
    Reed = 5,
    Juniper = 6,
    Basalt = 7,
    /// <summary>
    /// Grass is 8 here but 1 in GroundType, so casting between these enums does not follow names.
    /// </summary>
    Grass = 8,
    Flax = 9,
    CopperOre = 10,
    TinOre = 11,
    BogIron = 12,
    Beech = 13,
    /// <summary>Large boulder.</summary>
    Boulder = 14,
    /// <summary>Huge weathered boulder.</summary>
    GiantRock = 15,
    /// <summary>Small spruce.</summary>
    SmallSpruce = 16,
    /// <summary>Taller, slimmer pine.</summary>
    TallPine = 17,
    /// <summary>Broad-leafed tree.</summary>
    Oak = 18,
    /// <summary>Young, shrub-sized beech.</summary>
    SmallBeech = 19,
    /// <summary>Fallen tree trunk lying flat.</summary>
    Log = 20,
    /// <summary>Cut stump.</summary>
    Stump = 21,
    // Wild grains.
    WildBarley = 22,
    WildRye = 23,
    WildWheat = 24,
    /// <summary>Hemp, drawn as a tall grain.</summary>
    Hemp = 25,
    // Farm and yard things that get a baked picture.
    FarmPost = 26,
    FarmPlank = 27,
    Firewood = 28,
}

/// <summary>Placed structures.</summary>
public enum StructureKind
{
    Hut = 0,
    Longhouse = 1,
    FirePit = 2,
    StandingStone = 3,
    BarrowEntrance = 4,
}
