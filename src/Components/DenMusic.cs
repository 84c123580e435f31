using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// Joker's music studio (DEN > Quests > Music), read with shop semantics: the categories, the track
/// list with ownership, price and the Den's current BGM, the purchase and Change BGM questions, and a
/// panel per track with its text, the medals on hand and the studio keys.
internal sealed class DenMusic
{
    const string TaskName = "MYP_SOUND_VIEWER_PROC";
    const string ResTaskName = "MYP_SOUND_VIEWER_RES_PROC";
    const int StepCategories = 8, StepList = 11, StepBuy = 13;
    const int StepBgm = 15;                                  // change BGM question
    const int StepDefault = 16;                              // BGM reset to the default
    const int ChangeBgmAction = 3;   // key binding action named for Change BGM
    const int DefaultBgmAction = 59; // key binding action named for Default BGM

    // Work-area offsets measured off the live game at the screens above.
    const int OffStep = 2, OffCategory = 8, OffRowInView = 10, OffTop = 12, OffAnswer = 14;
    const int OffRows = 392, RowStride = 12;               // STEP_LIST.ROW_INFO[ROWS]: flag, track, count
    const int OffCount = 1592;
    const int OffTable = 1600;

    const int TrackStride = 16;                            // one record per track in the track table
    /// <summary>
    /// These are offsets from the game's base address. Owned, Unlocked and Seen are bit arrays with
    /// one bit per track, and DenBgm holds the cue of the playing BGM.
    /// </summary>
    const int Owned = 42846160, Unlocked = 42846180, Seen = 42846240, DenBgm = 42372584;
    // RES_DAT message-pointer array: 0 = purchase question, 1 = Change BGM question, 2 + track = the track's panel text.
    const int ResOffMessages = 72;

    // Spoken once on entering, ahead of the first category.
    const string Look =
        "MUSIC in huge red letters at the top; Joker stands at a glowing music terminal on the left, " +
        "an equalizer flickering green and yellow at his feet, and the four categories are stacked in the middle.";

    internal DenMusic() => new Thread(Poll) { IsBackground = true, Name = "P5RAccess.DenMusic" }.Start();

