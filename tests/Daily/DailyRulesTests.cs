using p5r.accessibility.Components;
using p5r.accessibility.Native;
using p5r.accessibility.Tests.Support;
using Xunit;
using static p5r.accessibility.Tests.Daily.DailyLayout;

namespace p5r.accessibility.Tests.Daily;

/// <summary>The rules the daily-life and camp readers rest on.</summary>
public class DailyRulesTests
{
    [Fact]
    public void BothCalendarsNameTheSameDaysFromFridayTheFirstOfApril()
    {
        // Day 0 is Friday, April 1. May 1 is day 30, January 1 day 275 and March 31 day 364, the
        // last of the year.
        foreach (var (month, day, number, words) in new[]
        {
            (4, 1, 0, "Friday, April 1"), (5, 1, 30, "Sunday, May 1"),
            (1, 1, 275, "Sunday, January 1"), (3, 31, 364, "Friday, March 31"),
        })
        {
            Assert.Equal(number, CampCalendar.DayNumber(month, day));
            Assert.Equal(words, GameCalendar.DateText(number));
            Assert.Equal(words, CampCalendar.DateText(month, day));
        }
        // The year has 365 days; day numbers past it wrap.
        Assert.Equal("Saturday, April 1", GameCalendar.DateText(365));
        // A month outside 1 to 12 gives -1.
        Assert.Equal(-1, CampCalendar.DayNumber(13, 1));
    }

    [Fact]
    public void SlotAndWeatherWordsComeFromTheDaysRowAndTheTimeChangeSaysBoth() => Game.Screen(() =>
    {
        // Day 10's row: the daytime mark, then the morning, daytime and night codes.
        var weather = Game.Alloc(64 * 4);
        // Four bytes per day, so day 10's row starts 40 bytes in.
        Game.Bytes(weather + 10 * 4, [1, 5, 7, 12]);
        Game.Write(unchecked((nint)0x14286C1F8), weather);
        Assert.Equal(("Morning", "Daytime", "Evening"), (GameCalendar.SlotText(10, 1), GameCalendar.SlotText(10, 3), GameCalendar.SlotText(10, 6)));
        Assert.Equal(("rain", "cloudy", "snow"), (GameCalendar.WeatherText(10, 0), GameCalendar.WeatherText(10, 4), GameCalendar.WeatherText(10, 5)));
        Assert.Equal(("Lunchtime", "sunny"), (GameCalendar.SlotText(11, 2), GameCalendar.WeatherText(11, 2)));
        Calendar(5, 1);
        // Day 5 has no row laid, and the line falls back to "Date ???.".
        Assert.Equal("Date ???.", GameCalendar.Line());
        Calendar(10, 1);
        // Day 10 is Friday plus ten days: Monday, April 11.
        Assert.Equal("Monday, April 11. Morning. Rain.", GameCalendar.Line());

        Calendar(10, 3);
        var w = Game.AddTask("Time Change Effect", 0x100, Game.Image + 0xBAB380);
        Game.Write(w + 8, (ushort)10);
        Game.Write(w + 10, (ushort)1);
        Hears("Morning to Daytime. Cloudy.");
        // A forecast being shown names the weather asked about, whatever the row says.
        Game.Write(unchecked((nint)0x14286C013), (byte)1);
        Game.Write(unchecked((nint)0x14286C11B) + 1, (sbyte)3);
        Assert.Equal("snow", GameCalendar.WeatherText(10, 0));
    });

    [Fact]
    public void ProgressIsCountedInHalfSittingsWithEachLibrarysWords()
    {
        // Counts are in half sittings: 3 halves of 4 is "1 and a half of 4", and 8 halves of 4 is
        // done. A total of 0 gives an empty string.
        Assert.Equal("1 and a half of 4 bookmarks read", BookMenu.Progress(0, 3, 4));
        Assert.Equal("finished", BookMenu.Progress(0, 8, 4));
        Assert.Equal("0 and a half of 1 session played", BookMenu.Progress(1, 1, 1));
        Assert.Equal("cleared", BookMenu.Progress(1, 2, 1));
        Assert.Equal("not watched yet", BookMenu.Progress(2, 0, 3));
        Assert.Equal("1 of 3 sittings watched", BookMenu.Progress(2, 2, 3));
        Assert.Equal("", BookMenu.Progress(0, 0, 0));
    }

    [Fact]
    public void SkillCostsAreSaidInSpOrHpAndInPercentWithoutTheMaximum() => Game.Screen(() =>
    {
        // Skill n's entry starts 2 bytes before n * 48: the kind (1 HP, 2 SP), then the amount at +2.
        Game.Write(Game.Image + 0x2310C08 + 48 - 2, (byte)1);
        Game.Write(Game.Image + 0x2310C08 + 48, (ushort)8);
        Game.Write(Game.Image + 0x2310C08 + 96 - 2, (byte)2);
        Game.Write(Game.Image + 0x2310C08 + 96, (ushort)12);
        // With a maximum, the percent becomes points: 8% of 310 is 24.8, said as 25 HP. Without
        // one it stays a percent.
        Assert.Equal("25 HP", PersonaSkillCursor.Cost(1, 310));
        Assert.Equal("8% HP", PersonaSkillCursor.Cost(1));
        Assert.Equal("12 SP", PersonaSkillCursor.Cost(2, 310));
        // Skill 3 has no entry and skill 800 has no cost laid, so both give null.
        Assert.Null(PersonaSkillCursor.Cost(3));
        Assert.Null(PersonaSkillCursor.Cost(800));
    });
}
