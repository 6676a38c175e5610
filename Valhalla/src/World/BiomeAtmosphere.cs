using Godot;
using Valhalla.Characters;
using Valhalla.Core.Data;
using Valhalla.Core.World;

namespace Valhalla.World;

/// Folds where the player stands into the sky: the current biome and the
/// weather moving through it become one atmosphere that eases towards them
/// rather than switching, so nothing visibly changes colour underfoot. Wind,
/// cloth and the global wetness follow it.
public partial class BiomeAtmosphere : Node
{
    [Export] public float TransitionSeconds { get; set; } = 4f;

    /// The player whose position picks the biome.
    public Node3D Focus { get; set; }

    public AtmosphereState Current;
    public float Flash { get; private set; }

    public string WeatherName { get; private set; } = "";
    public string WeatherId { get; private set; } = "";

    private TerrainGenerator _terrain;
    private GameData _data;
    private WeatherSystem _weather;
    private WorldClock _clock;

    public WeatherSystem Weather => _weather;

    public void Initialize(TerrainGenerator terrain, GameData data, WeatherSystem weather, WorldClock clock)
    {
        _terrain = terrain;
        _data = data;
        _weather = weather;
        _clock = clock;
    }

    /// Settle straight onto the current target.
    public void SnapToFocus()
    {
        if (Target() is AtmosphereState target)
        {
            Current = target;
            Current = AtmosphereState.Lerp(target, target, 0f);
        }
    }

    public override void _Process(double delta)
    {
        if (Target() is not AtmosphereState target) return;
        float dt = (float)delta;
        // Exponential easing that holds regardless of frame rate: about 95% of the gap (e^-3
        // remaining) closes within TransitionSeconds, e.g. 4 seconds.
        Current.MoveTowards(target, 1f - Mathf.Exp(-dt / TransitionSeconds * 3f));

        Wind.Set(_weather.WindDirection(_clock.ElapsedSeconds), Current.Wind, dt);
        ClothSim.WindStrength = Current.Wind;
        RenderingServer.GlobalShaderParameterSet("wetness", Current.Wetness);

        // Fades at 4 per second, so a flash of 1 is gone after 0.25 seconds.
        Flash = Mathf.Max(0f, Flash - dt * 4f);
    }

    /// Trigger the sky's flash, to match a lightning strike on the world side.
    public void Strike(float amount) => Flash = Mathf.Max(Flash, amount);

    private AtmosphereState? Target()
    {
        // Until Initialize has run and Focus is set there is no target, and _Process leaves
        // everything as it was.
        if (_terrain == null || _data == null || _weather == null || _clock == null || Focus == null)
            return null;
        Vector3 p = Focus.GlobalPosition;
        BiomeDef biome = _terrain.BiomeAt(p.X, p.Z);
        WeatherSample sample = _weather.At(biome, _clock.ElapsedSeconds);
        // The reported weather switches to the incoming one once the blend passes halfway.
        WeatherName = sample.Blend > 0.5f ? sample.Next.Name : sample.Current.Name;
        WeatherId = sample.Blend > 0.5f ? sample.Next.Id : sample.Current.Id;

        AtmosphereState state = AtmosphereState.From(biome.Atmosphere, sample.Current);
        if (sample.Blend > 0f)
            state = AtmosphereState.Lerp(state,
                AtmosphereState.From(biome.Atmosphere, sample.Next), sample.Blend);
        // Mist comes straight from the weather system after the blend, so it is never mixed
        // between two weathers.
        state.Mist = _weather.MistAt(biome, _clock.ElapsedSeconds,
            _clock.SunHours, _clock.DayLengthSeconds);
        return state;
    }
}
