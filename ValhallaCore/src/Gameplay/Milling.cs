using System;
using System.Collections.Generic;
using System.Linq;
using Valhalla.Core.Data;

namespace Valhalla.Core.Gameplay;

/// <summary>Grinding grain into flour at a water mill.</summary>
public static class Milling
{
    /// <summary>Most grain the hoppers hold.</summary>
    public const int Capacity = 40;

    /// <summary>Top working speed: a fat burn over steep water.</summary>
    public const float MaxPower = 1.5f;

    /// <summary>Reach passed to the water query; comfortably past the wheel.</summary>
    public const float Reach = 2f;

    /// <summary>How fast the water is coming down right now, from the heads either side.</summary>
    public static float Power(float litres, float fall)
    {
        if (litres <= 0f) return 0f;
        // Flat water still counts a quarter of its volume. For example, 10 litres over a fall of
        // 0.75 gives 10 × 1.0 = 10, which is half speed.
        float head = litres * (0.25f + MathF.Max(0f, fall));
        // Power comes in bands rather than a curve: under 4 the wheel stands still, then 0.5 and
        // 1, and MaxPower from 60 up.
        return head < 4f ? 0f : head < 20f ? 0.5f : head < 60f ? 1f : MaxPower;
    }

    /// <summary>What the mill reads as; quieter below a burn.</summary>
    public static string Describe(float power)
        => power <= 0f ? "står still" : power < 1f ? "maler långsamt" : power < MaxPower ? "maler" : "maler fort";

    /// <summary>Drop across the run: surface just upstream of the wheel minus just downstream,
    /// so a steep hillside counts and a flat dale reads nothing.
    /// <paramref name="surfaceAt"/> is the world's ground query; the direction is the way the flow runs.
    /// The probes stay close on either side of the wheel.</summary>
    public static float Fall(Func<float, float, float> surfaceAt,
                             float x, float z, float dirX, float dirZ)
    {
        float length = MathF.Sqrt(dirX * dirX + dirZ * dirZ);
        if (length < 0.0001f) return 0f;
        dirX /= length; dirZ /= length;
        const float Probe = 2f;
        float upstream = surfaceAt(x - dirX * Probe, z - dirZ * Probe);
        float downstream = surfaceAt(x + dirX * Probe, z + dirZ * Probe);
        // Water running uphill reads as no fall, never a negative one.
        return MathF.Max(0f, upstream - downstream);
    }

    /// <summary>Which turn the flow forces the vanes into: 1 spins one way, -1 the other,
    /// 0 when the channel runs across them or is too slow to bother moving.</summary>
    public static float Turn(float flowX, float flowZ, float rotationY)
    {
        // This is the part of the flow along the vanes' facing. With rotationY 0 that is the z
        // part alone, so flow (1, 0) gives 0.
        float alongFacing = flowX * MathF.Sin(rotationY) + flowZ * MathF.Cos(rotationY);
        float speed = MathF.Sqrt(flowX * flowX + flowZ * flowZ);
        // Less than a fifth of the flow along the facing turns nothing.
        return speed < 0.0001f || MathF.Abs(alongFacing) < 0.2f * speed ? 0f : MathF.Sign(alongFacing);
    }

    /// <summary>Dump sacks into the hoppers, as many as the mill keeps fit and are carried.
    /// Reports how many went in; with grain already milling this adds to what is left.</summary>
    public static int Load(GameData data, MillStore mill, Inventory inventory)
    {
        int taken = 0;
        foreach (var recipe in data.Milling)
        {
            int room = Math.Min(inventory.Count(recipe.Grain), Capacity - mill.GrainCount);
            if (room <= 0) continue;
            inventory.Remove(new Dictionary<string, int> { [recipe.Grain] = room });
            mill.Grain[recipe.Grain] = mill.Grain.GetValueOrDefault(recipe.Grain) + room;
            taken += room;
        }
        return taken;
    }

    /// <summary>Down the shoot: everything ground so far, whatever fits in the bag.</summary>
    public static Dictionary<string, int> Take(MillStore mill, Inventory inventory)
    {
        var taken = new Dictionary<string, int>();
        // A copy is taken because entries are removed or changed inside the loop.
        foreach (var (flour, count) in mill.Flour.ToList())
        {
            int moved = Math.Min(count, inventory.Room(flour));
            if (moved <= 0) continue;
            inventory.Add(flour, moved);
            taken[flour] = moved;
            // A flour taken in full leaves no zero entry behind.
            if (moved == count) mill.Flour.Remove(flour);
            else mill.Flour[flour] = count - moved;
        }
        return taken;
    }

    /// <summary>A slice of grinding: power times seconds worth of work, one grain at a time,
    /// carrying part-ground progress over to the next slice. Returns whether
    /// anything was ground.</summary>
    public static bool Tick(GameData data, MillStore mill, float power, float seconds)
    {
        if (power <= 0f || seconds <= 0f) return false;
        bool ground = false;
        float left = power * seconds;
        while (left > 0f)
        {
            // The first recipe in data order that has grain loaded is ground first.
            var def = data.Milling.FirstOrDefault(m => mill.Grain.GetValueOrDefault(m.Grain) > 0);
            // With the hoppers empty, leftover progress is dropped so the next load starts fresh.
            if (def == null) { mill.Progress = 0f; break; }
            // Seconds of work still owed on the current grain. At Seconds 4 and Progress 0.5 it
            // owes 2, so a budget of 1 leaves Progress at 0.75.
            float through = (1f - mill.Progress) * def.Seconds;
            if (left < through) { mill.Progress += left / def.Seconds; break; }
            left -= through;
            mill.Progress = 0f;
            mill.Grain[def.Grain] -= 1;
            if (mill.Grain[def.Grain] == 0) mill.Grain.Remove(def.Grain);
            mill.Flour[def.Flour] = mill.Flour.GetValueOrDefault(def.Flour) + 1;
            ground = true;
        }
        return ground;
    }
}
