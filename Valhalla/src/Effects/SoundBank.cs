/*
 * Plays short positional sound effects. For a given name it uses a recorded clip if any exist,
 * otherwise a waveform synthesized in code, and plays it through a 3D player that frees itself.
 * Recorded clips are found by probing numbered files in Folder and cached per name. Synthesized
 * sounds are built once by Synth, converted to 16-bit PCM by Get and cached. WriteListening
 * exports both kinds for each Listening entry as WAV files, plus an HTML page for hearing them
 * side by side. The caches are static dictionaries filled on first use and never cleared.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Godot;
using Valhalla.Audio;
using Noise = Valhalla.Audio.Noise;

namespace Valhalla.Effects;

/// <summary>Korta ljud: syntes, med inspelade klipp framför där de finns.</summary>
public static class SoundBank
{
    /// <summary>
    /// Synthesized streams by sound name; one stream object is shared by every player of that name.
    /// </summary>
    private static readonly Dictionary<string, AudioStreamWav> Cache = new();
    /// <summary>
    /// Recorded clips by name, including empty arrays for names with none, so the folder is probed
    /// only once per name.
    /// </summary>
    private static readonly Dictionary<string, AudioStream[]> Recorded = new();
    /// <summary>
    /// Index of the clip last played for each name, read by Play so it avoids repeating that clip.
    /// </summary>
    private static readonly Dictionary<string, int> LastClip = new();
    /// <summary>
    /// Sample rate in Hz, used for synthesis time steps, resonator tuning and the stream's MixRate
    /// alike.
    /// </summary>
    private const int Rate = 22050;
    private const string Folder = "res://assets/sounds/";

    public static void Play(Node parent, string name, Vector3 at, float volume = 0f, float pitch = 1f)
    {
        var clips = Clips(name);
        AudioStream stream;
        if (clips.Length > 0)
        {
            // With several clips the pick never repeats the last one. The offset r is drawn from 0
            // to Length−2, and (last+1+r) % Length skips last. Example: with 3 clips and last 1, r
            // is 0 or 1, so the pick is 2 or 0. With no history, or with a single clip, the draw
            // is uniform.
            var last = LastClip.GetValueOrDefault(name, -1);
            int pick = last < 0 || clips.Length == 1 ? (int)(GD.Randi() % (uint)clips.Length)
                : (last + 1 + (int)(GD.Randi() % (uint)(clips.Length - 1))) % clips.Length;
            LastClip[name] = pick;
            stream = clips[pick];
            // Only recorded clips are varied, by up to ±3% in pitch and ±1 dB in volume.
            // Synthesized streams play exactly at the requested values.
            pitch *= (float)GD.RandRange(0.97, 1.03);
            volume += (float)GD.RandRange(-1.0, 1.0);
        }
        else stream = Get(name);
        // UnitSize and MaxDistance set the distance falloff, and Autoplay starts playback when the
        // node enters the tree.
        var player = new AudioStreamPlayer3D
        {
            Stream = stream,
            UnitSize = 5f,
            MaxDistance = 45f,
            VolumeDb = volume,
            PitchScale = pitch,
            Autoplay = true
        };
        // The player removes itself when playback ends, so the caller keeps no reference.
        player.Finished += player.QueueFree;
        parent.AddChild(player);
        // Set after AddChild, since the global position is resolved through the parent in the
        // scene tree.
        player.GlobalPosition = at;
    }

    /// <summary>Inspelade klipp res://assets/sounds/namn_0.wav, namn_1.wav, ... (tomt om det inte finns några)</summary>
    public static AudioStream[] Clips(string name)
    {
        if (Recorded.TryGetValue(name, out var c)) return c;
        var list = new List<AudioStream>();
        // Probes name_0.wav, name_1.wav and so on, stopping at the first index that does not
        // exist, so a gap in numbering hides every later file. An existing file that does not load
        // as an AudioStream is skipped without ending the probe.
        for (int i = 0; ResourceLoader.Exists($"{Folder}{name}_{i}.wav"); i++)
            if (GD.Load<AudioStream>($"{Folder}{name}_{i}.wav") is { } a) list.Add(a);
        return Recorded[name] = list.ToArray();
    }

    /// <summary>Hör-sidan i mappen <paramref name="dir"/>: syntesen per ljud, efterhands alla inspelade klipp ur mappen.</summary>
    public static void WriteListening(string dir)
    {
        // Each Listening entry yields name.wav from synthesis, copies of its recorded files and
        // one HTML row; index.html is written only after all entries.
        Directory.CreateDirectory(dir);
        var html = new StringBuilder(
            "<!doctype html><html lang=\"sv\"><head><meta charset=\"utf-8\"><title>Valhalla – ljud</title>" +
            "<style>body{background:#12100d;color:#e6decc;font-family:Georgia,serif;margin:0;padding:24px 32px}h1{color:#dbb86b;font-weight:normal;margin:0 0 6px}p{color:#9a907c;margin:0 0 20px}" +
            "h2{color:#c9a35a;font-size:18px;margin:22px 0 8px;font-weight:normal}.row{display:flex;flex-wrap:wrap;align-items:center;gap:12px;padding:6px 0;border-bottom:1px solid #2c2620}" +
            ".name{width:260px}.name small{display:block;color:#8a8070}audio{height:32px}.tag{color:#8a8070;font-size:13px}</style></head><body>" +
            "<h1>Ljud</h1><p>Syntes ur game/src/Effects/SoundBank.cs, och inspelade klipp ur game/assets/sounds (README där) när det finns." +
            " I spelet spelas ett klipp om det finns, annars syntesen; tonhöjd och volym varieras lite varje gång.</p>");
        string? section = null;
        foreach (var (group, n, label) in Listening)
        {
            // A heading is emitted whenever the group differs from the previous entry's group, so
            // entries of one group must be adjacent in Listening to share a heading.
            if (group != section) html.Append($"<h2>{group}</h2>");
            section = group;
            // Goes through Get, so the synthesized stream also lands in Cache.
            Get(n).SaveToWav(Path.Combine(dir, n + ".wav"));
            var clips = Clips(n);
            html.Append($"<div class=\"row\"><div class=\"name\">{label}<small>{n}{(clips.Length > 0 ? $", {clips.Length} klipp" : ", bara syntes")}</small></div>");
            for (int i = 0; i < clips.Length; i++)
            {
                var f = $"{n}_{i}.wav";
                File.WriteAllBytes(Path.Combine(dir, f), Godot.FileAccess.GetFileAsBytes(Folder + f));
                html.Append($"<audio controls src=\"{f}\"></audio>");
            }
            html.Append($"<span class=\"tag\">syntes</span><audio controls src=\"{n}.wav\"></audio></div>");
        }
        html.Append("</body></html>");
        File.WriteAllText(Path.Combine(dir, "index.html"), html.ToString());
    }

    public static AudioStreamWav Get(string name)
    {
        // Synthesis and conversion run once per name; later calls return the cached stream.
        if (Cache.TryGetValue(name, out var w)) return w;
        var b = Synth(name);
        var data = new byte[b.Length * 2];
        for (int i = 0; i < b.Length; i++)
        {
            // Samples are clamped to ±1 and scaled to ±32000. Example: 0.5 becomes 16000 (0x3E80),
            // stored as bytes 0x80 then 0x3E; −1 becomes −32000, stored as bytes 0x00 then 0x83.
            var v = (short)(Mathf.Clamp(b[i], -1f, 1f) * 32000f);
            // Low byte first, the little-endian order the 16-bit format reads.
            data[i * 2] = (byte)(v & 0xff);
            data[i * 2 + 1] = (byte)((v >> 8) & 0xff);
        }
        // Mono 16-bit at Rate, matching the byte layout built above.
        var stream = new AudioStreamWav { Format = AudioStreamWav.FormatEnum.Format16Bits, MixRate = Rate, Stereo = false, Data = data };
        Cache[name] = stream;
        return stream;
    }

    // Ljudsyntes: filtrerat brus, toner med tonhöjdsglid, resonansfilter och avklingning; toppen normaliseras till sist.
    private static float[] Synth(string name)
    {
        // Seeds the noise from the name's hash, with the low bit forced on so the seed is odd and
        // never zero.
        var rnd = new Noise((uint)(name.GetHashCode() | 1));
        // dull, glint, res and res2 carry state from sample to sample. Each call in the sample
        // switch advances them, so adding or reordering calls within a case changes the sound.
        var dull = default(LowPass); var glint = default(LowPass);
        float dur;
        var res = new Reson();
        var res2 = new Reson();
        double ph = 0, ph2 = 0;                   // glidande / sågformade oscillatorer (tillståndet)
        // Accumulating phase lets glide and saw change frequency smoothly over time. Each call
        // advances its shared phase, so the number of calls per sample matters; taking % 1 keeps
        // the sine argument small.
        float glide(float hz) { ph += hz / Rate; return Mathf.Sin((float)(2 * Mathf.Pi * (ph % 1))); }
        float saw(float hz) { ph2 += hz / Rate; return (float)(ph2 % 1) * 2f - 1f; }
        // Unknown names get 0.2 s and produce silence in the sample switch below.
        dur = name switch
        {
            "chop_wood" => 0.32f, "chip_stone" => 0.22f, "hit" => 0.18f, "whoosh" => 0.30f, "fire" => 0.6f,
            "ice" => 0.9f, "heal" => 0.8f, "rune" => 1.1f, "taunt" => 0.6f, "guard" => 0.7f, "snare" => 0.3f,
            "spit" => 0.45f, "splat" => 0.35f, "swish" => 0.30f, "hit_flesh" => 0.28f, "hit_heavy" => 0.45f,
            "block_shield" => 0.50f, "grunt" => 0.32f, "roll" => 0.55f,
            "troll_step" => 0.55f, "club_swoosh" => 0.65f, "club_impact" => 1.0f,
            "stomp_boom" => 1.6f, "slam_boom" => 0.9f, "slam_fire" => 0.8f,
            "troll_growl" => 1.1f, "troll_death" => 2.2f,
            _ => 0.2f
        };
        // Length in samples; for example chop_wood's 0.32 s gives 0.32 × 22050 = 7056.
        var n = (int)(dur * Rate);
        var data = new float[n];
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // sine uses absolute time and keeps no state. debris fires with probability
            // rate·e^(−t·decay) per sample; for example, rate 0.05 and decay 20 at t = 0.1 s gives
            // about 0.0068.
            float sine(float hz) => Mathf.Sin(2 * Mathf.Pi * hz * t);
            // slumpvisa splitter vars täthet klingar av exponentiellt
            float debris(float rate, float decay) => rnd.Unit() < rate * Mathf.Exp(-t * decay) ? rnd.Next() * 0.8f : 0f;
            // norm runs from 0 to just under 1 across the sound, and sin(π·norm) serves as a swell
            // that is zero at both ends. One noise value per sample is shared by every term in the
            // case.
            float norm = t / dur, nz = rnd.Next();
            // heal brings in its second and third tones at 0.1 and 0.2 s. taunt builds a 92 Hz saw
            // from absolute time and reaches full attack at norm 0.125. troll_death growls for 1.4
            // s, stays silent until 1.45 s, then thuds.
            data[i] = name switch
            {
                "chop_wood" => sine(170) * Mathf.Exp(-t * 22) * 0.55f + sine(330) * Mathf.Exp(-t * 34) * 0.3f + sine(560) * Mathf.Exp(-t * 60) * 0.15f + (dull.Run(nz, 0.45f) - glint.Run(nz, 0.06f)) * Mathf.Exp(-t * 70) * 1.3f,
                "chip_stone" => (nz - dull.Run(nz, 0.35f)) * Mathf.Exp(-t * 80) * 1.1f + sine(1250) * Mathf.Exp(-t * 35) * 0.18f + sine(2140) * Mathf.Exp(-t * 45) * 0.1f + glint.Run(nz, 0.1f) * Mathf.Exp(-t * 40) * 0.8f,
                "hit" => dull.Run(nz, 0.15f) * Mathf.Exp(-t * 30) * 2.2f + nz * Mathf.Exp(-t * 300) * 0.4f,
                "whoosh" => dull.Run(nz, 0.03f + 0.25f * Mathf.Sin(Mathf.Pi * norm)) * Mathf.Sin(Mathf.Pi * norm) * 1.4f,
                "fire" => dull.Run(nz, 0.08f) * Mathf.Exp(-t * 6) * 1.6f + (rnd.Unit() < 0.004f ? 0.7f : 0f) * Mathf.Exp(-t * 3),
                "ice" => (sine(1320) * Mathf.Exp(-t * 5) + sine(1980) * Mathf.Exp(-t * 7) * 0.7f + sine(2770) * Mathf.Exp(-t * 9) * 0.5f) * 0.3f + (nz - dull.Run(nz, 0.3f)) * Mathf.Exp(-t * 4) * 0.25f,
                "heal" => (sine(523) + (t > 0.1f ? sine(659) : 0f) + (t > 0.2f ? sine(784) : 0f)) * Mathf.Sin(Mathf.Pi * norm) * 0.18f,
                "rune" => (sine(110) + sine(220) * 0.5f + sine(331) * 0.25f) * Mathf.Sin(Mathf.Pi * norm) * (0.75f + 0.25f * sine(7)) * 0.3f,
                "taunt" => glint.Run(dull.Run((t * 92f % 1f) * 2f - 1f, 0.12f), 0.3f) * Mathf.Min(1f, norm * 8f) * Mathf.Exp(-t * 2.5f) * 1.6f,
                "guard" => (sine(610) + sine(1490) * 0.6f + sine(2310) * 0.4f) * Mathf.Exp(-t * 6) * 0.25f + nz * Mathf.Exp(-t * 200) * 0.3f,
                "snare" => (nz - dull.Run(nz, 0.2f + 0.6f * norm)) * Mathf.Sin(Mathf.Pi * norm) * 0.8f,
                "spit" => (nz - dull.Run(nz, 0.5f - 0.35f * norm)) * Mathf.Sin(Mathf.Pi * Mathf.Min(1f, norm * 1.6f)) * 0.7f + glint.Run(nz, 0.04f) * (0.6f + 0.4f * sine(38)) * Mathf.Exp(-t * 6) * 1.8f,
                "splat" => dull.Run(nz, 0.12f) * Mathf.Exp(-t * 25) * 2f + (nz - glint.Run(nz, 0.3f)) * Mathf.Exp(-t * 7) * 0.35f,
                "swish" => (nz - dull.Run(nz, 0.12f + 0.5f * Mathf.Sin(Mathf.Pi * norm))) * Mathf.Pow(Mathf.Sin(Mathf.Pi * norm), 3) * 1.3f,
                "hit_flesh" => glide(150 * Mathf.Exp(-t * 9) + 55) * Mathf.Exp(-t * 24) * 0.9f + dull.Run(nz, 0.18f) * Mathf.Exp(-t * 26) * 1.6f + (nz - glint.Run(nz, 0.4f)) * Mathf.Exp(-t * 160) * 0.7f,
                "hit_heavy" => glide(120 * Mathf.Exp(-t * 7) + 42) * Mathf.Exp(-t * 14) * 1.1f + dull.Run(nz, 0.14f) * Mathf.Exp(-t * 16) * 1.9f + (nz - glint.Run(nz, 0.35f)) * Mathf.Exp(-t * 90) * 0.8f + debris(0.05f, 20),
                "block_shield" => res.Run(nz * Mathf.Exp(-t * 60) * 4, 190, 0.97f) * 0.35f + res2.Run(nz * Mathf.Exp(-t * 80) * 4, 420, 0.95f) * 0.2f + (sine(830) + sine(1370) * 0.6f + sine(2190) * 0.35f) * Mathf.Exp(-t * 9) * 0.12f + nz * Mathf.Exp(-t * 400) * 0.5f,
                "grunt" => (res.Run(saw(135 - 30 * norm), 600, 0.985f) * 0.05f + res2.Run(saw(135 - 30 * norm), 1050, 0.98f) * 0.03f + dull.Run(nz, 0.1f) * 0.25f) * Mathf.Min(1f, norm * 12) * Mathf.Exp(-t * 7) * 2.2f,
                "roll" => dull.Run(nz - glint.Run(nz, 0.05f), 0.3f) * Mathf.Sin(Mathf.Pi * norm) * 0.9f + (t > 0.18f ? glide(90) * Mathf.Exp(-(t - 0.18f) * 25) * 0.6f : 0f),
                "troll_step" => glide(70 * Mathf.Exp(-t * 6) + 30) * Mathf.Exp(-t * 9) * 1.2f + dull.Run(nz, 0.03f) * Mathf.Exp(-t * 8) * 2.5f + debris(0.02f, 12) * 0.5f,
                "club_swoosh" => dull.Run(nz, 0.02f + 0.12f * Mathf.Sin(Mathf.Pi * norm)) * Mathf.Pow(Mathf.Sin(Mathf.Pi * norm), 2) * 3.2f,
                "club_impact" => glide(80 * Mathf.Exp(-t * 6) + 35) * Mathf.Exp(-t * 6) * 1.3f + dull.Run(nz, 0.05f) * Mathf.Exp(-t * 5) * 2.4f + (nz - glint.Run(nz, 0.3f)) * Mathf.Exp(-t * 60) * 0.9f + debris(0.04f, 4),
                "stomp_boom" => glide(60 * Mathf.Exp(-t * 4) + 28) * Mathf.Exp(-t * 3.5f) * 1.5f + dull.Run(nz, 0.025f) * Mathf.Exp(-t * 2.5f) * 3.2f + (nz - glint.Run(nz, 0.25f)) * Mathf.Exp(-t * 40) * 0.7f + debris(0.05f, 3),
                "slam_boom" => glide(70 * Mathf.Exp(-t * 5) + 32) * Mathf.Exp(-t * 5) * 1.4f + dull.Run(nz, 0.03f) * Mathf.Exp(-t * 4) * 2.6f,
                "slam_fire" => dull.Run(nz, 0.05f + 0.1f * Mathf.Sin(Mathf.Pi * norm)) * Mathf.Pow(Mathf.Sin(Mathf.Pi * norm), 1.5f) * 2.2f + (rnd.Unit() < 0.006f ? 0.6f : 0f) * Mathf.Exp(-t * 2),
                "troll_growl" => (res.Run(saw(62 + 8 * sine(5.5f) + rnd.Next() * 3), 520, 0.988f) * 0.06f + res2.Run(saw(62), 880, 0.985f) * 0.04f + dull.Run(nz, 0.08f) * 0.35f) * Mathf.Sin(Mathf.Pi * Mathf.Min(1f, norm * 1.3f)) * 2.4f,
                "troll_death" => (t < 1.4f ? (res.Run(saw(80 - 35 * (t / 1.4f)), 480, 0.988f) * 0.06f + dull.Run(nz, 0.06f) * 0.3f) * Mathf.Sin(Mathf.Pi * t / 1.4f) * 2.2f : 0f)
                    + (t > 1.45f ? glide(55) * Mathf.Exp(-(t - 1.45f) * 5) * 1.4f + glint.Run(nz, 0.04f) * Mathf.Exp(-(t - 1.45f) * 4) * 2.5f : 0f),
                _ => 0f
            };
        }
        // If the peak is above 0.95 it is scaled down to 0.95. If it is between 0.01 and 0.6 it is
        // raised to 0.85; for example, 0.4 is multiplied by 2.125. Other levels are left as they
        // are, so silence is never divided by zero.
        float peak = data.Max(Mathf.Abs);
        if (peak > 0.95f || (peak > 0.01f && peak < 0.6f))
            for (int i = 0; i < data.Length; i++) data[i] *= (peak > 0.95f ? 0.95f : 0.85f) / peak;
        return data;
    }

    // Tvåpolig resonator: Run(x, hz, r)
    private sealed class Reson
    {
        private float _y1, _y2;
        public float Run(float x, float hz, float r)
        {
            // Poles sit at radius r and angle 2π·hz/Rate. Example: 190 Hz gives about 0.0541 rad,
            // so a ≈ 2·0.97·0.99854 ≈ 1.937 and bq = −0.9409 for r = 0.97. The closer r is to 1,
            // the longer and narrower the ring.
            float a = 2f * r * Mathf.Cos(2f * Mathf.Pi * hz / Rate), bq = -r * r;
            // Scaling the input by 1−r offsets the gain that rises as r nears 1.
            float y = x * (1f - r) + a * _y1 + bq * _y2;
            // The two-sample history belongs to this instance, so res and res2 ring independently.
            _y2 = _y1; _y1 = y;
            return y;
        }
    }

    // (grupp, ljudnamn, etikett)
    private static readonly (string Group, string Name, string Label)[] Listening =
    [
        ("Spelaren", "swish", "Svisch: svärdet genom luften"),
        ("Spelaren", "hit_flesh", "Träff: svärd mot kropp"),
        ("Spelaren", "hit_heavy", "Tung träff: tredje hugget"),
        ("Spelaren", "block_shield", "Block: slag mot rundskölden"),
        ("Spelaren", "grunt", "Stön: när man blir träffad"),
        ("Spelaren", "roll", "Rullning"),
        ("Glödsläggan", "slam_boom", "Dunk: släggan i marken"),
        ("Glödsläggan", "slam_fire", "Eld: chockvågen"),
        ("Trollet", "troll_step", "Steg"),
        ("Trollet", "club_swoosh", "Klubban genom luften"),
        ("Trollet", "club_impact", "Klubban i marken"),
        ("Trollet", "stomp_boom", "Stampen"),
        ("Trollet", "troll_growl", "Morrning"),
        ("Trollet", "troll_death", "Död"),
        ("Arbete", "chop_wood", "Yxa i trä"),
        ("Arbete", "chip_stone", "Hacka i sten"),
        ("Förmågor", "whoosh", "Kast genom luften"),
    ];
}
