/*
 * Builds and caches one icon texture per piece item, keyed by def.Item. A PNG under the piece icon
 * folder wins; otherwise a SubViewport with its own 3D world, light, mesh and orthographic camera
 * renders the piece, and its live texture is cached. The viewport remains a child of this node, so
 * the node must be in the scene tree before Get is called.
 */
using System.Collections.Generic;
using Godot;
using Valhalla.Core.Data;
using Valhalla.World;

namespace Valhalla.UI;

/// <summary>Renders (cached per piece) preview textures of the actual build meshes for the build bar.</summary>
public partial class PieceIcons : Node
{
    private const int Size = 128;
    private readonly Dictionary<string, Texture2D> _icons = new();

    /// <summary>Prefers a real icon PNG at res://assets/icons/pieces/{Item}.png; otherwise renders the mesh into a cached viewport.</summary>
    public Texture2D Get(BuildingPieceDef def)
    {
        // Repeat calls for the same item return the first texture.
        if (_icons.TryGetValue(def.Item, out Texture2D? cached)) return cached;

        string pngPath = $"res://assets/icons/pieces/{def.Item}.png";
        if (ResourceLoader.Exists(pngPath, "") && GD.Load<Texture2D>(pngPath) is { } png) return _icons[def.Item] = png;
        Mesh mesh = StructureMeshes.Piece(def).Item1;

        var viewport = new SubViewport { Size = new Vector2I(Size, Size), TransparentBg = true, OwnWorld3D = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always, Msaa3D = Viewport.Msaa.Msaa4X };
        AddChild(viewport);

        viewport.AddChild(new WorldEnvironment { Environment = new Godot.Environment {
            BackgroundMode = Godot.Environment.BGMode.ClearColor,
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.75f, 0.8f, 0.9f),
            AmbientLightEnergy = 0.7f,
        } });
        viewport.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-50f, -35f, 0f), LightEnergy = 1.3f });
        viewport.AddChild(new MeshInstance3D { Mesh = mesh });

        Aabb bounds = mesh.GetAabb();
        // Half the bounding-box diagonal encloses the mesh from any angle, with a 0.3 floor for
        // tiny meshes. For example, a size of (2,2,1) gives a diagonal of 3 and a radius of 1.5,
        // so the view size is 3.15.
        float radius = Mathf.Max(bounds.Size.Length() * 0.5f, 0.3f);
        var camera = new Camera3D { Projection = Camera3D.ProjectionType.Orthogonal, Size = radius * 2.1f, Far = 100f };
        viewport.AddChild(camera);
        Vector3 center = bounds.GetCenter();
        // Under orthographic projection, distance does not change scale; 20 units only needs to
        // stay inside Far.
        camera.Position = center + new Vector3(1f, 0.8f, 1.4f).Normalized() * 20f;
        camera.LookAt(center);
        camera.MakeCurrent();

        // Stopping updates after half a second leaves the texture holding its last rendered frame.
        GetTree().CreateTimer(0.5).Timeout += () => viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
        Texture2D texture = viewport.GetTexture();
        _icons[def.Item] = texture;
        return texture;
    }
}
