using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace p5r.accessibility.Audio;

/// <summary>
/// A looping mono nav voice placed in space: played at a gain, a bearing (0 ahead, 90 to the
/// right), an elevation and a rate, with GapFrames of silence between loops. Placed through the
/// measured head when 3D sound is on, else panned left and right. Gain moves towards its target
/// a little every frame, so placing it again never clicks.
/// </summary>
internal sealed class BeaconVoice : ISampleProvider
{
    /// <summary>True when beacons go through the measured head (set at start and from the menu).</summary>
    internal static bool Hrtf3D { get; set; }

    private readonly float[] _mono;
    private readonly object _lock = new();
    private Spatializer? _head;
    private bool _headMuffled;

    // Where the loop is (a fraction of a frame at rates other than 1), and how much of the gap has passed
    private double _pos;
    private int _gapDone;

    private float _gain, _targetGain, _azimuth, _elevation, _rate = 1f;
    private float _lowPass;

    public WaveFormat WaveFormat { get; }

    /// <summary>Silence between the end of the sound and its next start; a huge gap plays it once.</summary>
    internal int GapFrames { get; set; }

    /// <summary>The sound's length, in frames.</summary>
    internal int Frames => _mono.Length;

    /// <summary>Muffled when it comes from behind.</summary>
    internal BackMuffle Muffle { get; set; }

    /// <summary>How far the gain moves towards its target each frame (1 = at once).</summary>
    internal float Smooth { get; init; } = 0.002f;

    /// <summary>How far to the sides panning reaches (1 = fully to one ear).</summary>
    internal float PanWidth { get; init; } = 1f;

    /// <summary>While false the voice fades out and reads silence.</summary>
    internal bool Playing { get; set; }

    internal BeaconVoice(WaveFormat format, float[] mono, int startFrame = 0)
    {
        WaveFormat = format;
        _mono = mono;
        _pos = startFrame;
    }

    /// <summary>A mod sound as mono samples at the mixer's rate; false when it is not in the pack.</summary>
    internal static bool TryLoadMono(string file, out float[] mono)
    {
        mono = [];
        try
        {
            if (!SoundPack.TryGet(file, out var wav) || wav == null) return false;
            using var reader = new WaveFileReader(new MemoryStream(wav));
            ISampleProvider samples = reader.ToSampleProvider();
            if (samples.WaveFormat.Channels == 2) samples = new StereoToMonoSampleProvider(samples);
            if (samples.WaveFormat.SampleRate != NavAudio.Format.SampleRate)
                samples = new WdlResamplingSampleProvider(samples, NavAudio.Format.SampleRate);
            var all = new List<float>();
            var buffer = new float[4096];
            int n;
            while ((n = samples.Read(buffer, 0, buffer.Length)) > 0) all.AddRange(buffer.AsSpan(0, n));
            mono = all.ToArray();
            return true;
        }
        catch (Exception ex)
        {
            Utils.LogError($"[Audio] {file} could not be read: {ex.Message}");
            return false;
        }
    }

    /// <summary>How much a sound is in front: 1 straight ahead, 0 straight behind (from the forward share -1..1).</summary>
    internal static float Front(float forward) => Math.Clamp((forward + 1f) / 2f, 0f, 1f);

    internal void Place(float gain, float azimuth, float elevation, float rate)
    {
        lock (_lock)
        {
            _targetGain = MathF.Max(0f, gain);
            _azimuth = azimuth;
            _elevation = elevation;
            _rate = rate > 0 ? rate : 1f;
            _head?.Aim(azimuth, elevation);
        }
    }

    /// <summary>Start the sound again from a frame, with no gap before it.</summary>
    internal void Restart(int frame = 0)
    {
        lock (_lock)
        {
            _pos = Math.Clamp(frame, 0, _mono.Length);
            _gapDone = 0;
        }
    }

    /// <summary>Drop what the voice still holds from before: its gain starts again from silence and
    /// its filters' tail is gone. Where it was placed and whether it plays stay, so a sound started
    /// just before the device opens is still heard.</summary>
    internal void Cut()
    {
        lock (_lock)
        {
            _gain = 0f;
            _lowPass = 0f;
            _head?.Reset();
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        lock (_lock)
        {
            var head = Head();
            // Equal-power pan: the bearing's right share, narrowed by PanWidth
            float side = MathF.Sin(_azimuth * MathF.PI / 180f) * PanWidth;
            float left = MathF.Sqrt((1f - side) / 2f), right = MathF.Sqrt((1f + side) / 2f);
            float behind = MathF.Cos(_azimuth * MathF.PI / 180f) < 0 && Muffle == BackMuffle.Strong ? Spatializer.MuffleFloor : 1f;
            float target = Playing ? _targetGain : 0f;
            for (int i = 0; i + 1 < count; i += 2)
            {
                _gain += (target - _gain) * Smooth;
                float s = Next() * _gain;
                if (head != null)
                {
                    head.Process(s, out var l, out var r);
                    buffer[offset + i] = l;
                    buffer[offset + i + 1] = r;
                }
                else
                {
                    _lowPass += behind * (s - _lowPass);
                    buffer[offset + i] = _lowPass * left;
                    buffer[offset + i + 1] = _lowPass * right;
                }
            }
            return count;
        }
    }

    /// <summary>The head filter while 3D sound is on, made again when the muffle changes.</summary>
    private Spatializer? Head()
    {
        if (!Hrtf3D || NavAudio.Hrtf is not { } set) return null;
        bool muffled = Muffle == BackMuffle.Strong;
        if (_head == null || _headMuffled != muffled)
        {
            _head = new Spatializer(set, muffled);
            _headMuffled = muffled;
            _head.Aim(_azimuth, _elevation);
        }
        return _head;
    }

    /// <summary>The next mono sample of the loop, read between frames at rates other than 1.</summary>
    private float Next()
    {
        if (_mono.Length == 0) return 0f;
        if (_pos >= _mono.Length)
        {
            // After the sound: the gap's silence, then the loop starts over. A gap of
            // int.MaxValue / 2 or more plays the sound once.
            if (GapFrames >= int.MaxValue / 2) return 0f;
            if (_gapDone < GapFrames) { _gapDone++; return 0f; }
            _gapDone = 0;
            _pos = 0;
        }
        int i = (int)_pos;
        float f = (float)(_pos - i);
        float a = _mono[i], b = i + 1 < _mono.Length ? _mono[i + 1] : 0f;
        _pos += _rate;
        return a + (b - a) * f;
    }
}
