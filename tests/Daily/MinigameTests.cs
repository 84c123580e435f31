/*
 * Each test starts a minigame task with Game.AddTask and its fill callback, then waits for speech
 * with Lay.Heard or Game.Said. The tone tests run their setup inside Lay.Played and measure the
 * captured samples with Lay.Hz. The Tycoon and crossword screen tests then change one field and
 * expect the matching follow-up line. One test calls TycoonCards directly, with no screen at all.
 */
using System.Numerics;
using p5r.accessibility.Components;
using p5r.accessibility.Tests.Support;
using Xunit;

namespace p5r.accessibility.Tests.Daily;

/// <summary>The minigames: fishing, the retro games, Tycoon and the crossword, laid out with each
/// reader's own task, offsets and states; the tones are measured as the winmm stand-in wrote them.</summary>
public class MinigameTests
{
    [Fact]
    public void FishingListsTheFishAheadAndItsToneFollowsTheCastPower() => Game.Screen(() =>
    {
        // The fish sits 300 units ahead, which is expected to be read as "Fish, 3 meters".
        nint fish = Game.Alloc(96), w = 0;
        Game.Write(fish + 80, new Vector3(0, 0, -300));
        var left = Lay.Played(() =>
        {
            w = Game.AddTask("FishingSceneCreate", fill: w =>
            {
                Game.Write(w + 0x1F0 + 8, fish);
                Game.Write(w + 2520, 18);
            }, workSize: 0x2000);
            Assert.True(Lay.Heard("Aim the cast. 1 fish.", "[speech] Fish, 3 meters."));
            // Full power (the sweep at a quarter turn): the tone's top, 260 + 900 Hz.
            Game.Write(w + 0x12C8, MathF.PI / 2);
            Game.Write(w + 0x9DC, 1);
        });
        // The expected tone is 1160 Hz; the range allows for counting zero crossings over only a
        // quarter second.
        Assert.InRange(Lay.Hz(left), 1100, 1220);
    });

    [Fact]
    public void GolfStartsTheBarTonesItsDistanceFromTheWindowAndSaysAnEarlyStop() => Game.Screen(() =>
    {
        nint w = 0;
        var left = Lay.Played(() =>
        {
            w = Game.AddTask("golfButtonEventProc", fill: w => Game.Write(w, 2), function: Game.Image + 0x145ECC0);
            Assert.NotNull(Game.Said("starts the bar."));
            // The bar at 0 of 128, the window at 20 to 25 (level 0, distance 0): 22.5 / 32
            // away, which is 260 + 900 x 0.703 = 893 Hz.
            Game.Write(w, 3);
        });
        // The expected tone is 893 Hz, with roughly 50 Hz of slack on either side.
        Assert.InRange(Lay.Hz(left), 840, 950);
        // With 10 at +0x18, below the window's start of 20, state 5 is expected to be called too
        // early.
        Game.Write(w + 0x18, 10);
        Game.Write(w, 5);
        Assert.NotNull(Game.Said("[speech] Too early."));
    });

    [Fact]
    public void TycoonSaysYourTurnThePlaysAndTheResult() => Game.Screen(() =>
    {
        // Names 1 to 4 are the seats' ids (seat + 1), but the expected lines speak seat 0 as
        // "You".
        Game.Names(15, "", "Joker", "Skull", "Mona", "Panther");
        (int k, int s)[][] hands = [[(3, 0)], [(9, 2), (7, 0), (0, 4)], [(4, 1)], [(5, 3)]];
        var w = Game.AddTask("DAIFUGOU", fill: w =>
        {
            // Each seat is 0xB8 bytes from +0x90: a state of 2, its name id, its card count, then
            // 8-byte cards, each a rank and a suit, from +0x10.
            for (int seat = 0; seat < 4; seat++)
            {
                nint at = w + 0x90 + seat * 0xB8;
                Game.Write(at, 2);
                Game.Write(at + 4, seat + 1);
                Game.Write(at + 8, hands[seat].Length);
                for (int i = 0; i < hands[seat].Length; i++)
                {
                    Game.Write(at + 0x10 + i * 8, hands[seat][i].k);
                    Game.Write(at + 0x14 + i * 8, hands[seat][i].s);
                }
                Game.Write(w + 0x48 + seat * 4, 5);
                Game.Write(w + 0x64 + seat * 4, seat);
            }
            Game.Write(w + 0x2C, 1);
            Game.Write(w + 0x5E2, (byte)1);
            Game.Write(w + 0x0C, 45);
        });
        // Seat 0 holds only rank 3, suit 0: the 3 of Spades.
        Assert.NotNull(Game.Said("Your turn. 3 of Spades, 1 of 1, the only card you can play."));
        // Dropping seat 1's count from 3 to 1 leaves only its first card, so the last two, the 7
        // of Spades and the Joker, are reported as a pair of 7s.
        Game.Write(w + 0x90 + 0xB8 + 8, 1);
        Assert.NotNull(Game.Said("[speech] Skull plays two 7s (Spades, Joker)."));
        // Each seat's finish (1, 4, 0, 3) goes both to +0x84 and to its points. The result lists
        // seats by points: Skull 4 Tycoon, Panther 3 Rich, You 1 Poor, Mona 0 Beggar.
        int[] finish = [1, 4, 0, 3];
        for (int seat = 0; seat < 4; seat++)
        {
            Game.Write(w + 0x90 + seat * 0xB8 + 0x84, finish[seat]);
            Game.Write(w + 0x48 + seat * 4, finish[seat]);
        }
        Game.Write(w + 0x0C, 65);
        Assert.NotNull(Game.Said("Result, round 1 of 3. Skull: Tycoon, 4 points. Panther: Rich, 3 points. You: Poor, 1 point. Mona: Beggar, 0 points."));
    });

