namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// The Shadow eyeball's encounter-colour word — pure; <c>null</c> means no word.
/// </summary>
internal static class EyeColours
{
    /// <summary>How far below Joker's level the strongest Shadow must be to read Blue rather than Yellow.</summary>
    internal const int YellowBelow = 3;

    /// <summary>
    /// <paramref name="gap"/> is the margin Joker must clear over the strongest Shadow before the
    /// instant-kill reading applies; <paramref name="excluded"/> skips that reading.
    /// </summary>
    internal static string? Word(int joker, int maxLevel, bool? canInstaKill, int gap, bool excluded)
    {
        // Example: Joker 30 with gap 5 reaches this check for Shadows up to 25. An unknown
        // instant-kill answer gives no word, and false falls through to the level colours.
        if (!excluded && joker - gap >= maxLevel)
        {
            if (canInstaKill == null)
            {
                return null;
            }

            if (canInstaKill.Value)
            {
                return "Green";
            }
        }
        if (maxLevel > joker)
        {
            return "Red";
        }
        // Example, Joker 20: strongest 21 or above is Red, 17 to 20 Yellow, 16 or below Blue.
        if (maxLevel < joker - YellowBelow)
        {
            return "Blue";
        }
        return "Yellow";
    }
}
