using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Valhalla.Core.Data;
using Valhalla.Core.Gameplay;
using Valhalla.Core.World;
using Valhalla.Characters;
using Valhalla.Core.Characters;

namespace Valhalla.World;

public partial class TerrainWorld : Node3D
{
    public void AddStation(PlacedStation station)
    {
        // A second add for the same id does nothing, so a changed station has to be removed before
        // it is added again.
        if (_stationNodes.ContainsKey(station.Id)) return;
        var node = new Node3D
        {
            Name = $"Station_{station.Id}",
            Position = new Vector3(station.X, station.Y, station.Z),
            Rotation = new Vector3(0, station.RotationY, 0),
        };

        // A station mesh that brings its own shader keeps it; any other gets the shared structure material.
        (Mesh mesh, (Vector3 pos, Vector3 size)[] colliders, bool hearth) = StructureMeshes.Station(station.Item);
        // Only surface 0 is inspected; a mesh with no surfaces takes the shared material.
        bool surfaced = mesh.GetSurfaceCount() > 0 && mesh.SurfaceGetMaterial(0) is ShaderMaterial;
        var visual = new MeshInstance3D { Mesh = mesh, MaterialOverride = surfaced ? null : _structureMaterial };
        node.AddChild(visual);

        StaticBody3D body = null;
        if (colliders.Length > 0)
        {
            body = new StaticBody3D();
            // The footstep surface is read from the body's metadata. Oven and stone wall sound as
            // stone, every other item as wood, and a station without colliders carries no label.
            body.SetMeta(StepMeta, station.Item is "oven" or "stone_wall" ? "stone" : "wood");
            foreach ((Vector3 pos, Vector3 size) in colliders)
                body.AddChild(new CollisionShape3D { Position = pos, Shape = new BoxShape3D { Size = size } });
            node.AddChild(body);
        }
        AddSnowCap(node, visual, body, -1, null);

        if (hearth && station.Item == "oven")
            // A small, low fire inside the oven's opening, with its smoke at the chimney.
            node.AddChild(new FireLight { Position = new Vector3(0f, 0.85f, -1.07f), FlameOffset = -0.28f,
                Size = 0.32f, Energy = 1.5f, Range = 4f, SmokeAt = new Vector3(0.22f, 2.44f, 0.50f) });
        else if (hearth)
            node.AddChild(new FireLight { Position = new Vector3(0f, 0.6f, 0f) });

        if (station.Item == "water_mill")
            node.AddChild(new MillWheel { Station = station, World = this });

        if (station.Item == "garden_plot")
            node.AddChild(new CropVisual { StationId = station.Id, Changes = Changes, Now = Now, Crops = _crops });

        AddChild(node);
        _stationNodes[station.Id] = node;
    }

    public void RemoveStation(long stationId)
    {
        // The entry is dropped even when its node is already gone; the validity check keeps
        // QueueFree off a freed object.
        if (_stationNodes.Remove(stationId, out var node) && GodotObject.IsInstanceValid(node))
            node.QueueFree();
    }

    /// <summary>The label of the surface under a footstep, for the sound to pick by. Without terrain it reads as
    /// <c>grass</c>.</summary>
    public string StepSurface(float x, float z)
    {
        if (_terrain is null) return "grass";
        // Snow before every other label.
        if (SnowLiesAt(x, z, _terrain.HeightAt(x, z))) return "snow";
        // Ledges above 0.3 sound as stone before the ground type is looked at.
        if (_terrain.LedgeAt(x, z) > 0.3f) return "stone";
        return Valhalla.Core.World.TerrainGenerator.Classify(_terrain.HeightAt(x, z), _terrain.UpnessAt(x, z), 0.5f, _terrain.IsOnPath(x, z)) switch
        {
            GroundType.Path => "path",
            GroundType.Rock => "stone",
            GroundType.Snow => "snow",
            GroundType.Sand => "sand",
            _ => "grass",
        };
    }

