using Godot;
using Valhalla.Core.World;

namespace Valhalla.World;

/// <summary>
/// Drives the sun and moon off the simulation's <c>WorldClock</c>, together
/// with the whole-day weather cycle.
/// </summary>
/// <remarks>
/// The <see cref="BiomeAtmosphere"/> owns the directional light's colour and
/// energy and blends the sky gradient. Exposure opens up at night so the dark
/// objects in the scene stay readable.
/// </remarks>
public partial class DayNight : Node
{
	static readonly Color DaySkyTop = new(0.22f, 0.42f, 0.70f);
	static readonly Color NightSkyTop = new(0.03f, 0.06f, 0.14f);
	static readonly Color DaySun = new(1.00f, 0.92f, 0.78f);

	[Export] public DirectionalLight3D Sun { get; set; }
	[Export] public DirectionalLight3D Moon { get; set; }
	[Export] public WorldEnvironment WorldEnv { get; set; }
	[Export] public float SunEnergy { get; set; } = 1.6f;
	[Export] public float MoonEnergy { get; set; } = 1.3f;
	[Export] public float NightExposure { get; set; } = 1.0f;

	/// <summary>Per-biome sky / sun / fog; null in tests and on boot.</summary>
	[Export] public BiomeAtmosphere Atmosphere { get; set; }

	/// <summary>The shared clock; set by main before the first frame.</summary>
	public WorldClock Clock { get; set; }

	/// <summary>
	/// Replaces the environment's colour correction with a gradient lookup,
	/// so shadows keep their shape at night instead of lifting evenly.
	/// </summary>
	[Export] public bool UseGradingCurve { get; set; }

	/// <summary>Scales the volumetric sun shafts; 0 switches them off.</summary>
	[Export] public float ShaftIntensity { get; set; } = 1.0f;

	// ---- volumetric sun shafts ---------------------------------------------
	//
	// A screen-space fullscreen quad: sun_shafts.gdshader marches from each
	// pixel towards the light's projected screen position. The quad rides
	// along with the camera.

	MeshInstance3D _shafts;
	ShaderMaterial _shaftMaterial;

	/// <summary>Per-key weights for the four keyframes of a day.</summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
	struct KeyWeights
	{
		public float Night;
		public float Dawn;
		public float Noon;
		public float Dusk;
	}

	public override void _Ready()
	{
		// Read only once, here; toggling it later has no effect.
		if (UseGradingCurve && WorldEnv?.Environment is Godot.Environment env)
		{
			var curve = new Gradient();
			// A new Gradient already holds two points, so indices 0 and 1 are set before any are
			// added.
			curve.SetOffset(0, 0f);
			curve.SetColor(0, new Color(0f, 0.015f, 0.03f));
			curve.SetOffset(1, 1f);
			curve.SetColor(1, new Color(1f, 0.97f, 0.9f));
			curve.AddPoint(0.25f, new Color(0.22f, 0.26f, 0.28f));
			curve.AddPoint(0.55f, new Color(0.56f, 0.56f, 0.54f));
			curve.AddPoint(0.8f, new Color(0.84f, 0.8f, 0.72f));
			env.AdjustmentColorCorrection = new GradientTexture1D { Gradient = curve, Width = 256 };
		}
	}

	/// <summary>
	/// Places the sun and moon from the clock, lights them with the
	/// atmosphere's keyed sun colour and day/night intensities (the exports
	/// when there is no atmosphere yet), tints the sky, fog and ambient light,
	/// opens the exposure at night and moves the sun shafts.
	/// </summary>
	public override void _Process(double delta)
	{
		if (Clock == null) return;

		var (night, dawn, noon, dusk) = Clock.TimeWeights();
		var weights = new KeyWeights { Night = night, Dawn = dawn, Noon = noon, Dusk = dusk };
		Vector3 sunDir = ToGodot(Clock.SunDirection);
		Vector3 moonDir = ToGodot(Clock.MoonDirection);
		float day = Clock.Daylight, dark = Clock.Night;

		// Until the atmosphere has settled on a target its state is empty: the
		// keyed arrays are null, so every blend below takes its fallback.
		AtmosphereState a = Atmosphere?.Current ?? default;
		bool settled = a.KeySun != null;
		float weatherLight = settled ? a.Light : 1f;
		float flash = Atmosphere?.Flash ?? 0f;

		// The sun's colour runs through the four keys, so dawn and dusk warm it.
		Color sunColor = BlendColor(a.KeySun, DaySun, ref weights);
		if (Sun != null)
		{
			Sun.GlobalBasis = Facing(sunDir);
			Sun.LightColor = sunColor;
			Sun.LightEnergy = (settled ? a.IntensityDay : SunEnergy) * day * weatherLight;
			// Below the horizon it would light the world from underneath.
			Sun.Visible = day > 0.001f;
		}
		Color moonColor = Moon?.LightColor ?? Colors.White;
		if (Moon != null)
		{
			Moon.GlobalBasis = Facing(moonDir);
			Moon.LightEnergy = (settled ? a.IntensityNight : MoonEnergy) * dark * weatherLight;
			Moon.Visible = dark > 0.001f;
		}

		if (WorldEnv?.Environment is Godot.Environment env)
		{
			// Overcast weather greys the sky towards the fog; a lightning flash
			// briefly opens the exposure.
			Color fog = BlendColor(a.KeyFog, settled ? a.FogColor : env.FogLightColor, ref weights);
			Color top = DaySkyTop.Lerp(NightSkyTop, dark).Lerp(fog, Mathf.Clamp(1f - weatherLight, 0f, 1f) * 0.6f);
			if (env.Sky?.SkyMaterial is ProceduralSkyMaterial sky)
			{
				sky.SkyTopColor = top;
				sky.SkyHorizonColor = fog;
				sky.GroundHorizonColor = fog;
				sky.GroundBottomColor = fog.Darkened(0.5f);
			}
			if (settled)
			{
				// The weather scales the keyed fog density, as it scales the
				// preset's own.
				env.FogLightColor = fog;
				env.FogDensity = BlendFloat(a.KeyFogDensity, a.FogDensity, ref weights) * a.FogScale;
				env.FogHeight = a.GroundFogHeight;
				env.FogHeightDensity = a.GroundFog;
				env.VolumetricFogDensity = a.VolumetricDensity;
				// The volumetric fog takes the colour it has towards the sun.
				env.VolumetricFogAlbedo = BlendColor(a.KeySunFog, fog, ref weights);
				env.AmbientLightColor = a.AmbientNight.Lerp(a.AmbientDay, day);
			}
			env.TonemapExposure = Mathf.Lerp(1f, NightExposure, dark) * (1f + flash);
		}

		UpdateShafts(sunDir, moonDir, sunColor, moonColor, day, dark, weatherLight);
	}

