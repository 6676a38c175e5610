/*
 * Photographs each model variant offscreen and writes an HTML page that lays the shots out. Bake
 * walks the families in order, and each variant gets a throwaway SubViewport. It is lit, framed
 * from the model's scaled bounds, given a few frames to draw, saved as a PNG and freed. Because
 * Bake is async void it returns to its caller at the first await, so the caller learns it has
 * finished only through the done callback, which runs after the index page is written.
 */
using System.Linq;
using System.Text;
using Godot;
using Valhalla.Core.Data;

namespace Valhalla.World;

/// <summary>
/// Renders every variant of each model family (docs/models/&lt;id&gt;_&lt;n&gt;.png) and an
/// index page, all lit with the game's own sun and moss settings so the files match
/// what players see.
/// </summary>
public static class ModelCatalog
{
    private const int Size = 384;

    public static async void Bake(Node host, GameData data, System.Action done)
    {
        // Global shader parameters are pinned before any shot so every image uses the same values:
        // no wind, no wetness, and a player position 1000 units below the origin.
        RenderingServer.GlobalShaderParameterSet("wind_strength", 0.0f);
        RenderingServer.GlobalShaderParameterSet("wetness", 0.0f);
        RenderingServer.GlobalShaderParameterSet("player_position", new Vector3(0, -1000, 0));

        var folder = System.IO.Path.GetFullPath(System.IO.Path.Combine(
            ProjectSettings.GlobalizePath("res://"), "..", "docs", "models"));
        System.IO.Directory.CreateDirectory(folder);
        var library = new ModelLibrary(data);

        foreach (var family in library.Families)
        {
            for (int v = 0; v < family.Variants.Length; v++)
            {
                var model = family.Variants[v];
                // The family's size range is averaged, e.g. 0.8 and 1.2 give 1.0, and that one
                // scale is used for the prop, its radius and the camera target.
                float baseSize = (family.Def.Size[0] + family.Def.Size[1]) / 2.0f;
                var box = model.GetAabb();
                // Radius is half the bounding-box diagonal at drawn scale, e.g. a 1×2×2 box at
                // scale 1 gives 1.5, floored at 0.3 so tiny meshes still get a usable frame.
                float radius = Mathf.Max(box.Size.Length() * 0.5f * baseSize, 0.3f);

                var viewport = new SubViewport { Size = new Vector2I(Size, Size) };
                // Each viewport gets its own world, so its lights, ground and prop never show up
                // in another variant's shot or in the host scene.
                viewport.OwnWorld3D = true;
                viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
                viewport.Msaa3D = Viewport.Msaa.Msaa4X;
                host.AddChild(viewport);

                viewport.AddChild(new WorldEnvironment
                {
                    Environment = new Godot.Environment
                    {
                        BackgroundMode = Godot.Environment.BGMode.Color,
                        BackgroundColor = new Color(0.62f, 0.74f, 0.88f),
                        AmbientLightSource = Godot.Environment.AmbientSource.Color,
                        AmbientLightColor = new Color(0.62f, 0.70f, 0.80f),
                        AmbientLightEnergy = 0.80f,
                        TonemapMode = Godot.Environment.ToneMapper.Filmic,
                        SsaoEnabled = true,
                    },
                });
                var sun = new DirectionalLight3D
                { RotationDegrees = new Vector3(-50, -35, 0), LightEnergy = 1.5f,
                  LightColor = new Color(1.0f, 0.94f, 0.82f), ShadowEnabled = true };
                viewport.AddChild(sun);

                // A small patch of ground (mossy, as wilderness props render) under the model.
                var ground = new MeshInstance3D
                {
                    Mesh = new PlaneMesh { Size = Vector2.One * radius * 8.0f },
                    MaterialOverride = new StandardMaterial3D
                    {
                        AlbedoColor = new Color(0.36f, 0.50f, 0.20f), Roughness = 1.0f,
                    },
                };
                viewport.AddChild(ground);

                // The same baseSize used for radius and target, so framing matches the drawn
                // size.
                var prop = new MeshInstance3D { Mesh = model, Scale = Vector3.One * baseSize };
                prop.RotationDegrees = new Vector3(0, 20, 0);
                viewport.AddChild(prop);

                // The camera aims at the box's scaled centre height but stays on the vertical
                // axis, ignoring any sideways offset of the box.
                var target = new Vector3(0, box.GetCenter().Y * baseSize, 0);
                // With radius 1.5 the distance is 4.95; below about radius 1.21 the 4-unit floor
                // takes over.
                float fitDistance = Mathf.Max(radius * 3.3f, 4.0f);
                var camera = new Camera3D
                {
                    Fov = Mathf.RadToDeg(2.0f * Mathf.Atan(radius * 1.7f / fitDistance)),
                    Far = 500.0f,
                };
                viewport.AddChild(camera);
                // Position and LookAt come after AddChild, because LookAt uses the global
                // transform, which needs the camera in the tree.
                camera.Position = target + new Vector3(-0.55f, 0.45f, 1.0f).Normalized() * fitDistance;
                camera.LookAt(target);
                camera.MakeCurrent();

                // The image is read only after six post-draw frames, so the viewport has rendered
                // the new scene.
                for (int i = 0; i < 6; i++)
                    await host.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);

                var image = viewport.GetTexture().GetImage();
                // The file name uses the zero-based variant index, which Page relies on for its
                // img paths.
                image.SavePng(System.IO.Path.Combine(folder, $"{family.Def.Id}_{v}.png"));
                // Only one viewport is alive at a time, because the next variant's viewport is
                // built after this one is queued for freeing.
                viewport.QueueFree();
            }
        }

