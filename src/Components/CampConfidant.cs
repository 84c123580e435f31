using System;
using System.Collections.Generic;
using System.Linq;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

// The Confidant page of the camp menu, and the same pages opened from a Confidant's own screen. On the list it says
// the arcana, name and rank under the cursor; on the detail page the rank's help line and the profile for that rank;
// on the ability pages the abilities learned and the one in progress. The detail pages also fill a console panel with
// the same rows.
internal class CampConfidant
{
    private const string TaskName = "CAMP_MAIN";
    private const int StateCommand = 6;
    private const int CommandConfidant = 5;
    private const int ListInput = 4;
    private const int Details = 6;
    private const int AbilityPage = 7;
    private const int AbilityList = 8;
    private const int WorkBytes = 16;
    private const int Block = 0x4FA48;
    private const string BondTask = "CMM_COMMU_FUNC_CONF";
    private const int BondBlock = 0x180;
    private const int ListCursor = 0x280;
    private const int ListScroll = 0x282;
    private const int AbilityCursor = 0x284;
    private const int ListRows = 0x708;
    private const int RowStride = 24;
    private const int ListTotal = 0x960;
    private const int ProfileRow = 0xCE0;
    private const int Learned = 0xD10;
    private const int LearnedCount = 0xDD4;
    private const int NextAbility = 0xDDC;
    private const int ListedCount = 0xEA8;
    private const int AbilityStride = 20;
    private const uint MemberAltFlag = 0x40000110;
    private const uint SecondNameFlag = 0x4000009B;
    private const string Look = "Joker glances back over his shoulder on the right, against a red street; the Confidants stack down the left, each with its arcana and rank in big hand-cut numbers.";

    private readonly System.Threading.Thread _thread;

    internal CampConfidant()
    {
        // The panel is set up before the poll thread can call Panel.
        MenuPanel.Init();
        _thread = new System.Threading.Thread(Poll) { IsBackground = true, Name = "P5RAccess.CampConfidant" };
        _thread.Start();
    }

    private long _panelAt;
    private string _panelKey = "";
    private static (string header, short row, string said) _details;

