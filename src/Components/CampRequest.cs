using System.Text;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// Camp's Requests: three tabs over the thief's request lists - Recent, In Progress and
/// Difficulty - each a list of request ids, named and rated from FTD tables.
///
/// From camp (CAMP_MAIN, state 6, command 6) the page's block sits at work +333640:
/// +36 the tab, +38/+40 the row's offset and index, and from +424 per tab a 16-byte
/// record of the id array's pointer and its count. Sub-state 4 is the list, 6 the info page.
///
/// Away from camp the same lists come from <see cref="HideoutTask"/>, whose state at +6
/// reads 4 for the list and 7 for the info page.
/// </summary>
internal class CampRequest
{
    private const string TaskName = "CAMP_MAIN";
    private const string GaugeTask = "cldGoodGauge"; // the Phan-Site poll widget
    /// <summary>A command is open.</summary>
    private const int StateCommand = 6;
    /// <summary>Command code of the Request entry.</summary>
    private const int CommandRequest = 6;
    /// <summary>The list page's and the info page's sub-states.</summary>
    private const int ListInput = 4;
    private const int InfoInput = 6;
    /// <summary>
    /// Read whenever camp's Request page isn't open.
    /// </summary>
    private const string HideoutTask = "CMP_QUEST_DISP_LIST";
    /// <summary>The hideout task's list and info states (at +6).</summary>
    private const int HideoutList = 4;
    private const int HideoutInfo = 7;
    /// <summary>The request block's offset in CAMP_MAIN's work.</summary>
    private const int Block = 333640;
    /// <summary>
    /// 0x24 is +36, where the tab, offset and index start. 0x1A8 is +424, where the per-tab list
    /// records start.
    /// </summary>
    const int TabAt = 0x24, Lists = 0x1A8;
    /// <summary>The flag under which unfinished requests read as unknown.</summary>
    private const uint LateFlag = 0x40000102;
    /// <summary>Request status codes.</summary>
    private const int Unidentified = 1, Done = 5, Unknown = 6;

    /// <summary>The Phantom Thieves screen's look: the phone and today's poll on the left, the requests on the right.</summary>
    private const string Look =
        "Joker's silhouette grins at his phone on the left, the Phan-Site poll and its comments below him; on the right, three tabs over a list of requests, each with its progress stamp, its title and a big difficulty letter.";
    /// <summary>Key actions for the tabs' Left/Right.</summary>
    private const int TabLeftAction = 0x10, TabRightAction = 0x11;
    /// <summary>The difficulty letters, for difficulties 1 to 5.</summary>
    private const string Letters = "DCBAS";

    /// <summary>
    /// Indexed by the tab, 0 to 2. See TabName.
    /// </summary>
    private static readonly string[] TabNames = { "Recent", "Progress", "Difficulty" };
    /// <summary>FTD tables: the request names, the target names, the request entries and the 8-byte status records.</summary>
    private static readonly nint Names = unchecked((nint)0x1428C4188);
    private static readonly nint Targets = unchecked((nint)0x1428C4190);
    private static readonly nint Data = unchecked((nint)0x1428C4140);
    private static readonly nint Records = unchecked((nint)0x142865578);
    /// <summary>The message banks and the index of the one in use.</summary>
    private static readonly nint Banks = unchecked((nint)0x142952E78);
    private static readonly nint BankIndex = unchecked((nint)0x14240ECA4);

    /// <summary>
    /// Only a definite true counts. Anything else reads as not late.
    /// </summary>
    private static bool Late() => GameFlags.IsSet(LateFlag) is true;

    private readonly Thread _thread;

