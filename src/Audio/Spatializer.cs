using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace p5r.accessibility.Audio;

/// <summary>
/// Turns a mono nav voice into a fixed place: a filter per ear chosen from the head's
/// direction, plus the interaural time lag between them, so a sound has an azimuth and an
/// elevation rather than being panned by gain. The lag is a delay line, and the direction
/// moves once per block of samples, a little at a time.
///
/// A source that goes quiet stops being processed once its filters and delay line have rung
/// out, and snaps straight to where it is aimed the instant it speaks again.
/// </summary>
internal sealed class Spatializer
{
    /// <summary>
    /// At 44.1 kHz a block is about 0.73 ms. At 1.6° per block the direction turns up to about
    /// 2200°/s, so a half turn takes about 82 ms.
    /// </summary>
    internal const int Block = 32;

    // The low-pass coefficient for a source behind; in front it is 1, i.e. no filtering
    internal const float MuffleFloor = 0.45f;

    // How far the direction may move per block, in degrees
    private const float MaxStepDeg = 1.6f;

    // The interaural delay line: each ear is filtered first and the later one read from behind
    // the write position, so a head-on source (lag 0) is exactly what the filter alone gives.
    private const int DelayRing = 64;
    /// <summary>
    /// The mask wraps correctly only because DelayRing is a power of two.
    /// </summary>
    private const int RingMask = DelayRing - 1;

    private readonly HrtfSet _set;
    private readonly int _taps;
    private readonly bool _muffle;
    private readonly float[] _hl, _hr;
    private readonly float[] _hist;   // mirrored, so the dot product never wraps
    private int _pos;
    private int _dpos;
    /// <summary>
    /// Silent samples counted since the last sound.
    /// </summary>
    private int _quiet;

    private float _az, _el;
    private float _tgtAz, _tgtEl;

    // The lag of the current block, and the one it is faded from over the block
    private float _itd, _itdFrom;
    private float _lp;
    private bool _aimed;

    private readonly float[] _dl = new float[DelayRing], _dr = new float[DelayRing];
    private int _inBlock = Block;
    /// <summary>
    /// One-pole coefficient; 1 passes the input unchanged.
    /// </summary>
    private float _a = 1f;

    internal Spatializer(HrtfSet set, bool muffle = true)
    {
        _set = set;
        _taps = set.Taps;
        _muffle = muffle;
        _hl = new float[_taps];
        _hr = new float[_taps];
        _hist = new float[2 * _taps];
    }

    /// <summary>Point the sound at a compass azimuth and an elevation (degrees above the ear).</summary>
    internal void Aim(float azimuthDeg, float elevationDeg)
    {
        // Non-finite angles are ignored so they never reach the head filters.
        if (!float.IsFinite(azimuthDeg) || !float.IsFinite(elevationDeg)) return;
        _tgtAz = azimuthDeg;
        _tgtEl = elevationDeg;
        if (!_aimed)
        {
            // First placement takes it all; afterwards it turns towards the target block by block
            _az = azimuthDeg; _el = elevationDeg; _aimed = true;
            _inBlock = Block;
            Refilter(first: true);
            // The next block keeps these filters instead of stepping away at once.
            _inBlock = 0;
        }
    }