    unsafe void Poll()
    {
        nint activeWork = 0;
        int step = -1, lastCategory = -1, lastRow = -1, lastListCategory = -1;
        int answerSeen = -1, answerSpoken = -1;
        bool entering = false;
        // The first 16 bytes of the work area read as shorts: index 1 is the step, 4 the category,
        // 5 the row in view and 6 the list's top. These are the Off constants halved.
        var cursor = stackalloc short[8];
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;
                var work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
                if (work == 0 || !Utils.TryReadRaw(work, cursor, 16))
                {
                    if (activeWork != 0) MenuPanel.Clear(this);
                    // The screen is gone, so the panel is cleared and all state forgotten.
                    // Reopening then speaks from scratch.
                    activeWork = 0; answerSeen = answerSpoken = lastListCategory = lastRow = lastCategory = step = -1; continue;
                }
                // A new work area is a fresh visit, so entering makes the look play once.
                if (work != activeWork) { activeWork = work; answerSeen = answerSpoken = lastListCategory = lastRow = lastCategory = step = -1; entering = true; }

                int current = (ushort)cursor[1], category = cursor[4];
                if (current != step)
                {
                    bool backToList = step == StepList;
                    step = current; answerSpoken = answerSeen = -1;
                    // Arriving on the list forgets the last row, so the row under the cursor is
                    // spoken again after a question closes.
                    if (current == StepList && !backToList) lastRow = -1;
                    // Back at the categories, the category and the list's heading are spoken again
                    // and the track panel goes.
                    if (current == StepCategories) { lastListCategory = lastCategory = lastRow = -1; MenuPanel.Clear(this); }
                    if (current == StepDefault) Speech.SayAsync($"BGM back to the default.");
                }

                if (current == StepCategories)
                {
                    if (category < 0 || category >= Categories.Length || category == lastCategory) continue;
                    // entering this screen announces the studio and its look, then the category; after that a
                    // category change just names it.
                    string line = $"{Categories[category]}, {category + 1} of {Categories.Length}.";
                    if (entering) { entering = false; line = Looks.After($"{OpenLine()} {line}", "den.music", Look); }
                    lastCategory = category;
                    Speech.SayAsync(line);
                }
                else if (current == StepList)
                {
                    // The absolute row is the row in view plus the list's top, e.g. 3 + 10 = row
                    // 13.
                    short count = 0; int row = cursor[5] + cursor[6];
                    // These failures leave lastRow unchanged, so the next poll tries again.
                    if (!Utils.TryReadRaw(work + OffCount, &count, 2) || count <= 0 || row < 0 || row >= count) continue;
                    // One key for category and row: category 2, row 13 gives 2013. Rows come from
                    // a 256-entry array, so keys never collide.
                    int dedup = category * 1000 + row;
                    if (dedup == lastRow) continue;
                    lastRow = dedup;
                    // lastRow is already set here, so a row whose track can't be read stays silent
                    // until the cursor moves.
                    if (!TryTrack(work, row, out int track)) continue;
                    string line = RowLine(work, track, row, count);
                    if (category != lastListCategory && category >= 0 && category < Categories.Length) line = $"{Categories[category]}. {line}";
                    lastListCategory = category;
                    Speech.SayAsync(line);
                    OfferPanel(track);
                }
                else if (current == StepBuy || current == StepBgm)
                {
                    // The answer overwrites cursor[0]. The whole cursor is read again on the next
                    // poll.
                    if (!Utils.TryReadRaw(work + OffAnswer, cursor, 2)) continue;
                    string line = DenShared.Answer(cursor[0], ref answerSeen, ref answerSpoken,
                        () => QuestionLine(work, current));
                    if (line != null) Speech.SayAsync(line);
                }
            }
            catch (Exception e) { Utils.LogError($"[DenMusic] poll failed: {e.GetType().Name}: {e.Message}"); Thread.Sleep(1000); }
        }
    }

    // Opening line: what the studio is for, then the medals on hand.
    static string OpenLine()
    {
        string saying = "Music.";
        saying += " Buy and listen to music, and change the BGM.";
        string medals = DenShared.MedalsLine();
        return medals != null && medals.Length > 0 ? $"{saying} {medals}" : saying;
    }

    // track_no u16 sits after list_stop u8 and auth u8 of each row_info[256]
    static unsafe bool TryTrack(nint work, int row, out int track)
    {
        ushort value = 0; track = -1;
        // Row 3's track sits at 392 + 3 * 12 + 2 = 430. Values of 256 and up are rejected and
        // track stays -1.
        if (!Utils.TryReadRaw(work + OffRows + row * RowStride + 2, &value, 2) || value >= 256) return false;
        track = value;
        return true;
    }
    static bool Bit(int array, int track) => DenShared.Bit(array, track);

    static unsafe int? Price(nint work, int track)
    {
        nint table = 0; ushort price = 0;
        // A table pointer below 0x10000 counts as unset. The price is the u16 at byte 6 of the
        // track's record, and anything above 9999 is rejected.
        if (!Utils.TryReadRaw(work + OffTable, &table, 8) || table < 0x10000
            || !Utils.TryReadRaw(table + track * TrackStride + 6, &price, 2) || price > 9999) return null;
        return price;
    }
    // the track's cue id: the first u16 of its record
    static unsafe ushort? Cue(nint work, int track)
    {
        nint table = 0; ushort cue = 0;
        if (!Utils.TryReadRaw(work + OffTable, &table, 8) || table < 0x10000
            || !Utils.TryReadRaw(table + track * TrackStride, &cue, 2)) return null;
        return cue;
    }

    static unsafe string RowLine(nint work, int track, int row, int count)
    {
        // A locked track gives only its position, with no name, price or ownership.
        if (!Bit(Unlocked, track)) return $"???, {row + 1} of {count}.";
        var parts = new List<string> { Name(track) ?? "???", $"{row + 1} of {count}" };
        bool unowned = false;
        if (Bit(Owned, track))
        {
            parts.Add("owned");
            // the Den's current BGM is the track whose cue it holds
            uint now = 0;
            // A zero or unreadable value means no BGM is matched. A track whose cue can't be read
            // never matches.
            if (Utils.TryReadRaw(Utils.BaseAddress + DenBgm, &now, 4) && now != 0 && Cue(work, track) == now) parts.Add("the Den's BGM");
        }
        else if (Price(work, track) is { } price) { parts.Add($"{price} P Medals"); unowned = true; }
        if (!Bit(Seen, track)) parts.Add("new");
        // The medals on hand are added only for an unowned track with a readable price.
        return string.Join(", ", parts) + "." + (unowned ? DenShared.YouHave() : "");
    }

    static unsafe string QuestionLine(nint work, int step)
    {
        // A failed read counts as 0 in the row sum.
        int row = 0; short at = 0, top = 0; Utils.TryReadRaw(work + OffRowInView, &at, 2); Utils.TryReadRaw(work + OffTop, &top, 2);
        row = at + top;
        string question = Message(step == StepBuy ? 0 : 1) ?? (step == StepBuy ? "Purchase this track?" : "Change BGM?");
        // Only the purchase question names the track and its price.
        if (step != StepBuy || !TryTrack(work, row, out int track)) return question;
        string name = Name(track) ?? "";
        return Price(work, track) is { } price ? $"{name}, {price} P Medals. {question}" : $"{name}. {question}";
    }

    // Track panel: the track's own text, the medals on hand, and the studio keys.
    void OfferPanel(int track)
    {
        var rows = new List<PanelCursor.Row>();
        // The panel text is message 2 + track, e.g. track 7 is message 9. Locked tracks get none.
        string tag = Bit(Unlocked, track) ? Message(2 + track) ?? "" : "";
        if (tag.Length > 0) rows.Add(new(tag, tag));
        string medals = DenShared.MedalsLine();
        if (medals != null && medals.Length > 0) rows.Add(new(medals, medals));
        // N and H are spoken when the bindings can't be read.
        string studio = $"Change BGM: {KeyBindings.Keys(ChangeBgmAction) ?? "N"}. Default BGM: {KeyBindings.Keys(DefaultBgmAction) ?? "H"}.";
        rows.Add(new(studio, studio));
        MenuPanel.Set(this, $"den.music.{track}", rows);
    }

    // RES_DAT message by index
    static string Message(int index) => DenShared.Message(ResTaskName, ResOffMessages, index);

    static Dictionary<int, string> _names;
    internal static string Name(int track)
    {
        // Titles load once, on first use.
        _names ??= Load();
        if (!_names.TryGetValue(track, out var full)) return null;
        // a title with " -" that ends in a hyphen reads as "first part, rest"
        var open = full.IndexOf(" -", StringComparison.Ordinal);
        // For example "Title -Part-" reads "Title, Part". A " -" at the very start doesn't count.
        return open > 0 && full.EndsWith('-') ? $"{full[..open]}, {full[(open + 2)..^1]}" : full;
    }
    static Dictionary<int, string> Load()
    {
        // Lines without a tab or a number are skipped, and Name returns null for those tracks. A
        // later line for the same track replaces an earlier one.
        var names = new Dictionary<int, string>();
        var path = Utils.DataPath("den_music_titles.txt", "gamedata");
        try
        {
            if (File.Exists(path))
            {
                // lines: track number, tab, title; # starts a comment line
                foreach (var line in File.ReadLines(path))
                    if (!line.StartsWith('#') && line.IndexOf('\t') is > 0 and var tab && int.TryParse(line[..tab], out var track)) names[track] = line[(tab + 1)..].Trim();
            }
            else
            {
                Utils.Log($"[DenMusic] den_music_titles.txt missing — track names unknown");
            }
        }
        catch (Exception e) { Utils.LogError($"[DenMusic] titles: {e.Message}"); }
        // On a read error the names gathered so far are kept.
        return names;
    }

    // category order as the game lists them
    static readonly string[] Categories = ["Story", "Daily", "Battle", "Dungeon"];
}
