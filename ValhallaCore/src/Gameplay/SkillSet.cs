namespace Valhalla.Core.Gameplay;

/// XP per skill rather than a single total.
public sealed class SkillSet
{
    public const int MaxLevel = 100;
    private readonly Dictionary<string, float> _experience = [];

    public IReadOnlyDictionary<string, float> Experience => _experience;

    public int Level(string skill) => LevelFor(_experience.GetValueOrDefault(skill));

    // Square root on purpose: the total experience needed grows quadratically with the level, so each level costs more than the last.
    public static int LevelFor(float experience) => Math.Min(MaxLevel, (int)MathF.Sqrt(experience / 5f));

    /// <summary>
    /// Returns true only when the gain crosses a level boundary: level is the floor of √(xp/5), so
    /// going from 495 to 505 xp lifts level 9 to 10.
    /// </summary>
    public bool Gain(string skill, float amount)
    {
        var before = Level(skill);
        _experience[skill] = _experience.GetValueOrDefault(skill) + amount;
        return Level(skill) > before;
    }

    public void Set(IEnumerable<KeyValuePair<string, float>> experience)
    {
        // Replaces everything rather than merging, so skills absent from the input fall back to
        // level 0.
        _experience.Clear();
        foreach (var (skill, amount) in experience)
        {
            _experience[skill] = amount;
        }
    }
}