    internal CampRequest()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.CampRequest" };
        _thread.Start();
    }

    /// <summary>The Phan-Site poll's figure as the widget shows it ("71.7" - tenths), or null.</summary>
    private static unsafe bool PhanSite(out string? figure)
    {
        figure = null;
        nint w = TaskRegistry.WorkOf(TaskRegistry.FindNode(GaugeTask));
        int tenths = 0;
        uint fetching = 0;
        // +6708: the figure in tenths; +6732 bit 0: still fetching.
        if (w == 0 || !Utils.TryReadRaw(w + 6708, &tenths, 4)
            || !Utils.TryReadRaw(w + 6732, &fetching, 4) || (fetching & 0x1) != 0 || tenths is < 0 or > 1000)
            return false;
        // Tenths split into whole and fraction: 717 gives "71.7". The 0 to 1000 gate keeps this
        // within 0.0 to 100.0.
        figure = $"{tenths / 10}.{tenths % 10}";
        return true;
    }

    private unsafe void Poll()
    {
        // Sized by TabLeftAction's value, 16: enough for the state at +0, the sub-state at +4 and
        // the command at +10.
        var w = stackalloc byte[TabLeftAction];
        // Three shorts read in one go: the tab, the row offset and the row index.
        var sel = stackalloc short[3];
        string? last = null, spoken = null; // the current line, and the last one said
        // lastState and lastTab change only when a line is spoken, so prefixes follow what was
        // heard.
        int lastState = 0, lastTab = -1;
        bool first = true;
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;
                nint block;
                int state;
                if (Screen(w) is { } screen) { block = screen.block; state = screen.state; }
                else
                {
                    // Off the list's screens: the next entry is a fresh first one.
                    spoken = null; last = null; first = true; lastState = 0; lastTab = -1;
                    continue;
                }
                // last is cleared so the two-poll hold starts over. spoken is kept, so returning
                // to the same line stays quiet.
                if (state != ListInput && state != InfoInput) { last = null; continue; }
                if (!Utils.TryReadRaw(block + TabAt, sel, 6)) continue; // +36 tab, +38 row, +40 count
                // Offset 5 and index 2 give row 7 of the tab's list.
                int tab = *sel, row = sel[1] + sel[2]; // offset plus index
                string? line = state == InfoInput ? InfoLine(block, tab, row) : RowLine(block, tab, row);
                if (line is null) continue;
                // The state and tab are part of the key, so the same text on another tab or page
                // still counts as new.
                string key = $"{state} {tab} {line}";
                // Speak a line once it has held for two polls, and only if it's new.
                bool repeat = key == last, change = key != spoken;
                last = key;
                if (repeat && change)
                {
                    spoken = key;
                    if (first)
                    {
                        first = false;
                        // With the gauge still fetching or unreadable, the poll sentence is left
                        // out.
                        string poll = PhanSite(out var pct) ? $" Phan-Site: Do you believe in the Phantom Thieves? Yes, {pct} percent." : "";
                        line = Looks.After($"Request. Which request do you want to view? {TabName(tab)}. {line}{poll}", "camp.request", Look + Keys());
                    }
                    else if (state == InfoInput && lastState != InfoInput)
                        line = "Info. " + line;
                    else if (state == ListInput && tab != lastTab)
                        line = TabName(tab) + ". " + line;
                    lastState = state;
                    lastTab = tab;
                    Speech.SayAsync(line, true);
                }
            }
            catch (Exception ex)
            {
                Utils.LogError("[Request] poll failed: " + ex.GetType().Name + ": " + ex.Message);
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>Camp's request page, or the hideout's: the block, and its list state (-1 for neither page).</summary>
    private static unsafe (nint block, int state)? Screen(byte* w)
    {
        nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
        // Camp's page is checked first. The hideout task is read only when camp's Request command
        // isn't open.
        if (work != 0 && Utils.TryReadRaw(work, w, TabLeftAction)
            && *(int*)w == StateCommand && *(short*)(w + 10) == CommandRequest)
            return (work + Block, *(int*)(w + 4));
        nint hq = TaskRegistry.WorkOf(TaskRegistry.FindNode(HideoutTask));
        short hState = 0;
        if (hq == 0 || !Utils.TryReadRaw(hq + 6, &hState, 2)) return null;
        // The hideout's states are mapped onto camp's sub-state codes so Poll treats both alike.
        // Anything else becomes -1, which Poll skips.
        return (hq, hState switch
        {
            HideoutList => ListInput,
            HideoutInfo => InfoInput,
            _ => -1,
        });
    }

    /// <summary>
    /// Out of range gives "", so a prefix reads as just ". ".
    /// </summary>
    private static string TabName(int tab) => tab is >= 0 and < 3 ? TabNames[tab] : "";
    /// <summary>The tabs' bindings, for the welcome line.</summary>
    private static string Keys()
    {
        string keys = KeyBindings.Keys(TabLeftAction) ?? "Q", more = KeyBindings.Keys(TabRightAction) ?? "E";
        string confirm = KeyBindings.Keys(0) ?? "Space";
        return $" {keys} and {more}: the order. {confirm}: Info, the request's target and how it stands.";
    }

    /// <summary>
    /// A tab's id at a row, or -1 on any gate failing (counts cap at 100). A count of 0
    /// is a tab with nothing under it, so <paramref name="count"/> is still set.
    /// </summary>
    private static unsafe int RequestAt(nint block, int tab, int row, out int count)
    {
        count = 0;
        if (tab is < 0 or > 2) return -1;
        nint list = 0;
        short c = 0;
        // Each tab's record is 16 bytes from +424: a pointer at +0, then a short count at +8. Tab
        // 2 is at 424 + 32 = 456.
        if (!Utils.TryReadRaw(block + Lists + tab * TabLeftAction, &list, 8)
            || !Utils.TryReadRaw(block + Lists + tab * TabLeftAction + 8, &c, 2)) return -1;
        count = c;
        // A pointer below 0x10000 is refused.
        if (c is <= 0 or > 100 || row < 0 || row >= c || list < 0x10000) return -1;
        ushort id = 0;
        // Ids sit in 4-byte slots but only their low 16 bits are used. Only 1 to 99 are accepted.
        return Utils.TryReadRaw(list + row * 4, &id, 2) && id is > 0 and < 100 ? id : -1;
    }

    /// <summary>The list page's line for the highlighted row.</summary>
    private static string? RowLine(nint block, int tab, int row)
    {
        int id = RequestAt(block, tab, row, out int n);
        // Checked before the id, so an empty tab is still spoken even though no id exists.
        if (n == 0) return "No requests.";
        // Any other failure gives null, so Poll stays quiet rather than speak a partial line.
        if (id < 0) return null;
        if (Request(id) is not { } line) return null;
        return $"{line}, {row + 1} of {n}.";
    }

    /// <summary>
    /// The info page: the highlighted request's title and state, its target, and the
    /// message line its entry holds for the current status.
    /// </summary>
    private static unsafe string? InfoLine(nint block, int tab, int row)
    {
        int id = RequestAt(block, tab, row, out int n);
        if (id < 0 || Request(id) is not { } line) return null;
        nint entry = FtdTable.EntryAddress(Data, (uint)id, TabAt);
        if (entry == 0) return null;
        // Under the late flag a raw 3 reads as 6 (Unknown). Raw 0 and 5 are kept.
        int raw = RawStatus(id), status = Status(raw);
        byte flags = 0;
        // If the read fails, flags stays 0 and the target reads "Who could it be...?".
        Utils.TryReadRaw(entry, &flags, 1);
        // The real target name appears when the raw status is 2 or more, or under the late flag
        // for any status but 0 and done.
        string target = Late() && raw != 0 && raw != Done || raw >= 2
            ? FtdTable.Text(Targets, (uint)(id - 1), 64) ?? ""
            : (flags & 2) != 0 ? "Gather information" : "Who could it be...?";
        var gist = new StringBuilder(line + ".");
        if (target != "") gist.Append($" Target: {target}.");
        int messageAt = -1;
        // One message index per status, 4 bytes apart from entry +8: status 5 is at +28. The index
        // stays -1 if unread.
        if (status is >= 0 and <= 6) Utils.TryReadRaw(entry + 8 + status * 4, &messageAt, 4);
        if (messageAt >= 0 && Message(messageAt) is { Length: > 0 } caption)
            gist.Append(' ').Append(caption);
        // The position goes last, after the target and caption.
        gist.Append($" {row + 1} of {n}.");
        return gist.ToString();
    }

    /// <summary>One name/title line for request <paramref name="id"/> (1-based), or null.</summary>
    private static unsafe string? Request(int id)
    {
        string? name = FtdTable.Text(Names, (uint)(id - 1), 64);
        nint entry = FtdTable.EntryAddress(Data, (uint)id, TabAt);
        if (name is null || entry == 0) return null;
        int status = Status(RawStatus(id));
        // For example status 3 gives "Identified, ". Status 0 or an unlisted value gives no tag.
        string tag = status switch { Unidentified => "Unidentified, ", >= 2 and <= 4 => "Identified, ", Done => "Done, ", Unknown => "Unknown, ", _ => "" };
        byte difficulty = 0, person = 0;
        // A failed read leaves 0, and 0 gives no letter.
        Utils.TryReadRaw(entry + 2, &difficulty, 1);
        // Bit 0 of the status record's +2 byte marks a new request.
        Utils.TryReadRaw(Records + id * 8 + 2, &person, 1);
        // Difficulty 1 is D and 5 is S. An unidentified request never shows its letter.
        string letter = status == Unidentified ? ", difficulty unknown" : difficulty is >= 1 and <= 5 ? $", difficulty {Letters[difficulty - 1]}" : "";
        // For example "New. Identified, " followed by the name and ", difficulty B".
        return (person & 0x1) != 0 ? "New. " + tag + name + letter : tag + name + letter;
    }

    /// <summary>Record <paramref name="id"/>'s raw status byte (+3), or 0.</summary>
    private static unsafe int RawStatus(int id)
    {
        byte raw = 0;
        // Records are 8 bytes per id, with the status at +3: id 4 reads Records + 35.
        if (!Utils.TryReadRaw(Records + id * 8 + 3, &raw, 1)) return 0;
        return raw;
    }

    /// <summary>Under the late flag every status but 0 and done reads as unknown.</summary>
    private static int Status(int raw) => raw is 0 or Done || !Late() ? raw : Unknown;

    /// <summary>A line from the message bank in use, by index.</summary>
    private static unsafe string? Message(int index)
    {
        int count = 0;
        nint bank = 0, block = 0;
        // The index picks a bank 64 bytes apart. Anything outside 0 to 64 is taken as a bad read.
        if (!Utils.TryReadRaw(BankIndex, &count, 4) || count is < 0 or > 64) return null;
        // Both pointers must be at least 0x10000 before they are followed.
        if (!Utils.TryReadRaw(Banks + count * 64, &bank, 8) || bank < 0x10000) return null;
        if (!Utils.TryReadRaw(bank + 8, &block, 8) || block < 0x10000) return null;
        return MessagePanel.ReadMessageAt(block, index)?.Trim();
    }
}
