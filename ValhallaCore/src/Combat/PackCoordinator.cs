/*
 * Limits how many pack members may attack one target at the same time. Any call registers an
 * unknown brain through Of, and members are never removed. Report and TryStrike refresh a member's
 * target and heard time, TryStrike hands out strike slots, and EndStrike frees a slot, starts a
 * rest period and stamps the target's release time. RoleOf and StrikerPosition read this shared
 * list, where a member's claims count only while it was heard within Lease seconds.
 */
using System.Numerics;

namespace Valhalla.Core.Combat;

public sealed class PackCoordinator
{
    /// <summary>
    /// Seconds after the last Report or TryStrike during which a member's strike claim still
    /// counts.
    /// </summary>
    public const double Lease = 1.0;
    /// <summary>
    /// Seconds after EndStrike during which TryStrike refuses that member.
    /// </summary>
    public const double Rest = 0.8;

    private sealed class Member
    {
        public required CreatureBrain Brain;
        public long Target;
        public Vector2 Position;
        /// <summary>
        /// Negative infinity makes a member that has never been heard fail Fresh.
        /// </summary>
        public double Heard = double.NegativeInfinity;
        public bool Striking;
        public bool Waiting;
        public double RestUntil = double.NegativeInfinity;
    }

    private readonly List<Member> _members = new();
    private readonly Dictionary<long, double> _freedAt = new();
    /// <summary>
    /// Finds the member by reference with a linear search, and appends a new one on a miss.
    /// </summary>
    private Member Of(CreatureBrain who)
    {
        foreach (var m in _members) if (ReferenceEquals(m.Brain, who)) return m;
        var added = new Member { Brain = who };
        _members.Add(added);
        return added;
    }
    /// <summary>
    /// For example, a member heard at 10.0 stays fresh up to and including 11.0.
    /// </summary>
    private static bool Fresh(Member m, double now) => now - m.Heard <= Lease;

    public void Report(CreatureBrain who, long target, Vector2 position, double now)
    {
        var m = Of(who);
        if (m.Target != target) m.Striking = false;         // new fight, new cadence
        m.Target = target;
        m.Position = position;
        m.Heard = now;
        // A report clears Waiting, so the member stops counting as queued in RoleOf until its next
        // TryStrike.
        m.Waiting = false;
    }

    public bool TryStrike(CreatureBrain who, long target, int strikers, double now, double gap = 0,
        bool behind = false)
    {
        if (strikers <= 0) return true;                     // cooperation off
        var m = Of(who);
        if (m.Target != target) m.Striking = false;         // new fight, new cadence
        m.Target = target;
        m.Heard = now;
        if (m.Striking) return true;                        // still mid-swing
        // Waiting is set before the rest check, so a resting member still shows up as queued in
        // RoleOf.
        m.Waiting = true;
        if (now < m.RestUntil) return false;
        // Counts fresh strikers on this target other than the caller, clearing stale claims along
        // the way; with strikers = 2 and two fresh others, the request is refused.
        int used = 0;
        foreach (var o in _members)
        {
            if (!ReferenceEquals(o, m) && o.Striking && o.Target == target)
            {
                if (!Fresh(o, now)) o.Striking = false;     // stale signal: its lease ran out
                else used++;
            }
        }
        if (used >= strikers) return false;
        // A front attacker must wait gap seconds after the last strike on this target ended; if it
        // was freed at 5.0 with gap 0.5, requests fail until 5.5.
        if (gap > 0 && !behind && _freedAt.TryGetValue(target, out var freed) && now < freed + gap) return false;
        m.Striking = true;
        m.Waiting = false;
        return true;
    }

    public void EndStrike(CreatureBrain who, double now)
    {
        var m = Of(who);
        // Only a held slot is released, so repeated calls neither extend the rest nor move the
        // target's release time.
        if (!m.Striking) return;
        m.Striking = false;
        m.RestUntil = now + Rest;
        _freedAt[m.Target] = now;
    }

    public PackRole RoleOf(CreatureBrain who, long target, int strikers, double now)
    {
        var m = Of(who);
        // When cooperation is off (strikers <= 0), a held slot counts without a freshness check.
        if (m.Striking && m.Target == target && (strikers <= 0 || Fresh(m, now))) return PackRole.Striker;
        // The first fresh, waiting non-striker on the target in join order is the flanker;
        // everyone else who asks is a waiter.
        foreach (var o in _members)
            if (o.Target == target && !o.Striking && o.Waiting && Fresh(o, now))
                return ReferenceEquals(o, m) ? PackRole.Flanker : PackRole.Waiter;
        return PackRole.Waiter;
    }

    public Vector2? StrikerPosition(long target, double now)
    {
        // Returns the first fresh striker in join order, or null if there is none.
        foreach (var m in _members) if (m.Striking && m.Target == target && Fresh(m, now)) return m.Position;
        return null;
    }
}
