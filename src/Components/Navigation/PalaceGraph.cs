using System.Numerics;

namespace p5r.accessibility.Components.Navigation;
/// <summary>
/// The Palace's floors as a graph — the doors known on each floor, joined into an
/// adjacency that is walked breadth first.
/// </summary>
internal static class PalaceGraph
{
    /// <summary>
    /// How near a door must be to a given point, on the ground plane, to count as that door.
    /// </summary>
    private const float SameDoorCm = 100f;

    internal readonly record struct Door(
        int FromMajor, int FromMinor, float X, float Y, float Z, int ToMajor, int ToMinor);

    internal readonly record struct Way(int Major, int Minor, int Hops, Door First);

    /// <summary>
    /// Every floor reached from <paramref name="start"/>, each with how many floors away it
    /// is and the first door that gets there.
    /// </summary>
    internal static List<Way> From(int major, int minor, IReadOnlyList<Door> start,
        IReadOnlyList<Door> all, Func<Door, Door, bool> reach, Func<int, int, bool> known)
    {
        var reached = new List<Way>();
        // The start floor is marked seen so it is never reported as reached.
        var seen = new HashSet<(int, int)> { (major, minor) };

        // Index by floor, so each visited floor does not scan the whole list.
        var byFrom = new Dictionary<(int, int), List<Door>>();

        foreach (var d in all)
        {
            if (!byFrom.TryGetValue((d.FromMajor, d.FromMinor), out var at))
                byFrom[(d.FromMajor, d.FromMinor)] = at = new();

            at.Add(d);
        }

        // Doors compare by value, and each one is queued at most once, so loops between floors end
        // the walk.
        var walked = new HashSet<Door>();
        var queue = new Queue<(Door door, int hops, Door first)>();

        foreach (var d in start)
            if (walked.Add(d)) queue.Enqueue((d, 1, d));

        while (queue.TryDequeue(out var item))
        {
            var (door, hops, first) = item;

            // The queue holds hops in rising order, so the first arrival at a floor is its fewest
            // hops.
            if (seen.Add((door.ToMajor, door.ToMinor)))
                reached.Add(new(door.ToMajor, door.ToMinor, hops, first));

            // A floor that is not known is reported but not walked through.
            if (!known(door.ToMajor, door.ToMinor)) continue;

            // The doors leading back to the floor just left decide which onward doors this
            // arrival can reach; with none, every door of the floor counts.
            var back = byFrom.TryGetValue((door.ToMajor, door.ToMinor), out var e)
                ? e.Where(x => x.ToMajor == door.FromMajor && x.ToMinor == door.FromMinor).ToList()
                : new List<Door>();

            // An onward door counts if it is itself a door back, or if reach allows it from any
            // door back.
            foreach (var d in byFrom.TryGetValue((door.ToMajor, door.ToMinor), out var onward) ? onward : new List<Door>())
                if (back.Count == 0 || back.Any(r => r == d || reach(r, d)))
                    if (walked.Add(d)) queue.Enqueue((d, hops + 1, first));
        }

        return reached;
    }

    /// <summary>
    /// Whether a door of this floor at (<paramref name="x"/>, <paramref name="z"/>) leads
    /// into a safe room or to a floor already known.
    /// </summary>
    internal static bool NothingNewBehind(IReadOnlyList<Door> doors, int major, int minor,
        float x, float z, Func<int, int, bool> known, int safeRoomMinor)
    {
        foreach (var d in doors)
        {
            if (d.FromMajor != major || d.FromMinor != minor) continue;
            // Squared distances avoid a root; a door counts only if it lies under 100 cm away on X
            // and Z, and height is ignored.
            if ((d.X - x) * (d.X - x) + (d.Z - z) * (d.Z - z) >= SameDoorCm * SameDoorCm) continue;
            // A target minor at or above safeRoomMinor counts as a safe room.
            if (d.ToMinor >= safeRoomMinor || known(d.ToMajor, d.ToMinor)) return true;
        }

        return false;
    }

    /// <summary>
    /// Whether a door of this floor at (<paramref name="x"/>, <paramref name="z"/>) leads
    /// into a safe room.
    /// </summary>
    internal static bool LeadsToSafeRoom(IReadOnlyList<Door> doors, int major, int minor,
        float x, float z, int safeRoomMinor)
    {
        foreach (var d in doors)
        {
            if (d.FromMajor != major || d.FromMinor != minor) continue;
            if (d.ToMinor < safeRoomMinor) continue;
            if ((d.X - x) * (d.X - x) + (d.Z - z) * (d.Z - z) >= SameDoorCm * SameDoorCm) continue;

            return true;
        }

        return false;
    }

    /// <summary>
    /// The spoken name of a way out, built from its description.
    /// </summary>
    internal static string WayName(string? what) =>
        string.IsNullOrEmpty(what) ? "Way out"
            : what.StartsWith("on the ") ? $"Way out, {what}"
            : what.StartsWith("wide open") ? $"Wide way out{what["wide open".Length..]}"
            : char.ToUpperInvariant(what[0]) + what[1..];
}
