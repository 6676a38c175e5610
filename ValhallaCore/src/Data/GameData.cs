using Valhalla.Core.Characters;
using Valhalla.Core.Gameplay;

namespace Valhalla.Core.Data;

/// <summary>
/// All game content, read once from the JSON files of the data folder. Every keyed collection
/// keeps the order of its file, which the biome, class and skill lists rely on.
/// </summary>
public sealed class GameData
{
    /// <summary>The file every data folder holds, used to recognise one.</summary>
    private const string Marker = "items.json";

    /// <summary>Items by id.</summary>
    public IReadOnlyDictionary<string, ItemDef> Items { get; private init; } = null!;

    /// <summary>Building pieces by the item they are placed from.</summary>
    public IReadOnlyDictionary<string, BuildingPieceDef> BuildingPieces { get; private init; } = null!;

    /// <summary>Building materials by id, the key a piece's Material names.</summary>
    public IReadOnlyDictionary<string, BuildingMaterialDef> BuildingMaterials { get; private init; } = null!;

    /// <summary>Recipes by id.</summary>
    public IReadOnlyDictionary<string, RecipeDef> Recipes { get; private init; } = null!;

    /// <summary>Resource nodes by the snake-case prop kind they stand as.</summary>
    public IReadOnlyDictionary<string, ResourceNodeDef> ResourceNodes { get; private init; } = null!;

    /// <summary>Biomes by id, in file order.</summary>
    public IReadOnlyDictionary<string, BiomeDef> Biomes { get; private init; } = null!;

    /// <summary>Weather types by id.</summary>
    public IReadOnlyDictionary<string, WeatherDef> Weather { get; private init; } = null!;

    /// <summary>Playable classes by id, in file order.</summary>
    public IReadOnlyDictionary<string, ClassDef> Classes { get; private init; } = null!;

    /// <summary>Creatures by id.</summary>
    public IReadOnlyDictionary<string, CreatureDef> Creatures { get; private init; } = null!;

    /// <summary>Skills by id, in file order.</summary>
    public IReadOnlyDictionary<string, SkillDef> Skills { get; private init; } = null!;

    /// <summary>Abilities by id.</summary>
    public IReadOnlyDictionary<string, AbilityDef> Abilities { get; private init; } = null!;

    /// <summary>Model families by id.</summary>
    public IReadOnlyDictionary<string, ModelDef> Models { get; private init; } = null!;

    /// <summary>House blueprints by id.</summary>
    public IReadOnlyDictionary<string, BlueprintDef> Blueprints { get; private init; } = null!;

    /// <summary>Crops in file order.</summary>
    public IReadOnlyList<CropDef> Crops { get; private init; } = null!;

    /// <summary>Milling recipes in file order; the first with grain loaded is ground first.</summary>
    public IReadOnlyList<MillDef> Milling { get; private init; } = null!;

    /// <summary>The overworld: regions, places and the paths between them.</summary>
    public MasterMapDef MasterMap { get; private init; } = null!;

    /// <summary>The parts and colours characters are dressed from.</summary>
    public AppearanceDef Appearance { get; private init; } = null!;

    /// <summary>
    /// Reads every data file in <paramref name="dir"/> and points the inventory's stack sizes and
    /// substitutes at the items read.
    /// </summary>
    public static GameData Load(string dir)
    {
        var data = new GameData
        {
            Items = Keyed<ItemDef>(dir, "items.json", d => d.Id),
            BuildingPieces = Keyed<BuildingPieceDef>(dir, "building_pieces.json", d => d.Item),
            BuildingMaterials = Keyed<BuildingMaterialDef>(dir, "building_materials.json", d => d.Id),
            Recipes = Keyed<RecipeDef>(dir, "recipes.json", d => d.Id),
            ResourceNodes = Keyed<ResourceNodeDef>(dir, "resource_nodes.json", d => d.Prop),
            Biomes = Keyed<BiomeDef>(dir, "biomes.json", d => d.Id),
            Weather = Keyed<WeatherDef>(dir, "weather.json", d => d.Id),
            Classes = Keyed<ClassDef>(dir, "classes.json", d => d.Id),
            Creatures = Keyed<CreatureDef>(dir, "creatures.json", d => d.Id),
            Skills = Keyed<SkillDef>(dir, "skills.json", d => d.Id),
            Abilities = Keyed<AbilityDef>(dir, "abilities.json", d => d.Id),
            Models = Keyed<ModelDef>(dir, "models.json", d => d.Id),
            Blueprints = Keyed<BlueprintDef>(dir, "blueprints.json", d => d.Id),
            Crops = Read<List<CropDef>>(dir, "crops.json"),
            Milling = Read<List<MillDef>>(dir, "milling.json"),
            MasterMap = Read<MasterMapDef>(dir, "master_map.json"),
            Appearance = Read<AppearanceDef>(dir, "appearance.json"),
        };

        var items = data.Items;
        // Unknown ids keep the inventory's own default of 50.
        Inventory.StackOf = id => items.TryGetValue(id, out var item) ? item.Stack : 50;
        Inventory.Substitutes = items.Values
            .Where(i => i.CountsAs is not null)
            .GroupBy(i => i.CountsAs!)
            .ToDictionary(g => g.Key, g => g.Select(i => i.Id).ToArray());
        return data;
    }

    /// <summary>
    /// The data folder: a <c>data</c> folder holding the data files, looked for in
    /// <paramref name="root"/> (the game folder or the executable's folder) and then in each
    /// folder above it.
    /// </summary>
    public static string FindDataDirectory(string root)
    {
        for (var dir = new DirectoryInfo(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))); dir is not null; dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, "data");
            if (File.Exists(Path.Combine(candidate, Marker))) return candidate;
        }
        throw new DirectoryNotFoundException($"No data folder with {Marker} in {root} or any folder above it");
    }

    /// <summary>A file's array as a dictionary in file order; a repeated key throws.</summary>
    private static Dictionary<string, T> Keyed<T>(string dir, string file, Func<T, string> key)
    {
        // Dictionary keeps insertion order as long as nothing is removed, and nothing is.
        var byKey = new Dictionary<string, T>();
        foreach (var def in Read<List<T>>(dir, file)) byKey.Add(key(def), def);
        return byKey;
    }

    /// <summary>One data file, deserialised; a file holding only null throws.</summary>
    private static T Read<T>(string dir, string file)
    {
        string path = Path.Combine(dir, file);
        return Json.Deserialize<T>(File.ReadAllText(path))
            ?? throw new InvalidDataException($"{path} holds no data");
    }
}
