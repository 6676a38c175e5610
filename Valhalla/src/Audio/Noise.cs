namespace Valhalla.Audio;

/// <summary>
/// Seeded white noise from a 32-bit xorshift generator: the same seed gives the same
/// sequence.
/// </summary>
public sealed class Noise
{
    private uint _state;

    /// <summary>Starts the sequence at <paramref name="seed"/>; a zero seed, which xorshift cannot leave, is replaced by a fixed one.</summary>
    public Noise(uint seed) => _state = seed == 0 ? 0x9E3779B9u : seed;

    /// <summary>The next value, uniform in 0..1.</summary>
    public float Unit()
    {
        _state ^= _state << 13;
        _state ^= _state >> 17;
        _state ^= _state << 5;
        // The top 24 bits fill a float's mantissa exactly, so the result stays below 1.
        return (_state >> 8) * (1f / 16777216f);
    }

    /// <summary>The next value, uniform in −1..1.</summary>
    public float Next() => Unit() * 2f - 1f;
}
