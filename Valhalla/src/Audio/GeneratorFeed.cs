using System;
using Godot;

namespace Valhalla.Audio;

/// <summary>
/// Streams synthesised stereo sound through a player: an <see cref="AudioStreamGenerator"/>
/// at 22050 Hz that is topped up each frame with as many frames as its buffer has room for.
/// </summary>
public sealed class GeneratorFeed
{
    // Callers synthesise at this same rate (AmbientSound.Rate).
    private const float Rate = 22050;

    private readonly AudioStreamPlayer _player;
    private AudioStreamGeneratorPlayback _playback;
    private Vector2[] _buffer = [];

    /// <summary>Gives <paramref name="player"/> the generator stream and starts it; the player must already be in the tree.</summary>
    public GeneratorFeed(AudioStreamPlayer player)
    {
        _player = player;
        // A quarter second of buffer rides out a slow frame without adding much delay.
        _player.Stream = new AudioStreamGenerator { MixRate = Rate, BufferLength = 0.25f };
        _player.Play();
        _playback = _player.GetStreamPlayback() as AudioStreamGeneratorPlayback;
    }

    /// <summary>Pushes frames from <paramref name="nextFrame"/> (left, right in −1..1) while the buffer has room.</summary>
    public void Fill(Func<Vector2> nextFrame)
    {
        // The playback goes away if the player was stopped; playing again makes a new one.
        if (_playback == null || !_player.Playing)
        {
            if (!_player.IsInsideTree()) return;
            _player.Play();
            _playback = _player.GetStreamPlayback() as AudioStreamGeneratorPlayback;
            if (_playback == null) return;
        }
        var room = _playback.GetFramesAvailable();
        if (room <= 0) return;
        if (_buffer.Length < room) _buffer = new Vector2[room];
        for (var i = 0; i < room; i++) _buffer[i] = nextFrame();
        // One push for the whole batch instead of a call per frame.
        _playback.PushBuffer(new ReadOnlySpan<Vector2>(_buffer, 0, room));
    }
}
