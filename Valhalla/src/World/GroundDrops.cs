using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Valhalla.Characters;
using Valhalla.Core.Gameplay;

namespace Valhalla.World;

/// <summary>Loot lying on the ground: up to five item models per drop as rigid bodies (or a burlap
/// sack for items without a model), frozen once they come to rest, with a name label for sacks and
/// stacks.</summary>
public partial class GroundDrops : Node3D
{
    /// <summary>Collision layer of dropped item bodies; they collide with the ground and each other,
    /// never with players.</summary>
    private const uint PieceLayer = 4;

    /// <summary>
    /// These meshes and the material are shared by every sack.
    /// </summary>
    private static readonly SphereMesh Sack = new() { Radius = 0.2f, Height = 0.3f, RadialSegments = 10, Rings = 6 };
    private static readonly CylinderMesh Neck = new() { TopRadius = 0.05f, BottomRadius = 0.08f, Height = 0.12f, RadialSegments = 8 };
    private static readonly StandardMaterial3D Burlap = new() { AlbedoColor = new Color("#8a7450"), Roughness = 1f };
    /// <summary>
    /// Missing models are cached as null, so the file check runs once per item.
    /// </summary>
    private static readonly Dictionary<string, PackedScene?> Models = new();
    /// <summary>
    /// Keyed by item, so every later drop reuses the first instance's box.
    /// </summary>
    private static readonly Dictionary<string, Aabb> BoxCache = new();
    private static readonly PhysicsMaterial Wood = new() { Friction = 0.9f, Bounce = 0.05f, Rough = true };

    private readonly Dictionary<long, Node3D> _shown = new();

    public Func<IEnumerable<PhysicsBody3D>> Players { get; set; } = () => Array.Empty<PhysicsBody3D>();

    /// <summary>Item id → display name.</summary>
    public Func<string, string> NameOf { get; set; } = id => id;

    /// <summary>Per-item albedo tints applied to dropped models.</summary>
    private static readonly Dictionary<string, Color> Tints = new()
    {
        ["stone"] = new Color(1.9f, 1.9f, 1.8f),
        ["flint"] = new Color(1.1f, 1.2f, 1.45f),
    };

    /// <summary>Gives every mesh surface of the model its own copy of its material with nearest-neighbour
    /// texture filtering, high roughness and the given tint.</summary>
    private static void Pixelate(Node node, Color tint)
    {
        foreach (var mi in node.FindChildren("*", "MeshInstance3D").OfType<MeshInstance3D>())
            for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
                if (mi.Mesh.SurfaceGetMaterial(s) is BaseMaterial3D source)
                {
                    // Each surface gets its own copy, so the filter and tint never alter the
                    // imported scene's shared material.
                    var unique = (BaseMaterial3D)source.Duplicate();
                    unique.TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest;
                    unique.Roughness = 0.9f;
                    // Tints above 1 brighten, for example stone at 1.9.
                    unique.AlbedoColor *= tint;
                    mi.SetSurfaceOverrideMaterial(s, unique);
                }
    }

    /// <summary>Drop-stacking counter: drops added in quick succession spawn higher, cycling over six
    /// steps and reset half a second after the latest drop.</summary>
    private int _falling;

    private static PackedScene? Model(string item)
    {
        if (!Models.TryGetValue(item, out var scene))
        {
            var path = $"res://assets/items/{item}.glb";
            Models[item] = scene = ResourceLoader.Exists(path) ? GD.Load<PackedScene>(path) : null;
        }
        return scene;
    }

