using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// The backlog reader: while it's open, speaks the line under its cursor with its speaker, or
/// the choice made and the options offered, and where it sits in the log.
/// </summary>
internal class TextLog
{
    private const uint UpBit = 0x8;
    private const uint ClosingBit = 0x2;
    /// <summary>
    /// An entry count beyond this is taken as a bad read.
    /// </summary>
    private const int MaxEntries = 2000;    // the reader's own capacity
    private const long Registry = 5412040312L;   // the message banks, 64 bytes apart

    private static readonly string[] Tasks = ["itfBacklogDraw", "itfBacklogDraw_KF"];

    private readonly Thread _thread;

    /// <summary>
    /// Starts the polling thread.
    /// </summary>
    internal TextLog()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.TextLog" };
        _thread.Start();
    }

    private unsafe void Poll()
    {
        nint open = 0;       // the reader's work block
        bool fresh = false;  // the reader has just opened
        int spoken = -1;     // the entry last spoken
        int pending = -1;    // an entry whose line didn't read yet
        int misses = 0;      // how often it didn't

        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;

                nint work = OpenLog();
                if (work == 0)
                {
                    open = 0;
                    // The log is closed. With open at 0, the next reader is seen as new and
                    // announced with "Text log."
                    spoken = -1;
                    continue;
                }

                if (work != open)
                {
                    open = work;
                    fresh = true;
                    spoken = -1;
                }

                int index = 0;
                nint list = List(work, out int count);
                // The unsigned compare also rejects a negative index. An entry already spoken is
                // not repeated.
                if (list == 0 || !Utils.TryReadRaw(work + 28, &index, 4) || (uint)index >= (uint)count || index == spoken)
                    continue;

                // A line that doesn't read gets a few more tries before the entry is spoken without it.
                string? line = Line(list, index);
                if (line == null)
                {
                    // A new entry with no line starts its count at 1 and waits. The same entry
                    // falls through on its fifth failed read, about 160 ms after the first, and is
                    // spoken with only its position.
                    if (index != pending || ++misses < 5)
                    {
                        if (index != pending)
                        {
                            pending = index;
                            misses = 1;
                        }
                        continue;
                    }
                }

                pending = -1;
                misses = 0;
                spoken = index;
                // Index 2 of 12 on a fresh open reads "Text log. Speaker: line. 3 of 12."
                Speech.SayAsync($"{(fresh ? "Text log. " : "")}{(line != null ? Sentence(line) + " " : "")}{index + 1} of {count}.", true);
                fresh = false;
            }
            catch (Exception ex)
            {
                Utils.LogError($"[TextLog] poll failed: {ex.GetType().Name}: {ex.Message}");
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>The work block of a backlog reader that is up and not closing, or 0.</summary>
    private static unsafe nint OpenLog()
    {
        foreach (string task in Tasks)
        {
            nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(task));
            uint flags = 0;
            // A reader that is closing is skipped, so the other task name still gets a chance.
            if (work != 0 && Utils.TryReadRaw(work + 12, &flags, 4) && (flags & UpBit) != 0 && (flags & ClosingBit) == 0)
                return work;
        }
        return 0;
    }

    /// <summary>The reader's entry list and its count, or 0.</summary>
    private static unsafe nint List(nint work, out int count)
    {
        count = 0;
        nint owner = 0;
        nint list = 0;
        int entries = 0;
        // Pointers below 65536 count as unreadable. The entry count must be between 1 and
        // MaxEntries.
        if (!Utils.TryReadRaw(work, &owner, 8) || owner < 65536
            || !Utils.TryReadRaw(owner + 8, &list, 8) || list < 65536
            || !Utils.TryReadRaw(list, &entries, 4)
            || entries <= 0 || entries > MaxEntries)
            return 0;

        count = entries;
        return list;
    }

    /// <summary>The entry's line with its speaker, or the choice it records.</summary>
    private static unsafe string? Line(nint list, int index)
    {
        nint node = 0;
        nint entry = 0;
        if (!Utils.TryReadRaw(list + 8, &node, 8)) return null;

        // This walks a linked list from the head at list+8. Each node's next pointer sits at +16.
        for (int step = 0; step < index; step++)
        {
            if (node < 65536 || !Utils.TryReadRaw(node + 16, &node, 8)) return null;
        }

        if (node < 65536 || !Utils.TryReadRaw(node + 24, &entry, 8) || entry < 65536) return null;

        // Message, bank, page (or the hidden options of a choice), and the option chosen.
        int* fields = stackalloc int[4];
        if (!Utils.TryReadRaw(entry + 4, fields, 16)) return null;
        int message = fields[0], bank = fields[1], page = fields[2], chosen = fields[3];

        nint file = 0;
        nint header = 0;
        // There are 64 banks, each a 64-byte slot in the registry.
        if (bank < 0 || bank >= 64
            || !Utils.TryReadRaw((nint)Registry + bank * 64, &file, 8) || file < 65536
            || !Utils.TryReadRaw(file + 8, &header, 8) || header < 65536)
            return null;

        uint messages = 0, type = 0, offset = 0;
        if (!Utils.TryReadRaw(header + 24, &messages, 4) || (uint)message >= messages) return null;

        // The message table starts at header+32 with 8 bytes per message: type, then offset.
        // Message 3 sits at header+56.
        nint slot = header + 32 + (nint)message * 8;
        if (!Utils.TryReadRaw(slot, &type, 4) || !Utils.TryReadRaw(slot + 4, &offset, 4)
            || offset == 0 || offset > 4194304)
            return null;

        // The offset counts from its own field at slot+4, not from the header.
        nint record = slot + 4 + (nint)offset;
        nint ctx = entry + 24 - 472;
        // Type 1 records are choices. For these, page holds the mask of hidden options.
        if (type == 1) return Choice(record, ctx, page, chosen);

        ushort pages = 0;
        // The page count is at +24, and 4-byte page offsets start at +28.
        if (!Utils.TryReadRaw(record + 24, &pages, 2) || page < 0 || page >= pages) return null;

        string? text = PageText(record + 28 + (nint)page * 4, ctx);
        if (text == null) return null;

        string? speaker = DialogueReader.SpeakerOf(header, record);
        return speaker == null ? text : speaker + ": " + text;
    }

    /// <summary>The option chosen and the others offered.</summary>
    private static unsafe string? Choice(nint record, nint ctx, int hidden, int chosen)
    {
        ushort options = 0;
        if (!Utils.TryReadRaw(record + 26, &options, 2) || options > 32 || options == 0) return null;

        var shown = new List<string?>();
        for (int option = 0; option < options; option++)
        {
            // Bit n set hides option n. The value of chosen indexes only the options left. With 3
            // options and mask 0b010, options 0 and 2 stay, and chosen 1 is option 2.
            if ((hidden & 1 << option) == 0)
                shown.Add(PageText(record + 32 + (nint)option * 4, ctx));
        }

        if ((uint)chosen >= (uint)shown.Count) return null;

        // Options whose text didn't read are dropped here but still hold their place for chosen.
        var others = shown.Where((o, i) => i != chosen && o != null).Select(o => o!).ToList();
        string? picked = shown[chosen];
        // If the picked text didn't read, it is named by its position among the options shown.
        string said = picked != null ? Sentence("Chose " + picked) : $"Chose option {chosen + 1}.";
        return others.Count <= 0 ? said : said + " Also offered: " + Sentence(string.Join(", ", others));
    }

    private static unsafe string? PageText(nint slotAt, nint ctx)
    {
        uint offset = 0;
        // The offset counts from its own field. An offset of 0 or one over 4 MiB means no text.
        if (!Utils.TryReadRaw(slotAt, &offset, 4) || offset == 0 || offset > 4194304) return null;

        string text = DialogueReader.ReadText(slotAt + (nint)offset, ctx, false, null).Trim();
        return text.Length <= 0 ? null : text;
    }

    /// <summary>
    /// An ellipsis counts as an ending, so no period is added after one.
    /// </summary>
    private static string Sentence(string s) =>
        s.Length <= 0 || !".?!…".Contains(s[^1]) ? s + "." : s;
}
