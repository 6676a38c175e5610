using System.Runtime.CompilerServices;
using Valhalla.Core.Data;

namespace Valhalla.Core.Tests;

/// <summary>The game data of the repo's data/ folder, loaded once, as the game loads it.</summary>
public static class Data
{
    public static readonly GameData Game = GameData.Load(GameData.FindDataDirectory(Here()));

    private static string Here([CallerFilePath] string file = "") => Path.GetDirectoryName(file)!;
}
