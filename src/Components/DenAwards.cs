/*
 * A background thread polls the award viewer every 40 ms while the game has focus. Each pass first
 * handles the two popups, then reads the viewer's step and category and speaks the category or the
 * award row under the cursor, each only when it changes. Award data comes from a table of rows
 * (category, reward, target), a progress array and the earned and new bit arrays, all at fixed
 * offsets from the module base; names come from a table file. What was last spoken lives in Poll's
 * locals and resets when the viewer's work disappears or moves to a new address.
 */
using p5r.accessibility.Native;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace p5r.accessibility.Components;

/// <summary>
/// The thief's den awards screen: four categories and the award plaques of each. When the
/// screen opens, the completion and the medals are spoken. Moving the cursor speaks each
/// category, and each award with its state, its progress and its reward. The popup for a
/// newly obtained award is spoken, and so is the "Thieves Den Updated." notice.
///
/// The viewer's task work holds the step at +0 (7 the categories, 10 a list) and the
/// category at +12. The blocks at +112, stride 60, hold the first visible row and, at +4,
/// the cursor. The lists at +320, stride 16, hold the row count and, at +8, the rows.
/// </summary>
internal sealed class DenAwards
{
    private const string TaskName = "myp_award_viewer";
    private const string ResTaskName = "myp_award_viewer_res_proc";
    private const string GetTask = "myp_award_get";
    private const string AnnounceTask = "myp_award_announce";
    private const int StepCategories = 7;
    private const int StepList = 10;
    private const int OffStep = 0x00;
    private const int OffCategory = 0x0C;
    private const int OffBlocks = 0x70;
    private const int BlockStride = 60;
    private const int OffLists = 0x140;
    private const int ListStride = 16;
    /// <summary>
    /// The address here holds a pointer to a directory; the award rows follow at directory + 0x10
    /// plus the offset stored at directory + 0x10, 12 bytes per award.
    /// </summary>
    private const int AwardTable = 0x2902D00;
    /// <summary>
    /// Progress is a uint per award, 4 bytes apart; Earned and NewBits are bit arrays read through
    /// DenShared.Bit.
    /// </summary>
    private const int Progress = 0x28DCB54;
    private const int Earned = 0x28DF0D4;
    private const int NewBits = 0x28DF0EC;
    private const int ResOffMessages = 96;
    /// <summary>
    /// Bounds every award number read from memory; a row whose category reads Unused is left out of
    /// the completion.
    /// </summary>
    private const int AwardCount = 53;
    private const int Unused = 255;
    private const string Look = "AWARD in huge red and black letters at the top left; the " +
        "four categories in ransom-note letters, a big black star for the completion, and " +
        "the award plaques hung along a red ribbon on the wall.";

    private readonly record struct AwardRow(int Category, int Reward, uint Target);

    internal DenAwards()
    {
        new Thread(Poll) { IsBackground = true, Name = "P5RAccess.DenAwards" }.Start();
    }

