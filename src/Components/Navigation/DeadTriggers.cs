namespace p5r.accessibility.Components.Navigation;

internal static class DeadTriggers
{
    // Lines starting with "#" are skipped; the others are split on spaces into
    // a field and a trigger id.
    internal static HashSet<(string Field, int Trigger)> Parse(IEnumerable<string> lines)
    {
        var set = new HashSet<(string, int)>();
        foreach (var line in lines)
        {
            // Only a "#" at the very start skips the line.
            if (line.StartsWith('#')) continue;
            var cols = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Lines with fewer than two columns or a non-integer id are ignored. Extra columns are
            // ignored. Duplicates collapse. Field names compare case-sensitively.
            if (cols.Length >= 2 && int.TryParse(cols[1], out int trigger))
                set.Add((cols[0], trigger));
        }
        return set;
    }
}