    [Fact]
    public void TycoonCardsAreNamedAndOrderedByTycoonStrength()
    {
        // Suits run Spades 0, Hearts 1, Diamonds 2 and Clubs 3, with suit 4 as the Joker at rank
        // 0; rank 14 is named as unknown.
        Assert.Equal(["Ace of Spades", "King of Clubs", "10 of Hearts", "Joker", "an unknown card"],
            new[] { (1, 0), (13, 3), (10, 1), (0, 4), (14, 0) }.Select(c => TycoonCards.Card(c.Item1, c.Item2)));
        // Rank 0 is rejected without the Joker's suit.
        Assert.False(TycoonCards.Valid(0, 0));
        // 3 is the weakest, then up through King, Ace and 2; the Joker is the strongest.
        (int k, int s)[] hand = [(2, 1), (0, 4), (1, 2), (3, 3), (13, 0), (3, 0)];
        // Hand groups equal ranks and orders them by strength; List names every card singly in
        // that same order.
        Assert.Equal("two 3s (Spades, Clubs), King of Spades, Ace of Diamonds, 2 of Hearts, Joker", TycoonCards.Hand(hand));
        Assert.Equal("3 of Spades, 3 of Clubs, King of Spades, Ace of Diamonds, 2 of Hearts, Joker", TycoonCards.List(hand));
        Assert.Equal("two Jokers", TycoonCards.Play([(0, 4), (0, 4)]));
        // A Joker in a set counts as the set's rank. The suits are sorted, with the Joker last:
        // the input Clubs, Joker, Hearts comes out as Hearts, Clubs, Joker.
        Assert.Equal("three Aces (Hearts, Clubs, Joker)", TycoonCards.Play([(1, 3), (0, 4), (1, 1)]));
        // Cards of different ranks are named one by one, weakest first.
        Assert.Equal("King of Spades, Ace of Spades", TycoonCards.Play([(1, 0), (13, 0)]));
        Assert.Equal(["Beggar", "Poor", "Commoner", "Rich", "Tycoon", null], Enumerable.Range(0, 6).Select(TycoonCards.Title));
        // Results sorts by points, highest first, leaves out a title of null (rank 5) and uses
        // "point" for 1.
        Assert.Equal("You: Tycoon, 3 points. Mona: Beggar, 1 point. Skull: 0 points.",
            TycoonCards.Results([("Skull", 5, 0), ("Mona", 0, 1), ("You", 4, 3)]));
        // 11, 12 and 13 take "th", while 21 takes "st".
        Assert.Equal(["1st", "2nd", "3rd", "4th", "11th", "12th", "13th", "21st"],
            new[] { 1, 2, 3, 4, 11, 12, 13, 21 }.Select(TycoonCards.Ordinal));
    }

    [Fact]
    public void TheCrosswordReadsTheQuestionAndEachSquaresWords() => Game.Screen(() =>
    {
        nint dat = Game.Alloc(0x260);
        Game.Write(dat + 6, (ushort)1);
        Game.Write(dat + 8, (ushort)5);
        Game.Write(dat + 0x240, (ushort)2);
        Game.Write(dat + 0x244, (ushort)1);
        var w = Game.AddTask("cross_word", fill: w =>
        {
            // Squares: a row of five across and a column of three down through the third.
            foreach (var (x, y) in new[] { (0, 0), (1, 0), (2, 0), (3, 0), (4, 0), (2, 1), (2, 2) })
            {
                // Cells are 14 bytes in a 10-wide grid from +0x44, so (x, y) is cell y * 10 + x.
                // Byte +13 marks a cell as used, and +10 is 0 in the down column at x = 2 and -1
                // elsewhere.
                nint cell = w + 0x44 + (y * 10 + x) * 14;
                Game.Write(cell + 13, (byte)1);
                Game.Write(cell + 5, (byte)255);
                Game.Write(cell + 10, (short)(x == 2 ? 0 : -1));
            }
            Game.Write(w + 0xF50, dat);
            // The across question is text 0 and the down clue is text 2 of this message.
            Game.Write(w + 0xF60, MessageFile.Plain("Opposite of day", "", "A color"));
            Game.Write(w + 56, 4);
            Game.Write(w + 62, (short)2);
            Game.Write(w, 6);
        });
        Assert.NotNull(Game.Said("Crossword. Question 5: Opposite of day. 5 letters across. Blank, 3 of 5 across, 1 of 3 down. Down: A color."));
        // Moving the cursor to x = 3, outside the down column, is expected to give only the across
        // position.
        Game.Write(w + 62, (short)3);
        Assert.NotNull(Game.Said("[speech] Blank, 4 of 5 across."));
    });
}
