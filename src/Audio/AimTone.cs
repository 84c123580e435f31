/*
 * Synthesizes a stereo aiming cue sample by sample. Set stores a clamped distance, side and
 * on-target state in volatile fields, and Read turns them into a sine whose pitch rises and whose
 * pulse quickens with distance, panned by side. Reaching the target drops the pulse, adds a
 * sub-octave and plays a short 1500 Hz tick. Set and Off call NavAudio.SetWant, and the release is
 * delayed so the tone can fade out. PreviewSamples drives a private instance offline to render a
 * mono sweep.
 */
using System.Runtime.CompilerServices;
using NAudio.Wave;

namespace p5r.accessibility.Audio;

// A tone that says how far the aim is from the target and to which side.
internal sealed class AimTone : ISampleProvider
{
    const float Level = 0.12f;
    const float TAU = 2 * MathF.PI;
    const float MarkFreq = 1500f;
    /// <summary>
    /// Set and Off write these fields, and Read samples them once per buffer, so a change takes
    /// effect at the next buffer.
    /// </summary>
    private volatile bool _on;
    private volatile bool _target;
    private volatile float _dist;
    private volatile float _side;
    private readonly bool _preview;
    private readonly object _owner = new();

    /// <summary>
    /// These fields are used only by Read and carry the smoothed state from one buffer to the next.
    /// </summary>
    private bool _wasTarget;
    private float _freq = 260, _phase, _subPhase, _pulsePhase;
    private float _panL = 0.707f, _panR = 0.707f, _gain, _sub;
    private float _tickPhase;
    private int _tickLeft;

    internal AimTone()
        => NavAudio.AddInput(this);

    /// <summary>
    /// The preview instance skips AddInput, so it is never mixed into live output.
    /// </summary>
    private AimTone(bool preview)
        => _preview = preview;

    internal void Set(float distance, float side, bool onTarget)
    {
        // A non-finite distance counts as farthest (1), and a non-finite side counts as centred.
        _dist = float.IsFinite(distance) ? Math.Clamp(distance, 0f, 1f) : 1f;
        _side = float.IsFinite(side) ? Math.Clamp(side, -1f, 1f) : 0f;
        _target = onTarget;
        // Only the switch from off requests output, so repeated Set calls do not repeat SetWant.
        if (!_on)
        {
            _on = true;
            NavAudio.SetWant(_owner, true);
        }
    }

    internal void Off()
    {
        if (!_on)
        {
            return;
        }
        _on = false;
        // The release waits 400 ms and is skipped if Set has turned the tone back on meanwhile,
        // which gives Read time to glide the gain down while output is still wanted.
        new Thread(() => { Thread.Sleep(400); if (!_on) { NavAudio.SetWant(_owner, false); } }) { IsBackground = true }.Start();
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public int Read(float[] buffer, int offset, int count)
    {
        int rate = WaveFormat.SampleRate;
        // The buffer is interleaved stereo, so each frame takes two floats.
        int frames = count / 2;
        bool on = _on;
        bool tgt = _target & on;
        if (!on && _gain == 0)
        {
            Array.Clear(buffer, offset, count);
            return count;
        }
        if (tgt && !_wasTarget)
        {
            // The tick fires only on the rising edge of on-target and lasts 25 ms, for example
            // 1200 frames at 48000 Hz.
            _tickLeft = rate * 25 / 1000;
        }
        _wasTarget = tgt;
        float dist = _dist;
        float level = _preview ? 1f : SoundSettings.Gain(ModSound.MinigameTone);
        // For example, distance 0.5 gives 710 Hz, an 11.5 Hz pulse and a gain of 1.5 × 0.12 ×
        // level.
        float freq = 260 + 900 * dist;
        float pulse = tgt ? 0f : 5 + 13 * dist;
        float gain = on ? (tgt ? 1.4f : 1f + dist) * Level * level : 0f;
        float sub = tgt ? 0.6f : 0f;
        // The channel gains glide in, so a direction change is heard as movement and not as a step in the tone.
        float a = (_side + 1) * 0.25f * MathF.PI;
        float panL = MathF.Cos(a), panR = MathF.Sin(a);
        for (int i = 0; i < frames; i++)
        {
            // One-pole glides per frame; the gain closes 0.2% of its gap each frame.
            _gain += (gain - _gain) * 0.002f;
            _sub += (sub - _sub) * 0.004f;
            _freq += (freq - _freq) * 0.004f;
            _panL += (panL - _panL) * 0.003f;
            _panR += (panR - _panR) * 0.003f;
            _phase += _freq / rate;
            if (_phase >= 1)
            {
                _phase -= 1;
            }
            // The sub oscillator runs at half the frequency, one octave down.
            _subPhase += _freq / 2 / rate;
            if (_subPhase >= 1)
            {
                _subPhase -= 1;
            }
            float p = MathF.Sin(TAU * _phase) + _sub * MathF.Sin(TAU * _subPhase);
            float env = 1f;
            if (pulse > 0)
            {
                _pulsePhase += pulse / rate;
                if (_pulsePhase >= 1)
                {
                    _pulsePhase -= 1;
                }
                // The envelope swings between 0.15 and 1, so the pulse never goes fully silent.
                env = 0.15f + 0.85f * (0.5f + 0.5f * MathF.Sin(TAU * _pulsePhase));
            }
            float s = p * _gain * env;
            if (_tickLeft > 0)
            {
                _tickPhase += MarkFreq / rate;
                if (_tickPhase >= 1)
                {
                    _tickPhase -= 1;
                }
                // The tick amplitude falls linearly from 0.25 × level to zero over its length.
                s += MathF.Sin(TAU * _tickPhase) * 0.25f * level * (_tickLeft / (float)(rate * 25 / 1000));
                _tickLeft--;
            }
            buffer[offset + i * 2] = s * _panL;
            buffer[offset + i * 2 + 1] = s * _panR;
        }
        // Snapping to exactly zero once faded lets the cleared-buffer path at the top of Read take
        // over.
        if (!on && _gain < 1e-5f)
        {
            _gain = 0;
            _sub = 0;
            _tickLeft = 0;
        }
        if (MathF.Abs(_sub) < 1e-6f)
        {
            _sub = 0;
        }
        return count;
    }

    // A preview rendered through this tone itself, so it cannot drift from it.
    internal static float[] PreviewSamples()
    {
        AimTone tone = new(true);
        int rate = NavAudio.Format.SampleRate;
        // Renders 1.5 s in 20 ms blocks.
        int frames = rate / 50;
        float[] mono = new float[rate * 3 / 2];
        float[] block = new float[frames * 2];
        for (int pos = 0; pos + frames <= mono.Length; pos += frames)
        {
            float t = (float)pos / mono.Length;
            // The distance falls from 1 to 0 over the first 62.5% of the sweep and then holds at
            // zero, so the target tick and sub-octave are heard too.
            tone._dist = MathF.Max(0, 1 - t * 1.6f);
            tone._target = tone._dist == 0;
            tone._on = true;
            tone.Read(block, 0, block.Length);
            for (int j = 0; j < frames; j++)
            {
                // The side stays centred, so averaging the channels gives the tone at about 0.707
                // of its level.
                mono[pos + j] = (block[j * 2] + block[j * 2 + 1]) * 0.5f;
            }
        }
        return mono;
    }

    public WaveFormat WaveFormat => NavAudio.Format;
}
