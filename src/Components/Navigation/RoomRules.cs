using System.Collections.Generic;
using System.Linq;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// Everything about how a room or corridor is SAID, and none of it about
/// how the game measures it, so the shape wording can be changed and every
/// shape rule carried under test.
/// </summary>
internal static class RoomRules
{
    /// <summary>A round room is one whose spread about its middle is small in both directions.</summary>
    private const float RoundSpread = 0.07f;
    /// <summary>A room covering more ground is an open area.</summary>
    private const float OpenM2 = 1500f;
    /// <summary>An open area fills less than this share of its bounds.</summary>
    private const float OpenFill = 0.5f;

    private static readonly HashSet<string> Proper = new() { "Shadow", "Treasure Demon", "Will Seed" };

    /// <summary>
    /// The connecting words that end a name's head, so a count goes on the
    /// word before them.
    /// </summary>
    private static readonly string[] Joints = new[] { " with ", " to ", " at ", " of ", " on ", " in ", " for ", " from " };

    private static string Lower(string name)
    {
        if (Proper.Contains(name)) return name;
        string[] words = name.Split(' ');
        for (int i = 0; i < words.Length; i++)
        {
            // A short term like "HP" keeps its capitals.
            if (words[i].Length is >= 2 and <= 3 && words[i].All(char.IsUpper)) continue;
            words[i] = words[i].ToLowerInvariant();
        }
        return string.Join(' ', words);
    }

    /// <summary>
    /// Whether a name's head word reads as more than one thing, so it is
    /// said without "a" or "an".
    /// </summary>
    private static bool IsPlural(string n)
    {
        return IsPluralWord(HeadOf(n).Head);
    }

    /// <summary>
    /// A name split at its first connecting word: the head before it and the
    /// rest from it on.
    /// </summary>
    private static (string Head, string Tail) HeadOf(string n)
    {
        // The earliest joint wins. Joints match case-sensitively and are lowercase, so they only
        // split lowercase connecting words.
        int at = Joints.Select(j => n.IndexOf(j, System.StringComparison.Ordinal)).Where(i => i > 0).DefaultIfEmpty(-1).Min();
        return at < 0 ? (n, "") : (n[..at], n[at..]);
    }

    private static bool IsPluralWord(string n)
    {
        return n.EndsWith("s") && !n.EndsWith("ss") && !n.EndsWith("is") && !n.EndsWith("us");
    }

    /// <summary>
    /// A name made plural on its head word, leaving the rest as it is.
    /// </summary>
    private static string Plural(string n)
    {
        (string head, string tail) = HeadOf(n);
        return PluralWord(head) + tail;
    }

    private static string PluralWord(string n)
    {
        // Only the exact lowercase word "person" takes this form.
        if (n == "person")
            return "people";
        // These endings take "es" before the plural test below, so "glass" gives "glasses" and
        // "bus" gives "buses" rather than being taken as already plural.
        if (n.EndsWith("ss") || n.EndsWith("x") || n.EndsWith("z") || n.EndsWith("ch") || n.EndsWith("sh")
            || n.EndsWith("is") || n.EndsWith("us"))
            return n + "es";
        if (IsPluralWord(n))
            return n;
        // Only an "lf" ending changes, so "shelf" gives "shelves".
        if (n.EndsWith("lf"))
            return n[..^1] + "ves";
        return n + "s";
    }

    /// <summary>
    /// A count of a kind: the number, then the name, plural unless the
    /// count is one.
    /// </summary>
    private static string Count(int n, string name)
    {
        if (n != 1) return $"{n} {Plural(name)}";
        return $"1 {name}";
    }

    private static string Article(string w)
    {
        if (w.Length > 0 && "aeiouAEIOU".Contains(w[0])) return "an";
        if (w.StartsWith("L-") || w.StartsWith("H-")) return "an";  // Spelled "an L-corridor", said "an L"
        return "a";
    }

    /// <summary>
    /// A direction in degrees: 0 is north, then clockwise.
    /// </summary>
    private static float BearingOf(float dx, float dz)
    {
        // Atan2 takes east as x and north as minus z, so dx 0, dz -1 gives 0 and dx 1, dz 0 gives
        // 90. The second modulo turns -90 into 270.
        return (System.MathF.Atan2(dx, -dz) * 180f / System.MathF.PI % 360f + 360f) % 360f;
    }