    /// <summary>Clear the history: the next thing heard comes from the caller's own direction, not the old one's tail.</summary>
    internal void Reset()
    {
        Array.Clear(_hist);
        Array.Clear(_dl);
        Array.Clear(_dr);
        _lp = 0;
        _pos = _dpos = 0;
        // Set at the threshold, so silence costs nothing and the next sound snaps to its aim.
        _quiet = _taps + DelayRing;   // nothing to ring out of
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal void Process(float mono, out float left, out float right)
    {
        // Silence only counts once the low-pass output has also reached zero.
        if (mono == 0 && _lp == 0)
        {
            // Once the filters and the delay line have rung out, there is nothing left to compute
            if (_quiet >= _taps + DelayRing) { left = right = 0; return; }
            _quiet++;
        }
        else if (_quiet >= _taps + DelayRing)
        {
            // Back on: snap straight to wherever it is aimed
            _quiet = 0;
            // Nothing audible came from the old direction, so there is nothing to glide from.
            _az = _tgtAz; _el = _tgtEl;
            Refilter(first: true);
            _inBlock = 0;
        }
        else _quiet = 0;

        if (_inBlock >= Block)
        {
            Step();
            _inBlock = 0;
        }
        // f runs from 1/32 to 1, reaching the new lag on the block's last sample.
        float f = (_inBlock + 1) / (float)Block;
        _inBlock++;

        if (_muffle)
        {
            // One-pole low-pass, stronger the further the source is behind
            _lp += _a * (mono - _lp);
            if (MathF.Abs(_lp) < 1e-15f) _lp = 0;     // keep a decaying one-pole out of subnormals
            mono = _lp;
        }

        // Newest sample first, mirrored so the latest (_taps) samples are contiguous from _pos
        if (--_pos < 0) _pos = _taps - 1;
        _hist[_pos] = mono;
        _hist[_pos + _taps] = mono;
        var x = new ReadOnlySpan<float>(_hist, _pos, _taps);
        float l = Dot(_hl, x), r = Dot(_hr, x);
        // The position advances before the write, so a delay of 0 reads this very sample.
        _dpos = (_dpos + 1) & RingMask;
        _dl[_dpos] = l;
        _dr[_dpos] = r;

        // The lag glides from the previous block's to this one's
        float wantedItd = _itdFrom + (_itd - _itdFrom) * f;

        // A negative lag delays the left ear, a positive one the right. Only one ear is ever
        // delayed.
        left = Delayed(_dl, wantedItd < 0 ? -wantedItd : 0);
        right = Delayed(_dr, wantedItd > 0 ? wantedItd : 0);
    }

    /// <summary>The ring read <paramref name="d"/> samples behind the write position.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private float Delayed(float[] ring, float d)
    {
        // Linear interpolation between the two nearest samples
        int i = (int)d;
        float f = d - i;
        // Minus binds tighter than &, so the index is (_dpos - i) masked. The mask also wraps
        // negatives.
        float x = ring[_dpos - i & RingMask];
        float y = ring[_dpos - i - 1 & RingMask];
        return x + (y - x) * f;
    }

    private void Step()
    {
        // The shortest signed turn in [-180, 180). Example: target 10°, at 350° gives 20°.
        float daz = ((_tgtAz - _az) % 360f + 540f) % 360f - 180f;
        _az = ((_az + Math.Clamp(daz, -MaxStepDeg, MaxStepDeg)) % 360f + 360f) % 360f;
        // Elevation is not wrapped; HrtfSet.Filter clamps it.
        _el += Math.Clamp(_tgtEl - _el, -MaxStepDeg, MaxStepDeg);
        Refilter(first: false);
    }

    private void Refilter(bool first)
    {
        _itdFrom = first ? float.NaN : _itd;
        _set.Filter(_az, _el, _hl, _hr, out _itd);

        // On a fresh start there is nothing to glide from
        if (first) _itdFrom = _itd;

        // Fully open in front, MuffleFloor behind, ramping across the sides
        float front = Math.Clamp((MathF.Cos(_az * MathF.PI / 180f) + 0.15f) / 0.3f, 0f, 1f);
        _a = MuffleFloor + 0.55f * front;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Dot(float[] h, ReadOnlySpan<float> x)
    {
        // Whole vectors first, then a scalar loop over the taps left over.
        var hv = MemoryMarshal.Cast<float, Vector<float>>(h.AsSpan());
        var xv = MemoryMarshal.Cast<float, Vector<float>>(x);
        var acc = Vector<float>.Zero; float sum;
        for (int i = 0; i < hv.Length; i++) acc += hv[i] * xv[i];
        sum = Vector.Sum(acc);
        for (int k = hv.Length * Vector<float>.Count; k < h.Length; k++) sum += h[k] * x[k];
        return sum;
    }
}
