namespace Valhalla.Core.Gameplay;

/// Stamina in the water comes back a rest at a time: each rest gives back at most a share of the bar, and only a set number of rests count until the swimmer is ashore again.
public sealed class SwimRests
{
    /// Rests allowed before going ashore.
    public const int Most = 3;
    /// The part of the bar one rest may restore.
    public const float Share = .33333334f;
    private bool _resting;
    private float _gained;
    public int Taken { get; private set; }

    /// One tick's recovery. Zero when the bar is full or when all rests have been taken.
    public float Rest(float stamina, float max, float regen)
    {
        if (stamina >= max) return 0;
        // A rest is counted on its first tick below full, so ticks at full stamina never use one
        // up.
        if (!_resting)
        {
            // Once Most rests are used, nothing comes back until Ashore.
            if (Taken >= Most) return 0;
            Taken++;
            _resting = true;
            _gained = 0;
        }
        // Capped by regen, by what is left of this rest's share and by what is missing: with max
        // 90 a rest returns at most 30.
        var take = Math.Max(0, Math.Min(regen, Math.Min(max * Share - _gained, max - stamina)));
        _gained += take;
        return take;
    }

    /// Ends the current rest; the next one counts as a new rest.
    public void Stroke() => _resting = false;

    /// A body is out of the water: rests count again from here.
    public void Ashore()
    {
        Taken = 0;
        _resting = false;
        _gained = 0;
    }
}