    // ------------------------------------------------------------------
    // What a room or corridor holds: the things in it grouped so that
    // identical ones are said together.
    // ------------------------------------------------------------------

    /// <summary>
    /// What a room or corridor holds, and the actions in it. An empty room
    /// says nothing.
    /// </summary>
    internal static string Contents(IReadOnlyList<Thing> things, bool full)
    {
        // The with expression makes a changed copy, so the list passed in keeps its blank names.
        var here = things.Where(t => t.Kind != "action").Select(t =>
        {
            // A thing without a name is told by its kind.
            if (string.IsNullOrWhiteSpace(t.Name)) t = t with { Name = t.Kind };
            return t;
        }).ToList();
        var actions = things.Where(t => t.Kind == "action").ToList();

        var parts = new List<string>();
        if (here.Count > 0)
        {
            // Each person is listed on their own; other things group by name.
            var listed = full
                ? here.GroupBy(t => t.Kind == "person"
                        ? "\u0001" + t.Name + t.Dx.ToString() + "," + t.Dz.ToString()
                        : Lower(t.Name))
                    .Select(Described)
                : here.GroupBy(t => t.Kind).Select(g => Count(g.Count(), g.Key));
            // Full entries carry commas of their own, so they are split by semicolons.
            parts.Add("In it: " + string.Join(full ? "; " : ", ", listed) + ".");
        }
        if (actions.Count > 0) parts.Add("Actions: "
            + string.Join(full ? "; " : ", ",
                actions.GroupBy(t => Lower(t.Name)).Select(g => full
                    ? g.Key + ", " + Where(g)
                    : g.Key)) + ".");
        return string.Join(' ', parts);
    }

    /// <summary>
    /// One group of things said in full: its name or count, where it is,
    /// and its note if it has one.
    /// </summary>
    private static string Described(IGrouping<string, Thing> g)
    {
        Thing first = g.First();
        if (first.Kind == "person")
            return first.Name + ", " + Where(g) + (first.Note != null ? ", " + first.Note : "");
        int n = g.Count();
        // A lone thing whose head reads plural, such as "boots", gets no article. "box of
        // chocolates" splits at " of ", so its head "box" takes "a".
        string said = n > 1 ? Count(n, g.Key) : IsPlural(g.Key) ? g.Key : Article(g.Key) + " " + g.Key;
        // A note is said only for a lone thing, and the notes of a group are dropped.
        string note = n == 1 && first.Note is { } x ? ", " + x : "";
        return said + ", " + Where(g) + note;
    }

    /// <summary>
    /// The directions a group of things lies in, in bearing order, each
    /// said once.
    /// </summary>
    private static string Where(IEnumerable<Thing> g)
    {
        // Directions are sorted by bearing before Distinct, so each compass word is said once, at
        // its first place clockwise from north.
        var named = g.OrderBy(t => BearingOf(t.Dx, t.Dz))
            .Select(t => Compass.Toward(t.Dx, t.Dz))
            .Distinct().ToList();
        return named.Count == 1 ? named[0]
            : string.Join(", ", named.Take(named.Count - 1))
            + " and " + named[named.Count - 1];
    }

    // ------------------------------------------------------------------
    // How a room looks: the shapes known so far, and the phrases they are
    // said in. A room whose shape the mod does not know is told by its
    // measurements alone, not guessed at.
    // ------------------------------------------------------------------

    private const float SquareAspect = 1.25f;
    private const float LongAspect = 2.5f;
    private const float Filled = 0.85f;
    private const float StraightCorridor = 1.5f;

    internal readonly record struct Notch(float[] Sides);

    /// <summary>How full a room without notches must be to count as a rectangle.</summary>
    private const float FilledNoNotch = 0.75f;

    /// <summary>
    /// A room's measured shape on the ground: its size, long axis, how full
    /// it is, its levels and notches, and whether it is a corridor.
    /// </summary>
    internal readonly record struct Outline(float LengthM, float WidthM, float LongAxisDeg,
        float Fill, float RadiusSpread, float AreaM2, int Levels = 1, Notch[] Notches = null,
        bool Corridor = false);

