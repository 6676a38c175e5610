/*
 * Draws drifting mist as instanced quads around a focus node, one instance per puff. Each frame
 * _Process checks whether the focus moved to another cell or the mist amount shifted; only then
 * does Rebuild generate banks for the surrounding cells, cache them per cell, and write one
 * transform and custom-data entry per visible puff. Nothing is drawn until Initialize supplies the
 * terrain, seed and MultiMesh.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Valhalla.Core.World;

namespace Valhalla.World;

public partial class MistLayer : MultiMeshInstance3D
{
    public BiomeAtmosphere Atmosphere { get; set; }
    public Node3D Focus { get; set; }

    private readonly Dictionary<(int, int), (MistBank Bank, MistPuff[] Puffs)> _banks = new();
    /// <summary>
    /// _centre and _shown start at impossible values so the first frame with terrain and focus
    /// always rebuilds.
    /// </summary>
    private (int cx, int cz) _centre = (int.MinValue, int.MinValue);
    private float _shown = -1f;
    private const int Range = 4;              // 4 cells x 56 m = 224 m around the center

    private TerrainGenerator _terrain;
    private uint _seed;

    public void Initialize(TerrainGenerator terrain, uint seed)
    {
        _terrain = terrain; _seed = seed;
        Shader shader = GD.Load<Shader>("res://shaders/mist.gdshader");
        Multimesh = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseCustomData = true,
            Mesh = new QuadMesh { Size = Vector2.One, Material = Faded(new ShaderMaterial { Shader = shader }) }
        };
        CastShadow = ShadowCastingSetting.Off;
        // An enormous fixed bounding box keeps the instances from being frustum-culled as a whole
        // wherever the puffs lie.
        CustomAabb = new Aabb(new Vector3(-100000, -1000, -100000), new Vector3(200000, 2000, 200000));
    }

    private static ShaderMaterial Faded(ShaderMaterial material)
    {
        float far = 196f;
        // Mist fades between 107.8 m and 166.6 m, within the 196 m far value.
        material.SetShaderParameter("far_fade", new Vector2(far * 0.55f, far * 0.85f));
        return material;
    }

    /// <summary>
    /// No atmosphere counts as no mist, which hides every puff.
    /// </summary>
    public float Amount() => Atmosphere?.Current.Mist ?? 0f;

    public override void _Process(double delta)
    {
        if (_terrain == null || Focus == null || Multimesh == null) return;
        Vector3 focus = Focus.GlobalPosition;
        (int, int) centre = ((int)Mathf.Floor(focus.X / MistBanks.CellSize),
                             (int)Mathf.Floor(focus.Z / MistBanks.CellSize));
        float amount = Amount();
        // the banks only change when the focus moves to another cell or the weather changes the amount noticeably
        if (centre == _centre && Mathf.Abs(amount - _shown) < 0.01f) return;
        _centre = centre; _shown = amount;
        Rebuild(amount);
    }

    private float WaterOrGround(float x, float z)
    {
        float ground = _terrain.GeneratedHeightAt(x, z);
        Lake lake = _terrain.Lakes.At(x, z);
        // Lake surface height where a lake covers the point and lies above the ground, so banks
        // rest on water.
        return lake != null && lake.Covers(x, z) ? Mathf.Max(ground, lake.Level) : ground;
    }

    private void Rebuild(float amount)
    {
        var (cx, cz) = _centre;
        // Eviction uses Range + 2 rather than Range, so banks just outside the view stay cached
        // and stepping back across a cell edge does not regenerate them.
        foreach ((int, int) key in _banks.Keys.Where(k =>
                     Math.Abs(k.Item1 - cx) > Range + 2 || Math.Abs(k.Item2 - cz) > Range + 2).ToList())
            _banks.Remove(key);

        var visible = new List<(MistPuff Puff, float Opacity)>();
        if (amount > 0.01f)
        {
            // Scans a 9 x 9 block of cells centred on the focus cell.
            for (int cell_z = cz - Range; cell_z <= cz + Range; cell_z++)
                for (int cell_x = cx - Range; cell_x <= cx + Range; cell_x++)
                {
                    if (!_banks.TryGetValue((cell_x, cell_z), out var built))
                    {
                        MistBank bank = MistBanks.InCell(cell_x, cell_z, _seed, WaterOrGround);
                        built = (bank, MistBanks.Puffs(bank, WaterOrGround).ToArray());
                        _banks[(cell_x, cell_z)] = built;
                    }
                    float opacity = built.Bank.Opacity(amount);
                    if (opacity <= 0.01f) continue;
                    foreach (MistPuff puff in built.Puffs) visible.Add((puff, opacity));
                }
        }

        MultiMesh mm = Multimesh;
        // The instance buffer grows at least by doubling and never shrinks; VisibleInstanceCount
        // limits drawing to the puffs written this rebuild.
        if (mm.InstanceCount < visible.Count)
            mm.InstanceCount = Math.Max(visible.Count, mm.InstanceCount * 2);
        mm.VisibleInstanceCount = visible.Count;
        for (int i = 0; i < visible.Count; i++)
        {
            var (puff, opacity) = visible[i];
            mm.SetInstanceTransform(i, new Transform3D(Basis.Identity, new Vector3(puff.X, puff.Y, puff.Z)));
            // Color is a mere carrier here
            mm.SetInstanceCustomData(i, new Color(opacity, puff.Phase, puff.Size, 0f));
        }
    }
}
