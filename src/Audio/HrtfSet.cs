using System.Runtime.InteropServices;

namespace p5r.accessibility.Audio;

/// <summary>
/// A set of measured head-related transfer functions, loaded from a <c>.p5rh</c> file: for each
/// direction on an azimuth/elevation grid, an interaural delay and one filter per ear.
/// </summary>
internal sealed class HrtfSet
{
    /// <summary>
    /// Angles stay whole degrees in the file; here they are kept as floats for the blending
    /// arithmetic.
    /// </summary>
    private readonly int _azN, _elN;
    private readonly float _azStep, _elMin, _elStep;
    private readonly float[] _itd;      // elN * azN, signed samples as measured
    private readonly float[] _filters;  // (e * azN + a) * 2 + ear, each `Taps` long

    internal int Taps { get; }
    internal int SampleRate { get; }

    private HrtfSet(int fs, int azN, int azStep, int elN, int elMin, int elStep, int taps, float[] itd, float[] filters)
    {
        SampleRate = fs; _azN = azN; _azStep = azStep; _elN = elN; _elMin = elMin; _elStep = elStep;
        Taps = taps; _itd = itd; _filters = filters;
    }

    /// <summary>Null when the file is absent or does not verify — the head switch then simply stays dark.</summary>
    internal static HrtfSet? Load(string path)
    {
        // Any read or cast failure gives null, the same as a missing file.
        try
        {
            if (!File.Exists(path)) return null;
            byte[] data = File.ReadAllBytes(path);
            // The 36-byte header is the four magic bytes and eight ints.
            if (data.Length < 36 || data[0] != 'P' || data[1] != '5' || data[2] != 'R' || data[3] != 'H') return null;

            // The ints are read in the machine's byte order.
            var head = MemoryMarshal.Cast<byte, int>(data.AsSpan(4, 32));
            int version = head[0], fs = head[1], azN = head[2], azStep = head[3],
                elN = head[4], elMin = head[5], elStep = head[6], taps = head[7];
            // The azimuth steps must close the full circle. At least two elevation rows are needed
            // because Filter always blends a row with the one above it.
            if (version != 1 || fs <= 0 || azN <= 0 || azStep * azN != 360 || elN < 2 || elStep <= 0 || taps is < 1 or > 1024) return null;

            // Each grid point is one delay float, then the left filter, then the right. Example:
            // 128 taps gives 257 floats.
            int stride = 1 + 2 * taps;
            // The length must match the grid exactly; short or trailing data is rejected.
            if (data.Length != 36L + (long)(azN * elN) * stride * 4) return null;
            var floats = MemoryMarshal.Cast<byte, float>(data.AsSpan(36));

            var itd = new float[azN * elN];
            var filters = new float[azN * elN * 2 * taps];
            // Splits the interleaved points so each filter sits at ((e * azN + a) * 2 + ear) *
            // Taps.
            for (int point = 0; point < itd.Length; point++)
            {
                itd[point] = floats[point * stride];
                floats.Slice(point * stride + 1, 2 * taps).CopyTo(filters.AsSpan(point * 2 * taps));
            }
            return new HrtfSet(fs, azN, azStep, elN, elMin, elStep, taps, itd, filters);
        }
        catch { return null; }
    }

    /// <summary>
    /// Blend into the two ear responses at (azimuth, elevation), clamped to the nearest cap.
    /// </summary>
    internal void Filter(float azimuthDeg, float elevationDeg, Span<float> left, Span<float> right, out float itdSamples)
    {
        // Elevation is clamped to the measured rows. e0 is capped at elN - 2 so that e0 + 1
        // exists. Example: elMin -40, step 10, 9 rows: 40° gives e 8, e0 7, fe 1.
        float maxElevation = _elMin + (_elN - 1) * _elStep;
        float e = (Math.Clamp(elevationDeg, _elMin, maxElevation) - _elMin) / _elStep;
        int e0 = Math.Min((int)e, _elN - 2);
        float fe = e - e0;

        // The double modulo brings negative angles into [0, 360). Example: -30° becomes 330°,
        // which is 66 with a 5° step.
        float a = ((azimuthDeg % 360f) + 360f) % 360f / _azStep;
        // The modulo guards against rounding up to exactly azN. a1 wraps from the last column back
        // to column 0.
        int a0 = (int)a % _azN;
        int a1 = (a0 + 1) % _azN;
        float fa = a - MathF.Floor(a);

        int r00 = e0 * _azN + a0, r01 = e0 * _azN + a1, r10 = (e0 + 1) * _azN + a0, r11 = (e0 + 1) * _azN + a1;
        // The four bilinear weights always sum to 1.
        float w00 = (1 - fe) * (1 - fa), w01 = (1 - fe) * fa, w10 = fe * (1 - fa), w11 = fe * fa;

        // The delay is blended with the same weights as the filters.
        itdSamples = w00 * _itd[r00] + w01 * _itd[r01] + w10 * _itd[r10] + w11 * _itd[r11];
        Blend(left, 0, r00, r01, r10, r11, w00, w01, w10, w11);
        Blend(right, 1, r00, r01, r10, r11, w00, w01, w10, w11);
    }

    private void Blend(Span<float> into, int ear, int r00, int r01, int r10, int r11, float w00, float w01, float w10, float w11)
    {
        var f = _filters.AsSpan();
        var h00 = f.Slice((r00 * 2 + ear) * Taps, Taps);
        var h01 = f.Slice((r01 * 2 + ear) * Taps, Taps);
        var h10 = f.Slice((r10 * 2 + ear) * Taps, Taps);
        var h11 = f.Slice((r11 * 2 + ear) * Taps, Taps);
        for (int t = 0; t < Taps; t++)
            into[t] = w00 * h00[t] + w01 * h01[t] + w10 * h10[t] + w11 * h11[t];
    }
}