	/// <summary>
	/// Weighted blends of the four keyframed arrays under
	/// <paramref name="weights"/>: the same four key values per track, mixed
	/// by the same weights in the same order.
	/// </summary>
	static Color BlendColor(Color[] keys, Color fallback, ref KeyWeights weights)
		=> keys == null ? fallback : keys[0] * weights.Night + keys[1] * weights.Dawn + keys[2] * weights.Noon + keys[3] * weights.Dusk;

	/// <summary>
	/// A non-null keys array must hold at least four entries.
	/// </summary>
	static float BlendFloat(float[] keys, float fallback, ref KeyWeights weights)
		=> keys == null ? fallback : keys[0] * weights.Night + keys[1] * weights.Dawn + keys[2] * weights.Noon + keys[3] * weights.Dusk;

	static Vector3 ToGodot(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);

	/// <summary>Builds the -Z-forwards basis that points at <paramref name="towards"/>.</summary>
	static Basis Facing(Vector3 towards)
		=> Basis.LookingAt(-towards, Mathf.Abs(towards.Y) > 0.99f ? Vector3.Forward : Vector3.Up);

	void UpdateShafts(Vector3 sunDir, Vector3 moonDir, Color sunColor, Color moonColor, float day, float night, float weatherLight)
	{
		// Without a camera or with shafts switched off, the quad is only hidden, not freed, so it
		// is reused once shafts come back.
		if (ShaftIntensity <= 0f || GetViewport().GetCamera3D() is not Camera3D cam)
		{
			if (_shafts != null)
				_shafts.Visible = false;
			return;
		}

		// Built lazily on the first frame that has a camera. The material is created alongside the
		// quad, so it is non-null whenever the quad is.
		if (_shafts == null)
		{
			_shaftMaterial = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/sun_shafts.gdshader") };
			_shaftMaterial.RenderPriority = 100;
			_shafts = new MeshInstance3D
			{
				Mesh = new QuadMesh { Size = new Vector2(2.0f, 2.0f) },
				MaterialOverride = _shaftMaterial,
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
				// A generous cull margin keeps the quad from being culled.
				ExtraCullMargin = 16384f,
			};
			AddChild(_shafts);
		}

		// Above 0.05 daylight the sun casts the shafts, otherwise the moon. Sun strength reaches
		// full at day 0.5; day 0.3 gives 0.6 times the intensity.
		bool sun = day > 0.05f;
		Vector3 dir = sun ? sunDir : moonDir;
		// Moonlight shafts get only a fraction of the strength.
		float strength = sun
			? ShaftIntensity * Mathf.Clamp(day * 2f, 0f, 1f)
			: ShaftIntensity * 0.6f * night;
		// Shafts fade as the light leaves the view direction and as the
		// weather darkens the sky.
		Vector3 forward = -cam.GlobalBasis.Z;
		// A dot below 0.05 removes the shafts and above 0.35 keeps them at full. weatherLight
		// below 0.55 removes them entirely.
		strength *= Mathf.SmoothStep(0.05f, 0.35f, forward.Dot(dir))
			* Mathf.SmoothStep(0.55f, 0.85f, weatherLight);

		// Negligible strength hides the quad and skips the shader parameter updates.
		_shafts.Visible = strength > 0.001f;
		if (!_shafts.Visible) return;

		_shafts.GlobalPosition = cam.GlobalPosition;
		// Projected a thousand units out in the light's direction.
		Vector2 sunUv = cam.UnprojectPosition(cam.GlobalPosition + dir * 1000f) / GetViewport().GetVisibleRect().Size;
		_shaftMaterial.SetShaderParameter("sun_uv", sunUv);
		// The colour is converted from sRGB to linear before it goes to the shader.
		_shaftMaterial.SetShaderParameter("shaft_color", (sun ? sunColor : moonColor).SrgbToLinear());
		_shaftMaterial.SetShaderParameter("intensity", strength);
	}
}
