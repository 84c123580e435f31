using NAudio.Wave;

namespace p5r.accessibility.Audio;

/// <summary>
/// A one-shot mono float sample, played once, centred, on <see cref="NavAudio"/>'s mixer.
/// It is added to the mixer once and stays there, reading silence until it is played again.
/// </summary>
internal sealed class OneShot : ISampleProvider
{
    private readonly float[] _mono;
    private readonly float _gain;
    private readonly ModSound? _sound;
    /// <summary>
    /// Written by PlayAt on the caller's thread while Read runs on the audio thread.
    /// </summary>
    private volatile float _playGain;
    private volatile int _pos;
    private readonly object _owner = new();
    public WaveFormat WaveFormat { get; } = NavAudio.Format;

    private OneShot(float[] mono, float gain, ModSound? sound)
    {
        _mono = mono;
        _gain = gain;
        _sound = sound;
        // The position at the end of the sample means Read yields silence.
        _pos = mono.Length; // silent until PlayAt
        // Every instance stays in the mixer for good.
        NavAudio.AddInput(this);
    }

    internal static OneShot? Load(string file, float gain = 1.0f, ModSound? sound = null) =>
        BeaconVoice.TryLoadMono(file, out var mono) && mono.Length > 0 ? new(mono, gain, sound) : null;

    internal static OneShot? FromSamples(float[] mono, float gain = 1.0f, ModSound? sound = null) =>
        mono.Length == 0 ? null : new(mono, gain, sound);

    internal void Play() => PlayAt(_sound is { } s ? SoundSettings.Gain(s) : 1);

    internal void PlayAt(float scale)
    {
        // A zero or negative scale, such as a muted setting, plays nothing and leaves the device
        // alone.
        if (scale <= 0) return;
        _playGain = _gain * scale;
        _pos = 0;
        NavAudio.SetWant(_owner, true);
        // Let it finish before releasing the device
        int ms = _mono.Length * 1000 / WaveFormat.SampleRate + 200;
        // If it was replayed meanwhile, _pos is behind the end and this thread keeps the claim.
        // The later thread releases it.
        new Thread(() => { Thread.Sleep(ms); if (_pos >= _mono.Length) NavAudio.SetWant(_owner, false); }) { IsBackground = true }.Start();
    }

    public int Read(float[] buffer, int offset, int count)
    {
        // Interleaved stereo: the same sample goes to both channels.
        var frames = count / 2;
        int pos = _pos;
        float g = _playGain;
        for (int i = 0; i < frames; i++)
        {
            var sample = pos < _mono.Length ? _mono[pos++] * g : 0;
            buffer[offset + i * 2] = sample;
            buffer[offset + i * 2 + 1] = sample;
        }
        _pos = pos;
        return count; // Always full: past the end it reads silence
    }
}