    /// <summary>A way out of a room, or something inside it, relative to the room.</summary>
    internal readonly record struct Way(float Dx, float Dz, string What, bool Inside = false,
        string Beyond = null, bool Unexplored = false, float Y = float.NaN);

    /// <summary>A thing in a room, by kind and name, relative to the player.</summary>
    internal readonly record struct Thing(string Kind, string Name, float Dx, float Dz, string Note = null);

    private static bool Near(float a, float b)
    {
        // Wraps a minus b into -180 to 180 before the test, so 355 and 3 differ by 8 and count as
        // near, while a difference of exactly 10 does not.
        return System.MathF.Abs(((a - b) % 360f + 540f) % 360f - 180f) < 10f;
    }

    /// <summary>The angle two notches share, if any, by how near to equal.</summary>
    private static float? Shared(Notch a, Notch b)
    {
        return a.Sides.Where(s => b.Sides.Any(t => Near(s, t))).Select(s => (float?)s).FirstOrDefault();
    }

    /// <summary>The shapes a room can be said as.</summary>
    internal enum Shape
    {
        Round,
        Square,
        Rectangle,
        Long,
        LShape,
        TShape,
        UShape,
        HShape,
        Cross,
        Odd,
        OpenArea,
    }

    /// <summary>
    /// Which shape a room is said as. Open first, before the round and
    /// corner tests: a large room that fills little of its bounds is an
    /// open area.
    /// </summary>
    internal static Shape ShapeOf(Outline o)
    {
        // The 0.1 floor keeps a zero width from dividing by zero.
        float aspect = o.LengthM / System.MathF.Max(o.WidthM, 0.1f);
        if (o.AreaM2 > OpenM2 && o.Fill < OpenFill) return Shape.OpenArea;
        // Long is tested before the round and filled tests, so a long, full room is never said as
        // a rectangle.
        if (aspect >= LongAspect && o.Fill >= 0.7f) return Shape.Long;
        if (aspect < 1.3f && o.RadiusSpread < RoundSpread) return Shape.Round;
        // A room at least 0.85 full is square or rectangle whatever its notches.
        if (o.Fill >= Filled) return aspect < SquareAspect ? Shape.Square : Shape.Rectangle;
        Notch[] n = o.Notches ?? System.Array.Empty<Notch>();
        if (n.Length == 1)
            return n[0].Sides.Length switch { 2 => Shape.LShape, 1 => Shape.UShape, _ => Shape.Odd };
        if (n.Length == 2 && n.All(x => x.Sides.Length == 2) && Shared(n[0], n[1]) is not null)
            return Shape.TShape;
        // Two single sides facing opposite ways, such as 90 and 270, make an H.
        if (n.Length == 2 && n.All(x => x.Sides.Length == 1) && Near(n[0].Sides[0] + 180f, n[1].Sides[0]))
            return Shape.HShape;
        // Four two-sided notches make a cross whatever their angles.
        if (n.Length == 4 && n.All(x => x.Sides.Length == 2)) return Shape.Cross;
        // A solid room that notches at no angle is not an odd shape: it is
        // the rectangle the game drew.
        if (n.Length == 0 && o.Fill >= FilledNoNotch)
            return aspect < SquareAspect ? Shape.Square : Shape.Rectangle;
        return Shape.Odd;
    }

    /// <summary>
    /// The one word for a room's or corridor's shape, with its article.
    /// </summary>
    internal static string Brief(Outline o)
    {
        if (o.Corridor) return "a corridor";
        string word = ShapeOf(o) switch
        {
            Shape.Round => "round room",
            Shape.Square => "square room",
            Shape.Rectangle => "room",
            Shape.Long => o.WidthM < 5f ? "corridor" : "long hall",
            Shape.LShape => "L-shaped room",
            Shape.TShape => "T-shaped room",
            Shape.UShape => "U-shaped room",
            Shape.HShape => "H-shaped room",
            Shape.Cross => "cross-shaped room",
            Shape.OpenArea => "open area",
            _ => "odd-shaped room",
        };
        return $"{Article(word)} {word}";
    }

