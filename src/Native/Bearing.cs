/*
 * Turns an offset from the player into a bearing of 0 up to 360 degrees, measured from the given
 * game yaw, and an elevation that ignores the first 100 cm of height difference.
 */
using System;

namespace p5r.accessibility.Native;

internal static class Bearing
{
    // The height difference around the player's feet that still counts as level.
    private const float LevelBandCm = 100f;

    // The lowest elevation reported.
    private const float LowestDeg = -60f;

    internal static (float Bearing, float Elevation) Of(float gameYawDeg, float dx, float dy, float dz)
    {
        float rad = gameYawDeg * MathF.PI / 180f;
        float sin = MathF.Sin(rad), cos = MathF.Cos(rad);
        float forward = dx * sin + dz * cos;                        // ahead, cm
        float bearing = MathF.Atan2(dx * -cos + dz * sin, forward) * 180f / MathF.PI;
        if (bearing < 0)
            bearing += 360f;
        // A dy of 150 cm gives a rise of 50 and a dy of -80 gives 0, so a rise of exactly zero
        // reports as level rather than as a small angle.
        float rise = MathF.Sign(dy) * MathF.Max(0f, MathF.Abs(dy) - LevelBandCm);
        float elevation = rise == 0f ? 0f
            : MathF.Atan2(rise, MathF.Sqrt(dx * dx + dz * dz)) * 180f / MathF.PI;
        return (bearing, MathF.Max(elevation, LowestDeg));
    }
}
