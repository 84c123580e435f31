using System.Text;

namespace p5r.accessibility.Native;

/// <summary>
/// The five social stats: points, rank thresholds, rank titles and stat names, read through the game's own tables.
/// Read-only; never saved.
/// </summary>
internal static class SocialStats
{
    private const int Points = 0x28653DC;
    private static readonly nint ThresholdTable = unchecked((nint)0x1428C4368L); // 4 shorts per stat
    private static readonly nint TitleTable = unchecked((nint)0x1428C4420L); // 5 titles of 20 bytes per stat
    private static readonly nint NameTable = unchecked((nint)0x1428C4450L); // 20 bytes per stat

    /// <summary>
    /// The stat's name. Null for an argument outside the five.
    /// </summary>
    internal static string? Name(int stat) => stat is < 0 or >= 5 ? null : FtdTable.Text(NameTable, (uint)stat, 20);

    /// <summary>
    /// Level (1-5) and the rank's title, both through the game's own tables. Null if unreadable.
    /// </summary>
    internal static unsafe (int Level, string? Title)? Get(int stat)
    {
        if (stat is < 0 or >= 5) return null;
        short points = 0;
        // Stats are consecutive shorts, so stat 3 is at Points + 6.
        if (!Utils.TryReadRaw(Utils.BaseAddress + Points + stat * 2, &points, 2)) return null;

        var table = FtdTable.Entries(ThresholdTable, out var count);
        // The stat must also be below the table's own entry count.
        if (table == 0 || stat >= (long)count) return null;

        var r = stackalloc short[4];
        if (!Utils.TryReadRaw(table + stat * 8, r, 8)) return null;

        // Thresholds are increments, not totals. With {10,20,30,40} the running sums are 10, 30,
        // 60, 100. So 35 points gives level 3, 60 points gives level 4, and 100 or more gives
        // level 5.
        var level = 5;
        var sum = 0;
        for (var i = 0; i < 4; i++)
        {
            sum += r[i];
            if (points < sum) { level = i + 1; break; }
        }

        return (level, Title(stat, level));
    }

    /// <summary>
    /// The game's title for a stat at a rank (1-5), trailing nuls trimmed. Null if out of range or unreadable.
    /// </summary>
    internal static unsafe string? Title(int stat, int rank)
    {
        if (stat is < 0 or >= 5 || rank is < 1 or > 5) return null;
        var titles = FtdTable.Entries(TitleTable, out var count);
        if (titles == 0 || stat >= (long)count) return null;

        var p = stackalloc byte[20];
        // Titles are numbered stat * 5 + rank - 1. Stat 2 at rank 3 is entry 12, at byte 240.
        if (!Utils.TryReadRaw(titles + (stat * 5 + rank - 1) * 20, p, 20)) return null;
        var span = new Span<byte>(p, 20);
        var n = 0;
        while (n < 20 && span[n] != 0) n++;
        // A title with no bytes before its nul yields null rather than an empty string.
        return n == 0 ? null : Encoding.UTF8.GetString(p, n);
    }
}
