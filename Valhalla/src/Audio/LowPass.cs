namespace Valhalla.Audio;

/// <summary>
/// A one-pole low-pass filter: each sample moves the output a fraction <c>k</c> of the way
/// towards the input. It is a mutable struct so a field or a <c>default</c> local is a
/// ready filter whose state lives where it is declared.
/// </summary>
public struct LowPass
{
    private float _y;

    /// <summary>Filters one sample: <c>y += (x − y)·k</c>, with k in 0..1 (1 passes the input straight through).</summary>
    public float Run(float x, float k)
    {
        _y += (x - _y) * k;
        return _y;
    }
}
