using System;
namespace p5r.accessibility.Native;

// The field message tables. The loaded block's buffer holds an offset at 0x10. The row count sits 8 bytes past
// that offset, and the rows start 16 bytes past it.
internal static class FtdTable
{
    // tableStatic: the 8-byte address of the loaded block. index is the row number.
    internal static unsafe nint EntryAddress(nint tableStatic, uint index, int stride)
    {
        nint buffer = 0;
        // A buffer address below 0x10000 means the table is not loaded.
        if (!Utils.TryReadRaw(tableStatic, &buffer, 8) || buffer < 0x10000) return 0;
        uint offset = 0, count = 0;
        // An offset above 4096 is taken as an unloaded or unreadable table.
        if (!Utils.TryReadRaw(buffer + 0x10, &offset, 4) || offset > 4096) return 0;
        if (!Utils.TryReadRaw(buffer + (nint)offset + 8, &count, 4) || index >= count) return 0;
        // For offset 0x20, stride 48 and index 2, the row is at buffer + 0x20 + 16 + 96 = buffer +
        // 0x90.
        return buffer + (nint)offset + 16 + (nint)(uint)((int)index * stride);
    }

    // The address of the first row of a loaded table and the number of rows.
    internal static unsafe nint Entries(nint tableStatic, out uint count)
    {
        count = 0;
        nint buffer = 0;
        uint offset = 0, c = 0;
        if (!Utils.TryReadRaw(tableStatic, &buffer, 8) || buffer < 0x10000) return 0;
        if (!Utils.TryReadRaw(buffer + 0x10, &offset, 4) || offset > 4096) return 0;
        if (!Utils.TryReadRaw(buffer + (nint)offset + 8, &c, 4)) return 0;
        count = c;
        return buffer + (nint)offset + 16;
    }

    internal static unsafe string Text(nint tableStatic, uint index, int stride)
    {
        // The stride is capped at 256 so the row fits the stack buffer below.
        if (stride <= 0 || stride > 256) return null;
        var entry = EntryAddress(tableStatic, index, stride);
        if (entry == 0) return null;
        var bytes = stackalloc byte[256];
        if (!Utils.TryReadRaw(entry, bytes, stride)) return null;
        // The row is a NUL-terminated string in the game's encoding, not UTF8.
        int n = 0;
        while (n < stride && bytes[n] != 0) n++;
        // An empty row gives null, not an empty string.
        return n == 0 ? null : GameText.Decode(new ReadOnlySpan<byte>(bytes, n)).Trim();
    }
}
