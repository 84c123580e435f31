using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// The flag bits that decide whether a door is locked.
/// </summary>
internal static class DoorLocks
{
    internal readonly record struct Bit(int Number, bool On);

    /// <summary>Key is the stem and the door's id; each further entry on a line is a flag number and its required state, as number=0 or number=1.</summary>
    internal static Dictionary<(string Stem, int Id), Bit[]> Parse(IEnumerable<string> lines)
    {
        var table = new Dictionary<(string, int), Bit[]>();
        foreach (var raw in lines)
        {
            if (raw.StartsWith('#')) continue;
            var f = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A line with only a stem and an id gives an empty array.
            if (f.Length < 2 || !int.TryParse(f[1], out var id)) continue;
            var bits = new List<Bit>();
            var ok = true;
            foreach (var p in f.Skip(2))
            {
                var kv = p.Split('=');
                // One malformed pair drops the whole line.
                if (kv.Length != 2 || !int.TryParse(kv[0], out var n) || kv[1] is not ("0" or "1")) { ok = false; break; }
                bits.Add(new(n, kv[1] == "1"));
            }
            // A later line for the same stem and id replaces an earlier one.
            if (ok) table[(f[0], id)] = bits.ToArray();
        }
        return table;
    }

    /// <summary>Whether the game's door state means open: anything but -1, 0 and 10.</summary>
    internal static bool OpenInGame(int state) => state is not (-1 or 0 or 10);

    /// <summary>True when every bit is in its listed state, false when one is not; null while one cannot be read, so the caller keeps whatever it had.</summary>
    internal static bool? Refuses(Bit[] bits, Func<int, bool?> isSet)
    {
        foreach (var b in bits)
        {
            var v = isSet(b.Number);
            // Null only when an unreadable bit comes before any mismatch.
            if (v is not bool set) return null;
            // The first unmet bit returns false, even if later bits cannot be read.
            if (set != b.On) return false;
        }
        // An empty list returns true.
        return true;
    }
}