    /// <summary>
    /// The same word when returning to a room or corridor, without the
    /// article.
    /// </summary>
    internal static string Again(Outline o)
    {
        string b = Brief(o);
        b = b[(b.IndexOf(' ') + 1)..];
        // Brief always begins with an article and a space, so this drops "a" or "an": "a corridor"
        // gives "Corridor again."
        return char.ToUpperInvariant(b[0]) + b[1..] + " again.";
    }

    /// <summary>
    /// The room's shape said on its own.
    /// </summary>
    internal static string ShapeWords(Outline o)
    {
        if (o.Corridor) return CorridorWords(o);
        string s = ShapeSentence(o);
        // ShapeSentence always ends in a period, which is cut before the levels are added: "Round room, 8
        // meters across, on two levels."
        return o.Levels >= 2 ? s[..^1] + ", on " + (o.Levels == 2 ? "two" : o.Levels.ToString()) + " levels." : s;
    }

    private static string ShapeSentence(Outline o)
    {
        string measure = $"about {M(o.LengthM)} by {M(o.WidthM)} meters";
        Notch[] n = o.Notches ?? System.Array.Empty<Notch>();
        return ShapeOf(o) switch
        {
            Shape.Round => $"Round room, {M((o.LengthM + o.WidthM) / 2f)} meters across.",
            Shape.Square => $"Square room, {M((o.LengthM + o.WidthM) / 2f)} meters.",
            Shape.Rectangle => $"Room, {M(o.LengthM)} by {M(o.WidthM)} meters, {Axis(o.LongAxisDeg)}.",
            Shape.Long => o.WidthM < 5f
                ? $"Corridor, {M(o.LengthM)} meters, {Axis(o.LongAxisDeg)}."
                : $"Long hall, {M(o.LengthM)} by {M(o.WidthM)} meters, {Axis(o.LongAxisDeg)}.",
            Shape.LShape => "L-shaped room, " + measure + ".",
            Shape.TShape => "T-shaped room, " + measure + ".",
            Shape.UShape => $"U-shaped room, {measure}, open to the {Wind(n[0].Sides[0]/*single side*/)}.",
            Shape.HShape => "H-shaped room, " + measure + ".",
            Shape.Cross => "Cross-shaped room, " + measure + ".",
            Shape.OpenArea => "Open area, " + measure + ".",
            _ => "Odd-shaped room, " + measure + ".",
        };
    }

    /// <summary>
    /// The axis is folded into 0 to 180 and rounded to a 45 degree step. The last modulo sends 170
    /// (step 4) back to north to south. MathF.Round sends halves to even, so 67.5 gives east to
    /// west.
    /// </summary>
    private static string Axis(float deg) => Axes[(int)System.MathF.Round((deg % 180 + 180) % 180 / 45f) % 4];

    /// <summary>
    /// The inverse of BearingOf: 90 degrees gives dx 1 and dz about 0, which is east.
    /// </summary>
    private static string Wind(float bearing)
        => Compass.Toward(System.MathF.Sin(bearing * System.MathF.PI / 180f),
            -System.MathF.Cos(bearing * System.MathF.PI / 180f));

    private static readonly string[] Axes =
    {
        "north to south", "north east to south west", "east to west", "north west to south east",
    };

    /// <summary>
    /// Never says 0, so a 0.3 meter side is said as 1. Halves round to even, so 2.5 gives 2.
    /// </summary>
    private static int M(float m) => System.Math.Max(1, (int)System.MathF.Round(m));

