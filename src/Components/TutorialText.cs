using System.Numerics;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// The tutorial reader: whether it's up, and the category, entry, title and page of what it
/// shows.
/// </summary>
internal static class TutorialText
{
    private const string TaskName = "TUTORIAL_MAIN";

    // The task's state while an entry is showing.
    private const int RunningState = 4;

    internal static bool Showing()
    {
        long now = Environment.TickCount64;
        // The lookup is cached for 250 ms, so FindNode runs at most about four times a second
        // across all callers.
        if (now - Volatile.Read(ref upAt) >= 250)
        {
            Volatile.Write(ref up, TaskRegistry.FindNode(TaskName) != 0 ? 1 : 0);
            Volatile.Write(ref upAt, now);
        }

        return Volatile.Read(ref up) == 1;
    }

    /// <summary>
    /// This starts far in the past so the first call always looks. Subtracting it from TickCount64
    /// stays within long.
    /// </summary>
    private static long upAt = -4611686018427387904L;
    private static int up;

    // Offsets past the main module's base: the category-to-table map (an int per category),
    // the title tables, and the page shown and page count.
    private const int CategoryToTable = 26661712;
    private const int TableBlock = 43357856;
    private const int TitleStride = 64;
    private const int PageAddress = 43358024;
    private const int CountAddress = 43358028;

    internal static unsafe string? Title(int category, int entry)
    {
        // Categories run 0 through 6. A negative entry has no title.
        if ((uint)category > 6 || entry < 0) return null;

        uint tableIndex = 0;
        // The category's table index must be below 64. Its table pointer sits at TableBlock +
        // (index + 2) × 8, so index 3 is +40.
        if (!Utils.TryReadRaw(Utils.BaseAddress + CategoryToTable + category * 4, &tableIndex, 4) || tableIndex >= 64) return null;
        return FtdTable.Text(Utils.BaseAddress + TableBlock + (nint)(tableIndex + 2) * 8, (uint)entry, TitleStride);
    }

    /// <summary>
    /// The entry showing: its category (0..6) and entry, the title it resolves to, and the page
    /// and page count where those read sensibly.
    /// </summary>
    internal static bool TryCurrent(out (int category, int entry) key, out string? title, out int page, out int count)
    {
        key = default;
        title = null;
        page = count = 0;

        unsafe
        {
            nint node = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
            ushort* shorts = stackalloc ushort[3];
            // The first three shorts are state, category and entry. An entry counts only in the
            // running state.
            if (node == 0 || !Utils.TryReadRaw(node, shorts, 6) || shorts[0] != RunningState)
                return false;

            // They are read as signed, so an entry of 0x8000 or more fails the check below.
            key = ((short)shorts[1], (short)shorts[2]);
            if ((uint)key.category > 6 || key.entry < 0) return false;

            title = Title(key.category, key.entry);
            int at = 0, pages = 0;
            // Page and count are taken only when 1 ≤ page ≤ count ≤ 99. Otherwise they stay 0 and
            // the entry still counts as current.
            if (Utils.TryReadRaw(Utils.BaseAddress + PageAddress, &at, 4)
                && Utils.TryReadRaw(Utils.BaseAddress + CountAddress, &pages, 4)
                && pages > 0 && pages <= 99 && at >= 1 && at <= pages)
                (page, count) = (at, pages);
            return true;
        }
    }
}
