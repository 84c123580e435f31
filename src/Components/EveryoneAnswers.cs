using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// The survey results table (work of the "AudienceUI" task). Once the table is up,
/// "Everyone's Answers." is spoken with the title and each answer with its
/// percentage, and the rows are shown on the menu panel.
/// </summary>
internal sealed class EveryoneAnswers
{
    private const string Task = "AudienceUI";
    private const int State = 0x108C;                   // 5 = Up

    private const int Up = 5;
    private const int Messages = 24;                    // message table pointer

    // Title: the teacher text and the lesson label (index 8 morning, 9 afternoon;
    // 10+ a row of the dated table with 8-byte rows).
    private const int DateRows = 0x10A0;
    private const int DateRowCount = 0x10A8;
    private const int Teacher = 0x0B88;
    private const int AnswerCount = 0xC88;     // int32: rows filled
    private const int Answers = 0xC8C;          // 256 bytes each
    private const int AnswerSize = 0x100;

    private const int Percents = 0x1090;     // int32 per row
    private const int MorningLecture = 8;
    private const int AfternoonLecture = 9;
    private const int FirstDated = 10;
    private const int MorningSlots = 2;      // time slots 0 and 1

    private static readonly object PanelOwner = new();

    // Month lengths from April to March.
    private static readonly int[] MonthDays = { 30, 31, 30, 31, 31, 30, 31, 30, 31, 31, 28, 31 };

    internal EveryoneAnswers()
    {
        var t = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.EveryoneAnswers" };
        t.Start();
    }

    private unsafe void Poll()
    {
        bool shown = false;
        while (true)
        {
            Thread.Sleep(60);
            try
            {
                var node = TaskRegistry.FindNode(Task);
                var data = TaskRegistry.WorkOf(node);
                int state = 0;
                bool up = data != 0 && Utils.TryReadRaw(data + State, &state, 4) && state == Up;
                if (!up)
                {
                    // The panel is cleared once when the table goes away. While the table stays
                    // up, shown stays true, so it is spoken once per appearance.
                    if (shown) { MenuPanel.Clear(PanelOwner); shown = false; }
                    continue;
                }

                // Without focus, shown stays false, so the table is spoken once focus returns.
                if (shown || !Utils.GameHasFocus()) continue;
                var rows = Rows(data);
                // A table that is not fully readable yet is retried on the next poll.
                if (rows == null) continue;
                shown = true;
                Speech.SayAsync("Everyone's Answers. " + string.Join(" ", rows.Select(r => r.Text)), true);
                MenuPanel.Set(PanelOwner, "everyone's answers", rows);
            }
            catch (Exception e)
            {
                Utils.LogError("[EveryoneAnswers] poll failed: " + e.GetType().Name + ": " + e.Message);
                Thread.Sleep(1000);
            }
        }
    }

    private static unsafe List<PanelCursor.Row> Rows(IntPtr work)
    {
        int count = 0;
        // Only tables with 1 to 4 answers are accepted.
        if (!Utils.TryReadRaw(work + AnswerCount, &count, 4) || count < 1 || count > 4) return null;
        var rows = new List<PanelCursor.Row>();
        string title = Title(work);
        if (title != null) rows.Add(new PanelCursor.Row(title));
        for (int i = 0; i < count; i++)
        {
            int percent = -1;
            // One bad percentage or unreadable answer drops the whole table, so a half-filled
            // table is never spoken.
            if (!Utils.TryReadRaw(work + Percents + i * 4, &percent, 4) || percent < 0 || percent > 100) return null;
            var answer = Text(work + Answers + i * AnswerSize);
            if (answer == null) return null;
            // Trailing periods are stripped: "Yes." at 40 becomes "Yes: 40 percent."
            rows.Add(new PanelCursor.Row($"{answer.TrimEnd('.')}: {percent} percent."));
        }
        return rows.Count > 0 ? rows : null;
    }

    /// <summary>The teacher and the lesson name, each when readable.</summary>
    private static unsafe string Title(IntPtr work)
    {
        string who = Text(work + Teacher);
        nint message = 0;
        string lesson = Utils.TryReadRaw(work + Messages, &message, 8) && message >= 0x10000
            && LessonMessage(work) is int id
            ? MessagePanel.ReadMessageAt(message, id) : null;
        lesson = lesson?.Trim();
        // With both parts the result is "teacher, lesson." Either part alone ends with a period.
        // With neither, the result is null and no title row is added.
        return who == null ? lesson == null ? null : lesson + "."
            : lesson == null ? who + "." : who + ", " + lesson + ".";
    }

    /// <summary>The lesson label: the dated row whose range holds the current day,
    /// else the morning or afternoon label by time slot.</summary>
    private static unsafe int? LessonMessage(IntPtr work)
    {
        var now = GameCalendar.Now();
        if (now == null) return null;
        var (day, slot) = now.Value;
        nint rows = 0;
        int count = 0;
        // A dated table pointer below 0x10000, or a count outside 1 to 63, falls back to the time
        // slot.
        if (Utils.TryReadRaw(work + DateRows, &rows, 8) && rows >= 0x10000
            && Utils.TryReadRaw(work + DateRowCount, &count, 4) && count > 0 && count < 64)
        {
            byte* row = stackalloc byte[8];
            for (int i = 0; i < count; i++)
            {
                if (!Utils.TryReadRaw(rows + (nint)i * 8, row, 8)) break;
                // Each row holds an int32 label offset, then the start month and day, then the end
                // month and day. The range is inclusive, and the first match wins.
                if (DayNumber(row[4], row[5]) <= day
                    && day <= DayNumber(row[6], row[7])) return *(int*)row + FirstDated;
            }
        }

        // Slots 0 and 1 use label 8, and later slots use label 9.
        return slot < MorningSlots ? MorningLecture : AfternoonLecture;
    }

    /// <summary>Days since April 1 for a month and day, counting the months from
    /// April; a month that is never reached gives int.MaxValue.</summary>
    private static int DayNumber(int month, int day)
    {
        int n = 0;
        // Months run April to December, then wrap from 12 to 1 and on to March.
        for (int m = 4; ; m = m % 12 + 1)
        {
            if (m == month) return n + day - 1;
            // (m + 8) % 12 maps April to index 0 and March to 11. DayNumber(6, 10) = 30 + 31 + 9 =
            // 70.
            n += MonthDays[(m + 8) % 12];
            // After more than 400 days a month outside 1 to 12 stops the walk.
            if (n > 400) return int.MaxValue;
        }
    }

    private static unsafe string Text(nint at)
    {
        // Each text is read as a fixed 256-byte block. Newlines become spaces, and a blank result
        // gives null.
        byte* c = stackalloc byte[AnswerSize];
        if (!Utils.TryReadRaw(at, c, AnswerSize)) return null;
        string s = GameText.Decode(new ReadOnlySpan<byte>(c, AnswerSize))
            .Replace('\n', ' ').Trim();
        return s.Length > 0 ? s : null;
    }
}
