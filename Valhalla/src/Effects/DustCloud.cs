/*
 * Animates a one-off burst of twenty mist quads drawn through one MultiMesh. Spawn picks a start,
 * end, size and delay for each puff, then places them once so instances are positioned before the
 * first _Process. Each frame, _Process advances the shared clock and re-places every puff: it
 * eases outward, grows and fades. The node frees itself 0.3 seconds after Life.
 */
using Godot;

namespace Valhalla.Effects;

/// <summary>
/// A burst of mist spreading out from a point and going transparent.
/// </summary>
public partial class DustCloud : MultiMeshInstance3D
{
    private const int Count = 20;
    private const float Spread = 1.2f;
    private const float Life = 2.8f;
    private static ShaderMaterial _material;
    private readonly (Vector3 start, Vector3 end, float size, float delay)[] _puffs = new (Vector3, Vector3, float, float)[Count];
    private float _time;

    /// <summary>Spread mist around <paramref name="at"/> out to <paramref name="far"/> away.</summary>
    public static void Spawn(Node parent, Vector3 at, float far, float scale = 1f)
    {
        var cloud = new DustCloud { CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        cloud.Multimesh = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseCustomData = true,
            InstanceCount = Count,
            Mesh = new QuadMesh { Size = Vector2.One, Material = Material() },
        };
        // The culling bounds are fixed rather than tracked per frame: with far = 2 the box spans
        // -8 to 8 in x and z and -2 to 8 in y, well past the farthest rim.
        cloud.CustomAabb = new Aabb(new Vector3(-far - 6f, -2f, -far - 6f), new Vector3(2f * far + 12f, 10f, 2f * far + 12f));
        float start = (float)GD.RandRange(0, Mathf.Tau);
        for (int i = 0; i < Count; i++)
        {
            float angle = start + Mathf.Tau * i / Count + (float)GD.RandRange(-0.25f, 0.25f);
            // Every fourth puff (five of the twenty) stays within a quarter of far to fill the
            // middle; the rest land between 0.35 and 1.0 of far.
            float rim = i % 4 == 0 ? (float)GD.RandRange(0f, 0.25f) * far : (float)GD.RandRange(0.35, 1.0) * far;
            Vector3 outward = new(Mathf.Cos(angle), 0, Mathf.Sin(angle));
            // The 0.6 floor keeps small clouds rising at least 0.3 to 0.66 units.
            float height = (float)GD.RandRange(0.5, 1.1) * Mathf.Max(scale, 0.6f);
            // Puffs start 0.3 out and 0.3 up, or 0.3 × far out when far is below 1, so they never
            // begin past their rim.
            cloud._puffs[i] = (
                outward * Mathf.Min(0.3f, far * 0.3f) + Vector3.Up * 0.3f,
                outward * rim + Vector3.Up * height,
                (float)GD.RandRange(3.0, 4.2) * scale,
                (float)GD.RandRange(0.0, 0.12));
        }
        parent.AddChild(cloud);
        cloud.GlobalPosition = at;
        cloud.Place();
    }

    public override void _Process(double delta)
    {
        _time += (float)delta;
        if (_time > Life + 0.3f)
        {
            QueueFree();
            return;
        }
        Place();
    }

    private void Place()
    {
        var mm = Multimesh;
        for (int i = 0; i < Count; i++)
        {
            var (start, end, size, delay) = _puffs[i];
            float time = Mathf.Max(_time - delay, 0);
            // This is a cubic ease-out: at 0.6 seconds, half of Spread, travel is 1 - 0.5³ =
            // 0.875.
            float travel = 1f - Mathf.Pow(1f - Mathf.Min(time / Spread, 1f), 3f);   // fast at first, then drifting
            float grow = 1f - Mathf.Pow(1f - Mathf.Min(time / (Spread * 1.6f), 1f), 2f);
            // Alpha fades in over 0.1 seconds, then fades out from 0.98 seconds to Life minus
            // delay. A puff with a 0.1 delay is gone by 2.7 seconds, before the node is freed at
            // 3.1.
            float alpha = Mathf.Min(time / 0.1f, 1f) * (1f - Mathf.SmoothStep(Life * 0.35f, Life - delay, time));
            mm.SetInstanceTransform(i, new Transform3D(Basis.Identity, start.Lerp(end, travel)));
            // The mist shader reads custom data as alpha, a per-puff offset of i × 0.137, and a
            // size that grows from 20% to full over 1.92 seconds.
            mm.SetInstanceCustomData(i, new Color(alpha, i * 0.137f, Mathf.Lerp(size * 0.2f, size, grow), 0f));
        }
    }

    /// <summary>The mist shader material, made once and shared by every cloud.</summary>
    private static ShaderMaterial Material()
    {
        // The material is built once and then reused, so any parameter set here applies to every
        // cloud at the same time.
        if (_material != null)
        {
            return _material;
        }
        _material = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/mist.gdshader") };
        _material.SetShaderParameter("strength", 0.85f);
        _material.SetShaderParameter("drift", 0.15f);
        _material.SetShaderParameter("height", 0.75f);
        _material.SetShaderParameter("touch_distance", 0.8f);
        _material.SetShaderParameter("near_fade", new Vector2(0.5f, 2.5f));
        _material.SetShaderParameter("tint", new Vector3(0.78f, 0.64f, 0.48f));
        _material.SetShaderParameter("least_light", new Vector3(0.10f, 0.09f, 0.075f));
        return _material;
    }
}
