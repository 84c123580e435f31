using System;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

// The calendar opened from the camp menu. On the month grid it says the chosen day: weekday and date, whether it is
// today, the day's events, the daily log for days gone by, and the day and night jobs. The first time the grid is
// read, the line is framed with the screen's look and the keys that turn the month and open Job Detail. A day is said
// once the cursor has rested on it for two polls, and the same day is not said twice in a row.
//
// In the Job Detail window it says the job under the cursor, whether it is a day or night job, and its detail lines.
internal class CampCalendar
{
    private const string TaskName = "CAMP_MAIN";
    private const int StateCommand = 6;
    private const int CommandCalendar = 7;
    private const int GridInput = 4;
    private const int DetailInput = 6;
    private const int WorkBytes = 16;
    private const int Block = 0x51E58;
    private const int Day = 0x204;          // month, date under the cursor
    private const int Diary = 0x0C;         // month, date of today
    private const int EventSlots = 0xEE;
    private const int Events = 0x100;
    private const int JobRows = 0x1B54;
    private const int JobCount = 0x1B6C;
    private const int DayJobCount = 0x1B70; // how many of the listed jobs are day jobs
    private const int JobCursor = 0x1B74;
    private const int HelpSlot = 0x104;
    private const int MaxJobs = 6;
    private const int MonthLeftAction = 0x10;
    private const int MonthRightAction = 0x11;
    private const long LogBytes = 0x14286942C;
    private const string Look = "A month of hand-cut numbers fills the left, Sundays in red and Saturdays in blue; the chosen day's plans sit on a white page to the right.";

    private readonly System.Threading.Thread _thread;

    internal CampCalendar()
    {
        // Background, so the endless poll never holds the process open at exit.
        _thread = new System.Threading.Thread(Poll) { IsBackground = true, Name = "P5RAccess.CampCalendar" };
        _thread.Start();
    }

