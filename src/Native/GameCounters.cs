using System;
namespace p5r.accessibility.Native;

// The game's own counters. Two of them are redirected through a table of pairs. The rest are dwords in one array.
internal static class GameCounters
{
    private const int SpecialPairs = 0x188E4D0;
    private const int SpecialValues = 0x28DF284;
    private const int Counts = 0x2855840;

    internal static unsafe int? Get(int count)
    {
        if (count < 0 || count > 1024) return null;
        var pair = stackalloc uint[4];
        // The two pairs are read as four words: a counter number, then an index into
        // SpecialValues.
        if (!Utils.TryReadRaw(Utils.BaseAddress + SpecialPairs, pair, 16)) return null;
        var value = 0;
        for (var i = 0; i < 2; i++)
        {
            if ((int)pair[i * 2] == count)
            {
                if (!Utils.TryReadRaw(Utils.BaseAddress + SpecialValues + (nint)pair[i * 2 + 1] * 4, &value, 4)) return null;
                return value;
            }
        }
        // Every other counter is the dword at Counts + count * 4.
        if (!Utils.TryReadRaw(Utils.BaseAddress + Counts + (nint)count * 4, &value, 4)) return null;
        return value;
    }

    // Counter 131, or counter 135 while the flag is set. Only values from 0 to 100 count.
    internal static int? SecurityLevel()
    {
        // When the flag cannot be read, the level is unknown too.
        var alt = GameFlags.IsSet(0x50000016);
        return alt == null ? null
            : Get(alt.Value ? 135 : 131) is { } n && n is >= 0 and <= 100 ? n : null;
    }
}