    /// <summary>
    /// The same shapes, said for a corridor: a corner or crossing is said
    /// as the directions the corridor runs.
    /// </summary>
    private static string CorridorWords(Outline o)
    {
        Notch[] n = o.Notches ?? System.Array.Empty<Notch>();
        float aspect = o.LengthM / System.MathF.Max(o.WidthM, 0.1f);
        switch (ShapeOf(o))
        {
            case Shape.LShape: return "Corridor, " + Winds(n[0].Sides) + ".";
            case Shape.TShape:
                // Value is never null here, since ShapeOf only returns TShape when the two notches
                // share a side.
                float g = Shared(n[0], n[1]).Value;
                // The shared side and the two sides at right angles to it are the three arms, so a
                // shared 0 gives bearings 0, 90 and 270.
                return "Corridor, " + Winds(new[] { g, g + 90f, g - 90f }) + ".";
            case Shape.UShape: return "U-shaped corridor, open to the " + Wind(n[0].Sides[0]) + ".";
            case Shape.Cross: return "Corridor, north, east, south and west.";
            case Shape.Square:
            case Shape.Rectangle:
            case Shape.Long:
            case Shape.Odd:
                // Below this aspect, and for round, H-shaped or open outlines, the corridor is
                // said with no direction.
                if (aspect >= StraightCorridor)
                    return $"Corridor, {Axis(o.LongAxisDeg)}, {M(o.LengthM)} meters.";
                break;
        }
        return "Corridor.";
    }

    private static string Winds(IEnumerable<float> bearings)
    {
        // Bearings are brought into 0 to 360 before sorting, so -90 sorts as 270, after east.
        var named = bearings.Select(b => Norm(b)).OrderBy(b => b).Select(Wind).ToList();
        return named.Count > 1 ? string.Join(", ", named.Take(named.Count - 1)) + " and " + named.Last()
            : string.Concat(named);
    }

    private static float Norm(float b) => (b % 360f + 360f) % 360f;

    /// <summary>
    /// A room or corridor said as its shape, then the things inside it by
    /// side, then its ways out in bearing order, one way out said as
    /// "One way out".
    /// </summary>
    internal static string Line(Outline o, IReadOnlyList<Way> ways, bool full = false)
    {
        float Bearing(Way w)
            => (System.MathF.Atan2(w.Dx, -w.Dz) * 180f / System.MathF.PI % 360f + 360f) % 360f;
        // A corridor is said by its shape alone, and its things and ways out are not listed.
        if (o.Corridor) return CorridorWords(o);
        // An open area is said by its shape alone.
        if (ShapeOf(o) == Shape.OpenArea) return ShapeWords(o);
        string line = ShapeWords(o);

        // Things inside are said before the ways out:
        // "Fishing machine on the northeast side."
        var inside = ways.Where(w => w.Inside)
            .OrderBy(Bearing)
            .Select(w => w.What + " on the " + Compass.Toward(w.Dx, w.Dz) + " side").ToList();
        if (inside.Count > 0)
        {
            string things = string.Join("; ", inside);
            line += " " + char.ToUpperInvariant(things[0]) + things[1..] + ".";
        }

        var waysOut = ways.Where(w => !w.Inside).OrderBy(Bearing)
            .Select(w => Compass.Toward(w.Dx, w.Dz)
                + (w.What is { } what ? ", " + what : "")
                + (full && !w.Unexplored && w.Beyond is { } b ? ", to " + b : "")
                + (w.Unexplored ? ", unexplored" : "")).ToList();
        // Consecutive ways said the same are folded into "3 ways east",
        // unless they name a place, which each one then still says.
        var grouped = new List<string>();
        for (int i = 0; i < waysOut.Count;)
        {
            int j = i;
            while (j < waysOut.Count && waysOut[j] == waysOut[i]) j++;
            int comma = waysOut[i].IndexOf(", ", System.StringComparison.Ordinal);
            // A run of two or more counts as named only when the text after the first comma starts
            // with a capital. Lowercase extras like "unexplored" still fold.
            bool named = j - i > 1 && comma > 0 && comma + 2 < waysOut[i].Length && char.IsUpper(waysOut[i][comma + 2]);
            if (named)
            {
                // The first way says the name; the rest say only the direction.
                grouped.Add(waysOut[i]);
                for (int k = i + 1; k < j; k++) grouped.Add(waysOut[i][..comma]);
            }
            else
            {
                grouped.Add(j - i == 1 ? waysOut[i] : $"{j - i} ways {waysOut[i]}");
            }
            i = j;
        }
        // The total counts every way, not the folded groups: "3 ways out: 2 ways east; north."
        if (waysOut.Count > 0) line += $" {(waysOut.Count == 1 ? "One way out" : $"{waysOut.Count} ways out")}: {string.Join("; ", grouped)}.";
        return line;
    }
}
