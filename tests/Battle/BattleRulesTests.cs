using p5r.accessibility.Components.Battle;
using Xunit;

namespace p5r.accessibility.Tests.Battle;

/// <summary>The rules the battle readers rest on: the damage words, the unit states and the panel cursor.</summary>
public class BattleRulesTests
{
    [Fact]
    public void DamageIsTheAmountsUnlessTheHpSaysMore()
    {
        Assert.Equal("30, 40 and 50 damage", DamageWords.Taken([30, 40, 50], false, 120, 3, false));
        // A running total says its last amount.
        Assert.Equal("70 damage", DamageWords.Taken([30, 70], true, 70, 2, false));
        // One repeated amount that divides the HP lost counts its hits, unless more drops were seen.
        Assert.Equal("100 damage in 4 hits", DamageWords.Taken([25], false, 100, 2, false));
        Assert.Equal("100 damage", DamageWords.Taken([25], false, 100, 5, false));
        Assert.Equal("90 damage", DamageWords.Taken([25, 30], false, 90, 1, false));
        // A defeated target takes the amounts as shown.
        Assert.Equal("25 damage", DamageWords.Taken([25], false, 100, 1, true));
    }

    private static UnitStates States(uint flags, ulong values, ulong turns = 0) => new(flags, values, 0, turns, 0);

    [Fact]
    public void StatesAreReadFromTheirNibblesAndToldAsChanges()
    {
        // Attack +1 for 3 turns, defense 0xE (-1), critical rate (slot 5) up, fire break (slot 7); charged (flag 23).
        var now = States(1u << 23, 0x10100E01UL, 0x3);
        Assert.Equal(1, now.Value(0));
        Assert.Equal(-1, now.Value(2));
        Assert.Equal(["attack up, 3 turns", "defense down", "critical rate greatly up", "fire break", "charged"], now.Items());
        // Against a later state: what came back is told, unless only gains are asked for; a cleared flag says nothing.
        var later = States(0, 0x00000E10UL);
        Assert.Equal(["accuracy up", "attack and critical rate back to normal", "fire break gone"], UnitStates.Changes(now, later));
        Assert.Equal(["accuracy up"], UnitStates.Changes(now, later, gainsOnly: true));
    }

    [Fact]
    public void ThePanelCursorKeepsItsRowStepsValuesAndSaysItsEdges()
    {
        var cursor = new PanelCursor();
        Assert.True(cursor.Set("pixie", [new("Pixie.", "Pixie", "40 percent"), new("No ailments.")]));
        Assert.Equal("Pixie.", cursor.Move(-1, out var edge));
        Assert.True(edge);
        // The first step takes the first value, whatever its direction; the last value is a wall.
        Assert.Equal("Pixie", cursor.Step(-1, out edge));
        Assert.False(edge);
        Assert.Equal("40 percent", cursor.Step(1, out _));
        Assert.Equal("40 percent", cursor.Step(1, out edge));
        Assert.True(edge);
        // A row with no values steps to its own text.
        Assert.Equal("No ailments.", cursor.Move(1, out edge));
        Assert.Equal("No ailments.", cursor.Step(1, out _));
        // The same panel re-read keeps the row, inside a shorter list; another panel starts at the top.
        Assert.False(cursor.Set("pixie", [new("Pixie.")]));
        Assert.Equal("Pixie.", cursor.Current());
        Assert.True(cursor.Set("slime", [new("Slime."), new("No ailments.")], row: 1, quietEdges: true, rowsOnly: true));
        Assert.Equal("No ailments.", cursor.Move(1, out edge));
        Assert.False(edge);
        Assert.Null(cursor.Step(1, out _));
    }
}
