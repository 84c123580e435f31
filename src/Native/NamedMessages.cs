using System.Text;
using p5r.accessibility.Components;

namespace p5r.accessibility.Native;

/// <summary>
/// A msg_bmd block read by the name the game registers its entries under, not by a captured index:
/// renaming an entry makes the read fail rather than speak its neighbour. The block carries its own
/// name table (count at +24, 8-byte entries from +32, each with an offset at +4 to a NUL-terminated
/// name), cached until the block pointer changes.
/// </summary>
internal sealed class NamedMessages(long staticAddress)
{
    private readonly IntPtr _static = (IntPtr)staticAddress;
    /// <summary>
    /// The index is replaced whole, so a reader sees a block pointer and both maps that belong
    /// together.
    /// </summary>
    private volatile Index _index = new(0, [], []);

    /// <summary>The named block's message, read live; null when the register is not there yet (an
    /// early menu) or the name has no entry in the block.</summary>
    internal string? Read(string name)
    {
        IntPtr bmd = Current(out Index idx);
        return bmd != 0 && idx.ByName.TryGetValue(name, out int at)
            ? MessagePanel.ReadMessageAt(bmd, at)
            : null;
    }

    /// <summary>Entry <paramref name="index"/> of the current block, read live; null when the
    /// register is not there yet.</summary>
    internal string? Read(int index)
    {
        IntPtr bmd = Current(out _);
        return bmd != 0 ? MessagePanel.ReadMessageAt(bmd, index) : null;
    }

    /// <summary>The block's own name at entry <paramref name="index"/> (cached with the block), or
    /// null when the register is not there or the entry has no name.</summary>
    internal string? NameOf(int index)
    {
        if (Current(out Index idx) == 0) return null;
        return idx.ByIndex.TryGetValue(index, out string? name) ? name : null;
    }

    private unsafe IntPtr Current(out Index idx)
    {
        idx = _index;
        IntPtr bmd = 0;
        // A pointer below 0x10000 is treated as a register that is not set yet.
        if (!Utils.TryReadRaw(_static, &bmd, 8) || bmd < 0x10000) return 0;
        // The name table is rebuilt only when the block pointer changes.
        if (bmd != idx.Bmd) _index = idx = Build(bmd);
        return bmd;
    }

    private static unsafe Index Build(IntPtr bmd)
    {
        Dictionary<string, int> byName = [];
        Dictionary<int, string> byIndex = [];
        uint count = 0;
        // A count above 5000 gives an empty index for this block, and that index stays cached
        // until the pointer changes.
        if (!Utils.TryReadRaw(bmd + 24, &count, 4) || count > 5000) return new(bmd, byName, byIndex);
        byte* buf = stackalloc byte[24];
        for (int i = 0; i < count; i++)
        {
            IntPtr entry = bmd + 32 + i * 8;
            uint rel = 0;
            // The name offset is relative to the offset field itself. A zero offset, or one past 4
            // MiB, skips the entry.
            if (!Utils.TryReadRaw(entry + 4, &rel, 4) || rel == 0 || rel > 0x400000
                || !Utils.TryReadRaw(entry + 4 + (nint)rel, buf, 24)) continue;
            int len = 0;
            while (len < 24 && buf[len] != 0) len++;
            // Empty is not a name.
            if (len == 0) continue;
            string name = Encoding.ASCII.GetString(buf, len);
            // When a name repeats, its first index wins, and the later entries get no name in
            // either map.
            if (byName.TryAdd(name, i)) byIndex[i] = name;
        }
        return new(bmd, byName, byIndex);
    }

    private sealed record Index(IntPtr Bmd, Dictionary<string, int> ByName, Dictionary<int, string> ByIndex);
}