    private unsafe void Poll()
    {
        var work = stackalloc byte[WorkBytes];
        string lastDay = null, lastHeaded = null;
        bool page = true;
        int lastJob = -1;
        while (true)
        {
            // Polls about 25 times a second, so the two-poll rest on a day comes to about 80 ms.
            System.Threading.Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;
                var t = TaskRegistry.FindNode(TaskName);
                var wp = TaskRegistry.WorkOf(t);
                // The work area holds the state at 0, the input mode at 4 and the command at 10.
                // Anything but the calendar command resets all speech memory, so the next visit is
                // framed again.
                if (wp == 0 || !Utils.TryReadRaw(wp, work, WorkBytes)
                    || *(int*)work != StateCommand || *(short*)(work + 10) != CommandCalendar)
                {
                    lastDay = null;
                    lastHeaded = null;
                    page = true;
                    lastJob = -1;
                    continue;
                }

                int input = *(int*)(work + 4);
                if (input == DetailInput)
                {
                    short shown = 0;
                    // The job is said only when the cursor row changes. lastJob is left unchanged
                    // when the line can't be built, so it is tried again on the next poll.
                    if (Utils.TryReadRaw(wp + Block + JobCursor, (byte*)&shown, 2) && shown != lastJob)
                    {
                        string said = JobLine(wp + Block, shown);
                        if (said != null)
                        {
                            // lastJob is -1 only on first arrival in the window, so the title is
                            // said once per visit.
                            Speech.SayAsync(lastJob < 0 ? "Job Detail. " + said : said, true);
                            lastJob = shown;
                        }
                    }
                }
                else
                    lastJob = -1;

                // page is left alone here, so coming back from Job Detail says the day again but
                // not the framing.
                if (input != GridInput)
                {
                    // Leaving the grid lets the next visit say the day again.
                    lastDay = null;
                    lastHeaded = null;
                    continue;
                }

                var day = DayLine(wp + Block);
                if (day == null)
                    continue;

                // True when this poll built the same line as the last one, which is the two-poll
                // rest.
                bool first = day == lastDay;
                lastDay = day;
                if (!first || day == lastHeaded)
                    continue;
                lastHeaded = day;
                if (page)
                {
                    page = false;
                    day = Looks.After("Calendar. Which plans do you want to view? " + day + Keys(), "camp.calendar", Look);
                }
                Speech.SayAsync(day, true);
            }
            catch (Exception ex)
            {
                Utils.LogError($"[Calendar] poll failed: {ex.GetType().Name}: {ex.Message}");
                // The pause keeps a repeating failure from filling the log every 40 ms.
                System.Threading.Thread.Sleep(1000);
            }
        }
    }

    private static readonly nint EventNames = unchecked((nint)0x1428C4180);

    // The chosen day in one line: the date, then event by event, the daily log, and the jobs.
    private static unsafe string DayLine(nint block)
    {
        var day = stackalloc int[2];
        var reached = stackalloc int[2];
        int count = 0;
        if (!Utils.TryReadRaw(block + Day, day, 8) || !Utils.TryReadRaw(block + Diary, reached, 8)
            || !Utils.TryReadRaw(block + Events, &count, 4))
            return null;

        int cursor = DayNumber(day[0], day[1]);
        int today = DayNumber(reached[0], reached[1]);
        // At most four events, which keeps the read below inside the eight shorts of slots.
        if (cursor < 0 || today < 0 || count < 0 || count > 4)
            return null;

        var line = new System.Text.StringBuilder();
        // Day 0 is 1 April and maps to Friday. Day 2 (3 April) gives (2 + 5) % 7 = 0, Sunday.
        line.Append($"{Weekdays[(cursor + 5) % 7]}, {Months[day[0] - 1]} {day[1]}");
        if (cursor == today)
            line.Append(", today");
        line.Append('.');

        var slots = stackalloc short[8];
        // Each event takes 4 bytes and its name id is the second short. A failed read drops the
        // events but keeps the rest of the line.
        if (count > 0 && Utils.TryReadRaw(block + EventSlots, slots, count * 4))
            for (int i = 0; i < count; i++)
            {
                var name = FtdTable.Text(EventNames, (ushort)slots[i * 2 + 1], 64);
                if (name != null)
                    line.Append($" {name}.");
            }

        // The daily log is read for the days gone by only.
        if (cursor < today)
        {
            var log = stackalloc byte[2];
            // There are two log bytes per day, indexed by the day number, so 1 May (day 30) is
            // read at LogBytes + 60. The byte at +1 is said before the one at +0.
            if (Utils.TryReadRaw((nint)(LogBytes + cursor * 2), log, 2))
            {
                var first = LogLine(log[1]);
                var then = LogLine(log[0]);
                if (first == null && then == null)
                    line.Append(" Daily log: empty.");
                else
                    line.Append($" Daily log:{(first == null ? "" : $" {first}.")}{(then == null ? "" : $" {then}.")}");
            }
        }

        var jobs = JobsLine(block);
        if (jobs != null)
            line.Append(' ').Append(jobs);
        return line.ToString();
    }

    private static string Keys()
    {
        // Unbound actions fall back to the default keys.
        var left = KeyBindings.Keys(MonthLeftAction) ?? "Q";
        var right = KeyBindings.Keys(MonthRightAction) ?? "E";
        var fire = KeyBindings.Keys(0) ?? "Space";
        return $" {left} and {right}: the month. {fire}: Job Detail.";
    }

    // The day's jobs, split into day jobs and night jobs.
    private static unsafe string JobsLine(nint block)
    {
        if (!TryJobCounts(block, out int count, out int dayJobs))
            return null;

        var day = new System.Collections.Generic.List<string>();
        var night = new System.Collections.Generic.List<string>();
        // The first dayJobs rows are day jobs and the rest are night jobs. With 3 jobs and 1 day
        // job, row 0 is day and rows 1 and 2 are night.
        for (int i = 0; i < count; i++)
        {
            int row = 0;
            if (Utils.TryReadRaw(block + JobRows + i * 4, &row, 4))
            {
                var name = JobListings.Name((short)row);
                if (name != null)
                    (i < dayJobs ? day : night).Add(name);
            }
        }

        string dayText = day.Count > 0 ? "Day Job: " + string.Join(", ", day) + "." : "";
        string nightText = night.Count > 0 ? "Night Job: " + string.Join(", ", night) + "." : "";
        // Trim drops the joining space when only one kind is present. If neither is present, the
        // result is null.
        string said = (dayText + " " + nightText).Trim();
        return said.Length > 0 ? said : null;
    }

    // One row of the Job Detail window: which job, then its detail lines.
    private static unsafe string JobLine(nint block, int row)
    {
        int listed = 0, help = -1;
        // The unsigned compare also rejects a negative row.
        if (TryJobCounts(block, out int count, out int dayJobs) && (uint)row < (uint)count
            && Utils.TryReadRaw(block + JobRows + row * 4, &listed, 4)
            && Utils.TryReadRaw(block + HelpSlot, &help, 4)
            && JobListings.Describe((short)listed, help) is (var what, var detail))
        {
            return $"{what}, {(row < dayJobs ? "Day Job" : "Night Job")}, {row + 1} of {count}.{(detail != null ? " " + detail : "")}";
        }
        return null;
    }

    // Six jobs at most, and the day-job count sits inside them.
    private static unsafe bool TryJobCounts(nint block, out int count, out int dayJobs)
    {
        int all = 0, day = 0;
        // A count of zero fails, so a day with no jobs gets no job text. count and dayJobs are set
        // even when this returns false.
        bool ok = Utils.TryReadRaw(block + JobCount, &all, 4) && Utils.TryReadRaw(block + DayJobCount, &day, 4)
            && all >= 1 && all <= MaxJobs && day >= 0 && day <= all;
        (count, dayJobs) = (all, day);
        return ok;
    }

    // The weekday, month name and day as a short phrase for other callers.
    internal static string DateText(int month, int day)
    {
        int cursor = DayNumber(month, day);
        return cursor < 0 ? null : $"{Weekdays[(cursor + 5) % 7]}, {Months[month - 1]} {day}";
    }

    private static readonly int[] DaysIn = [ 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 ];
    private static readonly string[] Months = [ "January", "February", "March", "April", "May", "June", "July",
        "August", "September", "October", "November", "December" ];
    private static readonly string[] Weekdays = [ "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" ];

    // A day of the year as 0..364, counted from 1 April.
    internal static int DayNumber(int month, int day)
    {
        if (month < 1 || month > 12 || day < 1 || day > 31)
            return -1;
        int n = 0;
        // Walks the months from April, wrapping December to January. month is already 1..12, so
        // the loop always reaches it. 1 January gives 30+31+30+31+31+30+31+30+31 = 275. February
        // always counts 28 days.
        for (int m = 4; m != month; m = m % 12 + 1) n += DaysIn[m - 1];
        n += day - 1;
        return n <= 364 ? n : -1;
    }

    // The text of one daily-log entry; index 0 is no entry.
    private static string LogLine(byte index)
    {
        if (index == 0)
            return null;
        var row = FtdTable.EntryAddress(LogTable, index, 52);
        // The text starts 4 bytes into the row. A missing row gives null.
        return row == 0 ? null : Text(row + 4);
    }

    // Daily-log rows are 52 bytes each.
    private static readonly nint LogTable = EventNames + 0x270;

    private static unsafe string Text(nint at)
    {
        // The text ends at the first zero byte or after 48 bytes. An empty or failed read gives
        // null.
        var s = stackalloc byte[48];
        if (!Utils.TryReadRaw(at, s, 48))
            return null;
        int n = 0;
        while (n < 48 && s[n] != 0)
            n++;
        return n > 0 ? System.Text.Encoding.UTF8.GetString(s, n).Trim() : null;
    }
}