    void UnloadChunk(Vector2I coord)
    {
        // The coordinate has to be loaded; the dictionary indexer throws otherwise.
        _chunks[coord].QueueFree();
        _chunks.Remove(coord);
        if (_chunkProps.Remove(coord, out var lost))
        {
            // Deposits are closed while the prop list is still in hand, before the per-prop maps
            // lose their entries.
            CloseDeposits(lost);
            foreach (var p in lost)
            {
                _nodeInstances.Remove(p.Id);
                _nodeColliders.Remove(p.Id);
                _nodeMoreColliders.Remove(p.Id);
                // A felled tree's stump goes with the chunk it stood in and is drawn again when the chunk is.
                _stumps.Remove(p.Id);
            }
        }
    }

    /// <summary>
    /// Floor division puts negative positions in negative chunks. With a chunk size of 32, x = -0.5
    /// falls in chunk -1, not chunk 0.
    /// </summary>
    Vector2I ChunkOf(Vector3 p) => new(Mathf.FloorToInt(p.X / ChunkSize), Mathf.FloorToInt(p.Z / ChunkSize));

    void AddChunk(ChunkData data)
    {
        // A chunk that is already loaded is left as it is.
        if (_chunks.ContainsKey(data.Coord)) return;

        var node = new Node3D
        {
            Name = $"Chunk_{data.Coord.X}_{data.Coord.Y}",
            Position = new Vector3(data.Coord.X * ChunkSize, 0, data.Coord.Y * ChunkSize),
        };

        var arrays = new Godot.Collections.Array();
        // Godot expects one slot for every array type; slots left unset stay null and are not
        // uploaded.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = data.Vertices;
        arrays[(int)Mesh.ArrayType.Normal] = data.Normals;
        arrays[(int)Mesh.ArrayType.Color] = data.Colors;
        // These UV and custom channels carry per-vertex ground data rather than texture
        // coordinates: shore in UV, bedrock in UV2, floor weights in Custom0 and biome in Custom1.
        arrays[(int)Mesh.ArrayType.TexUV] = data.Shore;
        arrays[(int)Mesh.ArrayType.TexUV2] = data.Bedrock;
        arrays[(int)Mesh.ArrayType.Custom0] = data.Floor;
        arrays[(int)Mesh.ArrayType.Custom1] = data.Biome;
        arrays[(int)Mesh.ArrayType.Index] = data.Indices;

        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays, null, null, FloorFormat);
        node.AddChild(new MeshInstance3D { Mesh = mesh, MaterialOverride = _groundMaterial });

        var body = new StaticBody3D { Name = GroundBodyName };
        // The collider is built from the render mesh, so cells left open for a cave are open in
        // the collider too.
        body.AddChild(new CollisionShape3D { Shape = mesh.CreateTrimeshShape() });
        node.AddChild(body);

        // Props by kind: a kind the library has models for draws those, a tree kind with cards draws the cards, and
        // anything else draws as ground cover. With trees off none of it is drawn.
        if (Trees) foreach (var group in data.Props.GroupBy(p => p.Kind))
        {
            var all = group.ToList();
            if (_library.Draws(group.Key))
                // One MultiMesh per model the library picks for the placements.
                foreach (var byModel in all.GroupBy(p => { var choice = Pick(p); return (choice.Family, choice.Variant); }))
                    node.AddChild(BuildProps(group.Key, byModel.ToList(), node.Position, byModel.Key.Family.Variants[byModel.Key.Variant],
                        1f, 0f, 0f, p => Pick(p).Size));
            else if (_cardTrees.TryGetValue(group.Key, out var cards))
                // Each tree picks one of its kind's card variants by its hash.
                foreach (var byCard in all.GroupBy(p => Mathf.Min((int)(TreeHash(p.Id, 3u) * cards.Length), cards.Length - 1)))
                {
                    var picture = _impostors[group.Key][byCard.Key];
                    // With a picture, the cards stop Slack past where the picture starts at
                    // ToPicture.X - Slack. The two bands overlap, so no distance shows neither.
                    float drop = picture == null ? 0f : TreeMeshes.ToPicture.Y + Slack;
                    if (_cardTreesFar.TryGetValue(group.Key, out var far))
                    {
                        // The card up to the handover, the far panel beyond it.
                        node.AddChild(BuildProps(group.Key, byCard.ToList(), node.Position, cards[byCard.Key],
                            1f, 0f, TreeMeshes.HandOver.Y + Slack, null, vary: true, crossFade: true));
                        node.AddChild(BuildProps(group.Key, byCard.ToList(), node.Position, far[byCard.Key],
                            1f, Mathf.Max(TreeMeshes.HandOver.X - Slack, 0f), drop, null, vary: true, crossFade: true));
                    }
                    else
                        node.AddChild(BuildProps(group.Key, byCard.ToList(), node.Position, cards[byCard.Key],
                            1f, 0f, drop, vary: true, crossFade: true));
                    if (picture != null)
                    {
                        var printed = BuildProps(group.Key, byCard.ToList(), node.Position, picture,
                            1f, Mathf.Max(TreeMeshes.ToPicture.X - Slack, 0f), 0f, null, vary: true, crossFade: true, picture: true);
                        // The far picture casts no shadow.
                        printed.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                        node.AddChild(printed);
                    }
                }
            // A kind by neither path reads as ground cover.
            else
                node.AddChild(BuildProps(group.Key, all, node.Position, null, VisualScale(group.Key),
                    0f, 0f, null, false, false, false));
        }

