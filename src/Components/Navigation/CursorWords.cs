using System.Numerics;

namespace p5r.accessibility.Components.Navigation;

/// <summary>What the cursor says: where the target is.</summary>
internal static class CursorWords
{
    // Closer than this is on you; also the centimetres in a meter.
    private const float OnYouCm = 100;
    // A height difference from here on is told as levels.
    private const float LevelMinCm = 250;
    // The height of one level.
    internal const float LevelCm = 400;

    /// <summary>Distance and direction, the walking distance when there is a
    /// route, and how many levels up or down.</summary>
    internal static string Where(float dx, float dz, float dy, float? walkCm)
    {
        float horizontal = MathF.Sqrt(dx * dx + dz * dz);
        // "On you" needs both: within 1 m across and under 2.5 m in height.
        if (horizontal < OnYouCm && MathF.Abs(dy) < LevelMinCm)
            return "On you.";
        var parts = new List<string> { $"{Meters(horizontal)} {Compass.Toward(dx, dz)} of you" };
        if (walkCm is { } walk)
            parts.Add($"{Meters(walk)} to walk");
        if (MathF.Abs(dy) >= LevelMinCm)
        {
            // Rounded to whole 400 cm levels, at least 1. For example, dy 250 gives 0.625, which
            // is one level up, and dy -900 gives 2.25, which is 2 levels down.
            int levels = Math.Max(1, (int)MathF.Round(MathF.Abs(dy) / LevelCm));
            parts.Add($"{(levels == 1 ? "one level" : $"{levels} levels")} {(dy > 0 ? "up" : "down")}");
        }
        // Said last, after any height.
        if (walkCm is null) parts.Add("no walking route");
        return string.Join(", ", parts) + ".";
    }

    /// <summary>Whether the compass word changed between two headings.</summary>
    internal static bool Turned(Vector2 before, Vector2 now) =>
        Compass.Toward(before.X, before.Y) != Compass.Toward(now.X, now.Y);

    /// <summary>The compass word for a heading.</summary>
    internal static string Turns(Vector2 heading) =>
        $"Turns {Compass.Toward(heading.X, heading.Y)}.";

    private static string Meters(float cm)
    {
        // Halves round to even. So 149 cm is "1 meter", and 250 cm is "2 meters".
        int m = Math.Max(1, (int)MathF.Round(cm / OnYouCm));
        return m == 1 ? "1 meter" : $"{m} meters";
    }
}
