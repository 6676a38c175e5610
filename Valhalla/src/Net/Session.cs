/*
 * Handles class choice, ability use and aim updates for peers, with the host as the only peer that
 * changes game state. Each public entry point either runs the handler at once when this peer is
 * the host, or sends an RPC to peer 1, where the handler runs again under the sender's id.
 * Handlers check their conditions first, then change the shared per-peer dictionaries (_classes,
 * _combat, _players, _states, _hands) and the creatures. They send results back by RPC, or write
 * them to local fields when the peer is the host itself. Combat records are created on first use
 * by CombatOf, so any handler can touch a peer's combat state without setting it up first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Valhalla.Core.Combat;
using Valhalla.Core.Data;
using Valhalla.Core.Gameplay;
using Valhalla.Core.World;
using Valhalla.Creatures;
using Valhalla.UI;
using Valhalla.World;
using Valhalla.Characters;
using Json = Valhalla.Core.Data.Json;

namespace Valhalla.Net;

/// <summary>
/// The networking. One peer is the host — the authority. Everyone sends inputs, it
/// simulates, and broadcasts the state to everyone.
/// </summary>
public partial class Session : Node
{
    private const double RespawnSeconds = 6.0;
    private const double RegenDelay     = 6.0;
    private const float RegenPerSecond  = 3f;
    /// <summary>
    /// Extra seconds after the previous slash clip's duration during which the next slash still
    /// continues the combo in SwingOf.
    /// </summary>
    private const float ComboGrace      = 0.5f;

    private int _arrows;

    private const float WaveAboveGround = 1.5f;
    private const float CreatureSlack   = 0.55f;

    public const long NoCreature = long.MinValue;
    public const int DefaultPort = 24580;
    public const int MaxPlayers  = 6;

    private const double SnapshotInterval = 0.05; // 20 per second
    private const double ClockInterval    = 2.0;

    public const float GatherReach  = 3.2f;
    public const float StationReach = 5f;

    private double _snapshotTimer;
    private double _clockTimer;
    private int _localLook;

    // --- Regrowth ---

    private double _regrowTimer;

    // --- Autosave ---

    private double _autosaveTimer;

    // --- Ground drops ---

    private double _crumbleTimer;

    private double _pickupTimer;

    private GroundDrops? _dropsView;

    private bool _refused;

    public const float StrikeClear = 15f;

    /// <summary>When a swing lands, in seconds, for a weapon without its own timing.</summary>
    public const float SwingLands = 0.55f;

    private const float BladeSlack = 0.3f;
    private const float SnowSupport = 0.25f;
    private const float PieceReach = 1.2f;

    private long _devSpawns;

    /// <summary>The dig radius.</summary>
    public const float DigRadius = 1.4f;

    /// <summary>How far into the ground a dig goes.</summary>
    public const float DigDepth = 0.35f;

    /// <summary>The farthest ahead of the player a tool's strike lands.</summary>
    public const float DigReach = 3.5f;

    public const float CarveRadius        = 1.15f;
    public const float CarveRadiusPerTier = 0.12f;
    public const float CarveRounding      = 0.25f;
    public const float CarveFloor         = 0.8f;
    public const float CarveOut           = 0.4f;

    public const float HoeReach = 8f;

    private const double MillEvery = 0.5;

    private double _millTimer;

    public event Action? ClassesChanged;

    public void ChooseClass(string main, string second)
    {
        if (IsHost)
        {
            HandleChooseClass(LocalId, main, second ?? "");
            return;
        }
        RpcId(1, MethodName.RequestChooseClass, main, second ?? "");
    }

    /// <summary>
    /// A peer with no recorded choice falls back to Classes.Default, so callers never get null.
    /// </summary>
    private ClassChoice ClassesOf(long peer) => _classes.GetValueOrDefault(peer) ?? Classes.Default;

    private void HandleChooseClass(long peer, string main, string second)
    {
        // Requests that fail the per-peer RateLimit check are dropped with no message to the peer.
        if (!RateLimit(peer, 300, nameof(HandleChooseClass))) return;

        var choice = new ClassChoice(main, second.Length > 0 ? second : null);
        // Classes.Problem returns a message when the choice is invalid, or null when it is valid.
        // Any message rejects the choice, is sent to the peer, and leaves the old classes in
        // place.
        string? problem = Classes.Problem(Main.Data, choice);
        if (problem != null)
        {
            Tell(peer, problem);
            return;
        }
        SetClasses(peer, choice);

        var data = Main.Data;
        // The confirmation names the main class, then the lowercased second class joined by " med
        // " when there is one.
        Tell(peer, choice.Second is { } other
            ? data.Classes[main].Name + " med " + data.Classes[other].Name.ToLowerInvariant()
            : data.Classes[main].Name);
    }

    private void SetClasses(long peer, ClassChoice choice)
    {
        _classes[peer] = choice;
        // Health is only ever lowered here, never raised. It is capped at the new maximum, so a
        // switch to classes with a smaller health bonus can't leave health above max: health 120
        // with a new max of 100 becomes 100.
        if (_combat.TryGetValue(peer, out var combat))
            combat.Health = Mathf.Min(combat.Health, MaxHealthOf(peer));

        // The host applies its own choice directly, since RpcId to itself is not used; remote
        // peers get the ClassState RPC.
        if (peer == LocalId)
        {
            ApplyLocalClasses(choice.Main, choice.Second ?? "");
            return;
        }
        RpcId(peer, MethodName.ClassState, choice.Main, choice.Second ?? "");
    }

    private void ApplyLocalClasses(string main, string second)
    {
        LocalClasses = new ClassChoice(main, second.Length > 0 ? second : null);
        ClassesChanged?.Invoke();
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RequestChooseClass(string main, string second)
    {
        // The peer id comes from the RPC sender, not from an argument, so a client can only choose
        // classes for itself.
        if (IsHost) HandleChooseClass(Multiplayer.GetRemoteSenderId(), main, second);
    }

    /// <summary>
    /// Authority mode means only the host can push class state to a client.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ClassState(string main, string second) => ApplyLocalClasses(main, second);

    public IEnumerable<(long Peer, Vector3 Position, bool Alive)> CombatTargets() =>
        _players.Select(p => (p.Key, p.Value.GlobalPosition, !(_combat.GetValueOrDefault(p.Key)?.Dead ?? false)));

    public Vector3? PlayerPosition(long peer) =>
        _players.TryGetValue(peer, out var player) ? player.GlobalPosition : null;

    public Vector3 PlayerFacing(long peer) =>
        _players.TryGetValue(peer, out var player) ? player.Facing : Vector3.Zero;

    public void UseAbility(string ability, long creatureTarget, long playerTarget, Vector3 aim)
    {
        if (IsHost)
        {
            HandleAbility(LocalId, ability, creatureTarget, playerTarget, aim);
            return;
        }
        RpcId(1, MethodName.RequestAbility, ability, creatureTarget, playerTarget, aim);
    }

    /// <summary>
    /// Creates the combat record on first request. Health starts at the peer's maximum only if a
    /// state exists for the peer; otherwise the record keeps PlayerCombat's own starting health.
    /// </summary>
    private PlayerCombat CombatOf(long peer)
    {
        if (!_combat.TryGetValue(peer, out var combat))
        {
            combat = new PlayerCombat();
            if (_states.ContainsKey(peer)) combat.Health = MaxHealthOf(peer);
            _combat[peer] = combat;
        }
        return combat;
    }

    private float MaxHealthOf(long peer)
    {
        if (!_states.TryGetValue(peer, out var state)) return 100f;
        return CombatRules.PlayerMaxHealth(state.Skills, Classes.HealthBonus(Main.Data, ClassesOf(peer)));
    }

    /// <summary>
    /// Applies the Might multiplier only while the rune is active: 20 damage with factor 1.5 gives
    /// 30 before MightUntil and 20 after it.
    /// </summary>
    private float Dealt(PlayerCombat combat, double now, float damage) =>
        now < combat.MightUntil ? damage * combat.MightFactor : damage;

    /// <summary>
    /// Validates in order: known ability, peer present, not swimming, alive, off cooldown, class
    /// allows it, stamina and swing state, shield rule. Any failure returns before the cooldown is
    /// set.
    /// </summary>
    private void HandleAbility(long peer, string abilityId, long creatureTarget, long playerTarget, Vector3 aim)
    {
        var data = Main.Data;
        if (!data.Abilities.TryGetValue(abilityId, out var ability)) return;
        if (!_players.TryGetValue(peer, out var player) || !_states.TryGetValue(peer, out var state)) return;
        if (player.Swimming) return;

        var combat = CombatOf(peer);
        if (combat.Dead) return;

        double now = Main.Clock.ElapsedSeconds;
        // An ability that was never used has no entry and reads as 0, so its first use passes this
        // check.
        if (now < combat.Cooldowns.GetValueOrDefault(abilityId)) return;

        var creatures = Main.Creatures;
        var at = player.GlobalPosition;

        bool holdsRanged = _hands.GetValueOrDefault(peer) is { } hand
            && data.Items.TryGetValue(hand, out var handItem)
            && handItem.Weapon is { } handWeapon
            && Json.Text(handWeapon, "type") == "ranged";
        // Any peer holding a ranged weapon may use "shoot" even if their classes don't grant it.
        if (!Classes.Knows(data, ClassesOf(peer), abilityId) && !(abilityId == "shoot" && holdsRanged)) return;

        var held = HeldWeapon(peer);
        // A swing profile exists only for melee or cleave with a held weapon. The stamina check
        // below uses its cost, or 12 when melee has no profile. Cleave without a held weapon skips
        // the stamina check.
        var swing = (ability.Kind == "melee" || ability.Kind == "cleave") && held != null ? WeaponRules.Swing(held) : null;
        if (ability.Kind == "melee" || swing != null)
        {
            if (!player.HasStamina(swing?.Stamina ?? 12f) || player.Dodging) return;
        }
        // A new weapon swing can't start while the previous one is still playing.
        if (swing != null && player.Swinging) return;
        // Shield abilities are refused only when the held weapon is two-handed; an empty hand
        // passes.
        if (ability.RequiresWeapon == "shield" && held != null && WeaponRules.TwoHanded(held))
        {
            Tell(peer, "Kräver en sköld");
            return;
        }

        var slowColour = new Color(0.75f, 0.85f, 1f);

        switch (ability.Kind)
        {
            case "melee":
            case "spell":
            case "ranged":
            {
                // Spells always use a base power of 11. Ranged and melee replace it with weapon
                // power, and melee then overrides that with the held weapon's damage plus fire.
                float weaponPower = 11f;
                if (ability.Kind != "spell")
                {
                    var (ranged, basePower) = CombatRules.Weapon(data, state.Inventory, ability.Kind);
                    weaponPower = basePower;
                    if (ability.Kind == "melee")
                    {
                        var (_, damage, fire) = WeaponRules.Melee(data, state.Inventory, _hands.GetValueOrDefault(peer));
                        weaponPower = damage + fire;
                    }
                    if (ability.Kind == "ranged")
                    {
                        if (ranged == null)
                        {
                            Tell(peer, "Kräver en båge");
                            return;
                        }
                        // Ammo is checked before anything is spent or animated, so a failed shot
                        // costs nothing and sets no cooldown.
                        if (ability.Ammo is { } ammo && state.Inventory.Count(ammo) < 1)
                        {
                            Tell(peer, "Inga " + data.Items[ammo].Name.ToLowerInvariant());
                            return;
                        }
                    }
                }

                var target = Aimed(creatures, creatureTarget, at, aim, ability.Range, ability.Kind == "melee");
                // One piece of ammo is used per shot, whether or not a creature was targeted.
                if (ability.Kind == "ranged" && ability.Ammo is { } spent)
                    state.Inventory.Remove(new Dictionary<string, int> { [spent] = 1 });

                if (ability.Kind == "ranged")
                {
                    // Only the horizontal offset counts. If the aim lies within 0.5 of the player
                    // horizontally, for example 0.3 away, the animation faces player.Facing
                    // instead.
                    var offset = new Vector3(aim.X - at.X, 0f, aim.Z - at.Z);
                    var shotAt = offset.Length() > 0.5f ? aim : at + player.Facing;
                    bool aimed = player.AimingBow;
                    string clip = aimed ? "bow_aimed" : "bow_shoot";
                    player.PlayAction(clip, shotAt);
                    if (Networked) Rpc(MethodName.PlayerAction, peer, clip, shotAt);
                    float arrowDamage = Dealt(combat, now, CombatRules.Power(ability, weaponPower, state.Skills));
                    // Damage, including any Might bonus, is fixed at the moment of firing. The
                    // arrow is released after a shorter delay when the bow is aimed, and
                    // LooseArrow gets the original position, aim and time.
                    Later(aimed ? 0.5f : 0.8666667f, () => LooseArrow(peer, ability, at, aim, arrowDamage, now));
                    break;
                }

                // A melee swing with no resolved target still plays out, and MeleeBlow works out
                // any hits. The animation faces the requested creature if it exists, else a
                // landing point along the aim.
                if (target == null && ability.Kind == "melee")
                {
                    var towards = creatures.Get(creatureTarget)?.GlobalPosition ?? Landing(at, aim, ability.Range);
                    string clip = SwingOf(peer, ability.Kind);
                    player.PlayAction(clip, towards);
                    if (Networked) Rpc(MethodName.PlayerAction, peer, clip, towards);
                    MeleeBlow(peer, player, state.Skills, ability,
                        Dealt(combat, now, CombatRules.Power(ability, weaponPower, state.Skills)), clip, held);
                    break;
                }

                // A spell with no target only shows its visual: no damage and no skill gain, yet
                // the cooldown below is still applied.
                if (target == null)
                {
                    var landing = Landing(at, aim, ability.Range);
                    string clip = SwingOf(peer, ability.Kind);
                    player.PlayAction(clip, landing);
                    if (Networked) Rpc(MethodName.PlayerAction, peer, clip, landing);
                    Effect(ability.Visual, at + Vector3.Up * 1.3f, landing + Vector3.Down * 0.8f);
                    break;
                }

                float dealt = Dealt(combat, now, CombatRules.Power(ability, weaponPower, state.Skills));
                string blow = SwingOf(peer, ability.Kind);
                player.PlayAction(blow, target.GlobalPosition);
                if (Networked) Rpc(MethodName.PlayerAction, peer, blow, target.GlobalPosition);
                if (ability.Kind == "melee")
                {
                    MeleeBlow(peer, player, state.Skills, ability, dealt, blow, held);
                    break;
                }
                if (ability.Kind == "spell")
                    creatures.ShowEverywhere(target.GlobalPosition + Vector3.Up * 2.2f, ability.Name, new Color(1f, 0.55f, 0.2f));
                Effect(ability.Visual, at + Vector3.Up * 1.3f, target.GlobalPosition);
                // Stagger time comes from the ability's power; threat comes from the ability's own
                // value.
                creatures.DamageCreature(target.Id, peer, dealt, ability.Threat, CombatRules.StaggerSeconds(ability.Power), false);
                Gain(peer, state.Skills, ability.Skill, 1.5f);
                break;
            }
            case "cleave":
            case "nova":
            {
                // Nova takes a default melee result and a fixed base power of 11; cleave uses the
                // held weapon's damage plus fire.
                var melee = ability.Kind == "nova"
                    ? default
                    : WeaponRules.Melee(data, state.Inventory, _hands.GetValueOrDefault(peer));
                float power = ability.Kind == "nova" ? 11f : melee.Damage + melee.Fire;
                float dealt = Dealt(combat, now, CombatRules.Power(ability, power, state.Skills));
                // This list only decides where the animation faces. The actual hits are resolved
                // later by LandSweep from the same position and aim.
                var struck = creatures.Alive.Where(creature => InSweep(ability, at, aim, creature)).ToList();
                string clip = ability.Kind == "cleave" ? swing?.Clip ?? "chop" : "chop";
                player.PlayAction(clip, struck.Count > 0 ? struck[0].GlobalPosition : Landing(at, aim, 1.5f));
                if (Networked) Rpc(MethodName.PlayerAction, peer, clip, at);
                creatures.ShowEverywhere(at + Vector3.Up * 2.2f, ability.Name,
                    ability.Kind == "nova" ? new Color(0.6f, 0.85f, 1f) : new Color(1f, 0.8f, 0.4f));
                int sweepSerial = player.SwingSerial;
                bool sweptHeavy = ability.Kind == "cleave" && swing != null;
                // A cleave with a swing profile lands at the swing's own timing, a cleave without
                // one at SwingLands, and a nova after 0 seconds through Later. The swing serial
                // and the heavy flag are taken now and passed along.
                Later(ability.Kind == "cleave" ? swing?.Lands ?? SwingLands : 0f,
                    () => LandSweep(peer, player, ability, at, aim, dealt, sweepSerial, sweptHeavy));
                break;
            }
            case "snare":
            {
                var snared = Aimed(creatures, creatureTarget, at, aim, ability.Range, false);
                // A missed snare shows its visual only and still goes on cooldown.
                if (snared == null)
                {
                    Effect(ability.Visual, at, Landing(at, aim, ability.Range));
                    break;
                }
                // The slow lasts ability.Seconds from now. The hit uses base power 11 and no
                // stagger.
                creatures.Slow(snared.Id, ability.Slow, now + ability.Seconds);
                Effect(ability.Visual, at, snared.GlobalPosition);
                creatures.ShowEverywhere(snared.GlobalPosition + Vector3.Up * 2.2f, ability.Name, slowColour);
                creatures.DamageCreature(snared.Id, peer,
                    Dealt(combat, now, CombatRules.Power(ability, 11f, state.Skills)), ability.Threat, 0f, false);
                Gain(peer, state.Skills, ability.Skill, 1.5f);
                break;
            }
            case "taunt":
            {
                int taunted = creatures.Taunt(peer, at, ability.Range, ability.Threat, now + ability.Seconds);
                Effect(ability.Visual, at, at);
                creatures.ShowEverywhere(at + Vector3.Up * 2.2f, taunted > 0 ? "Stridsrop!" : "Stridsrop", new Color(1f, 0.55f, 0.35f));
                // Skill is gained only when at least one creature was taunted, and the label gains
                // an exclamation mark in that case.
                if (taunted > 0) Gain(peer, state.Skills, ability.Skill, 2f);
                break;
            }
            case "guard":
                // Guard sets a timed window and factor; it gives no skill gain.
                combat.GuardUntil = now + ability.Seconds;
                combat.GuardFactor = ability.Power;
                Effect(ability.Visual, at, at);
                creatures.ShowEverywhere(at + Vector3.Up * 2.2f, "Garderar", new Color(0.6f, 0.8f, 1f));
                break;
            case "heal":
            {
                // With a radius, every player in reach is healed, the caster included; otherwise
                // one ally, or the caster, is chosen by AllyOrSelf.
                var healed = ability.Radius > 0f
                    ? _players.Where(pair => InReach(pair.Value, at, ability.Radius)).Select(pair => pair.Key).ToList()
                    : new List<long> { AllyOrSelf(peer, playerTarget, ability.Range) };
                float amount = CombatRules.Power(ability, 1f, state.Skills);
                if (ability.Radius > 0f) Effect(ability.Visual, at, at);
                foreach (long ally in healed)
                {
                    Effect("heal", at, _players[ally].GlobalPosition);
                    var allyCombat = CombatOf(ally);
                    if (allyCombat.Dead) continue;
                    float before = allyCombat.Health;
                    // Healing is capped at maximum health, and the floating text shows the amount
                    // actually restored: health 95, max 100, amount 20 shows +5. Threat is still
                    // based on the full amount.
                    allyCombat.Health = Mathf.Min(MaxHealthOf(ally), allyCombat.Health + amount);
                    creatures.ShowEverywhere(_players[ally].GlobalPosition + Vector3.Up * 2.2f,
                        $"+{allyCombat.Health - before:0}", new Color(0.5f, 1f, 0.5f));
                    creatures.HealThreat(peer, ally, amount * ability.Threat);
                }
                Gain(peer, state.Skills, ability.Skill, 1.5f);
                break;
            }
            case "regen":
            {
                long ally = AllyOrSelf(peer, playerTarget, ability.Range);
                var allyCombat = CombatOf(ally);
                // Unlike the other cases, a dead regen target returns early, so there is no
                // cooldown and no SendState.
                if (allyCombat.Dead) return;
                allyCombat.RegenUntil = now + ability.Seconds;
                // Total power is spread over the duration, which is never less than 0.1 seconds:
                // power 30 over 10 seconds gives 3 per second.
                allyCombat.RegenRate = CombatRules.Power(ability, 1f, state.Skills) / Mathf.Max(ability.Seconds, 0.1f);
                Effect(ability.Visual, at, _players[ally].GlobalPosition);
                creatures.ShowEverywhere(_players[ally].GlobalPosition + Vector3.Up * 2.2f, ability.Name, new Color(0.5f, 1f, 0.6f));
                creatures.HealThreat(peer, ally, ability.Power * ability.Threat);
                Gain(peer, state.Skills, ability.Skill, 1.5f);
                break;
            }
            case "rune":
            {
                var blessed = ability.Radius > 0f
                    ? _players.Where(pair => InReach(pair.Value, at, ability.Radius)).Select(pair => pair.Key).ToList()
                    : new List<long> { peer };
                foreach (long ally in blessed)
                {
                    var allyCombat = CombatOf(ally);
                    if (allyCombat.Dead) continue;
                    // Any effect other than "ward" sets Might, which Dealt multiplies into
                    // outgoing damage.
                    if (ability.Effect == "ward")
                    {
                        allyCombat.WardUntil = now + ability.Seconds;
                        allyCombat.WardFactor = ability.Power;
                    }
                    else
                    {
                        allyCombat.MightUntil = now + ability.Seconds;
                        allyCombat.MightFactor = ability.Power;
                    }
                }
                Effect(ability.Visual, at, at);
                creatures.ShowEverywhere(at + Vector3.Up * 2.2f, ability.Name,
                    ability.Effect == "ward" ? new Color(0.55f, 0.75f, 1f) : new Color(1f, 0.6f, 0.3f));
                // Skill gain grows with the number of players in range, counted before dead ones
                // are skipped: three players in range give 4.
                Gain(peer, state.Skills, ability.Skill, 1f + blessed.Count);
                break;
            }
        }

        // Reached only when no early return happened. The host stores the cooldown, then sets it
        // locally or sends it by RPC, and sends the peer's updated state last.
        double ready = now + ability.Cooldown;
        combat.Cooldowns[abilityId] = ready;
        if (peer == LocalId)
            LocalCooldowns[abilityId] = ready;
        else
            RpcId(peer, MethodName.AbilityCooldown, abilityId, ready);
        SendState(peer);
    }

    /// <summary>
    /// Picks the animation clip. Ranged uses the bow clip. Melee uses the held weapon's swing clip
    /// when it has one, or the slash combo for a weapon of type "slash"; everything else uses
    /// "chop".
    /// </summary>
    private string SwingOf(long peer, string kind)
    {
        if (kind == "ranged") return "bow_shoot";

        if (kind == "melee" && HeldWeapon(peer) is { } held && WeaponRules.Swing(held) is { } swing)
            return swing.Clip;

        bool slashes = kind == "melee"
            && _hands.GetValueOrDefault(peer) is { } hand
            && Main.Data.Items.TryGetValue(hand, out var item)
            && item.Weapon is { } weapon
            && Json.Text(weapon, "type") == "slash";
        if (!slashes) return "chop";

        double now = Main.Clock.ElapsedSeconds;
        int step = 0;
        // The combo advances if the last slash came within its clip duration plus ComboGrace;
        // otherwise it restarts at step 0. After the last entry the step wraps back to 0.
        if (_combo.TryGetValue(peer, out var last) && now - last.Item2 < Swings[Combo[last.Item1]].Item2 + ComboGrace)
            step = (last.Item1 + 1) % Combo.Length;
        // The step and time are stored even on a restart, so the next slash is timed from this
        // one.
        _combo[peer] = (step, now);
        return Combo[step];
    }

    public void UpdateAim(Vector3 aim)
    {
        if (IsHost)
        {
            // The host stores its own aim with the clock time at which it was set.
            _liveAims[LocalId] = (aim, Main.Clock.ElapsedSeconds);
            return;
        }
        RpcId(1, MethodName.RequestAim, aim);
    }

    /// <summary>
    /// With unreliable ordered delivery, lost aim updates are not resent, and older ones that
    /// arrive late are dropped.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered)]
    private void RequestAim(Vector3 aim)
    {
        // The host files the aim under the sender's id and stamps it with the time of arrival.
        if (IsHost) _liveAims[Multiplayer.GetRemoteSenderId()] = (aim, Main.Clock.ElapsedSeconds);
    }
}
