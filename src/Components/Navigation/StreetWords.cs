using System;
using System.Collections.Generic;
using System.Linq;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// The line read back out when a guided walk reaches its stop - which street this is, its name,
/// how long it runs, which way, what is on it and the ways on from it.
/// </summary>
internal static class StreetWords
{
    /// <summary>A street shorter than this is read by its name alone, without its length, the way
    /// it runs or the ways on from it.</summary>
    private const float NamedOnlyM = 5;

    /// <summary>The four ways a street can run, 45 degrees apart.</summary>
    private static readonly string[] Axes = ["north to south", "north east to south west", "east to west", "north west to south east"];

    /// <summary>
    /// The line for the street under the player - its name (or "Street" when it has none), and
    /// when it is long enough its length and which way it runs, then what's on it - the nearest
    /// of each name - and the other ways off it, in order of their bearing.
    /// </summary>
    internal static string Line(string name, float lengthM, float axisDeg, IReadOnlyList<Spot> on, IReadOnlyList<(float Dx, float Dz)> ways)
    {
        // An empty name reads as "Street". Only the first character is upper-cased; the rest is
        // kept as given.
        var capitalised = name.Length > 0 ? char.ToUpperInvariant(name[0]) + name[1..] : "Street";
        // The axis is folded into 0..180 first, then snapped to the nearest 45 degrees, wrapping
        // 180 back to 0. So -30 becomes 150, giving index 3, and 170 rounds to 4, which wraps to 0
        // ("north to south").
        var into = new List<string>
        {
            lengthM >= NamedOnlyM
                ? $"{capitalised}, {(int)MathF.Round(lengthM)} meters, {Axes[(int)MathF.Round((axisDeg % 180f + 180f) % 180f / 45f) % 4]}."
                : capitalised + ".",
        };
        // One spot per name is kept: the nearest by squared distance, with the first listed
        // winning a tie. Names stay in the order they first appear.
        var onHere = on
            .GroupBy(s => s.Name)
            .Select(g => g.MinBy(s => s.Dx * s.Dx + s.Dz * s.Dz))
            .ToList();
        if (onHere.Count > 0)
        {
            into.Add("On it: " + string.Join("; ", onHere.Select(s => s.Name + ", " + Compass.Toward(s.Dx, s.Dz))) + ".");
        }

        // Sorting by bearing before Distinct keeps the compass words in bearing order. Two ways in
        // the same compass word are read once.
        var others = ways
            .OrderBy(w => Bearing(w.Dx, w.Dz))
            .Select(w => Compass.Toward(w.Dx, w.Dz))
            .Distinct()
            .ToList();
        // Streets under five metres never read their ways on, even when they have some.
        if (others.Count > 0 && lengthM >= NamedOnlyM)
        {
            // Three ways read as "a, b and c"; a single one reads alone.
            into.Add("Ways on: " + (others.Count == 1 ? others[0] : string.Join(", ", others.Take(others.Count - 1)) + " and " + others[^1]) + ".");
        }

        return string.Join(" ", into);
    }

    /// <summary>
    /// The result is degrees in 0..360, starting at 0 along -z and reaching 90 along +x. For
    /// example, dx=1, dz=0 gives 90.
    /// </summary>
    private static float Bearing(float dx, float dz) => ((MathF.Atan2(dx, -dz) * 180f / MathF.PI) % 360 + 360) % 360;

    /// <summary>
    /// Something on a street - its name, and where it lies from the player.
    /// </summary>
    internal readonly record struct Spot(string Name, float Dx, float Dz);
}
