using System.Collections.Concurrent;

namespace p5r.accessibility.Native;

/// <summary>
/// The game's task lists: linked nodes, each with a name pointer at +24, its function at +48 and its work at +72.
/// Tasks are looked up by name, optionally narrowed by the function they run.
/// </summary>
internal static class TaskRegistry
{
    /// <summary>
    /// Each list has its own head offset and its own offset of the next-node link inside a node.
    /// The lists are walked in this order.
    /// </summary>
    private static readonly (int Head, int Link)[] Lists =
    [
        (0x2530FB0, 128),
        (0x2530FA0, 112),
    ];

    private static readonly ConcurrentDictionary<nint, string> _imageNames = new();
    private static nint _imageEnd;

    private const int OffName = 24;
    internal const int OffWork = 72;
    private const int OffFunction = 48;
    /// <summary>
    /// This caps each list walk, so a looping chain still ends.
    /// </summary>
    private const int MaxNodes = 400;
    /// <summary>
    /// 136 bytes reaches the end of the 8-byte link at 128, the larger of the two links.
    /// </summary>
    private const int HeadBytes = 136;

    /// <summary>
    /// The node carrying a task with that name, 0 if none.
    /// </summary>
    internal static nint FindNode(string name)
    {
        return Find(name, 0, null);
    }

    /// <summary>
    /// Walks the lists for the name, optionally filtered by the node's function address. Without
    /// <paramref name="into"/> it returns the first node; with it, the count of nodes stored.
    /// </summary>
    private static unsafe nint Find(string name, nint function, nint[]? into)
    {
        var head = stackalloc byte[HeadBytes];
        var count = 0;
        foreach (var (headOffset, link) in Lists)
        {
            var node = (nint)0;
            if (!Utils.TryReadRaw(Utils.BaseAddress + headOffset, &node, 8)) continue;
            for (var n = 0; node != 0 && n < MaxNodes; n++)
            {
                // An unreadable node ends only this list. The walk moves on to the next one.
                if (!Utils.TryReadRaw(node, head, HeadBytes)) break;
                if ((function == 0 || *(nint*)(head + OffFunction) == function)
                    && NameIs(*(nint*)(head + OffName), name))
                {
                    if (into is null) return node;
                    into[count++] = node;
                    // The walk stops once the array is full, leaving later matches unseen.
                    if (count >= into.Length) return count;
                }
                node = *(nint*)(head + link);
            }
        }
        return into is null ? 0 : count;
    }

    /// <summary>
    /// The first matching name among several in a single pass over the lists.
    /// </summary>
    internal static unsafe nint FindAny(string[] names, out int which)
    {
        var head = stackalloc byte[HeadBytes];
        foreach (var (headOffset, link) in Lists)
        {
            var node = (nint)0;
            if (!Utils.TryReadRaw(Utils.BaseAddress + headOffset, &node, 8)) continue;
            for (var n = 0; node != 0 && n < MaxNodes; n++)
            {
                if (!Utils.TryReadRaw(node, head, HeadBytes)) break;
                var p = *(nint*)(head + OffName);
                // The node found first in list order wins, not the first name in the array.
                for (var i = 0; i < names.Length; i++)
                    if (NameIs(p, names[i]))
                    {
                        which = i;
                        return node;
                    }
                node = *(nint*)(head + link);
            }
        }
        which = -1;
        return 0;
    }

    /// <summary>
    /// A name pointer compared with a name. Names inside the image are read once and cached; others are
    /// compared by their bytes.
    /// </summary>
    private static bool NameIs(nint ptr, string name)
    {
        // Values below 0x10000 are not taken as name pointers.
        if (ptr < 0x10000) return false;
        // If the header is unreadable, the end equals the base. The range is then empty, and every
        // name is compared by bytes.
        if (_imageEnd == 0) _imageEnd = ImageEnd();
        if (ptr >= Utils.BaseAddress && ptr < _imageEnd)
        {
            if (!_imageNames.TryGetValue(ptr, out var s))
            {
                s = Utils.ReadCStringRpm(ptr, 64);
                // Empty reads are not cached, so they are retried on the next call.
                if (!string.IsNullOrEmpty(s)) _imageNames[ptr] = s;
            }
            return string.Equals(s, name, StringComparison.Ordinal);
        }
        return BytesAre(ptr, name);
    }

    /// <summary>
    /// Compares the bytes at <paramref name="p"/> with the name and its terminating nul, reading in chunks that
    /// never cross a page boundary.
    /// </summary>
    private static unsafe bool BytesAre(nint p, string name)
    {
        var span = name.Length;
        // Names over 63 characters would overflow the 64-byte buffer, so they use a plain string
        // read instead.
        if (span > 63) return Utils.ReadCStringRpm(p, 64) == name;
        var dst = stackalloc byte[64];
        for (var done = 0; done <= span;)
        {
            // With p at page offset 4094 and "abc", 4 bytes are needed: 2 come before the
            // boundary, then 2 after it.
            var chunk = Math.Min(span + 1 - done, 4096 - (int)((p + done) & 4095));
            if (!Utils.TryReadRaw(p + done, dst + done, chunk)) return false;
            done += chunk;
        }
        for (var i = 0; i < span; i++)
            if (dst[i] != name[i]) return false;
        // Requiring the nul after the name keeps a longer name with the same prefix from matching.
        return dst[span] == 0;
    }

    /// <summary>
    /// End of the loaded image from its PE header; the base address if the header is unreadable.
    /// </summary>
    private static unsafe nint ImageEnd()
    {
        var lfanew = 0;
        var image = 0u;
        // e_lfanew must be in 1..0xFFF. SizeOfImage sits 0x50 past the NT header.
        if (!Utils.TryReadRaw(Utils.BaseAddress + 0x3C, &lfanew, 4) || lfanew is <= 0 or >= 0x1000 ||
            !Utils.TryReadRaw(Utils.BaseAddress + lfanew + 0x50, &image, 4) || image <= 0) return Utils.BaseAddress;
        return Utils.BaseAddress + (nint)image;
    }


    /// <summary>
    /// Several nodes carrying one name.
    /// </summary>
    internal static int FindNodes(string name, nint[] into)
    {
        // An empty array returns 0 without walking. Otherwise Find returns a count, not a node.
        return into.Length == 0 ? 0 : (int)Find(name, 0, into);
    }

    internal static unsafe nint WorkOf(nint node)
    {
        nint work = 0;
        return node != 0 && Utils.TryReadRaw(node + OffWork, &work, 8) ? work : 0;
    }

    internal static unsafe nint FunctionOf(nint node)
    {
        nint fn = 0;
        return node != 0 && Utils.TryReadRaw(node + OffFunction, &fn, 8) ? fn : 0;
    }

    /// <summary>
    /// The node carrying a task with that name running the function at that offset into the image.
    /// </summary>
    internal static nint FindNode(string name, int functionOffset)
    {
        // The offset is relative to the image base.
        return Find(name, Utils.BaseAddress + functionOffset, null);
    }

    /// <summary>
    /// Whether a node found earlier still carries that name.
    /// </summary>
    internal static bool StillNamed(nint node, string name)
    {
        // The name is read fresh each time, skipping the cache, so a node reused under another
        // name is noticed.
        return node != 0 && NameAt(node) == name;
    }

    private static unsafe string NameAt(nint node)
    {
        nint p = 0;
        return Utils.TryReadRaw(node + OffName, &p, 8) && p != 0 ? Utils.ReadCStringRpm(p, 64) : "";
    }
}