    private unsafe void Poll()
    {
        var work = stackalloc byte[WorkBytes];
        var buf = stackalloc byte[RowStride];
        string lastRow = null, lastHeaded = null;
        int lastState = -1;
        int lastCursor = -1;
        bool page = true;
        while (true)
        {
            System.Threading.Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;
                // Leaving both tasks resets everything, so the next visit gets the look and the
                // list question again.
                if (!Source(work, out var block, out int state, out bool bond))
                {
                    lastHeaded = null;
                    lastRow = null;
                    lastState = lastCursor = -1;
                    page = true;
                    // _details is static. Clearing it here keeps a line from outliving the page.
                    _details = default;
                    Panel(null);
                    continue;
                }
                // Other steps clear the line memory and the panel but keep lastState, lastCursor
                // and page. This includes the -1 given for unmapped Confidant-screen steps.
                if (state != ListInput && state != Details && state != AbilityPage && state != AbilityList)
                {
                    lastHeaded = null;
                    lastRow = null;
                    _details = default;
                    Panel(null);
                    continue;
                }

                short cursorRow = 0, scroll = 0, total = 0;
                if (!Utils.TryReadRaw(block + ListCursor, &cursorRow, 2) || !Utils.TryReadRaw(block + ListScroll, &scroll, 2)
                    || !Utils.TryReadRaw(block + ListTotal, &total, 2))
                    continue;
                // The row on screen plus the scroll offset gives the list index. Row 3 with scroll
                // 5 is entry 8, said as "9 of" the total.
                int cursor = cursorRow + scroll;
                // The unsigned compare also rejects a negative index. A total above 40 is skipped
                // as a bad read.
                if (total <= 0 || total > 40 || (uint)cursor >= (uint)total)
                    continue;
                if (!Utils.TryReadRaw(block + ListRows + cursor * RowStride, buf, RowStride))
                    continue;

                // Each 24-byte row holds the arcana at byte 1, the Confidant id at byte 2 and the
                // rank as a ushort at 4.
                int arcana = buf[1];
                int id = buf[2];
                int rank = *(ushort*)(buf + 4);
                var name = Name(id);
                var arcanaName = ItemText.Name(0, arcana);
                // A row with no name is skipped. A missing arcana only drops it from the line.
                if (name == null) continue;

                string header = arcanaName == null ? $"{name}, rank {rank}" : $"{name}, {arcanaName} Arcana, rank {rank}";

                // The list page needs no panel; the detail pages fill it with the Confidant's rows.
                if (state == ListInput) Panel(null);
                else Panel($"confidant|{id}|{rank}", () => Rows(block, id, rank, name, arcanaName));

                string said = state switch
                {
                    ListInput => $"{(arcanaName != null ? arcanaName + ", " : "")}{name}, rank {rank}, {cursor + 1} of {total}",
                    Details => CachedDetails(block, id, rank, header),
                    AbilityPage => AbilitySummary(block),
                    _ => AbilityItem(block),
                };
                if (said == null) continue;
                // As on the calendar, a line is said once it has been built on two polls in a row
                // and differs from the last one said.
                bool headed = said == lastRow;
                lastRow = said;
                if (!headed || said == lastHeaded) continue;
                lastHeaded = said;
                // The question is asked only on arriving at the list from another page or from
                // outside.
                if (state == ListInput && lastState != ListInput)
                    said = "Whose details do you want to view? " + said;
                // The ability pages are headed with the Confidant when the cursor moved or they were just entered.
                if (state is AbilityPage or AbilityList)
                    if (lastCursor != cursor || lastState < Details)
                        said = header + ". " + said;
                (lastState, lastCursor) = (state, cursor);
                if (page)
                {
                    page = false;
                    // When opened from a Confidant's own screen, the look and "Confidant." are
                    // left out, but page is still used up.
                    if (!bond)
                        said = Looks.After("Confidant. " + said, "camp.confidant", Look);
                }
                Speech.SayAsync(said, true);
            }
            catch (Exception ex)
            {
                Utils.LogError($"[Confidant] poll failed: {ex.GetType().Name}: {ex.Message}");
                System.Threading.Thread.Sleep(1000);
            }
        }
    }

    // The camp menu's page, or else the Confidant screen's own task, whose steps 4, 2 and 3 map to the detail and
    // ability pages. Returns false once neither task is running.
    private unsafe bool Source(byte* w, out nint block, out int step, out bool bond)
    {
        block = 0;
        step = -1;
        bond = false;
        var t = TaskRegistry.FindNode(TaskName);
        var wp = TaskRegistry.WorkOf(t);
        // The camp menu is checked first, so it wins when both tasks are running.
        if (wp != 0 && Utils.TryReadRaw(wp, w, WorkBytes) && *(int*)w == StateCommand && *(short*)(w + 10) == CommandConfidant)
        {
            block = wp + Block;
            step = *(int*)(w + 4);
            return true;
        }
        t = TaskRegistry.FindNode(BondTask);
        wp = TaskRegistry.WorkOf(t);
        // Only the step is read from the Confidant screen's task.
        if (wp == 0 || !Utils.TryReadRaw(wp, w, 4))
            return false;
        block = wp + BondBlock;
        // Any other step becomes -1, which Poll treats as being off the pages.
        step = *(int*)w switch { 4 => Details, 2 => AbilityPage, 3 => AbilityList, _ => -1 };
        bond = true;
        return true;
    }

    // The detail page's console panel, rebuilt at most every half second for the same Confidant and rank.
    private void Panel(string key, Func<List<PanelCursor.Row>> build = null)
    {
        if (key == null)
        {
            // Clearing only when a panel is up avoids clearing on every poll while off the detail
            // pages.
            if (_panelKey.Length > 0)
            {
                MenuPanel.Clear(this);
                _panelKey = "";
            }
            return;
        }
        var now = Environment.TickCount64;
        // The same key within 500 ms is skipped. After that the rows are rebuilt, and a new key
        // rebuilds at once.
        if (key == _panelKey && now - _panelAt < 500)
            return;
        var rows = build();
        // An empty build leaves the old panel and key as they were.
        if (rows.Count == 0) return;
        MenuPanel.Set(this, key, rows);
        _panelKey = key;
        _panelAt = now;
    }

    private static unsafe List<PanelCursor.Row> Rows(nint block, int id, int rank, string name, string arcana)
    {
        var header = new List<string> { name };
        if (arcana != null) header.Add(arcana + " Arcana");
        header.Add($"rank {rank}");
        var rows = new List<PanelCursor.Row>
        {
            new(string.Join(", ", header) + ".", header),
        };

        if (rank is >= 1 and <= 10)
        {
            // For example, Confidant 9 at rank 3 reads "commu09_lv03". Ranks outside 1..10 get no
            // help line.
            var help = Help.Read($"commu{id:D2}_lv{rank:D2}");
            if (help != null)
                rows.Add(new PanelCursor.Row(help, [help]));
        }

        short row = -1;
        if (Utils.TryReadRaw(block + ProfileRow, &row, 2) && Profile(row, rank) is { } profile)
        {
            rows.Add(new PanelCursor.Row(profile, [profile]));
        }

        if (Abilities(block, out int learned, out int listed))
        {
            var ranks = new List<string>();
            for (int i = 0; i < learned; i++)
                if (Ability(block + Learned + i * AbilityStride, out _, out var n, out var h))
                    ranks.Add(h == null ? n : $"{n}. {h}");
            // Listed above learned means one ability is in progress.
            if (listed > learned && Ability(block + NextAbility, out int next, out var nextName, out var nextHelp))
                ranks.Add($"Next ability, rank {next}: {nextName}{(nextHelp == null ? "" : ". " + nextHelp)}");
            rows.Add(new PanelCursor.Row(ranks.Count > 0
                ? "Abilities. " + string.Join(" ", ranks.Select(i => i.EndsWith('.') ? i : i + "."))
                : "No abilities yet.", ranks));
        }
        return rows;
    }

    internal static string Name(int id)
    {
        // Two Confidants take their name from the second table while a flag is up.
        if (id == 9 && GameFlags.IsSet(164) == true)
            return FtdTable.Text(NameTableExtra, 0, 64);
        if (id == 12 && GameFlags.IsSet(SecondNameFlag) == true)
            return FtdTable.Text(NameTableExtra, 1, 64);
        return FtdTable.Text(NameTable, (uint)id, 64);
    }

    private static readonly nint NameTable = unchecked((nint)0x1428C4410), NameTableExtra = unchecked((nint)0x1428C4418);

    private static readonly NamedMessages Help = new(0x1428C4328);

    // The detail page's line is cached for as long as the header and the profile row hold still.
    private static unsafe string CachedDetails(nint block, int id, int rank, string header)
    {
        short row = -1;
        if (!Utils.TryReadRaw(block + ProfileRow, &row, 2))
            return null;
        // Cached so the message lookups aren't redone on every 40 ms poll. A null line is never
        // reused.
        if (_details.said != null && _details.header == header && _details.row == row)
            return _details.said;
        string said = DetailsLine(block, id, rank, header);
        _details = (header, row, said);
        return said;
    }

    private static unsafe string DetailsLine(nint block, int id, int rank, string header)
    {
        short row = -1;
        if (!Utils.TryReadRaw(block + ProfileRow, &row, 2))
            return null;
        // The header, the rank's help line, then the profile for that rank.
        string said = header;
        if (rank is >= 1 and <= 10 && Help.Read($"commu{id:D2}_lv{rank:D2}") is { } help)
            said += ". " + help;
        if (Profile(row, rank) is { } profile)
            said += " " + profile;
        return said + " Right: abilities.";
    }

    private static readonly nint MemberTable = unchecked((nint)0x1428C4360), MemberTableAlt = unchecked((nint)0x1428C4400), AbilityNames = MemberTable + 0x108;
    private static readonly NamedMessages AbilityHelp = new(0x1428C4408);

    private static unsafe string Profile(int row, int rank)
    {
        // One message id per rank in the row, led by the speaker's name when one is found.
        if (row < 0 || rank is < 1 or > 10) return null;
        // For row 9 while the flag is set, the alternative table's first entry replaces the row.
        var profile = row == 9 && GameFlags.IsSet(MemberAltFlag) == true
            ? FtdTable.EntryAddress(MemberTableAlt, 0, AbilityStride)
            : FtdTable.EntryAddress(MemberTable, (uint)row, AbilityStride);
        ushort page = 0;
        // Rank r's message id is the ushort at (r - 1) × 2, so rank 4 is at byte 6. An id of 0
        // means no profile for that rank.
        if (profile == 0 || !Utils.TryReadRaw(profile + (rank - 1) * 2, &page, 2) || page == 0)
            return null;
        var text = Help.Read(page);
        if (text == null)
            return null;
        // The speaker's name is either the page's own name with "_name" after it, or the message just before it.
        var said = Help.NameOf(page);
        var speaker = (said != null ? Help.Read(said + "_name") : null)
            ?? (Help.NameOf((ushort)(page - 1)) is { } f && f.EndsWith("_name") ? Help.Read((ushort)(page - 1)) : null);
        return speaker != null ? $"{speaker}. {text}" : text;
    }

    // The ability summary page: the abilities learned, then the one in progress if there is one.
    private static string AbilitySummary(nint block)
    {
        if (!Abilities(block, out int learned, out int listed))
            return null;
        var done = new List<string>();
        string said;
        // Learned entries without a name are left out of the list, though learned still counts
        // them.
        for (int i = 0; i < learned; i++)
            if (Ability(block + Learned + i * AbilityStride, out _, out var name, out _))
                done.Add(name);
        said = done.Count > 0 ? $"Abilities: {string.Join(", ", done)}." : "No abilities yet.";
        if (listed > learned && Ability(block + NextAbility, out int rank, out var inProgress, out _))
            said += $" Next ability: {inProgress}, at rank {rank}.";
        return said + " View Confidant Abilities?";
    }

    // The ability list: the learned abilities, then the one in progress, each with its help lines.
    private static unsafe string AbilityItem(nint block)
    {
        short index = 0;
        if (!Abilities(block, out int learned, out int listed) || !Utils.TryReadRaw(block + AbilityCursor, &index, 2))
            return null;
        if ((uint)index >= (uint)listed)
            return null;
        // The in-progress entry can only be the last index, since listed is at most learned + 1.
        // With learned 3 and listed 4, index 3 reads NextAbility and says "4 of 4".
        bool current = index >= learned;
        if (!Ability(current ? block + NextAbility : block + Learned + index * AbilityStride, out int rank, out var name, out var help))
            return null;
        var said = current ? $"Next ability, rank {rank}: {name}" : name;
        said += $", {index + 1} of {listed}.";
        return help != null ? $"{said} {help}" : said;
    }

    // Up to ten learned abilities; the listed count is the same or one more while one is in progress.
    private static unsafe bool Abilities(nint block, out int learned, out int total)
    {
        int done = 0;
        short shown = 0;
        // The outs are zero whenever this returns false.
        learned = total = 0;
        if (!Utils.TryReadRaw(block + LearnedCount, &done, 4)
            || !Utils.TryReadRaw(block + ListedCount, &shown, 2))
            return false;
        if (done < 0 || done > 10 || shown < done || shown > done + 1)
            return false;
        learned = done;
        total = shown;
        return true;
    }

    // An ability entry: rank, then its name id at +4 and its help id at +12.
    private static unsafe bool Ability(nint entry, out int rank, out string name, out string help)
    {
        var buf = stackalloc byte[AbilityStride];
        rank = 0;
        name = help = null;
        if (!Utils.TryReadRaw(entry, buf, AbilityStride))
            return false;
        rank = *(ushort*)buf;
        name = FtdTable.Text(AbilityNames, *(ushort*)(buf + 4), 64);
        // An entry without a name fails. A missing help line only leaves help null.
        if (name == null)
            return false;
        help = AbilityHelp.Read(*(ushort*)(buf + 12));
        return true;
    }
}
