namespace p5r.accessibility.Audio;

/// <summary>
/// What the minigame needs to be instead of seen: the tone that tracks the power bar as it
/// rises, the mark when it lands in the zone, and the thud when it doesn't.
/// </summary>
internal static class MinigameCue
{
    /// <summary>One tick of it: a short 880 Hz blip.</summary>
    internal static readonly OneShot Tick = OneShot.FromSamples(TickSamples(), 1.0f, ModSound.MinigameCue);

    internal static float[] TickSamples()
    {
        // With the mixer's 44.1 kHz: 1323 samples (30 ms) with an 88-sample linear attack, then a
        // 120/s decay.
        int fs = NavAudio.Format.SampleRate;
        int len = fs * 30 / 1000;
        int attack = fs * 2 / 1000;
        var buf = new float[len];
        for (int i = 0; i < len; i++)
        {
            float t = i / (float)fs;
            float env = (i < attack ? i / (float)attack : 1) * MathF.Exp(-t * 120);
            buf[i] = env * MathF.Sin(2 * MathF.PI * 880 * t) * 0.45f;
        }
        buf[len - 1] = 0; // If it ends high, it clicks
        return buf;
    }

    /// <summary>
    /// The in-zone mark: 90 ms of 1320 Hz with its fifth, 1980 Hz, at half level.
    /// </summary>
    internal static readonly OneShot Cue = OneShot.FromSamples(Samples(), 1.0f, ModSound.MinigameCue);

    internal static float[] Samples()
    {
        int fs = NavAudio.Format.SampleRate;
        int len = fs * 90 / 1000;
        int attack = fs * 4 / 1000;
        var buf = new float[len];
        for (int i = 0; i < len; i++)
        {
            float t = i / (float)fs;
            float env = (i < attack ? i / (float)attack : 1) * MathF.Exp(-t * 38);
            buf[i] = env * (MathF.Sin(2 * MathF.PI * 1320 * t) + 0.5f * MathF.Sin(2 * MathF.PI * 1980 * t)) * 0.6f;
        }
        buf[len - 1] = 0; // If it ends high, it clicks
        return buf;
    }

    /// <summary>
    /// A low two-tone thud whose pitch falls by a quarter over its length: the bar missed the zone.
    /// </summary>
    internal static readonly OneShot Miss = OneShot.FromSamples(MissSamples(), 1.0f, ModSound.MinigameMiss);

    internal static float[] MissSamples()
    {
        int fs = NavAudio.Format.SampleRate;
        int len = fs * 220 / 1000;
        int attack = fs * 5 / 1000;
        var buf = new float[len];
        // Phase is accumulated because the pitch changes. sin(2π·f(t)·t) would bend the glide.
        double phA = 0, phB = 0;
        for (int i = 0; i < len; i++)
        {
            float t = i / (float)fs;
            // Falls linearly from 1 to 0.75 over the 220 ms (9702 samples).
            float tPitch = 1 - 0.25f * (i / (float)len);
            phA += 2 * Math.PI * 196 * tPitch / fs;
            // Two tones 11.7 Hz apart beat against each other, giving the rough thud.
            phB += 2 * Math.PI * 207.7 * tPitch / fs;
            float env = (i < attack ? i / (float)attack : 1) * MathF.Exp(-t * 11);
            // The fundamental plus a third of its third harmonic: the start of a square wave.
            float a = (float)(Math.Sin(phA) + Math.Sin(3 * phA) / 3);
            float b = (float)(Math.Sin(phB) + Math.Sin(3 * phB) / 3);
            buf[i] = env * (a + b) * 0.32f;
        }
        buf[len - 1] = 0; // If it ends high, it clicks
        return buf;
    }
}
