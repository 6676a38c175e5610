using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Valhalla.Core.Characters;
using Valhalla.Core.Data;
using Valhalla.Core.Gameplay;
using Valhalla.Core.World;

namespace Valhalla.World;

// The central part: setting up from the terrain and the data, streaming chunks around the people in
// the world, the water, and what the rest of the game asks of the world.
public partial class TerrainWorld : Node3D
{
    // ---- sizes and names ----------------------------------------------------

    /// <summary>Width of a chunk in metres.</summary>
    const float ChunkSize = 32f;
    /// <summary>Ground cells along a chunk's side: 2 m each.</summary>
    const int QuadsPerChunk = 16;
    /// <summary>Chunks drawn around each centre; one more is kept before a chunk is dropped.</summary>
    const int LoadRadius = 5;
    /// <summary>How far away a node or station can be picked on screen.</summary>
    const float PickDistance = 40f;

    /// <summary>The ground and cave arrays: four floor weights per vertex in Custom0, the biome index in Custom1.</summary>
    const Mesh.ArrayFormat FloorFormat = (Mesh.ArrayFormat)(
        ((long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom0Shift)
        | ((long)Mesh.ArrayCustomFormat.RFloat << (int)Mesh.ArrayFormat.FormatCustom1Shift));
    /// <summary>The water arrays: the motion (from, start, duration, floor) per vertex in Custom0.</summary>
    const Mesh.ArrayFormat WaterFormat = (Mesh.ArrayFormat)
        ((long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom0Shift);

    const string GroundBodyName = "GroundBody";
    const string CaveBodyName = "CaveBody";
    /// <summary>Bodies a building piece can be anchored to; DepositNode joins the same group.</summary>
    const string AnchorGroup = "anchor";
    /// <summary>The metadata key a body carries its footstep surface under.</summary>
    const string StepMeta = "step";
    /// <summary>Built pieces that cover the ground under them.</summary>
    const string GroundCoverGroup = "ground_cover";

    /// <summary>Side of the built-over mask around the focus, in metres.</summary>
    const float CoverSize = 64f;
    /// <summary>How far the mask reaches past a piece's edge; also the low edge of the meadow patches.</summary>
    const float CoverMargin = 0.25f;
    /// <summary>Pixels along a side of the snow-trail buffer.</summary>
    const int TrailPixels = 768;
    /// <summary>Side of the snow-trail buffer in metres: 16 pixels a metre.</summary>
    const float TrailSize = 48f;

    /// <summary>Overlap between drawing bands, the trunk's sway rate, and the height the cover colour starts at.</summary>
    const float Slack = 4f;
    /// <summary>How far from a bolt a tree can be struck.</summary>
    const float StrikeReach = 5f;
    /// <summary>The angle past which a toppling log is left to the physics.</summary>
    const float TippingPoint = 0.4f;
    /// <summary>The id of no node: an impact that sways nothing.</summary>
    public const long NoNode = long.MinValue;
    /// <summary>An instance scaled to nothing: a node that is gone.</summary>
    static readonly Transform3D Hidden = new(Basis.FromScale(Vector3.Zero), Vector3.Zero);

    static Material _leafMaterial, _char;
    static PhysicsMaterial _logPhysics;

    /// <summary>The leaves a felled crown sheds.</summary>
    static Material LeafMaterial => _leafMaterial ??= new StandardMaterial3D
    {
        VertexColorUseAsAlbedo = true,
        AlbedoColor = new Color(0.36f, 0.5f, 0.22f),
        BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
        CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        Roughness = 0.9f,
    };

    /// <summary>What burnt wood looks like.</summary>
    static Material Char => _char ??= new StandardMaterial3D { AlbedoColor = new Color(0.035f, 0.03f, 0.028f), Roughness = 1f };

    /// <summary>Logs grip and hardly bounce.</summary>
    static PhysicsMaterial LogPhysics => _logPhysics ??= new PhysicsMaterial { Friction = 0.8f, Bounce = 0.05f, Rough = true };

    // ---- what other code sets and reads --------------------------------------

    /// <summary>Trees and props are drawn; off with --trees=off.</summary>
    public static bool Trees { get; set; } = true;
    /// <summary>Ground cover is drawn; off with --grass=off.</summary>
    public static bool Grass { get; set; } = true;

    /// <summary>Everything changed in the world: depleted nodes, pieces, stations, treads.</summary>
    public WorldChanges Changes { get; set; }
    /// <summary>The world clock's seconds.</summary>
    public Func<double> Now { get; set; }
    /// <summary>The local player: the world is streamed, trailed and masked around it.</summary>
    public Node3D Focus { get; set; }
    /// <summary>More places the world is streamed around (the other players, on the host).</summary>
    public Func<IEnumerable<Vector3>> Centres { get; set; }
    /// <summary>The sea plane; its material is the one the water surfaces copy.</summary>
    [Export] public MeshInstance3D Water { get; set; }
    /// <summary>The shared material of stations, pieces and structures that bring none.</summary>
    public Material StructureMaterial => _structureMaterial;
    /// <summary>Every prop kind that can be gathered, with its resource node.</summary>
    public IReadOnlyDictionary<PropKind, ResourceNodeDef> Gatherable { get; private set; }

    // ---- fields ---------------------------------------------------------------

    // Ground.
    TerrainGenerator _terrain;
    GameData _data;
    Vector3? _spawn;
    readonly Dictionary<Vector2I, Node3D> _chunks = new();
    readonly Dictionary<Vector2I, List<PropPlacement>> _chunkProps = new();
    ShaderMaterial _groundMaterial;
    Dictionary<string, Dictionary<GroundType, Color>> _palettes;
    readonly Dictionary<Vector2I, (Task<ChunkData> Job, bool Rebuild)> _pending = new();
    readonly HashSet<Vector2I> _rebuild = new();
    static readonly int Workers = Math.Max(1, System.Environment.ProcessorCount - 1);

    // Props.
    ModelLibrary _library;
    readonly Dictionary<PropKind, Mesh[]> _cardTrees = new(), _cardTreesFar = new(), _impostors = new();
    readonly Dictionary<PropKind, Mesh> _propMeshes = new();
    readonly HashSet<PropKind> _modelled = new();
    Material _rockMaterial, _foliageMaterial, _grassMaterial, _structureMaterial;
    static Dictionary<GrassMeshes.Variant, Mesh> GrassVariants;
    Dictionary<StructureKind, (Mesh Mesh, (Vector3 Center, Vector3 Size)[] Colliders)> _structureMeshes;
    IReadOnlyDictionary<string, BuildingPieceDef> _pieceDefs;
    AppearanceDef _appearances;
    IReadOnlyDictionary<string, CropDef> _crops;
    readonly ConcurrentDictionary<Lake, (float X, float Z, float R)[]> _lilyClusters = new();
    Mesh[] _lilyMeshes;
    Mesh _lilyStem;
    Mesh[] _reedMeshes;

    // Nodes, deposits, stations, pieces.
    readonly Dictionary<long, List<(MultiMesh, int, Transform3D)>> _nodeInstances = new();
    readonly Dictionary<long, CollisionShape3D> _nodeColliders = new();
    readonly Dictionary<long, List<CollisionShape3D>> _nodeMoreColliders = new();
    readonly Dictionary<long, MeshInstance3D> _stumps = new();
    readonly Dictionary<PropKind, Mesh> _stumpMeshes = new();
    readonly HashSet<long> _scorched = new();
    readonly Dictionary<long, byte[]> _depositHealth = new();
    readonly Dictionary<long, DepositNode> _depositNodes = new();
    readonly Dictionary<long, Node3D> _stationNodes = new();
    readonly Dictionary<long, Node3D> _pieceNodes = new();
    readonly HashSet<long> _damming = new();
    readonly List<GeometryInstance3D> _tinted = new();

    // Logs.
    readonly Dictionary<long, LogView> _logs = new();
    readonly Dictionary<(PropKind, int, int), Mesh> _logMeshes = new();

    // Caps, roofs, heat.
    readonly List<CapEntry> _caps = new();
    readonly Dictionary<long, CapEntry> _capOfPiece = new();
    double _capTimer;
    int _capCursor;
    readonly List<MeshInstance3D> _roofs = new();
    double _shelterTimer, _heatTimer;
    readonly Vector4[] _heat = new Vector4[4];

    // Snow.
    readonly Dictionary<string, int> _biomeIndex = new();
    BiomeDef[] _biomeOrder = Array.Empty<BiomeDef>();
    readonly Vector4[] _snowLines = new Vector4[8], _snowTargets = new Vector4[8];
    bool _snowStarted;
    double _snowTimer;

    // Built-over mask.
    Image _coverImage;
    ImageTexture _coverTexture;
    double _coverTimer;

    // Snow trails: weight, prints and shelter per pixel.
    readonly byte[] _trail = new byte[TrailPixels * TrailPixels * 4];
    Vector2 _trailOrigin = new(float.NaN, float.NaN);
    bool _trailDirty;
    double _trailTimer, _trailDrift;
    Image _trailImage;
    ImageTexture _trailTexture;
    readonly Dictionary<ulong, (Vector3 At, bool Left)> _treads = new();

    // Water.
    FlowMap _flow;
    Waters _waters;
    double _now;
    CaveWater _caveWater = CaveWater.None;
    bool _caveStale;
    readonly HashSet<Vector2I> _surfaceStale = new();
    ShaderMaterial _surfaceMaterial;
    Task<(FlowMap Flow, WaterField Field)> _waterJob;
    bool _waterWanted;
    readonly Dictionary<Vector2I, Task<WaterMesh>> _surfaceJobs = new();

    // ---- setting up -------------------------------------------------------------

    /// <summary>Builds the materials, meshes, palettes and water for this terrain and its data; the ground
    /// around the spawn point is loaded on the first frame.</summary>
    public void Initialize(TerrainGenerator terrain, GameData data, Vector3 spawn)
    {
        _terrain = terrain;
        _data = data;
        _spawn = spawn;
        _now = Now?.Invoke() ?? 0;
        _pieceDefs = data.BuildingPieces;
        _appearances = data.Appearance;
        _crops = data.Crops.ToDictionary(c => c.Seed);

        // The palettes, per biome. The palette has no path colour: paths are the trodden earth the map draws them in.
        _palettes = data.Biomes.Values.ToDictionary(b => b.Id, b => new Dictionary<GroundType, Color>
        {
            [GroundType.Grass] = Linear(b.Palette.Grass),
            [GroundType.Meadow] = Linear(b.Palette.Meadow),
            [GroundType.Sand] = Linear(b.Palette.Sand),
            [GroundType.Rock] = Linear(b.Palette.Rock),
            [GroundType.Snow] = Linear(b.Palette.Snow ?? b.Palette.Rock),
            [GroundType.Path] = Linear("#735c3d"),
        });
        IndexBiomes(data);
        Gatherable = Enum.GetValues<PropKind>()
            .Where(k => data.ResourceNodes.ContainsKey(VegetationScatter.KindId(k)))
            .ToDictionary(k => k, k => data.ResourceNodes[VegetationScatter.KindId(k)]);

        // Materials. A paved picture or rock folder given on the command line wins over the project's own.
        _groundMaterial = Material("res://shaders/ground.gdshader");
        _groundMaterial.SetShaderParameter("paved_texture", PavedTrial(false) ?? WithMipmaps("res://assets/ground/paved.png"));
        _groundMaterial.SetShaderParameter("paved_normal", PavedTrial(true) ?? WithMipmaps("res://assets/ground/paved_n.png"));
        _groundMaterial.SetShaderParameter("rock_texture", Trial(RockFolder, "rock.png") ?? WithMipmaps("res://assets/ground/rock.png"));
        _groundMaterial.SetShaderParameter("rock_normal", Trial(RockFolder, "rock_n.png") ?? WithMipmaps("res://assets/ground/rock_n.png"));
        foreach (var floor in BiomeDef.Floors)
            _groundMaterial.SetShaderParameter($"{floor}_texture", WithMipmaps($"res://assets/ground/{floor}.png"));
        if (GroundPx is float px) _groundMaterial.SetShaderParameter("pixel_size", px);
        _rockMaterial = new StandardMaterial3D { VertexColorUseAsAlbedo = true, Roughness = 0.95f };
        _foliageMaterial = Material("res://shaders/foliage.gdshader");
        _grassMaterial = Material("res://shaders/foliage.gdshader");
        _structureMaterial = Material("res://shaders/structure.gdshader");

        // Meshes: the library's models first; tree kinds without one get cards, and everything else a prop model
        // or the simple shape.
        _library = new ModelLibrary(data);
        if (Trees)
            foreach (var kind in Enum.GetValues<PropKind>())
            {
                if (_library.Draws(kind)) continue;
                if (TreeMeshes.Build(kind, 0) is { } first)
                {
                    var cards = new Mesh[TreeMeshes.Variants];
                    cards[0] = first;
                    for (int v = 1; v < cards.Length; v++) cards[v] = TreeMeshes.Build(kind, v);
                    _cardTrees[kind] = cards;
                    if (TreeMeshes.BuildFar(kind, 0) != null)
                        _cardTreesFar[kind] = Enumerable.Range(0, cards.Length).Select(v => TreeMeshes.BuildFar(kind, v)).ToArray();
                    _impostors[kind] = cards.Select((tree, v) => Impostors.Kinds.Contains(kind) ? Impostors.Load(kind, v, tree) : null).ToArray();
                }
                else if (PropModels.Load(kind) is { } model)
                {
                    _propMeshes[kind] = model;
                    _modelled.Add(kind);
                }
                else _propMeshes[kind] = PropMeshes.Build(kind);
            }
        GrassVariants ??= GrassMeshes.All.ToDictionary(v => v, GrassMeshes.Build);
        _structureMeshes = Enum.GetValues<StructureKind>().ToDictionary(k => k, k => StructureMeshes.Build(k));

        // The water: where it runs, the pits it fills, the field of both, and what stands in the caves.
        _flow = FlowMap.Compute(terrain);
        _field = new WaterField(terrain, _flow, WaterMap.Compute(terrain, Dams()));
        _caveWater = CaveWater.Compute(terrain, (x, z) => ShownSurface(terrain, _waters.Moving, _now, x, z));
        _caveStale = false;

        // Dug ground, carved caves and the water they change are built again.
        terrain.Edits.Changed += GroundEdited;
        terrain.Caves.Changed += CavesCarved;
    }

    public override void _Process(double delta)
    {
        if (_terrain == null) return;
        if (Now != null) _now = Now();
        if (_spawn is { } spawn)
        {
            _spawn = null;
            LoadAround(spawn);
        }
        bool focused = Focus != null && IsInstanceValid(Focus);
        if (focused) RenderingServer.GlobalShaderParameterSet("player_position", Focus.GlobalPosition);
        StreamChunks(focused);
        UpdateWater();
        _surfaceMaterial?.SetShaderParameter("now", (float)_now);
        UpdateSnow(delta);
        UpdateGroundCover(delta);
    }

    // ---- streaming ----------------------------------------------------------------

    /// <summary>Loads the chunks around a point at once, for a player about to stand there.</summary>
    public void LoadAround(Vector3 at)
    {
        if (_terrain == null) return;
        var centre = ChunkOf(at);
        foreach (var (x, z) in ChunkStreaming.Wanted(new[] { (centre.X, centre.Y) }, 1))
            if (!_chunks.ContainsKey(new Vector2I(x, z)))
                AddChunk(Compute(new Vector2I(x, z)));
    }

    /// <summary>Puts finished chunks in, drops far ones and starts computing the wanted ones, nearest first.</summary>
    void StreamChunks(bool focused)
    {
        var centres = new List<(int, int)>();
        if (focused) { var c = ChunkOf(Focus.GlobalPosition); centres.Add((c.X, c.Y)); }
        if (Centres != null)
            foreach (var p in Centres()) { var c = ChunkOf(p); centres.Add((c.X, c.Y)); }

        // Two finished chunks a frame at most, so building them never stalls a frame for long.
        int added = 0;
        foreach (var (coord, (job, rebuild)) in _pending.Where(j => j.Value.Job.IsCompleted).ToList())
        {
            if (added == 2) break;
            _pending.Remove(coord);
            if (job.IsFaulted) { GD.PushError($"Chunk {coord}: {job.Exception}"); continue; }
            bool loaded = _chunks.ContainsKey(coord);
            // A chunk loaded meanwhile keeps what it has; one nobody is near any more is not put in.
            if (loaded ? !rebuild : centres.Count > 0 && !ChunkStreaming.Keep((coord.X, coord.Y), centres, LoadRadius + 1))
                continue;
            if (loaded) UnloadChunk(coord);
            AddChunk(job.Result);
            added++;
        }

        // With nobody about, what is loaded stays.
        if (centres.Count == 0) return;
        foreach (var coord in _chunks.Keys.Where(c => !ChunkStreaming.Keep((c.X, c.Y), centres, LoadRadius + 1)).ToList())
        {
            UnloadChunk(coord);
            _rebuild.Remove(coord);
            _surfaceStale.Remove(coord);
        }

        // Chunks whose ground was edited go first, then the missing ones.
        foreach (var coord in _rebuild.Where(c => _chunks.ContainsKey(c) && !_pending.ContainsKey(c)).ToList())
        {
            if (_pending.Count >= Workers) return;
            _rebuild.Remove(coord);
            _pending[coord] = (Task.Run(() => Compute(coord)), true);
        }
        foreach (var (x, z) in ChunkStreaming.Wanted(centres, LoadRadius))
        {
            if (_pending.Count >= Workers) return;
            var coord = new Vector2I(x, z);
            if (_chunks.ContainsKey(coord) || _pending.ContainsKey(coord)) continue;
            _pending[coord] = (Task.Run(() => Compute(coord)), false);
        }
    }

    /// <summary>Marks the loaded (or loading) chunks over an area to be built again.</summary>
    void Rebuild(float minX, float minZ, float maxX, float maxZ)
    {
        for (int cz = Mathf.FloorToInt(minZ / ChunkSize); cz <= Mathf.FloorToInt(maxZ / ChunkSize); cz++)
            for (int cx = Mathf.FloorToInt(minX / ChunkSize); cx <= Mathf.FloorToInt(maxX / ChunkSize); cx++)
            {
                var coord = new Vector2I(cx, cz);
                if (_chunks.ContainsKey(coord) || _pending.ContainsKey(coord)) _rebuild.Add(coord);
            }
    }

    /// <summary>Dug or raised ground: its chunks are built again, a cell further out for the normals, and so is the water.</summary>
    void GroundEdited((float MinX, float MinZ, float MaxX, float MaxZ) area)
    {
        const float cell = ChunkSize / QuadsPerChunk;
        Rebuild(area.MinX - cell, area.MinZ - cell, area.MaxX + cell, area.MaxZ + cell);
        _waterWanted = true;
    }

    /// <summary>Carved cave blocks: the chunks they lie in are built again, and so is the water.</summary>
    void CavesCarved(IReadOnlyCollection<(int X, int Y, int Z)> blocks)
    {
        foreach (var (x, _, z) in blocks)
            Rebuild(x * CaveGround.BlockSize - 1f, z * CaveGround.BlockSize - 1f,
                (x + 1) * CaveGround.BlockSize + 1f, (z + 1) * CaveGround.BlockSize + 1f);
        _waterWanted = true;
    }

    // ---- water -------------------------------------------------------------------------

    /// <summary>Works the water out again when it was asked for, off the main thread, then the cave water and the
    /// surfaces built against the old one.</summary>
    void UpdateWater()
    {
        if (_waterJob is { IsCompleted: true } done)
        {
            _waterJob = null;
            if (done.IsFaulted) GD.PushError($"Water: {done.Exception}");
            else
            {
                _flow = done.Result.Flow;
                _field = done.Result.Field;
                _surfaceStale.UnionWith(_chunks.Keys);
            }
        }
        if (_waterWanted && _waterJob == null)
        {
            _waterWanted = false;
            var terrain = _terrain;
            var dams = Dams();
            _waterJob = Task.Run(() =>
            {
                var flow = FlowMap.Compute(terrain);
                return (flow, new WaterField(terrain, flow, WaterMap.Compute(terrain, dams)));
            });
        }
        if (_caveStale)
        {
            _caveStale = false;
            _caveWater = CaveWater.Compute(_terrain, (x, z) => ShownSurface(_terrain, _waters.Moving, _now, x, z));
            _surfaceStale.UnionWith(_chunks.Keys);
        }

        foreach (var (coord, job) in _surfaceJobs.Where(j => j.Value.IsCompleted).ToList())
        {
            _surfaceJobs.Remove(coord);
            if (job.IsFaulted) { GD.PushError($"Water surface {coord}: {job.Exception}"); continue; }
            if (!_chunks.TryGetValue(coord, out var node)) continue;
            ShowWater(node, job.Result);
            if (!ReferenceEquals(job.Result.Field, _field) || !ReferenceEquals(job.Result.Cave, _caveWater))
                _surfaceStale.Add(coord);
        }
        foreach (var coord in _surfaceStale.Where(c => !_surfaceJobs.ContainsKey(c)).ToList())
        {
            if (_surfaceJobs.Count >= Workers) break;
            _surfaceStale.Remove(coord);
            if (!_chunks.ContainsKey(coord)) continue;
            float ox = coord.X * ChunkSize, oz = coord.Y * ChunkSize;
            _surfaceJobs[coord] = Task.Run(() => WaterSurface(ox, oz));
        }
    }

    /// <summary>The water over a chunk, one metre cells, with the cave water under it. A cell is drawn once for every
    /// kind of water its corners hold; a corner that is dry or holds other water carries that water at the cell's
    /// level, under the bank. The open sea is left to the sea plane.</summary>
    WaterMesh WaterSurface(float ox, float oz)
    {
        var waters = _waters;
        var cave = _caveWater;
        double now = _now;
        int n = (int)ChunkSize, side = n + 1;
        var corners = new Corner[side * side];
        var kinds = new WaterKind[side * side];
        var grounds = new float[side * side];
        for (int iz = 0; iz <= n; iz++)
            for (int ix = 0; ix <= n; ix++)
            {
                int i = iz * side + ix;
                float x = ox + ix, z = oz + iz;
                grounds[i] = _terrain.OpenHeightAt(x, z);
                var target = waters.Field.At(x, z);
                bool moving = waters.Moving.Motions.TryGetValue((Mathf.RoundToInt(x), Mathf.RoundToInt(z)), out var m) && !m.Done(now);
                if (!moving && (target is null || target.Value.Kind == WaterKind.Sea && _terrain.GeneratedHeightAt(x, z) < 0f))
                    continue;
                // The water it ends as names the kind and the flow; water draining away is named by what shows now.
                if ((target ?? waters.Moving.At(x, z, now)) is not { } w) continue;
                float height = target?.Surface ?? m.To;
                kinds[i] = w.Kind;
                // Still water leaves its timing at zero; moving water carries its motion for the shader to run.
                corners[i] = moving
                    ? new Corner(true, height, w.DirX, w.DirZ, w.Litres, w.Kind == WaterKind.Led ? 1f : 0f, m.From, (float)m.Start, m.Duration, m.Floor)
                    : new Corner(true, height, w.DirX, w.DirZ, w.Litres, w.Kind == WaterKind.Led ? 1f : 0f);
            }

        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var flow = new List<Vector2>();
        var colors = new List<Color>();
        var motion = new List<float>();
        var volume = new List<Vector2>();
        void Vertex(Vector3 position, Vector3 normal, Vector2 dir, Color tint, float from, float start, float duration, float floor, Vector2 amount)
        {
            vertices.Add(position); normals.Add(normal); flow.Add(dir); colors.Add(tint);
            motion.Add(from); motion.Add(start); motion.Add(duration); motion.Add(floor);
            volume.Add(amount);
        }

        var wets = new List<Wet>(4);
        var quad = new int[4];
        var at = new Vector3[4];
        for (int iz = 0; iz < n; iz++)
            for (int ix = 0; ix < n; ix++)
            {
                // Corners in the order the ground's cells are wound: a, b, c, d.
                quad[0] = iz * side + ix; quad[1] = quad[0] + 1; quad[2] = quad[0] + side; quad[3] = quad[2] + 1;
                // One wetting per kind of water at the corners, at their mean level, with the first corner's flow
                // and motion.
                wets.Clear();
                foreach (int i in quad)
                {
                    var c = corners[i];
                    if (!c.Known || wets.Any(w => w.Kind == kinds[i])) continue;
                    var level = quad.Where(j => corners[j].Known && kinds[j] == kinds[i]).Average(j => corners[j].Height);
                    wets.Add(new Wet(kinds[i], level, c.Running, c.DirX, c.DirZ, c.From, c.Start, c.Duration, c.Floor));
                }
                foreach (var wet in wets)
                {
                    var tint = WaterTint(wet.Kind);
                    var own = new Corner(true, wet.Surface, wet.DirX, wet.DirZ, wet.Litres, wet.Kind == WaterKind.Led ? 1f : 0f,
                        wet.From, wet.Start, wet.Duration, wet.Floor);
                    for (int k = 0; k < 4; k++)
                    {
                        int i = quad[k];
                        at[k] = new Vector3(ix + (k & 1), corners[i].Known && kinds[i] == wet.Kind ? corners[i].Height : wet.Surface, iz + (k >> 1));
                    }
                    // Two triangles, a-b-d and a-d-c, facing up like the ground's.
                    foreach (var (p, q, r) in new[] { (0, 1, 3), (0, 3, 2) })
                    {
                        var normal = (at[q] - at[p]).Cross(at[r] - at[p]).Normalized();
                        if (normal.Y < 0) normal = -normal;
                        foreach (int k in new[] { p, q, r })
                        {
                            int i = quad[k];
                            // A dry corner, or one holding other water, carries the cell's own.
                            var c = corners[i].Known && kinds[i] == wet.Kind ? corners[i] : own;
                            // Alpha is how deep the water stands over the ground at the corner, full from 1.5 m.
                            tint.A = Mathf.Clamp((at[k].Y - grounds[i]) / 1.5f, 0f, 1f);
                            Vertex(at[k], normal, new Vector2(c.DirX, c.DirZ), tint, c.From, c.Start, c.Duration, c.Floor,
                                new Vector2(c.Running, c.Rolling));
                        }
                    }
                }
            }

        // The cave water: each block belongs to the chunk that holds its corner, as the cave floor does.
        foreach (var block in cave.Blocks)
        {
            float bx = block.Item1 * CaveGround.BlockSize, bz = block.Item3 * CaveGround.BlockSize;
            if (bx < ox || bx >= ox + ChunkSize || bz < oz || bz >= oz + ChunkSize) continue;
            var mesh = cave.Surface(block);
            var tint = WaterTint(WaterKind.Cave);
            for (int t = 0; t + 2 < mesh.Indices.Length; t += 3)
                foreach (int v in new[] { mesh.Indices[t], mesh.Indices[t + 2], mesh.Indices[t + 1] })
                {
                    var p = mesh.Vertices[v];
                    var normal = mesh.Normals[v];
                    Vertex(new Vector3(p.X - ox, p.Y, p.Z - oz), new Vector3(normal.X, normal.Y, normal.Z), Vector2.Zero, tint,
                        p.Y, 0f, 0f, p.Y, Vector2.Zero);
                }
        }

        return new WaterMesh(vertices.ToArray(), normals.ToArray(), flow.ToArray(), colors.ToArray(), motion.ToArray(),
            volume.ToArray(), waters.Field, cave);
    }

    /// <summary>The colour each kind of water is drawn in.</summary>
    static Color WaterTint(WaterKind kind) => kind switch
    {
        WaterKind.Sea => Linear("#1f4f5f"),
        WaterKind.Lake => Linear("#23566a"),
        WaterKind.Stream => Linear("#3f7f8f"),
        WaterKind.Led => Linear("#5a8f96"),
        _ => Linear("#14303a"),
    };

    /// <summary>Shows a chunk's water, replacing what it showed; a chunk with no water shows none.</summary>
    void ShowWater(Node3D node, WaterMesh water)
    {
        var shown = node.GetNodeOrNull<MeshInstance3D>("Water");
        if (water.Vertices.Length == 0)
        {
            if (shown != null) { node.RemoveChild(shown); shown.QueueFree(); }
            return;
        }
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = water.Vertices;
        arrays[(int)Mesh.ArrayType.Normal] = water.Normals;
        arrays[(int)Mesh.ArrayType.Color] = water.Colors;
        // The flow's direction in UV, how much runs and whether it runs over open ground in UV2, the motion in Custom0.
        arrays[(int)Mesh.ArrayType.TexUV] = water.Flow;
        arrays[(int)Mesh.ArrayType.TexUV2] = water.Volume;
        arrays[(int)Mesh.ArrayType.Custom0] = water.Motion;
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays, null, null, WaterFormat);
        if (shown == null)
            node.AddChild(shown = new MeshInstance3D { Name = "Water", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        shown.Mesh = mesh;
        shown.MaterialOverride = SurfaceMaterial();
    }

    /// <summary>How hard the water turns a mill wheel here: the flow within reach of the wheel, and the fall of the
    /// water across it.</summary>
    public float MillPower(float x, float z)
    {
        if (FlowAt(x, z) is not { } flow) return 0f;
        return Milling.Power(flow.Litres,
            Milling.Fall((a, b) => _field.SurfaceAt(a, b) ?? _terrain.HeightAt(a, b), x, z, flow.DirX, flow.DirZ));
    }

    /// <summary>The strongest running water within a mill's reach of a point, or null where none runs.</summary>
    public Flow? FlowAt(float x, float z)
    {
        if (_flow == null) return null;
        Flow? best = null;
        int r = Mathf.CeilToInt(Milling.Reach);
        for (int dz = -r; dz <= r; dz++)
            for (int dx = -r; dx <= r; dx++)
                if (dx * dx + dz * dz <= Milling.Reach * Milling.Reach
                    && _flow.At(x + dx, z + dz) is { } f && (best is not { } b || f.Litres > b.Litres))
                    best = f;
        return best;
    }

    // ---- pieces ---------------------------------------------------------------------------

    /// <summary>Puts a placed building piece in the world. A piece low enough to dam water sets the water to be worked
    /// out again.</summary>
    public void AddPiece(PlacedPiece piece)
    {
        if (_pieceNodes.ContainsKey(piece.Id) || !_pieceDefs.TryGetValue(piece.Item, out var def)) return;
        var node = PieceNode(def, piece, Vector3.Zero, true);
        AddChild(node);
        _pieceNodes[piece.Id] = node;
        var b = Support.BoundsOf(def, piece);
        if (WaterMap.Dammed(b.MinX, b.MinY, b.MinZ, b.MaxX, b.MaxZ).Any())
        {
            _damming.Add(piece.Id);
            _waterWanted = true;
        }
    }

    /// <summary>Takes a piece out of the world, with its snow cap.</summary>
    public void RemovePiece(long pieceId)
    {
        if (!_pieceNodes.Remove(pieceId, out var node)) return;
        _capOfPiece.Remove(pieceId);
        if (IsInstanceValid(node)) node.QueueFree();
        if (_damming.Remove(pieceId)) _waterWanted = true;
    }

    /// <summary>A building piece as a node at its place less <paramref name="origin"/>: its mesh, its colliders with
    /// their step sound, its sloped box, and its fire. A live piece stands on its own in the world: it marks the ground
    /// it covers, carries its own snow cap, and a roof shelters what is under it.</summary>
    Node3D PieceNode(BuildingPieceDef def, PlacedPiece piece, Vector3 origin, bool live)
    {
        var node = new Node3D
        {
            Name = live ? $"Piece_{piece.Id}" : def.Item,
            Position = new Vector3(piece.X, piece.Y, piece.Z) - origin,
            Rotation = new Vector3(0f, piece.RotationY, 0f),
        };
        var (mesh, colliders) = StructureMeshes.Piece(def);
        // A piece mesh that brings its own shader keeps it; any other gets the shared structure material.
        bool surfaced = mesh.GetSurfaceCount() > 0 && mesh.SurfaceGetMaterial(0) is ShaderMaterial;
        var drawn = new MeshInstance3D { Mesh = mesh, MaterialOverride = surfaced ? null : _structureMaterial };
        node.AddChild(drawn);

        var body = new StaticBody3D();
        body.SetMeta(StepMeta, def.Material == "stone" ? "stone" : "wood");
        foreach (var (center, size) in colliders)
            body.AddChild(new CollisionShape3D { Position = center, Shape = new BoxShape3D { Size = size } });
        if (StructureMeshes.RampOf(def, out var slab) is { } ramp)
            body.AddChild(new CollisionShape3D { Transform = ramp, Shape = new BoxShape3D { Size = slab } });
        node.AddChild(body);

        if (def.Fire is { } fire)
            node.AddChild(new FireLight { Position = new Vector3(0f, fire.Y, 0f), Size = fire.Size, Energy = fire.Energy, Range = fire.Range });

        if (live)
        {
            MarkGroundCover(node, def);
            AddSnowCap(node, drawn, body, piece.Id, def.Shape == "roof" ? SnowCaps.RoofSurface(def) : null);
            if (def.Shape == "roof") AddRoof(drawn);
        }
        return node;
    }

    /// <summary>Tints pieces by how well they are held up: red for nothing, yellow for half, green for all. Null
    /// takes the tint away.</summary>
    public void ShowSupport(Dictionary<long, float> support)
    {
        foreach (var tinted in _tinted)
            if (IsInstanceValid(tinted)) tinted.MaterialOverlay = null;
        _tinted.Clear();
        if (support == null) return;
        foreach (var (id, share) in support)
        {
            if (!_pieceNodes.TryGetValue(id, out var node) || !IsInstanceValid(node)
                || node.GetChildOrNull<MeshInstance3D>(0) is not { } drawn) continue;
            var tint = share < 0.5f ? Colors.Red.Lerp(Colors.Yellow, share * 2f) : Colors.Yellow.Lerp(Colors.Green, share * 2f - 1f);
            drawn.MaterialOverlay = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = new Color(tint, 0.35f),
            };
            _tinted.Add(drawn);
        }
    }

    /// <summary>Whether a piece at this placement would rest its seat on something that anchors it: a cave wall,
    /// a model's rock or a deposit.</summary>
    public bool AnchoredAt(BuildingPieceDef def, Placement at)
    {
        var seat = Support.SeatOf(def, new PlacedPiece(0, def.Item, at.X, at.Y, at.Z, at.RotationY));
        // The seat grows by a touch, so a piece resting against the rock counts.
        const float touch = 0.1f;
        var query = new PhysicsShapeQueryParameters3D
        {
            Shape = new BoxShape3D { Size = new Vector3(seat.MaxX - seat.MinX, seat.MaxY - seat.MinY, seat.MaxZ - seat.MinZ) + Vector3.One * touch * 2f },
            Transform = new Transform3D(Basis.Identity, new Vector3(seat.CenterX, (seat.MinY + seat.MaxY) / 2f, seat.CenterZ)),
        };
        foreach (var hit in GetWorld3D().DirectSpaceState.IntersectShape(query, 32))
            if (hit["collider"].AsGodotObject() is Node body && body.IsInGroup(AnchorGroup)) return true;
        return false;
    }

    // ---- nodes ------------------------------------------------------------------------------

    /// <summary>Shows or hides a node's drawing and colliders; a tree leaves its stump while it is gone.</summary>
    public void SetNodeVisible(long nodeId, bool visible)
    {
        if (_nodeInstances.TryGetValue(nodeId, out var drawings))
            foreach (var (mm, index, transform) in drawings)
                mm.SetInstanceTransform(index, visible ? transform : Hidden);
        if (_nodeColliders.TryGetValue(nodeId, out var collider)) collider.Disabled = !visible;
        if (_nodeMoreColliders.TryGetValue(nodeId, out var more))
            foreach (var shape in more) shape.Disabled = !visible;
        ShowStump(nodeId, !visible);
    }

    /// <summary>How far a node's solid body reaches from its centre: what reach is measured to. A prop without a
    /// collider is reached at its centre.</summary>
    public float Surface(PropPlacement p) => IsTree(p.Kind) || _library.Draws(p.Kind) ? BodyRadius(p) : 0f;

    /// <summary>The radius of a node's body across the ground: a tree's trunk, a model's footprint, a prop's shape.</summary>
    public float BodyRadius(PropPlacement p)
    {
        if (IsTree(p.Kind)) return Girth(p);
        if (_library.Draws(p.Kind))
        {
            var c = Pick(p);
            var box = c.Family.Variants[c.Variant].GetAabb();
            return Mathf.Max(box.Size.X, box.Size.Z) * 0.5f * c.Size;
        }
        if (_propMeshes.TryGetValue(p.Kind, out var mesh))
        {
            var box = mesh.GetAabb();
            return Mathf.Max(box.Size.X, box.Size.Z) * 0.5f * p.Scale * VisualScale(p.Kind);
        }
        return 0f;
    }

    /// <summary>The radius of a tree's trunk where it is cut.</summary>
    public static float Girth(PropPlacement p) => TrunkRadius(p.Kind) * p.Scale;

    /// <summary>The gatherable node nearest a screen point within <paramref name="maxPixels"/>, that can be seen.</summary>
    public PropPlacement? FindNodeOnScreen(Camera3D camera, Vector2 screen, float maxPixels, Func<Vector3, float, bool> visible = null)
    {
        PropPlacement? best = null;
        var eye = camera.GlobalPosition;
        foreach (var p in PropsAround(eye, PickDistance))
        {
            if (!Gatherable.ContainsKey(p.Kind) || Changes?.IsDepleted(p.Id) == true) continue;
            var at = new Vector3(p.X, p.Y + 0.6f, p.Z);
            if (eye.DistanceTo(at) > PickDistance || camera.IsPositionBehind(at)) continue;
            float d = camera.UnprojectPosition(at).DistanceTo(screen);
            // The threshold shrinks to each hit, so the nearest node on screen wins.
            if (d < maxPixels && (visible == null || visible(at, Surface(p) + 1.2f))) { maxPixels = d; best = p; }
        }
        return best;
    }

    /// <summary>The placed station of this item nearest a screen point within <paramref name="maxPixels"/>.</summary>
    public PlacedStation FindStationOnScreen(Camera3D camera, Vector2 screen, float maxPixels, string item)
    {
        PlacedStation best = null;
        if (Changes == null) return null;
        foreach (var s in Changes.Stations)
        {
            if (s.Item != item) continue;
            var at = new Vector3(s.X, s.Y + 0.5f, s.Z);
            if (camera.GlobalPosition.DistanceTo(at) > PickDistance || camera.IsPositionBehind(at)) continue;
            float d = camera.UnprojectPosition(at).DistanceTo(screen);
            if (d < maxPixels) { maxPixels = d; best = s; }
        }
        return best;
    }

    /// <summary>The gatherable node whose body is nearest a point, within reach of it.</summary>
    public PropPlacement? FindNodeNear(Vector3 position, float reach)
    {
        PropPlacement? best = null;
        foreach (var p in NodesNear(position, reach))
        {
            float d = new Vector2(p.X - position.X, p.Z - position.Z).Length() - Surface(p);
            if (d <= reach) { reach = d; best = p; }
        }
        return best;
    }

    /// <summary>Every standing gatherable node whose body is within reach of a point on the ground.</summary>
    public IEnumerable<PropPlacement> NodesNear(Vector3 position, float reach) =>
        PropsAround(position, reach + 8f).Where(p => Gatherable.ContainsKey(p.Kind) && Changes?.IsDepleted(p.Id) != true
            && new Vector2(p.X - position.X, p.Z - position.Z).Length() - Surface(p) <= reach);

    /// <summary>The props of the loaded chunks that reach within a distance of a point.</summary>
    IEnumerable<PropPlacement> PropsAround(Vector3 at, float reach)
    {
        var from = ChunkOf(at - new Vector3(reach, 0f, reach));
        var to = ChunkOf(at + new Vector3(reach, 0f, reach));
        for (int cz = from.Y; cz <= to.Y; cz++)
            for (int cx = from.X; cx <= to.X; cx++)
                if (_chunkProps.TryGetValue(new Vector2I(cx, cz), out var props))
                    foreach (var p in props) yield return p;
    }

    /// <summary>A boulder as cave rock: the planes of a 26-sided hull around its drawn shape, and its box.</summary>
    public RockSolid RockSolidOf(PropPlacement p)
    {
        Mesh mesh;
        Transform3D place;
        if (_library.Draws(p.Kind))
        {
            var c = Pick(p);
            mesh = c.Family.Variants[c.Variant];
            place = PlaceOf(p);
        }
        else if (_propMeshes.TryGetValue(p.Kind, out mesh))
            place = new Transform3D(new Basis(Vector3.Up, p.RotationY).Scaled(Vector3.One * p.Scale * VisualScale(p.Kind)),
                new Vector3(p.X, p.Y - 0.1f, p.Z));
        else return null;

        var points = mesh.GetFaces().Select(v => place * v).ToArray();
        if (points.Length == 0) return null;
        var planes = new List<float>();
        for (int x = -1; x <= 1; x++)
            for (int y = -1; y <= 1; y++)
                for (int z = -1; z <= 1; z++)
                {
                    if (x == 0 && y == 0 && z == 0) continue;
                    var n = new Vector3(x, y, z).Normalized();
                    planes.AddRange(new[] { n.X, n.Y, n.Z, points.Max(q => n.Dot(q)) });
                }
        var lo = points.Aggregate((a, b) => a.Min(b));
        var hi = points.Aggregate((a, b) => a.Max(b));
        return new RockSolid(p.Id, planes.ToArray(), new[] { lo.X, lo.Y, lo.Z, hi.X, hi.Y, hi.Z });
    }

    // ---- kinds --------------------------------------------------------------------------------

    /// <summary>Whether a kind stands as a tree: a trunk that can be felled and leaves a stump.</summary>
    static bool IsTree(PropKind kind) => kind is PropKind.Pine or PropKind.TallPine or PropKind.SmallSpruce or PropKind.Birch
        or PropKind.Beech or PropKind.SmallBeech or PropKind.Oak or PropKind.DeadTree;

    /// <summary>A number in 0..1 fixed by a tree's id and a salt, the same on every client.</summary>
    static float TreeHash(long id, uint salt) => TerrainNoise.Hash01((int)(id >> 32), (int)id, 6100u + salt);

    /// <summary>A kind's trunk radius at the cut, at scale 1, as its meshes draw it.</summary>
    static float TrunkRadius(PropKind kind) => kind switch
    {
        PropKind.Pine => 0.62f,
        PropKind.TallPine => 0.72f,
        PropKind.SmallSpruce => 0.09f,
        PropKind.Birch => 0.32f,
        PropKind.Beech => 0.75f,
        PropKind.SmallBeech => 0.1f,
        PropKind.Oak => 1.3f,
        PropKind.DeadTree => 0.4f,
        PropKind.Log => 0.36f,
        PropKind.Stump => 0.4f,
        _ => 0f,
    };

    /// <summary>How much a kind's simple shape is scaled up to stand at its size in the world, and how tall a tree's
    /// trunk collider reaches. A prop model is made at its size.</summary>
    float VisualScale(PropKind kind) => _modelled.Contains(kind) ? 1f : kind switch
    {
        PropKind.Pine or PropKind.TallPine or PropKind.Birch or PropKind.Beech or PropKind.Oak or PropKind.DeadTree => 3f,
        PropKind.SmallSpruce or PropKind.SmallBeech => 1.5f,
        PropKind.Bush => 1.4f,
        PropKind.Rock => 1.2f,
        PropKind.Basalt => 1.5f,
        PropKind.Boulder => 2.2f,
        PropKind.GiantRock => 4f,
        _ => 1f,
    };
}
