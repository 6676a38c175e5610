/*
 * Builds the atmosphere values a scene renders from: a preset definition, optionally adjusted by
 * the current weather, becomes a struct of fog, light, wind and particle settings. The two From
 * overloads create target states, the weather one starting from the plain preset. Lerp and
 * MoveTowards then blend a state toward a target. Because the struct carries a dictionary and
 * arrays, copies share them unless cloned, which Lerp does.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Valhalla.Core.Data;

namespace Valhalla.World;

public struct AtmosphereState {
	public Color FogColor;
	public float FogDensity;
	public float VolumetricDensity;
	public float GroundFog;
	public float GroundFogHeight;
	public Color LightTint;
	public float Wind;
	public float Light;
	public float Wetness;
	public float Storm;
	public Dictionary<string, float> Particles;
	/// <summary>
	/// MoveTowards reads indices 0 to 3 of each key array, so every state needs at least four
	/// entries per array.
	/// </summary>
	public Color[] KeyFog, KeySunFog, KeySun;
	public float[] KeyFogDensity;
	public Color AmbientNight, AmbientDay;
	public float IntensityDay, IntensityNight;
	/// <summary>Follows the weather's Fog; 1 without weather.</summary>
	public float FogScale;
	/// <summary>Follows the weather's Mist.</summary>
	public float Mist;

	public static AtmosphereState From(AtmosphereDef def) {
		// Every particle kind starts at zero so that blending can look up any key the target has;
		// the preset's own kind then gets its amount.
		var particles = AtmosphereDef.ParticleKinds.ToDictionary(k => k, _ => 0f);
		particles[def.Particles] = def.ParticleAmount;
		return new AtmosphereState {
			FogColor = Color.FromHtml(def.FogColor),
			FogDensity = def.FogDensity,
			VolumetricDensity = def.VolumetricDensity,
			GroundFog = def.GroundFog,
			GroundFogHeight = def.GroundFogHeight,
			LightTint = Color.FromHtml(def.LightTint),
			Wind = def.Wind,
			Light = 1f,
			Particles = particles,
			FogScale = 1f,
			KeyFog = Keys(def.Light?.Fog, def.FogColor),
			KeySunFog = Keys(def.Light?.SunFog, def.FogColor),
			KeySun = Keys(def.Light?.Sun, def.LightTint),
			KeyFogDensity = def.Light?.FogDensity.ToArray()
				?? [def.FogDensity, def.FogDensity, def.FogDensity, def.FogDensity],
			AmbientNight = Color.FromHtml(def.Light?.AmbientNight ?? "#5b5e7c"),
			AmbientDay = Color.FromHtml(def.Light?.AmbientDay ?? "#7692b4"),
			IntensityDay = def.Light?.IntensityDay ?? 1.6f,
			IntensityNight = def.Light?.IntensityNight ?? 1f,
		};
	}

	/// <summary>
	/// Without a per-key array, the single preset colour is repeated four times, so the keys stay
	/// flat.
	/// </summary>
	static Color[] Keys(string[]? hex, string fallback)
		=> (hex ?? [fallback, fallback, fallback, fallback]).Select(h => Color.FromHtml(h)).ToArray();

	/// <summary>The preset adjusted by the weather: fog, volumetrics and ground fog
	/// scale with the weather's fog up to fixed caps, wind scales, light, wetness
	/// and storm come from the weather, and the weather's particles rise to at
	/// least its amount.</summary>
	public static AtmosphereState From(AtmosphereDef def, WeatherDef weather) {
		var state = From(def);
		// Scaled fog is capped, so a preset density of 0.01 under weather Fog 2 gives 0.02 and is
		// held at 0.014.
		state.FogDensity = MathF.Min(state.FogDensity * weather.Fog, 0.014f);
		state.FogScale = weather.Fog;
		state.Mist = weather.Mist;
		// Volumetrics grow only with the square root of the weather's fog: Fog 4 doubles them, up
		// to 0.035.
		state.VolumetricDensity = MathF.Min(state.VolumetricDensity * MathF.Sqrt(weather.Fog), 0.035f);
		state.GroundFog = MathF.Min(state.GroundFog * weather.Fog, 0.4f);
		state.Wind *= weather.Wind;
		state.Light = weather.Light;
		state.Wetness = weather.Wetness;
		state.Storm = weather.Lightning ? 1f : 0f;
		// "none" is skipped so no such key is added; Max means weather can raise a particle amount
		// but never lower the preset's.
		if (weather.Particles != "none")
			state.Particles[weather.Particles] = MathF.Max(state.Particles[weather.Particles], weather.ParticleAmount);
		return state;
	}

	/// <summary>A copy easing toward another, so calls on the same instance don't alias.</summary>
	public static AtmosphereState Lerp(AtmosphereState a, AtmosphereState b, float t) {
		// Copying the struct alone would share the dictionary and arrays with a, so MoveTowards
		// would change a as well; cloning them keeps a untouched.
		var result = a;
		result.Particles = new(a.Particles);
		result.KeyFog = (Color[])a.KeyFog.Clone();
		result.KeySunFog = (Color[])a.KeySunFog.Clone();
		result.KeySun = (Color[])a.KeySun.Clone();
		result.KeyFogDensity = (float[])a.KeyFogDensity.Clone();
		result.MoveTowards(b, t);
		return result;
	}

	/// <summary>Eases a live state toward the target by the weight t.</summary>
	public void MoveTowards(AtmosphereState target, float t) {
		// At t = 0 nothing changes and at t = 1 the target is reached; calling repeatedly with the
		// same t closes that fraction of the remaining gap each time.
		FogColor = FogColor.Lerp(target.FogColor, t);
		FogDensity = Mathf.Lerp(FogDensity, target.FogDensity, t);
		VolumetricDensity = Mathf.Lerp(VolumetricDensity, target.VolumetricDensity, t);
		GroundFog = Mathf.Lerp(GroundFog, target.GroundFog, t);
		GroundFogHeight = Mathf.Lerp(GroundFogHeight, target.GroundFogHeight, t);
		LightTint = LightTint.Lerp(target.LightTint, t);
		Wind = Mathf.Lerp(Wind, target.Wind, t);
		Light = Mathf.Lerp(Light, target.Light, t);
		Wetness = Mathf.Lerp(Wetness, target.Wetness, t);
		Storm = Mathf.Lerp(Storm, target.Storm, t);
		FogScale = Mathf.Lerp(FogScale, target.FogScale, t);
		Mist = Mathf.Lerp(Mist, target.Mist, t);
		for (int i = 0; i < 4; i++) {
			KeyFog[i] = KeyFog[i].Lerp(target.KeyFog[i], t);
			KeySunFog[i] = KeySunFog[i].Lerp(target.KeySunFog[i], t);
			KeySun[i] = KeySun[i].Lerp(target.KeySun[i], t);
			KeyFogDensity[i] = Mathf.Lerp(KeyFogDensity[i], target.KeyFogDensity[i], t);
		}
		AmbientNight = AmbientNight.Lerp(target.AmbientNight, t);
		AmbientDay = AmbientDay.Lerp(target.AmbientDay, t);
		IntensityDay = Mathf.Lerp(IntensityDay, target.IntensityDay, t);
		IntensityNight = Mathf.Lerp(IntensityNight, target.IntensityNight, t);
		// Only the target's particle kinds are walked, and each must already exist here, as it
		// does when both states come from From.
		foreach (var k in target.Particles.Keys)
			Particles[k] = Mathf.Lerp(Particles[k], target.Particles[k], t);
	}
}
