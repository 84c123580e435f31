using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace p5r.accessibility.Audio;

/// <summary>
/// The mod's whole output: a single 44.1 kHz stereo mixer played through one wave-out device.
///
/// The device is opened while something wants it and closed while nothing does. Each time it
/// opens, the beacon voices are cut first, so nothing they held from before plays on.
/// </summary>
internal static class NavAudio
{
    /// <summary>Everything the mod plays is generated or decoded to this, so the whole chain
    /// is one rate and one format rather than a converter per source.</summary>
    public static readonly WaveFormat Format = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

    private static readonly object _lock = new();
    /// <summary>
    /// The device is open exactly while this set is non-empty.
    /// </summary>
    private static readonly HashSet<object> _wanters = [];
    /// <summary>
    /// Kept so that reopening the device can cut each beacon voice.
    /// </summary>
    private static readonly List<BeaconVoice> _voices = [];
    private static MixingSampleProvider? _mixer;
    private static WaveOutEvent? _out;

    internal static HrtfSet? Hrtf;

    // Settings key for the 3D head switch
    internal const string Hrtf3DKey = "hrtf_3d";

    /// <summary>Once, at start-up: loads the measured head set, if there is one at the mixer's rate.</summary>
    internal static void LoadHrtf()
    {
        var path = Utils.DataPath(Path.Combine("hrtf", "ku100.p5rh"));
        Hrtf = HrtfSet.Load(path);

        // A set measured at another rate would misplace every delay and filter by the ratio of the two rates
        if (Hrtf is { SampleRate: var fs } && fs != Format.SampleRate)
        {
            Utils.Log($"[3D] head NOT used ({path}): measured at {fs} Hz, the mixer runs at {Format.SampleRate} Hz — panning only");
            Hrtf = null;
        }
        else
            Utils.Log(Hrtf != null ? $"[3D] head loaded: {path} ({Hrtf.Taps} taps)"
                                   : $"[3D] head NOT loaded ({path}): 3D sound unavailable, panning only");
    }

    /// <summary>
    /// ReadFully keeps the mixer returning full buffers of silence with no inputs, so wave-out
    /// never sees an end of stream.
    /// </summary>
    private static MixingSampleProvider Mixer() =>
        _mixer ??= new MixingSampleProvider(Format) { ReadFully = true };

    /// <summary>Queue a voice (once: pooled voices are added a single time and kept).</summary>
    public static void AddInput(ISampleProvider provider)
    {
        lock (_lock)
        {
            // The mixer is created lazily, under the lock, before any device exists.
            Mixer().AddMixerInput(provider);
            if (provider is BeaconVoice v) _voices.Add(v);
        }
    }

    /// <summary>Declare that <paramref name="who"/> has something to play — this is what opens the device.</summary>
    public static void SetWant(object who, bool want)
    {
        lock (_lock)
        {
            // A repeated want or release changes nothing and returns, so only real transitions
            // touch the device.
            if (!(want ? _wanters.Add(who) : _wanters.Remove(who))) return;
            bool any = _wanters.Count > 0;
            if (any && _out == null)
            {
                // Drop whatever the voices still held from before the device closed
                foreach (var v in _voices) v.Cut();
                // 120 ms of buffering.
                _out = new WaveOutEvent { DesiredLatency = 120 };
                _out.Init(Mixer());
                _out.Play();
            }
            else if (!any && _out != null)
            {
                // Stop before dispose; the field is cleared so the next want opens a fresh device.
                _out.Stop();
                _out.Dispose();
                _out = null;
            }
        }
    }
}