    private unsafe void Poll()
    {
        // The last viewer work address seen; a change of address is treated as a newly opened
        // viewer.
        nint work = 0;
        nint getWork = 0;
        nint announceWork = 0;
        var step = -1;
        var category = -1;
        // The category last spoken on the category step; spokenAward keys the last spoken award as
        // category * 1000 + row.
        var spoken = -1;
        var spokenGet = -1;
        var spokenAward = -1;
        // Stays true until the first category line of a new viewer, so that line alone carries the
        // opening summary.
        var opening = false;
        // Holds the first 16 bytes of the work: read[0] is the step at +0 and read[3] the category
        // at +12.
        Span<int> read = stackalloc int[ListStride / 4];
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus())
                {
                    continue;
                }
                // Popups are checked before the viewer, so they are spoken even when no viewer is
                // open.
                PollPopups(ref getWork, ref spokenGet, ref announceWork);
                nint live;
                fixed (int* r = read)
                {
                    live = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
                    // Resetting every key here means reopening the screen speaks its lines again.
                    if (live == 0 || !Utils.TryReadRaw(live, r, ListStride))
                    {
                        work = 0;
                        category = spokenAward = spoken = step = -1;
                        continue;
                    }
                    if (live != work)
                    {
                        work = live;
                        category = spokenAward = spoken = step = -1;
                        opening = true;
                    }
                    var now = read[0];
                    var cat = read[3];
                    if (now != step)
                    {
                        step = now;
                        // Climbing back to the categories speaks the category afresh.
                        if (now == StepCategories)
                        {
                            spoken = category = -1;
                        }
                        // Entering a list speaks its current award afresh.
                        if (now == StepList)
                        {
                            spokenAward = -1;
                        }
                    }
                    if (cat < 0 || cat >= Categories.Length)
                    {
                        continue;
                    }
                    if (now == StepCategories)
                    {
                        if (cat == spoken)
                        {
                            continue;
                        }
                        spoken = cat;
                        // For category 2 this gives "Battle, 3 of 4. Combat feats."
                        var said = $"{Categories[cat].Label}, {cat + 1} of {Categories.Length}. {Categories[cat].Sub}";
                        if (opening)
                        {
                            opening = false;
                            said = Looks.After($"{OpenLine()} {said}", "den.award", Look);
                        }
                        Speech.SayAsync(said, true);
                    }
                    else if (now == StepList)
                    {
                        var first = 0;
                        var slot = 0;
                        var rows = 0;
                        // For category 2 the block starts at live + 0x70 + 120; its +0 is the
                        // first visible row and its +4 the cursor slot.
                        var blocks = live + OffBlocks + (cat * BlockStride);
                        if (!Utils.TryReadRaw(blocks, &first, 4)
                            || !Utils.TryReadRaw(blocks + 4, &slot, 4)
                            || !Utils.TryReadRaw(live + OffLists + (cat * ListStride), &rows, 4)
                            || rows is <= 0 or > AwardCount)
                        {
                            continue;
                        }
                        // With first visible row 4 and cursor slot 2 the row is 6, spoken as "7
                        // of" the row count.
                        var row = first + slot;
                        if (row < 0 || row >= rows)
                        {
                            continue;
                        }
                        // Rows never exceed 53, so category 1 row 6 gives the unique key 1006.
                        var awardKey = (cat * 1000) + row;
                        if (awardKey == spokenAward)
                        {
                            continue;
                        }
                        spokenAward = awardKey;
                        if (AwardAt(live, cat, row) is not { } award)
                        {
                            continue;
                        }
                        var line = AwardLine(award, row, rows);
                        // The category step resets category to -1, so the first award after
                        // entering a list always carries the category label.
                        if (cat != category)
                        {
                            line = $"{Categories[cat].Label}. {line}";
                        }
                        category = cat;
                        Speech.SayAsync(line, true);
                    }
                }
            }
            catch (Exception e)
            {
                Utils.LogError($"[DenAwards] poll failed: {e.GetType().Name}: {e.Message}");
                // The pause keeps a repeating failure from flooding the log every 40 ms.
                Thread.Sleep(1000);
            }
        }
    }

    // The two popups. The award-get task holds the count of obtained awards at +16, its
    // cursor at +18 and the award numbers from +20; the den's announce task is the notice
    // that the den was updated.
    private static unsafe void PollPopups(ref nint getWork, ref int spokenGet, ref nint announceWork)
    {
        var get = TaskRegistry.WorkOf(TaskRegistry.FindNode(GetTask));
        if (get == 0)
        {
            getWork = 0;
            spokenGet = -1;
        }
        else
        {
            if (get != getWork)
            {
                getWork = get;
                spokenGet = -1;
            }
            ushort count = 0, cursor = 0, award = 0;
            // Each cursor position of one popup is spoken once; count above 64 or an out-of-range
            // award number is ignored.
            if (Utils.TryReadRaw(get + 16, &count, 2) && Utils.TryReadRaw(get + 18, &cursor, 2)
                && cursor < count && count <= 64 && cursor != spokenGet
                && Utils.TryReadRaw(get + 20 + (cursor * 2), &award, 2) && award < AwardCount)
            {
                spokenGet = cursor;
                var said = $"Obtained Award: {Name(award) ?? "an award"}.";
                if (Row(award) is { Reward: > 0 } medal)
                {
                    said += $" {medal.Reward} P Medals.";
                }
                Speech.SayAsync(said, true);
            }
        }

        var announce = TaskRegistry.WorkOf(TaskRegistry.FindNode(AnnounceTask));
        if (announce == 0)
        {
            announceWork = 0;
            return;
        }
        // The notice is spoken once per announce work address, not once per poll.
        if (announce != announceWork)
        {
            announceWork = announce;
            Speech.SayAsync("Thieves Den Updated.", true);
        }
    }

    private static string OpenLine()
    {
        var line = "Award.";
        line += " Check conditions.";
        if (Completion() is { } done)
        {
            line += $" Completion {done}%.";
        }
        // The medals line is appended only when DenShared gives a non-empty one.
        return line + (DenShared.MedalsLine() is { Length: > 0 } medals ? " " + medals : "");
    }

    private static unsafe int? AwardAt(nint work, int category, int row)
    {
        nint directory = 0;
        uint index = 0;
        // Values below 0x10000 are rejected as pointers; each list entry is 16 bytes, with the
        // award number in its first 4.
        if (!Utils.TryReadRaw(work + OffLists + (category * ListStride) + 8, &directory, 8)
            || directory < 0x10000
            || !Utils.TryReadRaw(directory + (nint)row * ListStride, &index, 4)
            || index >= AwardCount)
        {
            return null;
        }
        return (int)index;
    }

    private static unsafe AwardRow? Row(int award)
    {
        nint directory = 0;
        uint start = 0;
        // An offset above 4096 is taken as a bad read and the row is given up.
        if (!Utils.TryReadRaw(Utils.BaseAddress + AwardTable, &directory, 8)
            || directory < 0x10000
            || !Utils.TryReadRaw(directory + 0x10, &start, 4) || start > 4096)
        {
            return null;
        }
        // With a start of 0x20, award 3 sits at directory + 0x20 + 0x10 + 36.
        var at = directory + (nint)start + 0x10 + (award * OffCategory);
        byte category = 0;
        int reward = 0;
        uint target = 0;
        // The category byte is at +0, the reward at +4 and the target at +8; any failed read gives
        // null.
        return Utils.TryReadRaw(at, &category, 1) && Utils.TryReadRaw(at + 4, &reward, 4)
            && Utils.TryReadRaw(at + 8, &target, 4)
            ? new AwardRow(category, reward, target) : null;
    }

    private static unsafe uint? ProgressOf(int award)
    {
        uint value = 0;
        return Utils.TryReadRaw(Utils.BaseAddress + Progress + (award * 4), &value, 4) ? value : null;
    }

    /// <summary>
    /// One unreadable row makes the whole completion null; 20 earned of 49 counted gives 2000 / 49
    /// = 40, rounded down.
    /// </summary>
    private static int? Completion()
    {
        var earned = 0;
        var counted = 0;
        for (var i = 0; i < AwardCount; i++)
        {
            if (Row(i) is not { } row)
            {
                return null;
            }
            if (row.Category == Unused)
            {
                continue;
            }
            counted++;
            if (DenShared.Bit(Earned, i))
            {
                earned++;
            }
        }
        return counted > 0 ? earned * 100 / counted : null;
    }

    private static string Name(int award)
    {
        // An empty name counts as no name, so callers fall back to their own text.
        var names = MypTables.Names("mypAwardNameTable.mtd");
        return (award < names.Length && names[award].Length > 0) ? names[award] : null;
    }

    private static string AwardLine(int award, int row, int count)
    {
        var earned = DenShared.Bit(Earned, award);
        var parts = new List<string> { Name(award) ?? "???", $"{row + 1} of {count}",
            earned ? "earned" : "not earned" };
        if (DenShared.Bit(NewBits, award))
        {
            parts.Add("new");
        }
        var line = string.Join(", ", parts) + ".";
        var data = Row(award);
        // The target is written with thousands separators and is empty when the row cannot be
        // read; the lambda hands this text to DenShared.Message whenever it asks.
        var target = data?.Target.ToString("N0", CultureInfo.InvariantCulture) ?? "";
        var message = DenShared.Message(ResTaskName, ResOffMessages, award, _ => target);
        if (message != null)
        {
            line += $" {(message.EndsWith('.') ? message : message + ".")}";
        }
        // Progress is read only for awards not yet earned whose target is above one.
        if (!earned && data is { Target: > 1 }
            && ProgressOf(award) is { } progress)
        {
            // Progress is capped at the target: 120 against a target of 100 reads "100 of 100."
            line += $" {Math.Min(progress, data.Value.Target).ToString("N0", CultureInfo.InvariantCulture)} of {target}.";
        }
        // The reward sentence is added only for a readable row with a positive reward.
        return data is { Reward: > 0 } ? line + $" Reward {data.Value.Reward} P Medals." : line;
    }

    private static readonly (string Label, string Sub)[] Categories =
    {
        ("School Life", "Scholastic feats."),
        ("Confidants", "Confidant feats."),
        ("Battle", "Combat feats."),
        ("Phantom", "Phantom thievery feats."),
    };
}
