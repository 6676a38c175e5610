/*
 * Builds the detail parts of one terrain chunk: the cave mesh data that is blended into the ground
 * colouring, lily and reed placements around nearby lakes, and the Godot nodes that draw them. It
 * also builds structures, grass, and textures loaded with mipmaps. Placement methods such as
 * Lilies and Reeds work in world coordinates, and the matching Build methods subtract the chunk
 * origin so that the nodes they return sit in chunk-local space. Lakes, random cells and clusters
 * are all seeded from _terrain.Seed, so the same chunk always produces the same scatter. Meshes,
 * lily clusters and snow caps are cached in instance fields and reused across chunks.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Valhalla.Core.Data;
using Valhalla.Core.Gameplay;
using Valhalla.Core.World;

namespace Valhalla.World;

public partial class TerrainWorld : Node3D
{
    /// <summary>
    /// Path of a loose image file on disk, read by PavedTrial; its normal map is looked for beside
    /// it under the same name with an _n suffix.
    /// </summary>
    public static string? PavedFile { get; set; }
    public static string? RockFolder { get; set; }
    public static bool NoMoss { get; set; }
    public static float? GroundPx { get; set; }

    // Cave floors and walls inside this chunk, blended into the surface colouring.
    private CaveData? CaveSurface(float originX, float originZ)
    {
        // With no caves at all, the chunk gets no cave data and the caller receives null.
        CaveGround caves = _terrain.Caves;
        if (caves.IsEmpty)
            return null;

        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var colors = new List<Color>();
        var uvs = new List<Vector2>();
        var uvs2 = new List<Vector2>();
        var floors = new List<float>();
        var biomes = new List<float>();
        var indices = new List<int>();

        // Only blocks whose corner falls inside the half-open chunk range [origin, origin +
        // ChunkSize) are taken, so a corner lying on a shared edge goes to just one of the two
        // neighbouring chunks.
        foreach (var block in caves.Blocks.ToList())
        {
            float blockX = block.Item1 * CaveGround.BlockSize;
            float blockZ = block.Item3 * CaveGround.BlockSize;
            if (blockX < originX || blockX >= originX + ChunkSize || blockZ < originZ || blockZ >= originZ + ChunkSize)
                continue;

            CaveMesh mesh = caves.Mesh(block);
            // Offset of this block's first vertex in the merged arrays; the block's own indices
            // are shifted by it below.
            int first = vertices.Count;
            for (int v = 0; v < mesh.Vertices.Length; v++)
            {
                var position = mesh.Vertices[v];
                var normal = mesh.Normals[v];
                // X and Z are made chunk-local, while Y stays in world height.
                vertices.Add(new Vector3(position.X - originX, position.Y, position.Z - originZ));
                normals.Add(new Vector3(normal.X, normal.Y, normal.Z));

                // cover is how far the generated surface lies above this vertex; under rises from
                // 0 at 0.6 units of cover to 1 at 1.4 units, so cave geometry near the surface
                // gets no underground treatment.
                float cover = _terrain.GeneratedHeightAt(position.X, position.Z) - position.Y;
                float under = TerrainNoise.SmoothStep(0.6f, 1.4f, cover);
                // floor is set only for upward-facing parts (normal.Y going from 0.62 to 0.85)
                // that are also well underground; it raises the colour alpha, so alpha is at least
                // the floor weight.
                float floor = TerrainNoise.SmoothStep(0.62f, 0.85f, normal.Y) * under;

                Color color = GroundColor(position.X, position.Z, position.Y, normal.Y);
                color.A = Mathf.Max(color.A, floor);
                colors.Add(color);

                // uv.x holds 2 + under for underground vertices and 0 otherwise, and uv.y carries
                // the world height of the vertex.
                uvs.Add(new Vector2(under > 0f ? 2f + under : 0f, position.Y));
                // nearSurface fades from 1 at the current terrain height to 0 at 0.6 units away;
                // for example, 0.3 units away gives 0.5. It masks paint channel 2 so that the
                // paint only shows where the cave meets the surface. Bedrock is scaled down on
                // floors.
                float nearSurface = Mathf.Clamp(1f - Mathf.Abs(position.Y - _terrain.HeightAt(position.X, position.Z)) / 0.6f, 0f, 1f);
                uvs2.Add(new Vector2(Bedrock(position.X, position.Z, position.Y) * (1f - floor), _terrain.Edits.PaintAt(position.X, position.Z, 2) * nearSurface));

                // Floor fills four weights for each vertex, so the floors array ends up four times
                // as long as the vertex array.
                float[] weights = new float[4];
                Floor(position.X, position.Z, weights, 0);
                floors.AddRange(weights);
                biomes.Add(BiomeIndex(position.X, position.Z));
            }
            // Each triangle is added with its second and third indices swapped, which reverses the
            // winding order of the cave mesh.
            for (int t = 0; t < mesh.Indices.Length; t += 3)
                indices.AddRange(new[] { first + mesh.Indices[t], first + mesh.Indices[t + 2], first + mesh.Indices[t + 1] });
        }

        // Blocks may exist without any of them falling in this chunk; this also returns null.
        if (indices.Count == 0)
            return null;
        return new CaveData(vertices.ToArray(), normals.ToArray(), colors.ToArray(), uvs.ToArray(), uvs2.ToArray(), floors.ToArray(), biomes.ToArray(), indices.ToArray());
    }

    private List<LilyPlacement> Lilies(float originX, float originZ)
    {
        var lilies = new List<LilyPlacement>();
        // Offsets 0 to 6 from this seed each drive a separate hash stream per cell, for jitter in
        // X and Z, density, variant, turn and scale.
        uint seed = _terrain.Seed + 9300u;
        // Every whole-unit cell of the chunk gets one jittered candidate point, which is tested
        // against each lake near the chunk.
        foreach (Lake lake in _terrain.Lakes.Near(originX, originZ, originX + ChunkSize, originZ + ChunkSize))
        {
            for (int dz = 0; dz < (int)ChunkSize; dz++)
            {
                for (int dx = 0; dx < (int)ChunkSize; dx++)
                {
                    int cellX = (int)originX + dx;
                    int cellZ = (int)originZ + dz;
                    float x = cellX + TerrainNoise.Hash01(cellX, cellZ, seed);
                    float z = cellZ + TerrainNoise.Hash01(cellX, cellZ, seed + 1u);
                    if (!lake.Covers(x, z))
                        continue;

                    // Lilies are kept only where the water is 0.2 to 3 units deep.
                    float depth = LakeLevel(lake) - _terrain.HeightAt(x, z);
                    if (depth < 0.2f || depth > 3f)
                        continue;

                    // Density is the strongest contribution from any cluster of this lake. It is
                    // 0.9 at a cluster centre, 0.9 × (1 − 0.25) = 0.675 at half the radius, and 0
                    // at the edge or beyond, so points outside all clusters are always skipped.
                    float density = 0f;
                    foreach (var (clusterX, clusterZ, radius) in LilyClusters(lake))
                    {
                        float distance = new Vector2(x - clusterX, z - clusterZ).Length();
                        if (distance < radius)
                            density = Mathf.Max(density, 0.9f * (1f - Mathf.Pow(distance / radius, 2f)));
                    }
                    if (TerrainNoise.Hash01(cellX, cellZ, seed + 3u) > density)
                        continue;

                    float pick = TerrainNoise.Hash01(cellX, cellZ, seed + 4u);
                    // About 25% of hash values give variant 2, 35% give variant 0 and 40% give
                    // variant 1. These index the three pad models in BuildLilies.
                    int variant = pick < 0.25f ? 2 : pick < 0.6f ? 0 : 1;
                    // The pad floats 0.03 above the lake level. The last value, depth + 0.05,
                    // becomes the stem's vertical scale, so the stem ends at about ground − 0.02,
                    // just below the lake bed.
                    lilies.Add(new LilyPlacement(
                        new Vector3(x, LakeLevel(lake) + 0.03f, z),
                        TerrainNoise.Hash01(cellX, cellZ, seed + 5u) * Mathf.Tau,
                        0.8f + 0.5f * TerrainNoise.Hash01(cellX, cellZ, seed + 6u),
                        variant,
                        depth + 0.05f));
                }
            }
        }
        return lilies;
    }

    private List<ReedPlacement> Reeds(float originX, float originZ)
    {
        var reeds = new List<ReedPlacement>();
        uint seed = _terrain.Seed + 9500u;
        foreach (Lake lake in _terrain.Lakes.Near(originX, originZ, originX + ChunkSize, originZ + ChunkSize))
        {
            for (int dz = 0; dz < (int)ChunkSize; dz++)
            {
                for (int dx = 0; dx < (int)ChunkSize; dx++)
                {
                    int cellX = (int)originX + dx;
                    int cellZ = (int)originZ + dz;
                    float x = cellX + TerrainNoise.Hash01(cellX, cellZ, seed);
                    float z = cellZ + TerrainNoise.Hash01(cellX, cellZ, seed + 1u);
                    if (!lake.Covers(x, z))
                        continue;

                    // Reeds grow from the ground itself, not from the water level.
                    float ground = _terrain.HeightAt(x, z);
                    float depth = LakeLevel(lake) - ground;
                    // The accepted depth runs from 0.08 above the waterline (shore ground) down to
                    // 0.6 under water.
                    if (depth < -0.08f || depth > 0.6f)
                        continue;

                    float patch = TerrainNoise.Fbm(x / 14f, z / 14f, 2, seed + 2u);
                    // Low-frequency noise at a scale of 14 units makes patches, and density drops
                    // by up to 60% as the depth goes from 0.3 to 0.6. The random test then uses
                    // only 70% of that density.
                    float density = TerrainNoise.SmoothStep(-0.02f, 0.14f, patch) * (1f - 0.6f * TerrainNoise.SmoothStep(0.3f, 0.6f, depth));
                    if (TerrainNoise.Hash01(cellX, cellZ, seed + 3u) > density * 0.7f)
                        continue;

                    // A warmth of 1 scales red by 1.12 and blue by 0.82, shifting the shade toward
                    // yellow. The shade itself varies from 0.82 to 1.12.
                    float shade = 0.82f + 0.3f * TerrainNoise.Hash01(cellX, cellZ, seed + 6u);
                    float warmth = TerrainNoise.Hash01(cellX, cellZ, seed + 7u);
                    reeds.Add(new ReedPlacement(
                        new Vector3(x, ground, z),
                        TerrainNoise.Hash01(cellX, cellZ, seed + 4u) * Mathf.Tau,
                        0.8f + 0.45f * TerrainNoise.Hash01(cellX, cellZ, seed + 5u),
                        (int)(TerrainNoise.Hash01(cellX, cellZ, seed + 8u) * 2.999f),
                        new Color(shade * (1f + 0.12f * warmth), shade, shade * (1f - 0.18f * warmth), 1f)));
                }
            }
        }
        return reeds;
    }

    private Node3D BuildReeds(List<ReedPlacement> reeds, Vector3 chunkOrigin)
    {
        // The three reed clump meshes are built once, on first use, and shared by all chunks.
        _reedMeshes ??= new Mesh[]
        {
            GrassMeshes.ReedClump(31, 2f, 2.7f),
            GrassMeshes.ReedClump(32, 2f, 2.7f),
            GrassMeshes.ReedClump(33, 2f, 2.7f),
        };

        var node = new Node3D { Name = "Reeds" };
        // One MultiMesh is made per variant, because each MultiMesh can carry only a single mesh.
        foreach (var group in reeds.GroupBy(r => r.Variant))
        {
            List<ReedPlacement> placements = group.ToList();
            var multiMesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseColors = true,
                Mesh = _reedMeshes[group.Key],
                InstanceCount = placements.Count,
            };
            for (int i = 0; i < placements.Count; i++)
            {
                ReedPlacement reed = placements[i];
                Basis basis = new Basis(Vector3.Up, reed.Turn).Scaled(Vector3.One * reed.Scale);
                multiMesh.SetInstanceTransform(i, new Transform3D(basis, reed.Position - chunkOrigin));
                multiMesh.SetInstanceColor(i, reed.Tint);
            }
            node.AddChild(new MultiMeshInstance3D
            {
                Multimesh = multiMesh,
                MaterialOverride = GrassMeshes.ReedMaterial(),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                VisibilityRangeEnd = 115f,
            });
        }
        return node;
    }

    // A few cluster centres per lake, in water of suitable depth and spaced apart.
    private (float X, float Z, float R)[] LilyClusters(Lake lake)
    {
        // Clusters are computed once per lake and cached in _lilyClusters. Lilies calls this for
        // every candidate point, so the cache avoids rebuilding the clusters each time.
        return _lilyClusters.GetOrAdd(lake, l =>
        {
            uint seed = _terrain.Seed + 9400u;
            var candidates = l.Cells
                .Select(c => (X: c.Item1 * Lakes.Step, Z: c.Item2 * Lakes.Step))
                .Where(p =>
                {
                    float depth = l.Level - _terrain.HeightAt(p.X, p.Z);
                    return depth >= 0.3f && depth <= 1.4f;
                })
                .OrderBy(p => TerrainNoise.Hash01((int)p.X, (int)p.Z, seed))
                .ToList();

            // The result uses integer division and is capped at 4. For example, 300 cells give 1 +
            // 1200 / 600 = 3 clusters, and 600 or more cells give 4.
            int maxClusters = Math.Min(4, 1 + l.Cells.Count * 4 / 600);
            var clusters = new List<(float X, float Z, float R)>();
            foreach (var (x, z) in candidates)
            {
                if (clusters.Count >= maxClusters)
                    break;
                // A candidate closer than 12 units to a centre already chosen is skipped. Each
                // chosen centre gets a radius between 2.5 and 4.5.
                if (clusters.Any(o => new Vector2(o.X - x, o.Z - z).Length() < 12f))
                    continue;
                clusters.Add((x, z, 2.5f + 2f * TerrainNoise.Hash01((int)x, (int)z, seed + 1u)));
            }
            return clusters.ToArray();
        });
    }

    private static Mesh LilyStem()
    {
        var st = new SurfaceTool();
        void Vertex(Vector3 position, Color color)
        {
            st.SetColor(color);
            st.SetNormal(Vector3.Up);
            st.AddVertex(position);
        }

        var top = new Color(0.22f, 0.3f, 0.16f, 1f);
        var bottom = new Color(0.12f, 0.16f, 0.1f, 1f);
        st.Begin(Mesh.PrimitiveType.Triangles);
        // Two strips are built, one widened along X and one along Z, so the thin stem looks the
        // same from every angle.
        for (int side = 0; side < 2; side++)
        {
            Vector3 half = side == 0 ? new Vector3(0.012f, 0f, 0f) : new Vector3(0f, 0f, 0.012f);
            for (int segment = 0; segment < 6; segment++)
            {
                float t0 = segment / 6f;
                float t1 = (segment + 1) / 6f;
                // The stem runs from y = 0 down to y = −1 in six segments, wavering a little in X
                // and Z. The Y scale of each instance in BuildLilies stretches it to the water
                // depth.
                var upper = new Vector3(Mathf.Sin(t0 * 5f) * 0.04f, -t0, Mathf.Cos(t0 * 4f) * 0.03f - 0.03f);
                var lower = new Vector3(Mathf.Sin(t1 * 5f) * 0.04f, -t1, Mathf.Cos(t1 * 4f) * 0.03f - 0.03f);
                // The colour darkens from the top colour to the bottom colour along the stem.
                Color upperColor = top.Lerp(bottom, t0);
                Color lowerColor = top.Lerp(bottom, t1);
                Vertex(upper - half, upperColor);
                Vertex(upper + half, upperColor);
                Vertex(lower + half, lowerColor);
                Vertex(upper - half, upperColor);
                Vertex(lower + half, lowerColor);
                Vertex(lower - half, lowerColor);
            }
        }
        ArrayMesh mesh = st.Commit();
        // Culling is disabled because each strip is a single-sided quad that must also be visible
        // from behind.
        mesh.SurfaceSetMaterial(0, new StandardMaterial3D
        {
            VertexColorUseAsAlbedo = true,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            Roughness = 0.9f,
        });
        return mesh;
    }

    private Node3D BuildLilies(List<LilyPlacement> lilies, Vector3 chunkOrigin)
    {
        if (_lilyMeshes == null)
        {
            // Variants 0 to 2 map to lily_1 to lily_3. A model that fails to load leaves a null
            // entry, and that variant's pads are skipped while its stems are still drawn.
            _lilyMeshes = Enumerable.Range(1, 3)
                .Select(n => PropModels.Load($"res://assets/props/lily_{n}.glb", false, Transform3D.Identity, true))
                .ToArray();
            foreach (Mesh mesh in _lilyMeshes.OfType<Mesh>())
            {
                for (int s = 0; s < mesh.GetSurfaceCount(); s++)
                    (mesh.SurfaceGetMaterial(s) as ShaderMaterial)?.SetShaderParameter("albedo_tint", new Color(0.85f, 0.88f, 0.84f, 1f));
            }
        }

        var node = new Node3D { Name = "Lilies" };
        _lilyStem ??= LilyStem();

        var stems = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            Mesh = _lilyStem,
            InstanceCount = lilies.Count,
        };
        for (int i = 0; i < lilies.Count; i++)
        {
            LilyPlacement lily = lilies[i];
            // The stem tilts about X by up to 0.12 radians, an amount derived from the lily's
            // turn, before it is turned, so the stems do not all hang straight down.
            Basis basis = new Basis(Vector3.Right, 0.12f * Mathf.Sin(lily.Turn * 3f)) * new Basis(Vector3.Up, lily.Turn);
            stems.SetInstanceTransform(i, new Transform3D(basis.Scaled(new Vector3(1f, lily.Depth, 1f)), lily.Position - chunkOrigin));
        }
        node.AddChild(new MultiMeshInstance3D
        {
            Multimesh = stems,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            VisibilityRangeEnd = 60f,
        });

        foreach (var group in lilies.GroupBy(l => l.Variant))
        {
            Mesh? pad = _lilyMeshes[group.Key];
            if (pad == null)
                continue;

            List<LilyPlacement> placements = group.ToList();
            var pads = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                Mesh = pad,
                InstanceCount = placements.Count,
            };
            for (int i = 0; i < placements.Count; i++)
            {
                LilyPlacement lily = placements[i];
                Basis basis = new Basis(Vector3.Up, lily.Turn).Scaled(Vector3.One * lily.Scale);
                pads.SetInstanceTransform(i, new Transform3D(basis, lily.Position - chunkOrigin));
            }
            node.AddChild(new MultiMeshInstance3D
            {
                Multimesh = pads,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                VisibilityRangeEnd = 90f,
            });
        }
        return node;
    }

    /// <summary>
    /// Uses the water level from the flow model, not the lake's own Level field, which LilyClusters
    /// uses.
    /// </summary>
    private float LakeLevel(Lake lake) => _flow!.LakeLevel(lake);

    private Node3D BuildStructure(StructurePlacement s, float y, Vector3 chunkOrigin)
    {
        string? blueprintId = s.Kind switch
        {
            StructureKind.Hut => "hut",
            StructureKind.Longhouse => "longhouse",
            _ => null,
        };

        // Huts and longhouses are assembled from blueprint pieces when their blueprint exists.
        // Every other kind, or a missing blueprint, falls back to the single prebuilt mesh below.
        if (blueprintId != null && _data.Blueprints.TryGetValue(blueprintId, out var blueprint))
        {
            var house = new Node3D { Name = blueprintId + "_" + s.PlaceId };
            var parts = new List<(Mesh, Transform3D)>();
            var straws = new List<MeshInstance3D>();
            // foot starts as NaN and ends up as the position of the lowest piece.
            var foot = new Vector3(float.NaN, float.NaN, float.NaN);
            float rotation = Structures.HouseRotation(s);
            // Piece transforms are multiplied by unrotate, so the snow cap is built in the house's
            // unrotated frame. The cap node is then given the rotation back.
            var unrotate = new Transform3D(new Basis(Vector3.Up, -rotation), Vector3.Zero);

            foreach (PlacedPiece piece in Blueprints.Expand(_data, blueprint, s.X, s.Z, Structures.HouseRotation(s), _terrain.HeightAt))
            {
                if (!_pieceDefs.TryGetValue(piece.Item, out var def))
                    continue;

                Node3D pieceNode = PieceNode(def, piece, chunkOrigin, false);
                house.AddChild(pieceNode);
                foreach (MeshInstance3D instance in pieceNode.GetChildren().OfType<MeshInstance3D>())
                {
                    Mesh? pieceMesh = instance.Mesh;
                    if (pieceMesh == null)
                        continue;

                    // Roofs use the surface that SnowCaps provides for them when there is one, and
                    // fall back to the drawn mesh otherwise.
                    Mesh surface = (def.Shape == "roof" ? SnowCaps.RoofSurface(def) : null) ?? pieceMesh;
                    parts.Add((surface, unrotate * pieceNode.Transform * instance.Transform));
                    if (SnowCaps.HasStraw(pieceMesh))
                        straws.Add(instance);
                }
                if (float.IsNaN(foot.Y) || pieceNode.Position.Y < foot.Y)
                    foot = pieceNode.Position;
            }

            // The snow cap starts hidden and is registered in _caps together with its owner, its
            // top (the mesh bounds plus 1), its lowest piece and its straw meshes.
            ArrayMesh? snowMesh = SnowCaps.ForParts(parts);
            if (snowMesh != null)
            {
                var cap = new MeshInstance3D
                {
                    Name = "Snow",
                    Mesh = snowMesh,
                    Visible = false,
                    Rotation = new Vector3(0f, rotation, 0f),
                };
                house.AddChild(cap);
                _caps.Add(new CapEntry
                {
                    Owner = house,
                    Cap = cap,
                    Drawn = null,
                    Top = snowMesh.GetAabb().End.Y + 1f,
                    Open = true,
                    Foot = foot,
                    Straws = straws,
                });
            }
            return house;
        }

        // This fallback sinks the structure 0.15 below y and uses the negated rotation of the
        // placement.
        var (structureMesh, colliders) = _structureMeshes[s.Kind];
        var root = new Node3D
        {
            Position = new Vector3(s.X, y - 0.15f, s.Z) - chunkOrigin,
            Rotation = new Vector3(0f, -s.RotationY, 0f),
            Scale = Vector3.One * s.Scale,
        };
        // Meshes whose first surface already has a ShaderMaterial keep their own material; all
        // others are drawn with the shared structure material.
        bool ownMaterial = structureMesh.GetSurfaceCount() > 0 && structureMesh.SurfaceGetMaterial(0) is ShaderMaterial;
        root.AddChild(new MeshInstance3D
        {
            Mesh = structureMesh,
            MaterialOverride = ownMaterial ? null : _structureMaterial,
        });

        // Box colliders are added only for kinds that have any, all under a single static body.
        if (colliders.Length != 0)
        {
            var body = new StaticBody3D();
            foreach (var (position, size) in colliders)
                body.AddChild(new CollisionShape3D { Position = position, Shape = new BoxShape3D { Size = size } });
            root.AddChild(body);
        }

        if (s.Kind == StructureKind.FirePit)
            root.AddChild(new FireLight { Position = new Vector3(0f, 0.6f, 0f) });

        return root;
    }

    private static Texture2D? PavedTrial(bool normal)
    {
        string? file = PavedFile;
        if (file == null)
            return null;

        string? folder = System.IO.Path.GetDirectoryName(file);
        // For a normal map, the last four characters are replaced with _n.png, so "stone.png"
        // becomes "stone_n.png".
        string name = normal ? file.Substring(0, file.Length - 4) + "_n.png" : file;
        return Trial(folder, System.IO.Path.GetFileName(name));
    }

    private static Texture2D? WithMipmaps(string path)
    {
        if (!ResourceLoader.Exists(path))
            return null;

        Image? image = GD.Load<Texture2D>(path).GetImage();
        if (image == null)
            return null;

        // The image is decompressed first, because mipmaps cannot be generated on a compressed
        // image.
        if (image.IsCompressed())
            image.Decompress();
        image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Reads straight from the file system instead of through Godot resources. It returns null when
    /// the folder is null, the file is absent or loading fails.
    /// </summary>
    private static Texture2D? Trial(string? folder, string name)
    {
        if (folder == null || !System.IO.File.Exists(System.IO.Path.Combine(folder, name)))
            return null;

        Image? image = Image.LoadFromFile(System.IO.Path.Combine(folder, name));
        if (image == null)
            return null;

        image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }

    private Node3D BuildGrass(List<GroundCoverPlacement> tufts, Vector3 chunkOrigin)
    {
        // Tufts are bucketed by mesh variant, so each variant gets one MultiMesh.
        var byVariant = new Dictionary<GrassMeshes.Variant, List<GroundCoverPlacement>>();
        foreach (GroundCoverPlacement tuft in tufts)
        {
            GrassMeshes.Variant variant = GrassVariant(tuft);
            if (!byVariant.TryGetValue(variant, out var group))
                byVariant[variant] = group = new List<GroundCoverPlacement>();
            group.Add(tuft);
        }

        var grass = new Node3D { Name = "Grass" };
        foreach (var (variant, group) in byVariant)
        {
            var multiMesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseColors = true,
                Mesh = GrassVariants[variant],
                InstanceCount = group.Count,
            };
            bool tinted = GrassMeshes.Tinted(variant);
            for (int i = 0; i < group.Count; i++)
            {
                GroundCoverPlacement tuft = group[i];
                Basis basis = new Basis(Vector3.Up, tuft.RotationY).Scaled(Vector3.One * tuft.Scale);
                // Tufts are sunk 0.05 into the ground to hide their bases.
                multiMesh.SetInstanceTransform(i, new Transform3D(basis, new Vector3(tuft.X, tuft.Y - 0.05f, tuft.Z) - chunkOrigin));
                // Card variants take the ground colour under the tuft, reeds take ReedShade,
                // tinted variants take the grass colour of the tuft's biome palette, and all
                // others stay white.
                multiMesh.SetInstanceColor(i,
                    GrassMeshes.IsCard(variant) ? GroundColor(tuft.X, tuft.Z, tuft.Y, 1f)
                    : variant == GrassMeshes.Variant.Reeds ? ReedShade(tuft.X, tuft.Z)
                    : tinted ? _palettes[tuft.Biome][GroundType.Grass]
                    : Colors.White);
            }
            grass.AddChild(new MultiMeshInstance3D
            {
                Multimesh = multiMesh,
                MaterialOverride = GrassMeshes.IsCard(variant) ? GrassMeshes.CardMaterial(variant)
                    : variant == GrassMeshes.Variant.Reeds ? GrassMeshes.ReedMaterial()
                    : _grassMaterial,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                VisibilityRangeEnd = GrassMeshes.IsCard(variant) ? 50f : variant == GrassMeshes.Variant.Reeds ? 110f : 50f,
                VisibilityRangeEndMargin = 8f,
                VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self,
            });
        }
        return grass;
    }
}
