namespace Valhalla.World;

using System;
using System.Linq;
using Godot;
using Valhalla.Core.World;

/// When tree LOD drops the mesh, this is what's left: a billboarded photograph of the
/// real tree.
public static class Impostors
{
    const int Width = 256, Height = 512;

    public static readonly PropKind[] Kinds = [
        PropKind.Pine, PropKind.Oak, PropKind.Birch, PropKind.GiantRock, PropKind.FarmPost, PropKind.FarmPlank, PropKind.Firewood
    ];

    static string PathOf(PropKind kind, int variant)
        => $"res://assets/foliage/impostor_{kind.ToString().ToLowerInvariant()}_{variant}.png";

    /// The square to photograph, and where it starts vertically. The width matches
    /// the canopy, the height is taken at 2:1 but never shorter than the tallest
    /// vertex, plus a small margin.
    public static (float Size, float BottomY) Frame(Mesh tree)
    {
        var box = tree.GetAabb();
        // Largest horizontal reach from the origin on either axis, so the frame stays centred on
        // the trunk even when the canopy is lopsided.
        float wide = new[] { box.Position.X, box.End.X, box.Position.Z, box.End.Z }.Max(v => Mathf.Abs(v));
        const float bottom = -0.3f;
        // Full width times Height/Width gives the height that keeps the 1:2 picture; e.g. reach
        // 1.5 m gives 6 m, against top 8 m minus -0.3 gives 8.3 m, so 8.3 wins.
        float size = Mathf.Max(box.End.Y - bottom, wide * 2f * Height / Width);
        return (size * 1.02f, bottom);
    }

    /// The impostor as a billboard mesh: one card carrying the baked picture, faded in
    /// where the tree mesh hands over. Returns null if nothing's been baked.
    public static Mesh? Load(PropKind kind, int variant, Mesh tree)
    {
        string path = PathOf(kind, variant);
        if (!ResourceLoader.Exists(path)) return null;

        var (size, bottomY) = Frame(tree);
        // The card is half as wide as tall, matching the 256x512 picture so it isn't stretched.
        float h = size, w = h * Width / Height;

        var st = new SurfaceTool();
        void V(float x, float y, float u, float v)
        {
            st.SetUV(new(u, v)); st.SetNormal(Vector3.Back); st.AddVertex(new(x, y, 0f));
        }
        st.Begin(Mesh.PrimitiveType.Triangles);
        // The bottom edge takes v = 1 because image rows run top-down; the card's base sits at the
        // same -0.3 as the camera frame.
        V(-w / 2, bottomY, 0f, 1f); V(w / 2, bottomY, 1f, 1f); V(w / 2, bottomY + h, 1f, 0f);
        V(-w / 2, bottomY, 0f, 1f); V(w / 2, bottomY + h, 1f, 0f); V(-w / 2, bottomY + h, 0f, 0f);
        var mesh = st.Commit();

        var mat = new ShaderMaterial {
            Shader = GD.Load<Shader>("res://shaders/impostor.gdshader"),
        };
        mat.SetShaderParameter("albedo_texture", GD.Load<Texture2D>(path));
        mat.SetShaderParameter("fade_in", TreeMeshes.ToPicture);
        mesh.SurfaceSetMaterial(0, mat);
        return mesh;
    }

    /// Renders every kind and variant into a PNG under res://assets/foliage, with the
    /// wind off and the player far away, then calls done.
    public static async void Bake(Node host, Action done)
    {
        RenderingServer.GlobalShaderParameterSet("wind_strength", 0f);
        RenderingServer.GlobalShaderParameterSet("player_position", new Vector3(0, -1000, 0));

        string folder = ProjectSettings.GlobalizePath("res://assets/foliage");
        foreach (var kind in Kinds)
        for (int variant = 0; variant < TreeMeshes.Variants; variant++)
        {
            var tree = TreeMeshes.Build(kind, variant);
            if (tree == null) continue;
            var (size, bottomY) = Frame(tree);

            var viewport = new SubViewport {
                Size = new(Width, Height), TransparentBg = true, OwnWorld3D = true,
                RenderTargetUpdateMode = SubViewport.UpdateMode.Always, Msaa3D = Viewport.Msaa.Msaa4X,
            };
            host.AddChild(viewport);
            viewport.AddChild(new WorldEnvironment {
                Environment = new Godot.Environment {
                    BackgroundMode = Godot.Environment.BGMode.ClearColor,
                    AmbientLightSource = Godot.Environment.AmbientSource.Color,
                    AmbientLightColor = Colors.White, AmbientLightEnergy = 1f,
                    TonemapMode = Godot.Environment.ToneMapper.Linear,
                },
            });
            var instance = new MeshInstance3D { Mesh = tree };
            for (int s = 0; s < tree.GetSurfaceCount(); s++)
                if (tree.SurfaceGetMaterial(s) is ShaderMaterial src)
                {
                    // The duplicate keeps the zeroed fade ranges off the material the world's
                    // trees share.
                    var mat = (ShaderMaterial)src.Duplicate();
                    mat.SetShaderParameter("fade_in", Vector2.Zero);
                    mat.SetShaderParameter("fade_out", Vector2.Zero);
                    instance.SetSurfaceOverrideMaterial(s, mat);
                }
            viewport.AddChild(instance);
            var camera = new Camera3D {
                Projection = Camera3D.ProjectionType.Orthogonal, Size = size,
                Position = new Vector3(0, bottomY + size / 2, 60), Far = 200f,
            };
            viewport.AddChild(camera);
            camera.MakeCurrent();

            // Several drawn frames pass before the texture is read, so the picture holds the
            // rendered tree.
            for (int f = 0; f < 4; f++) await host.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            // This name must stay in step with PathOf, or Load never finds the bake.
            viewport.GetTexture().GetImage().SavePng(System.IO.Path.Combine(folder, $"impostor_{kind.ToString().ToLowerInvariant()}_{variant}.png"));
            GD.Print($"[impostor] {kind} {variant}: {size:0.0} m");
            viewport.QueueFree();
        }

        done();
    }
}