    public void Add(GroundDrop drop)
    {
        // Re-adding an id replaces the earlier node instead of leaving it behind.
        Remove(drop.Id);
        var root = new Node3D { Position = new Vector3(drop.X, drop.Y, drop.Z) };
        // Yaw comes from the id, so the same drop always faces the same way.
        root.RotateY(drop.Id * 1.7f);
        bool hasModel = Model(drop.Item) != null;
        if (Model(drop.Item) is { } scene)
        {
            // one body per unit, capped at five; the drop itself stays one item id and amount
            var rng = new RandomNumberGenerator { Seed = (ulong)(drop.Id * 7919) };
            // An amount of zero or less spawns no bodies and, with a model, no label either.
            for (int i = 0; i < Math.Min(drop.Amount, 5); i++)
            {
                var model = scene.Instantiate<Node3D>();
                Pixelate(model, Tints.GetValueOrDefault(drop.Item, Colors.White));
                ItemRelief.Apply(model, drop.Item);
                var visible = Bounds(drop.Item, model);
                var body = new RigidBody3D { Mass = 12f };
                body.CollisionLayer = PieceLayer;      // never walkers — just the ground + other bodies
                body.CollisionMask = 1 | PieceLayer;
                body.PhysicsMaterialOverride = Wood;
                body.LinearDamp = 0.3f;
                body.AngularDamp = 1.2f;
                body.Position = new Vector3(rng.RandfRange(-0.15f, 0.15f),
                    0.35f + _falling * 0.25f + i * 0.4f, rng.RandfRange(-0.15f, 0.15f));
                body.Rotation = new Vector3(rng.RandfRange(-0.25f, 0.25f),
                    rng.RandfRange(0f, Mathf.Tau), rng.RandfRange(-0.15f, 0.15f));
                // The box follows the visible bounds, offset to their centre because the model
                // origin need not be centred.
                body.AddChild(new CollisionShape3D
                {
                    Shape = new BoxShape3D { Size = visible.Size }, Position = visible.GetCenter(),
                });
                // Only players present at spawn time are excluded; later arrivals can collide.
                foreach (var player in Players()) body.AddCollisionExceptionWith(player);
                body.AddChild(model);
                root.AddChild(body);
                // Resting bodies freeze, so they stop simulating and stay put.
                body.SleepingStateChanged += () =>
                {
                    if (body.Sleeping) body.Freeze = true;
                };
                // This freezes bodies that never fall asleep. The validity check covers bodies
                // already freed by Remove.
                GetTree().CreateTimer(8).Timeout += () =>
                {
                    if (GodotObject.IsInstanceValid(body)) body.Freeze = true;
                };
            }
            _falling = (_falling + 1) % 6;
            // Each drop starts its own timer, and whichever fires first sets the counter back to
            // zero.
            GetTree().CreateTimer(0.5).Timeout += () => _falling = 0;
        }
        else
        {
            // no model: burlap sack + drawstring neck
            root.AddChild(new MeshInstance3D { Mesh = Sack, MaterialOverride = Burlap, Position = new Vector3(0, 0.14f, 0) });
            root.AddChild(new MeshInstance3D { Mesh = Neck, MaterialOverride = Burlap, Position = new Vector3(0, 0.32f, 0) });
        }
        // Sacks are always labelled; model drops only when stacked.
        if (!hasModel || drop.Amount > 1)
            root.AddChild(new Label3D
            {
                Text = drop.Amount > 1 ? $"{NameOf(drop.Item)} ×{drop.Amount}" : NameOf(drop.Item),
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                FontSize = 36, OutlineSize = 10, PixelSize = 0.004f,
                Position = new Vector3(0, 0.65f, 0), VisibilityRangeEnd = 15f,
            });
        AddChild(root);
        _shown[drop.Id] = root;
    }

    private static Aabb Bounds(string item, Node3D model)
    {
        if (BoxCache.TryGetValue(item, out var cached)) return cached;
        Aabb? box = null;
        foreach (var mesh in model.FindChildren("*", "MeshInstance3D").OfType<MeshInstance3D>())
        {
            // Transforms are applied up to the model root, so the box ends up in the model's own
            // space.
            var worldBox = mesh.Transform * mesh.Mesh.GetAabb();
            var scaleParent = mesh.GetParent();
            while (scaleParent is Node3D above && above != model)
            {
                worldBox = above.Transform * worldBox;
                scaleParent = above.GetParent();
            }
            box = box is { } existing ? existing.Merge(worldBox) : worldBox;
        }
        // The fallback is a 0.4 cube resting on the origin. Shrinking each face by 0.02 (0.4
        // becomes 0.36) keeps the box just inside the mesh.
        var result = (box ?? new Aabb(new Vector3(-0.2f, 0f, -0.2f), new Vector3(0.4f, 0.4f, 0.4f))).Grow(-0.02f);
        return BoxCache[item] = result;
    }

    public void Remove(long id)
    {
        // Unknown ids are ignored.
        if (_shown.Remove(id, out var node)) node.QueueFree();
    }
}
