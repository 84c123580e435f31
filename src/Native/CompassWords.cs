namespace p5r.accessibility.Native;

/// <summary>Compass wordings over the 16-point bearing, north zero clockwise. The quarter
/// step treats a bearing within a degree of a square one as already on it.</summary>
internal static class CompassWords
{
    /// <summary>Clockwise bearing from the heading fields (yaw 180 is north, so it opposes bearing).</summary>
    internal static float BearingOf(float gameYawDeg) => ((180f - gameYawDeg) % 360f + 360f) % 360f;

    /// <summary>
    /// The % 360 folds a rounded 360 back to 0, so bearing 350 gives 0.
    /// </summary>
    internal static float Bearing8(float gameYawDeg) => MathF.Round(BearingOf(gameYawDeg) / 45f) * 45f % 360f;

    /// <summary>Back to the heading field.</summary>
    internal static float YawOfBearing(float bearingDeg) => ((180f - bearingDeg) % 360f + 360f) % 360f;

    /// <summary>
    /// Bearing 350 rounds to 16, which wraps to 0, north.
    /// </summary>
    internal static int Wind16(float gameYawDeg) => (int)MathF.Round(BearingOf(gameYawDeg) / 22.5f) % 16;

    /// <summary>
    /// Negative winds wrap, so -1 names north north west.
    /// </summary>
    internal static string Name16(int wind) => Names[((wind % 16) + 16) % 16];

    private static readonly string[] Names =
    [
        "north", "north north east", "north east", "east north east",
        "east", "east south east", "south east", "south south east",
        "south", "south south west", "south west", "west south west",
        "west", "west north west", "north west", "north north west",
    ];

    /// <summary>The yaw of the next square bearing, clockwise when dir is positive,
    /// otherwise counter-clockwise.</summary>
    internal static float NextQuarterYaw(float gameYawDeg, int dir)
    {
        float b = BearingOf(gameYawDeg);
        // The ±1° shift means bearing 89.5 turns clockwise to 180, not 90. Targets of 360 or -90
        // are wrapped by YawOfBearing; bearing 0 counter-clockwise gives -90, yaw 270.
        float target = dir > 0
            ? (MathF.Floor((b + 1f) / 90f) + 1f) * 90f
            : (MathF.Ceiling((b - 1f) / 90f) - 1f) * 90f;
        return YawOfBearing(target);
    }
}
