/*
 * Holds immutable settings for creature tactics, guarding and timed sounds, plus a gait that picks
 * an animation clip and playback rate from a speed and turns an intended move onto the facing
 * direction.
 */
using System;
using System.Numerics;
namespace Valhalla.Core.Data;

public sealed record CreatureTactics(float Circulate = 0f, float CircleEvery = 0f, float CircleFor = 0f,
    float CircleDistance = 0f, float Lead = 0f, int Strikers = 0, float Courage = 0f, float Keep = 0f,
    bool Cover = false, float StrikeGap = 0f, bool Front = false, bool GuardWaiting = false,
    float StepBack = 0f);

public sealed record CreatureGuard(float Block, float Chance, float Seconds, float Cooldown);

public sealed record SoundCue(float At, string Sound, float Volume = 0f);

public sealed record CreatureGait(float Walk, float Run = 0f)
{
    public const float TurnPace = 0.5f;

    public (string Clip, float Rate) Choose(float speed)
    {
        if (speed < TurnPace) return ("idle", 1f);
        // Runs only when a run speed is set and speed passes the walk-run midpoint; Walk 2, Run 6
        // gives a threshold of 4.
        bool running = Run > 0f && speed > (Walk + Run) / 2f;
        float rate = speed / (running ? Run : Walk);
        // Speed 3 while walking at 2 gives rate 1.5, clamped to 0.5 to 2.
        return (running ? "run" : "walk", Math.Clamp(rate, 0.5f, 2f));
    }

    public Vector2 AlongFacing(Vector2 meant, float facingYaw)
    {
        float distance = meant.Length();
        // Skips the division below for near-zero moves.
        if (distance < 0.0001f) return Vector2.Zero;
        var facing = new Vector2((float)Math.Sin(facingYaw), (float)Math.Cos(facingYaw));
        float dot = Vector2.Dot(facing, meant / distance);
        // The floor keeps moves from stopping or reversing when facing away: moves longer than the
        // walk-run midpoint keep at least half their length, shorter ones a fifth.
        float floor = Run > 0f && distance > (Walk + Run) / 2f ? 0.5f : 0.2f;
        return facing * (distance * Math.Max(floor, dot));
    }
}
