/*
 * Reads the field banner task's work block, found through the task registry by name and function
 * offset, and turns it into text. Line joins a countdown title and days left, the met line, and
 * every revealed goal slot. Goals and BattleGoals read the same six goal records but split on the
 * block's mode word. Each text index is resolved through an FTD pointer held in the block, and a
 * failed read yields null or skips that piece.
 */
using System.Collections.Generic;

namespace p5r.accessibility.Native;

/// <summary>Mission status (incl. Big Mission) from the persistent FLD banner task's own work block.</summary>
internal static unsafe class MissionBanner
{
    private static readonly nint DaysLeft = unchecked((nint)0x142855858);
    /// <summary>
    /// Indexed by the status word at +0x1C0.
    /// </summary>
    private static readonly string[] Titles =
    [
        "Days until Expulsion", "Days until Expulsion",
        "Days until Exhibit Ends", "Days until Exhibit Ends",
        "Days until Pics Leaked", "Days until Pics Leaked",
        "Days until The Cleanse", "Days until The Cleanse",
        "Days until Haru is Sold Off", "Days until Haru is Sold Off",
        "Days until Investigation", "Days until Investigation",
        "Days until Ballot Count", "Days until Ballot Count",
        "Days until Legal Action", "Days until Legal Action",
        "Days until Reported to Police", "Days until PM Shido is Born", "Days until PM Shido is Born",
        "Days until Rearrest",
        "Day of Reckoning",
        "Days until Maruki Acts", "Days until Maruki Acts",
        "Day of Fates",
    ];

    private const string TaskName = "draw mission list(FLD)";
    private const int BannerFunction = 0x0128E9A0;
    private const int ModeBattle = 1;

    /// <summary>The persistent banner's countdown, status and goal lines as one line. Null when the banner is
    /// absent or shows nothing.</summary>
    internal static string? Line()
    {
        // A zero work address means no banner task was found, so there is nothing to read.
        nint workAddr = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName, BannerFunction));
        if (workAddr == 0) return null;
        nint daysFtd = 0, goalFtd = 0;
        uint tabActive = 0;
        int daysIndex = 0, status = 0, daysLeft = 0;
        // Both FTD pointers must read or the whole line is dropped; whether they point anywhere is
        // checked later in Text.
        if (!Utils.TryReadRaw(workAddr + 0x38, &daysFtd, 8) || !Utils.TryReadRaw(workAddr + 0x58, &goalFtd, 8))
            return null;

        var parts = new List<string>();

        // Bit 0 at +0xB0 gates the countdown and met line; without it only goal lines remain.
        if (Utils.TryReadRaw(workAddr + 0xB0, &tabActive, 4) && (tabActive & 1) != 0
            && Utils.TryReadRaw(workAddr + 0xB4, &daysIndex, 4))
        {
            // The unsigned compare also rejects negative status: -1 becomes 0xFFFFFFFF, far past
            // the table.
            if (Utils.TryReadRaw(workAddr + 0x1C0, &status, 4) && (uint)status < (uint)Titles.Length)
            {
                string title = Titles[status];
                // "Day of" titles name the day itself and carry no count; other titles need
                // daysLeft above zero, so a zero or unreadable count drops the title.
                if (title.StartsWith("Day of"))
                    parts.Add(title);
                else if (Utils.TryReadRaw(DaysLeft, &daysLeft, 4) && daysLeft > 0)
                    parts.Add($"{title}: {daysLeft}");
            }
            if (Text(daysFtd, daysIndex) is string met) parts.Add(met);
        }

        parts.AddRange(GoalSlots(workAddr, goalFtd));

        // Example: "Days until Expulsion: 5" and one goal "G" give "Days until Expulsion: 5. G."
        return parts.Count > 0 ? string.Join(". ", parts) + "." : null;
    }

    /// <summary>The banner's revealed goal lines outside battle missions. Null when the banner is absent or in
    /// battle mode.</summary>
    internal static List<string>? Goals()
    {
        nint workAddr = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName, BannerFunction));
        int mode = 0;
        nint goalFtd = 0;
        // Mode equal to ModeBattle belongs to BattleGoals, so this returns null there.
        if (workAddr == 0
            || !Utils.TryReadRaw(workAddr + 0x08, &mode, 4) || mode == ModeBattle
            || !Utils.TryReadRaw(workAddr + 0x58, &goalFtd, 8)) return null;
        return GoalSlots(workAddr, goalFtd);
    }

    private static List<string> GoalSlots(nint workAddr, nint goalFtd)
    {
        var lines = new List<string>();
        for (int slot = 0; slot < 6; slot++)
        {
            // Six records 0x118 bytes apart from +0x1C8; flag bit 0 marks a revealed slot, and a
            // failed read skips only that slot.
            nint rec = workAddr + 0x1C8 + slot * 0x118;
            uint flags = 0;
            int textIndex = 0;
            if (!Utils.TryReadRaw(rec, &flags, 4) || (flags & 1) == 0) continue;
            if (!Utils.TryReadRaw(rec + 4, &textIndex, 4)) continue;
            if (Text(goalFtd, textIndex) is string t) lines.Add(t);
        }
        return lines;
    }

    /// <summary>Battle goals with their text indices, battle mission mode only. Null when the banner is absent
    /// or not in battle mode.</summary>
    internal static List<(int AbilityId, string Goal)>? BattleGoals()
    {
        nint workAddr = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName, BannerFunction));
        int mode = 0;
        nint goalFtd = 0;
        if (workAddr == 0
            || !Utils.TryReadRaw(workAddr + 0x08, &mode, 4) || mode != ModeBattle
            || !Utils.TryReadRaw(workAddr + 0x58, &goalFtd, 8)) return null;

        var list = new List<(int, string)>();
        for (int slot = 0; slot < 6; slot++)
        {
            nint rec = workAddr + 0x1C8 + slot * 0x118;
            uint flags = 0;
            int textIndex = 0;
            if (!Utils.TryReadRaw(rec, &flags, 4) || (flags & 1) == 0) continue;
            if (!Utils.TryReadRaw(rec + 4, &textIndex, 4)) continue;
            // The text index rides along as the tuple's first item.
            if (Text(goalFtd, textIndex) is string t) list.Add((textIndex, t));
        }
        return list;
    }

    /// <summary>An FTD entry: 16-bit count at +14, u32 offsets from ftd+16.</summary>
    private static string? Text(nint ftd, int index)
    {
        ushort count = 0;
        uint offset = 0;
        // Index 0 is rejected, and the 16-bit count at +14 bounds the index; a pointer below
        // 0x10000 counts as unset.
        if (ftd < 0x10000 || index <= 0 || !Utils.TryReadRaw(ftd + 14, &count, 2) || index >= count) return null;
        // Offsets are relative to ftd+16; zero or anything beyond 1 MiB is rejected.
        if (!Utils.TryReadRaw(ftd + 16 + (nint)index * 4, &offset, 4) || offset == 0 || offset > 1 << 20)
            return null;
        var text = ItemText.Decode(ftd + 16 + (nint)offset, 96);
        // A decoded "NULL" is treated as an empty entry.
        return text is null or "NULL" ? null : text;
    }
}