        // Trunk and model colliders, only when trees are drawn.
        if (Trees)
        {
            node.AddChild(BuildTrunks(data.Props, node.Position));
            node.AddChild(BuildModelColliders(data.Props, node.Position));
        }
        // The chunk's props, kept until it unloads.
        _chunkProps[data.Coord] = data.Props;

        if (data.Lilies.Count > 0)
            node.AddChild(BuildLilies(data.Lilies, node.Position));
        if (data.Reeds.Count > 0)
            node.AddChild(BuildReeds(data.Reeds, node.Position));

        // The cave floor, when this chunk has one: its own mesh in the ground material and its own collider, which
        // is in the anchor group.
        if (data.Caves is { } caves)
        {
            var caveArrays = new Godot.Collections.Array();
            caveArrays.Resize((int)Mesh.ArrayType.Max);
            caveArrays[(int)Mesh.ArrayType.Vertex] = caves.Vertices;
            caveArrays[(int)Mesh.ArrayType.Normal] = caves.Normals;
            caveArrays[(int)Mesh.ArrayType.Color] = caves.Colors;
            caveArrays[(int)Mesh.ArrayType.TexUV] = caves.Shore;
            caveArrays[(int)Mesh.ArrayType.TexUV2] = caves.Bedrock;
            caveArrays[(int)Mesh.ArrayType.Custom0] = caves.Floor;
            caveArrays[(int)Mesh.ArrayType.Custom1] = caves.Biome;
            caveArrays[(int)Mesh.ArrayType.Index] = caves.Indices;
            var cave = new ArrayMesh();
            cave.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, caveArrays, null, null, FloorFormat);
            node.AddChild(new MeshInstance3D { Name = "Cave", Mesh = cave, MaterialOverride = _groundMaterial });
            var caveBody = new StaticBody3D { Name = CaveBodyName };
            // Only the cave collider joins the anchor group; the chunk's ground body does not.
            caveBody.AddToGroup(AnchorGroup);
            caveBody.AddChild(new CollisionShape3D { Shape = cave.CreateTrimeshShape() });
            node.AddChild(caveBody);
        }

        ShowWater(node, data.Water);
        // A chunk built against another water field or cave water than the current ones has its surface marked stale.
        if (!ReferenceEquals(data.Water.Field, _field) || !ReferenceEquals(data.Water.Cave, _caveWater))
            _surfaceStale.Add(data.Coord);
        if (data.Grass.Count > 0 && Grass)
            node.AddChild(BuildGrass(data.Grass, node.Position));

        // Villages: each structure is its own node, offset from the chunk's corner like everything else.
        foreach (var (structure, floor) in data.Structures)
            node.AddChild(BuildStructure(structure, floor, node.Position));

        // Villagers: one VikingModel each, with its generated appearance.
        foreach (var (v, floor) in data.Villagers)
        {
            var model = new VikingModel
            {
                Villager = true,
                Position = new Vector3(v.X, floor, v.Z) - node.Position,
                Rotation = new Vector3(0, v.RotationY, 0),
            };
            node.AddChild(model);
            model.Apply(Appearance.Generate(_appearances, v.AppearanceSeed));
        }

        // The chunk is in the tree and registered before stumps and deposits are set up for its
        // props.
        AddChild(node);
        _chunks[data.Coord] = node;

        // Trees the save holds as felled show their stumps.
        foreach (var p in data.Props)
            if (IsTree(p.Kind) && Changes?.IsDepleted(p.Id) == true) ShowStump(p.Id, true);
        OpenDeposits(data.Props);
    }

    /// <summary>Writes the weight of the biome's floor at this point into the vertex's slot for that floor.</summary>
    void Floor(float x, float z, float[] into, int at)
    {
        BiomeDef biome = _terrain.BiomeAt(x, z);
        string floor = biome.Floor;
        // A biome without a floor leaves all four weights at 0, and so does a floor name missing
        // from BiomeDef.Floors.
        if (floor is null)
            return;
        int index = Array.IndexOf(BiomeDef.Floors, floor);
        if (index >= 0)
            into[at * 4 + index] = VegetationScatter.FloorAt(_terrain, biome, x, z);
    }

    Color GroundColor(float x, float z, float height, float upness)
    {
        Dictionary<GroundType, Color> p = _palettes[_terrain.BiomeAt(x, z).Id];
        uint s = _terrain.Seed;

        // Two noises: one lays patches large enough to read, one varies within a patch so grass is not flat.
        float patchy = TerrainNoise.Fbm(x / 9f, z / 9f, 3, s + 71u) * 0.5f + 0.5f;
        Color c = p[GroundType.Grass].Lerp(p[GroundType.Meadow], TerrainNoise.SmoothStep(CoverMargin, 0.75f, patchy));
        // With noise in 0..1 this scales brightness between 0.93 and 1.07.
        c *= 0.93f + 0.14f * (TerrainNoise.Fbm(x / 2.5f, z / 2.5f, 2, s + 73u) * 0.5f + 0.5f);

        float distance = _terrain.Paths.DistanceTo(x, z);
        // Full path colour within 0.96 of a path, none beyond 2.08.
        c = c.Lerp(p[GroundType.Path], 1f - TerrainNoise.SmoothStep(0.96000004f, 2.08f, distance));

        // Cover needs both height and flat ground: it only shows where upness is 0.6 or more.
        c = c.Lerp(p[GroundType.Snow], TerrainNoise.SmoothStep(Slack, 29f, height) * TerrainNoise.SmoothStep(0.45f, 0.6f, upness));
        // The edges are reversed, so the lowest ground is beach: full at height 0.3 and below,
        // none above 1.2.
        c = c.Lerp(p[GroundType.Sand], TerrainNoise.SmoothStep(1.2f, 0.3f, height));

        // Alpha is not transparency: it is 1 along the paths and fades out past their edge, and is raised again below
        // where ground was dug or painted.
        c.A = 1f - TerrainNoise.SmoothStep(0.8f, 2.24f, distance);

        // Inside the nearest stream's width the ground darkens toward sand.
        var nearest = _terrain.Streams.Nearest(x, z);
        if (nearest is (var stream, var streamDistance) && streamDistance < stream.Width * 0.9f)
            c = c.Lerp(p[GroundType.Sand] * 0.75f,
                       TerrainNoise.SmoothStep(stream.Width * 0.9f, stream.Width * 0.4f, streamDistance));

        var lake = _terrain.Lakes.At(x, z);
        if (lake is not null && height < lake.Level + 0.4f)
            c = c.Lerp(p[GroundType.Sand] * 0.8f, TerrainNoise.SmoothStep(lake.Level + 0.4f, lake.Level - 0.3f, height));

        // Digging counts whether the ground was raised or lowered, from 0.04 deep, alongside paint
        // channels 1 and 2.
        float dug = MathF.Max(TerrainNoise.SmoothStep(0.04f, 0.25f, MathF.Abs(_terrain.DugAt(x, z))),
            MathF.Max(_terrain.Edits.PaintAt(x, z, 1), _terrain.Edits.PaintAt(x, z, 2)));
        if (dug > 0f)
            c.A = MathF.Max(c.A, dug);
        return c;
    }

    /// <summary>The lake at (<paramref name="x"/>,<paramref name="z"/>), or on a small stride out from it.</summary>
    Lake LakeNear(float x, float z)
    {
        // The query box reaches 3 out on each side, which covers the 2-unit probes below.
        foreach (var lake in _terrain.Lakes.Near(x - 3f, z - 3f, x + 3f, z + 3f))
            if (lake.Touches(x, z) || lake.Touches(x + 2f, z) || lake.Touches(x - 2f, z) ||
                lake.Touches(x, z + 2f) || lake.Touches(x, z - 2f))
                return lake;
        return null;
    }

    /// <summary>How much of this point reads as rock, 0 to 1: steep or high untouched ground, or ground lowered well
    /// below its untouched height, weighted by how deep it was cut. 0 where it was not cut at all.</summary>
    float Bedrock(float x, float z, float height)
    {
        float untouched = _terrain.GeneratedHeightAt(x, z);
        // The deeper of what was dug and how far the surface lies below the untouched ground.
        float depth = MathF.Max(MathF.Abs(_terrain.DugAt(x, z)), untouched - height);
        // Cuts shallower than 0.08 show no rock at all.
        if (depth < 0.08f)
            return 0f;
        // The edges are reversed: ground whose untouched upness is below 0.74 reads fully as rock.
        float up = MathF.Max(TerrainNoise.SmoothStep(0.86f, 0.74f, _terrain.GeneratedUpnessAt(x, z)),
            TerrainNoise.SmoothStep(23f, 27f, untouched));
        // A cut 1.8 or more below the untouched height reads as rock even on flat, low ground.
        float wide = TerrainNoise.SmoothStep(1.2f, 1.8f, untouched - height);
        return MathF.Max(up, wide) * TerrainNoise.SmoothStep(0.08f, 0.25f, depth);
    }

    /// <summary>Between land and the lake: <c>x</c> = 1 by a lake and 0 where there is none, <c>y</c> = this point's
    /// height above the lake's level, or the height itself where there is no lake.</summary>
    Vector2 Shore(float x, float z, float height)
    {
        Lake lake = LakeNear(x, z);
        return lake is null ? new Vector2(0f, height) : new Vector2(1f, height - LakeLevel(lake));
    }

    ChunkData Compute(Vector2I coord)
    {
        int cx = coord.X, cz = coord.Y, q = QuadsPerChunk;
        float cell = ChunkSize / q;
        float ox = cx * ChunkSize, oz = cz * ChunkSize;

        // Heights on a (q+3) x (q+3) grid: the chunk's own q+1 vertices and one row beyond them on every side, so the
        // normals at the chunk's edge are taken from the neighbours' heights.
        int stride = q + 3;
        // Heights sit on a grid one wider than the vertices on every side, so grid index is (iz +
        // 1) * stride + ix + 1. With q = 16 the stride is 19, the grid holds 361 heights, and
        // vertex (0, 0) reads heights[20].
        float[] heights = new float[stride * stride];
        for (int iz = -1; iz <= q + 1; iz++)
            for (int ix = -1; ix <= q + 1; ix++)
                heights[(iz + 1) * stride + ix + 1] = _terrain.HeightAt(ox + ix * cell, oz + iz * cell);

        float hAt(int ix, int iz) => heights[(iz + 1) * stride + ix + 1];

        int vertexCount = (q + 1) * (q + 1);
        var verts = new Vector3[vertexCount];
        var normals = new Vector3[vertexCount];
        var colors = new Color[vertexCount];
        var shore = new Vector2[vertexCount];
        var bedrock = new Vector2[vertexCount];
        // Four floor weights per vertex. Floor writes slot at * 4 + index, and slots it does not
        // write stay 0.
        var floor = new float[vertexCount * 4];
        var biome = new float[vertexCount];
        for (int iz = 0; iz <= q; iz++)
            for (int ix = 0; ix <= q; ix++)
            {
                int i = iz * (q + 1) + ix;
                float wx = ox + ix * cell, wz = oz + iz * cell;

                float y = hAt(ix, iz);
                verts[i] = new Vector3(ix * cell, y, iz * cell);

                // Normal from the height field itself, not from the cell triangles, so the seam between chunks is smooth.
                var normal = new Vector3(hAt(ix - 1, iz) - hAt(ix + 1, iz), 2f * cell, hAt(ix, iz - 1) - hAt(ix, iz + 1)).Normalized();
                // The normal is a central difference over two cells: flat ground gives (0, 2 *
                // cell, 0), which normalizes to straight up.
                normals[i] = normal;
                colors[i] = GroundColor(wx, wz, y, normal.Y);
                shore[i] = Shore(wx, wz, y);
                // Ledges read as rock too, except up in the snow.
                float ledge = _terrain.LedgeAt(wx, wz) * (1f - TerrainNoise.SmoothStep(Slack, 29f, y));
                bedrock[i] = new Vector2(MathF.Max(Bedrock(wx, wz, y), ledge), _terrain.Edits.PaintAt(wx, wz, 2));
                Floor(wx, wz, floor, i);

                biome[i] = BiomeIndex(wx, wz);
            }

        // Triangles: each cell is split along one diagonal; where the terrain has ledges, along the diagonal with the
        // smaller height difference. Cells a cave covers are left out, leaving the hole open.
        int[] indices = new int[q * q * 6];
        int n = 0;
        for (int iz = 0; iz < q; iz++)
            for (int ix = 0; ix < q; ix++)
            {
                int a = iz * (q + 1) + ix, b = a + 1, c = a + (q + 1), d = c + 1;
                // The cave test is taken at the cell's centre, at the mean height of its a and d
                // corners.
                if (!_terrain.Caves.IsEmpty &&
                    _terrain.Caves.Covers(ox + (ix + 0.5f) * cell, (hAt(ix, iz) + hAt(ix + 1, iz + 1)) * 0.5f, oz + (iz + 0.5f) * cell))
                    continue;
                // Splits each cell along whichever diagonal, a–d or b–c, joins the closer heights.
                // Otherwise the cell always splits along b–c.
                if (_terrain.HasLedges && MathF.Abs(hAt(ix, iz) - hAt(ix + 1, iz + 1)) < MathF.Abs(hAt(ix + 1, iz) - hAt(ix, iz + 1)))
                {
                    indices[n++] = a; indices[n++] = b; indices[n++] = d;
                    indices[n++] = a; indices[n++] = d; indices[n++] = c;
                }
                else
                {
                    indices[n++] = a; indices[n++] = b; indices[n++] = c;
                    indices[n++] = b; indices[n++] = d; indices[n++] = c;
                }
            }
        if (n < indices.Length)
            Array.Resize(ref indices, n);

        // Structures and villagers standing in this chunk, each with the ground height it stands on.
        bool InChunk(float x, float z) => Mathf.FloorToInt(x / ChunkSize) == cx && Mathf.FloorToInt(z / ChunkSize) == cz;

        var structures = _terrain.Structures
            .Where(s => InChunk(s.X, s.Z))
            .Select(s => (s, _terrain.HeightAt(s.X, s.Z)))
            .ToList();

        var villagers = _terrain.Villagers
            .Where(v => InChunk(v.X, v.Z))
            .Select(v => (v, _terrain.HeightAt(v.X, v.Z)))
            .ToList();

        return new ChunkData(coord, verts, normals, colors, shore, bedrock, floor, biome, indices,
            VegetationScatter.Scatter(_terrain, cx, cz, ChunkSize), VegetationScatter.ScatterGroundCover(_terrain, cx, cz, ChunkSize),
            structures, villagers, WaterSurface(ox, oz), Lilies(ox, oz), Reeds(ox, oz), CaveSurface(ox, oz));
    }
}
