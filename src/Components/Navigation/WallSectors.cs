using System.Numerics;
using p5r.accessibility.Audio;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// The four fixed ways around the player (ahead, behind, left, right), and which of
/// them a direction falls in.
/// </summary>
internal static class WallSectors
{
    /// <summary>The quarter a direction falls in. 0-45 and 315-360 ahead,
    /// 45-135 right, 135-225 behind, 225-315 left, as indices into <see cref="Centres"/>.</summary>
    internal static int QuarterOf(float azimuthDeg) {
        // C# % keeps the dividend's sign: -30 becomes -30, then +360 and %360 give 330.
        float a = (azimuthDeg % 360f + 360f) % 360f;
        // 45 falls right, 315 ahead. Right is index 3, matching Centres.
        return a < 45f || a >= 315f ? 0 : a < 135f ? 3 : a < 225f ? 1 : 2;
    }


    /// <summary>Where each way points: ahead, behind, left, right.</summary>
    internal static readonly float[] Centres = { 0f, 180f, 270f, 90f };
}
