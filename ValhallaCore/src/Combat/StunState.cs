/*
 * Keeps a stun end time; each stun that lands grants two seconds of immunity after it ends, and
 * `always` bypasses that immunity.
 */
namespace Valhalla.Core.Combat;

public sealed class StunState
{
    private double _immuneUntil;
    public double Until { get; private set; }

    public bool Stunned(double now) => now < Until;

    public bool TryStun(double now, float seconds, bool always = false)
    {
        if (seconds <= 0 || (now < _immuneUntil && !always)) return false;
        Until = now + seconds;
        _immuneUntil = Until + 2.0;
        return true;
    }
}
