/*
 * Keeps one crop plot's plants in step with the shared world changes. Each frame, _Process looks
 * up the crop planted at StationId and calls Rebuild whenever the seed differs from the one on
 * show. Rebuild puts one copy of the plant mesh on each fixed spot, and _Process then rescales
 * those copies from the crop's growth at the current time.
 */
using System;
using System.Collections.Generic;
using Godot;
using Valhalla.Core.Data;
using Valhalla.Core.Gameplay;
using Valhalla.Core.World;

namespace Valhalla.World;

/// Shows whatever is growing in one crop plot. The choice of plant comes from
/// the crop's <c>plant</c> field, so a new plant type only needs its own
/// branch in <see cref="PropMeshes"/>. The plants grow in size with the crop.
public partial class CropVisual : Node3D
{
    /// <summary>
    /// Two rows of three, 0.7 apart across and 0.8 apart front to back, lifted 0.15 off the plot.
    /// </summary>
    private static readonly Vector3[] Spots =
    {
        new(-0.7f, 0.15f, -0.4f), new(0f, 0.15f, -0.4f), new(0.7f, 0.15f, -0.4f),
        new(-0.7f, 0.15f, 0.4f), new(0f, 0.15f, 0.4f), new(0.7f, 0.15f, 0.4f),
    };

    public long StationId { get; set; }
    public WorldChanges Changes { get; set; }
    public Func<double> Now { get; set; }
    public IReadOnlyDictionary<string, CropDef> Crops { get; set; }

    private string _shownSeed;
    private readonly List<MeshInstance3D> _plants = new();
    private ShaderMaterial _material;

    public override void _Process(double delta)
    {
        if (Changes == null || Now == null || Crops == null) return;

        PlantedCrop planted = Changes.Crops.GetValueOrDefault(StationId);
        // A cleared plot gives a null seed, so the old plants are freed too.
        if (planted?.Seed != _shownSeed) Rebuild(planted?.Seed);
        if (planted == null) return;

        float growth = planted.Growth(Now());
        // Growth 0.5, for example, gives 0.15 + 0.3 = 0.45.
        float size = 0.15f + 0.6f * growth;
        foreach (MeshInstance3D plant in _plants)
            plant.Scale = Vector3.One * size;
    }

    private void Rebuild(string seed)
    {
        foreach (MeshInstance3D plant in _plants) plant.QueueFree();
        _plants.Clear();
        _shownSeed = seed;
        // An unknown seed is still recorded as shown, so the plot stays empty without rebuilding
        // every frame.
        if (seed == null || !Crops.TryGetValue(seed, out CropDef def)) return;
        if (_material == null)
            _material = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/foliage.gdshader") };
        // All six instances share this one mesh and the lazily loaded material.
        Mesh bundle = PropMeshes.Build(VegetationScatter.ParseKind(def.Plant));
        foreach (Vector3 spot in Spots)
        {
            var plant = new MeshInstance3D { Mesh = bundle };
            plant.MaterialOverride = _material;
            plant.Position = spot;
            AddChild(plant);
            _plants.Add(plant);
        }
    }
}
