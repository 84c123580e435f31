using p5r.accessibility.Audio;
using p5r.accessibility.Tests.Support;
using Xunit;

namespace p5r.accessibility.Tests.Audio;

/// <summary>
/// How a nav voice places and loops its sound, read from it as the mixer reads it: panned left
/// and right, or through the head set the mod loaded at start when 3D sound is on.
/// </summary>
public class BeaconVoiceTests
{
    private static BeaconVoice Voice(int frames, int gap = 0, BackMuffle muffle = BackMuffle.None) =>
        new(NavAudio.Format, Enumerable.Repeat(1f, frames).ToArray()) { Smooth = 1f, GapFrames = gap, Muffle = muffle, Playing = true };

    /// <summary>The next frames, as (left, right).</summary>
    private static (float L, float R)[] Read(BeaconVoice voice, int frames)
    {
        var buffer = new float[frames * 2];
        voice.Read(buffer, 0, buffer.Length);
        return [.. Enumerable.Range(0, frames).Select(i => (buffer[2 * i], buffer[2 * i + 1]))];
    }

    /// <summary>The frames as 1 where something sounds and 0 where it is silent.</summary>
    private static string Heard(BeaconVoice voice, int frames) =>
        string.Concat(Read(voice, frames).Select(f => f.L + f.R > 0.01f ? '1' : '0'));

    [Fact]
    public void PanningPlacesTheSoundByItsBearingAndMufflesItBehind()
    {
        var was = BeaconVoice.Hrtf3D;
        BeaconVoice.Hrtf3D = false;
        try
        {
            var voice = Voice(64);
            voice.Place(1f, 90f, 0f, 1f);
            var (l, r) = Read(voice, 4)[3];
            Assert.True(l < 1e-3f && r > 0.99f);
            voice.Place(1f, 270f, 0f, 1f);
            (l, r) = Read(voice, 4)[3];
            Assert.True(l > 0.99f && r < 1e-3f);
            voice.Place(0.5f, 0f, 0f, 1f);
            (l, r) = Read(voice, 4)[3];
            Assert.Equal(0.5f * MathF.Sqrt(0.5f), l, 1e-3f);
            Assert.Equal(l, r, 1e-4f);

            // Behind, a muffled voice rises slowly through its low-pass; ahead it is there at once.
            var muffled = Voice(64, muffle: BackMuffle.Strong);
            muffled.Place(1f, 180f, 0f, 1f);
            Assert.Equal(Spatializer.MuffleFloor * MathF.Sqrt(0.5f), Read(muffled, 1)[0].L, 1e-3f);
            muffled.Place(1f, 0f, 0f, 1f);
            Assert.Equal(MathF.Sqrt(0.5f), Read(muffled, 2)[1].L, 1e-3f);
        }
        finally { BeaconVoice.Hrtf3D = was; }
    }

    [Fact]
    public void ThroughTheHeadTheFarEarHearsItLaterAndQuieter()
    {
        _ = ModStart.Loader;
        Assert.NotNull(NavAudio.Hrtf);
        var was = BeaconVoice.Hrtf3D;
        BeaconVoice.Hrtf3D = true;
        try
        {
            var voice = Voice(1, int.MaxValue / 2);
            voice.Place(1f, 90f, 0f, 1f);
            var frames = Read(voice, 64);
            int left = Array.FindIndex(frames, f => f.L > 0.05f), right = Array.FindIndex(frames, f => f.R > 0.05f);
            Assert.Equal(0, right);
            Assert.InRange(left, 20, 40);
            Assert.True(frames.Max(f => f.L) < 0.6f * frames.Max(f => f.R));
        }
        finally { BeaconVoice.Hrtf3D = was; }
    }

    [Fact]
    public void ItLoopsWithItsGapPlaysOnceWithAHugeGapAndRestartsWhereAsked()
    {
        var loop = Voice(3, gap: 2);
        loop.Place(1f, 0f, 0f, 1f);
        Assert.Equal("111001110011", Heard(loop, 12));

        var faster = Voice(4, gap: 1);
        faster.Place(1f, 0f, 0f, 2f);
        Assert.Equal("110110", Heard(faster, 6));

        var once = Voice(3, gap: int.MaxValue / 2);
        once.Place(1f, 0f, 0f, 1f);
        Assert.Equal("11100000", Heard(once, 8));
        once.Restart(1);
        Assert.Equal("1100", Heard(once, 4));

        once.Restart();
        once.Playing = false;
        Assert.Equal("0000", Heard(once, 4));
    }

    [Fact]
    public void ASoundStartedAsTheDeviceOpensIsHeard()
    {
        // NavAudio cuts every voice as it opens the device, after the caller placed and started
        // the sound that made it open.
        var voice = Voice(8, int.MaxValue / 2);
        voice.Place(1f, 0f, 0f, 1f);
        Read(voice, 2);
        voice.Restart();
        voice.Cut();
        Assert.Equal("1111", Heard(voice, 4));
    }
}