        System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "index.html"), Page(library));
        GD.Print("[catalog] " + folder);
        done();
    }

    private static string Page(ModelLibrary library)
    {
        var html = new StringBuilder();
        html.Append("<!doctype html><html lang=\"sv\"><head><meta charset=\"utf-8\">"
            + "<title>Valhalla – modellbibliotek</title>\n"
            + "<style>\nbody{font-family:-apple-system,system-ui,sans-serif;background:#1b1d1a;color:#e8e4d8;margin:32px}\n"
            + "h1{font-weight:600;margin:0 0 4px} .lead{color:#a9a597;margin:0 0 28px}\n"
            + "h2{font-weight:600;margin:36px 0 12px;text-transform:capitalize;color:#c9c19f}\n"
            + ".family{background:#252823;border-radius:10px;padding:16px 18px;margin:0 0 16px}\n"
            + ".family h3{margin:0 0 4px;font-weight:600} .meta{color:#a9a597;font-size:13px;margin:0 0 10px}\n"
            + ".meta code{background:#33372f;padding:1px 6px;border-radius:4px;color:#e8e4d8}\n"
            + ".variants{display:flex;gap:10px;flex-wrap:wrap} .variants figure{margin:0;text-align:center;"
            + "font-size:12px;color:#a9a597}\n"
            + ".variants img{width:192px;height:192px;border-radius:6px;display:block;margin-bottom:4px}\n"
            + "</style></head><body>\n"
            + "<h1>Modellbibliotek</h1><p class=\"lead\">Allt i data/models.json, renderat med spelets "
            + "ljus och mossa (<code>--catalog</code>).</p>");

        // GroupBy keeps categories in the order they first appear among the families.
        foreach (var group in library.Families.GroupBy(f => f.Def.Category))
        {
            html.Append($"<h2>{group.Key}</h2>");
            foreach (var family in group)
            {
                var def = family.Def;
                html.Append($"<div class=\"family\"><h3>{def.Name}</h3><p class=\"meta\">{def.Description}"
                    + $"<br><code>{def.Id}</code> ritar <code>{def.Prop}</code>"
                    + $"{(def.Biomes != null ? " i " + string.Join(", ", def.Biomes) : "")}"
                    + $" · storlek {def.Size[0]:0.0}–{def.Size[1]:0.0}× · vikt {def.Weight:0.#}"
                    + $" · mossa {def.Moss:0.00} · krockyta {def.Collider}</p>"
                    + "<div class=\"variants\">");
                // Image paths use the same zero-based index as Bake's file names, while the
                // visible labels count from 1.
                for (int v = 0; v < family.Variants.Length; v++)
                    html.Append($"<figure><img src=\"{def.Id}_{v}.png\" alt=\"{def.Name} {v + 1}\">"
                        + $"variant {v + 1}</figure>");
                html.Append("</div></div>");
            }
        }
        html.Append("</body></html>");
        return html.ToString();
    }
}
