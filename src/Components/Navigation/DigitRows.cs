using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// The coloured digit rows of a room's puzzle: a letter for the row and a place number for the digit in it.
/// </summary>
internal static class DigitRows {
    /// <summary>
    /// One digit of one row in one room.
    /// </summary>
    internal readonly record struct Row(
        string Stem,
        int Hit,
        char Letter,
        int Place,
        int Count,
        int Value,
        int Model = -1);

    /// <summary>Read the table: one entry per line, stem, hit, letter, place, count, value, and optionally the model. Anything less and the line is ignored.</summary>
    internal static List<Row> Parse(IEnumerable<string> lines)
    {
        var rows = new List<Row>();
        foreach (var raw in lines)
        {
            if (raw.StartsWith('#')) continue;
            var f = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Fewer than six fields or a letter longer than one character drops the line.
            if (f.Length < 6 || f[2].Length != 1) continue;
            // A non-integer hit, place, count or value drops the whole line.
            if (!int.TryParse(f[1], out var hit) || !int.TryParse(f[3], out var place) ||
                !int.TryParse(f[4], out var count) || !int.TryParse(f[5], out var value)) continue;
            // A seventh field that does not parse leaves the model at -1 rather than dropping the
            // line. The watcher ignores rows with a negative model.
            var model = f.Length > 6 && int.TryParse(f[6], out var m) ? m : -1;
            // Duplicate lines are all kept. Nothing here merges them.
            rows.Add(new Row(f[0], hit, f[2][0], place, count, value, model));
        }
        return rows;
    }

    /// <summary>The row's colour as spoken.</summary>
    internal static string Colour(char letter) => letter switch
    {
        'B' => "Blue",
        'R' => "Red",
        _ => letter.ToString()
    };

    /// <summary>
    /// Whether the row's count lies in the dealt range.
    /// </summary>
    internal static bool IsDealt(int? count) => count is >= 100000 and < 200000;

    /// <summary>
    /// An animation's reading: 1 and 2 are lit, 0 and 3 unlit. Null is any other animation.
    /// </summary>
    internal static bool? Lit(int anim) => anim switch { 1 or 2 => true, 0 or 3 => false, _ => null };

    /// <summary>
    /// The code a row reads: the digits in order, for example "1 1 0 1", or null while any of them is unknown.
    /// </summary>
    internal static string? Code(IReadOnlyList<bool?> litInOrder) =>
        litInOrder.Count > 0 && litInOrder.All(l => l.HasValue)
            ? string.Join(" ", litInOrder.Select(l => l!.Value ? "1" : "0"))
            : null;

    /// <summary>
    /// The sort key of a digit: by row letter, then place, with place 0 after all others in its row.
    /// </summary>
    internal static int Order(Row r) => r.Letter * 10 + (r.Place == 0 ? 9 : r.Place);

    /// <summary>What the player hears for a cell: its colour and number, and whether it is lit.</summary>
    internal static string Label(Row r, bool dealt, bool? lit, string? code, string gameName) =>
        r.Place == 0
            ? dealt && code != null ? $"{gameName}, row reads {code}" : gameName
            : Colour(r.Letter) + " " + r.Place + (dealt && lit is { } l ? ", " + (l ? "on" : "off") : "");

    /// <summary>What the player hears when a cell lights or goes out: its colour, place and state, and the whole row once it can be read.</summary>
    internal static string Change(Row r, bool lit, string? code) =>
        $"{Colour(r.Letter)} {r.Place}, {(lit ? "on" : "off")}." +
        (code != null ? $" {Colour(r.Letter)} row: {code}." : "");
}
