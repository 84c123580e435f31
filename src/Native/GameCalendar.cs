using System;
namespace p5r.accessibility.Native;

internal static class GameCalendar
{
    // The pointer to the calendar, and the pointer to the weather table.
    private static readonly nint CalendarPtr = unchecked((nint)0x1_4286_C188);
    private static readonly nint WeatherPtr = unchecked((nint)0x1_4286_C1F8);

    // While a forecast is being shown, this stack names the weather being asked about.
    private static readonly nint PushIndex = unchecked((nint)0x1_4286_C013);
    private static readonly nint PushStack = unchecked((nint)0x1_4286_C11B);

    /// <summary>
    /// Months count from April. February has 28 days, so every year is 365 days long.
    /// </summary>
    private static readonly int[] DaysIn = { 30, 31, 30, 31, 31, 30, 31, 30, 31, 31, 28, 31 };
    private static readonly string[] Months = { "April","May","June","July","August","September",
        "October","November","December","January","February","March" };
    private static readonly string[] Weekdays = { "Sunday","Monday","Tuesday","Wednesday",
        "Thursday","Friday","Saturday" };
    private static readonly string[] Slots = { "Early Morning","Morning","Lunchtime","Afternoon",
        "After School","Evening","Evening" };
    private static readonly string[] Weathers = { "sunny", "rain", "cloudy", "snow" };
    private const int FirstDay = 8;

    // The current day number and time slot.
    internal static unsafe (int day, int slot)? Now()
    {
        nint calendar = 0;
        ushort day = 0;
        byte slot = 0;
        if (!Utils.TryReadRaw(CalendarPtr, &calendar, 8) || calendar < 0x10000) return null;
        if (!Utils.TryReadRaw(calendar, &day, 2) || !Utils.TryReadRaw(calendar + 2, &slot, 1)) return null;
        if (day > 400 || slot > 6) return null;
        return (day, slot);
    }

    // The weekday and the date for a day number counted from the 1st of April.
    internal static string DateText(int dayNumber)
    {
        if (dayNumber < 0) return null;
        // Day numbers wrap every 365 days, with no leap years.
        var yearDay = dayNumber % 365;
        int month = 0;
        while (month < 12 && yearDay >= DaysIn[month]) yearDay -= DaysIn[month++];
        if (month >= 12) return null;
        // Day 0 is a Friday. For example, day 30 gives "Sunday, May 1".
        return $"{Weekdays[(dayNumber + 5) % 7]}, {Months[month]} {yearDay + 1}";
    }

    internal static unsafe string SlotText(int day, int slot)
    {
        // Slots outside 2 to 4 are named directly, and slots 5 and 6 both read as Evening.
        if (slot < 2 || slot > 4) return Slots[Math.Clamp(slot, 0, 6)];
        var row = stackalloc byte[4];
        // When the day's row has a nonzero first byte, slots 2 to 4 all read as Daytime.
        return Row(day, row) && row[0] != 0 ? "Daytime" : Slots[slot];
    }

    internal static unsafe string WeatherText(int day, int slot)
    {
        // A forecast in progress comes first, then the weather flags, then the day's row in the weather table.
        int which = -1;
        byte count = 0;
        sbyte top = -1;
        // The byte at PushStack + count is the top of the stack, and -1 there means nothing is
        // asked about.
        if (Utils.TryReadRaw(PushIndex, &count, 1) && count != 0
            && Utils.TryReadRaw(PushStack + count, &top, 1) && top != -1)
            which = top;
        if (which < 0)
            for (var i = 0; i < 4; i++)
                if (GameFlags.IsSet(0x40000010u + (uint)i) == true) { which = i; break; }
        var row = stackalloc byte[4];
        if (which < 0 && Row(day, row))
            which = row[1 + (slot is >= 2 and <= 4 ? 1 : slot is 5 or 6 ? 2 : 0)];
        if (which < 0) return null;
        // Codes above 3 are folded onto the four words, and any code not listed reads as sunny.
        return Weathers[which switch { 0 => 0, 1 => 1, 2 => 2, 3 => 3, 4 or 5 or 8 => 1, 7 or 11 => 2, 12 => 3, _ => 0 }];
    }

    private static unsafe bool Row(int day, byte* row)
    {
        nint table = 0;
        // Only day numbers 0 to 364 have a row.
        if (day < 0 || day >= 365 || !Utils.TryReadRaw(WeatherPtr, &table, 8) || table < 0x10000) return false;
        return Utils.TryReadRaw(table + (nint)day * 4, row, 4);
    }

    // The date, the time of day and the weather as one line, for example "Sunday, April 28. Lunchtime. Sunny."
    internal static string Line()
    {
        var now = Now();
        // No calendar, or day 0, gives no line. Days before 8 give only a placeholder date.
        if (now is not { day: not 0 }) return null;
        if (now.Value.day < FirstDay) return "Date ???.";
        var date = DateText(now.Value.day);
        if (date == null) return null;
        var line = date + ". " + SlotText(now.Value.day, now.Value.slot) + ".";
        var weather = WeatherText(now.Value.day, now.Value.slot);
        return weather == null ? line : line + $" {char.ToUpperInvariant(weather[0])}{weather[1..]}.";
    }
}
