/*
 * Each test builds one game screen inside Game.Screen by allocating tables and writing fields at
 * fixed offsets into a task's work area or the image, then waits with Hears for the exact line the
 * running mod should speak. Task registers a named task whose work area those writes fill,
 * optionally tied to a function address relative to Game.Image. Several tests then change one
 * field and wait for a second line, so the order of the writes and of the Hears calls matters. The
 * digit-row test also swaps Utils.ModDir for a temporary folder and puts it back in finally.
 */
using System.Numerics;
using System.Text;
using p5r.accessibility.Components;
using p5r.accessibility.Tests.Support;
using Xunit;
using static p5r.accessibility.Tests.Daily.DailyLayout;
using static p5r.accessibility.Tests.Support.MessageFile;

namespace p5r.accessibility.Tests.Daily;

/// <summary>The field and daily-life screens, laid out with each reader's own task names and
/// offsets, and what the started mod says about them.</summary>
public class FieldScreenTests
{
    /// <summary>
    /// Wraps Game.AddTask: a function of 0 leaves the task with no function address, any other
    /// value is taken as an offset from Game.Image, and the work area defaults to 0x4000 bytes.
    /// </summary>
    private static nint Task(string name, int function = 0, int size = 0x4000) =>
        Game.AddTask(name, size, function == 0 ? 0 : Game.Image + function);

    [Fact]
    public void CheckPromptSaysTheVerbAndTheName() => Game.Screen(() =>
    {
        // A table of name offsets: slot 2 (at +0x10 + 2 * 4) holds 0x40 and the name's bytes go at
        // +0x44. The table's address is then stored at a fixed image offset for the check prompt
        // to find.
        var names = Game.Alloc(0x200);
        Game.Write(names + 0x10 + 2 * 4, 0x40);
        Game.Bytes(names + 0x44, "Bookshelf"u8);
        Game.Write(Game.Image + 0x2900950, names);
        // The 2 written at +0x10 is the same index as the table slot, and +0x0C is set last, so
        // the prompt is expected to give the verb and then that name.
        var w = Task("check draw");
        Game.Write(w + 0x10, 2);
        Game.Write(w + 0x0C, 1);
        Hears("Examine, Bookshelf");
    });

    [Fact]
    public void ItemGetSaysEachGrant() => Game.Screen(() =>
    {
        Game.Names(11, "", "Medicine"); // items of type 0
        // The writes spell out one grant: id 1 at +52 picks the second name, "Medicine"; the byte
        // 3 at +54 becomes "times 3"; and 500 at +60 becomes "500 yen". The state at w itself is
        // written last, after the fields it is read with.
        var w = Task("got search object(FLD)", 0x12BB5F0);
        Game.Write(w + 48, 1);
        Game.Write(w + 52, (ushort)1);
        Game.Write(w + 54, (byte)3);
        Game.Write(w + 56, 2);
        Game.Write(w + 60, 500u);
        Game.Write(w + 80, 2);
        Game.Write(w, 3);
        Hears("Got Medicine times 3, 500 yen.");
    });

    [Fact]
    public void MoneyPanelSaysTheYenHeld() => Game.Screen(() =>
    {
        var w = Task("CMP_DRAW_MONEY_PANEL", 0xC4C500);
        // 1234567 is expected back with its thousands grouped, as "1,234,567".
        Game.Write(w + 32, 1234567);
        Game.Write(w + 2, (short)3);
        Hears("You have 1,234,567 yen.");
    });

    [Fact]
    public void DayChangeSaysTheCardDayTheDateOnDemandAndNewGoals() => Game.Screen(() =>
    {
        Calendar(30, 5);
        // The work area is widened to 0xA000 bytes because the fields used reach +0x9980, past the
        // default 0x4000. The first line is expected once the state at w is set to 2.
        var w = Task("cldDayChange", 0xB99FB0, 0xA000);
        Game.Write(w + 0x9963, (byte)5);
        Game.Write(w + 0x9980, 194);
        Game.Write(w, 2);
        Hears("Sunday, May 1. Calling card: Take Your Heart. Evening.");

        // The banner's goal table: a count at +14 and offsets from +16; entry 0 is never read.
        var goals = Game.Alloc(0x200);
        Game.Write(goals + 14, (ushort)3);
        Game.Write(goals + 16 + 4, 0x40);
        Game.Bytes(goals + 16 + 0x40, "Find the treasure"u8);
        Game.Write(goals + 16 + 8, 0x80);
        Game.Bytes(goals + 16 + 0x80, "Find the exit"u8);
        var banner = Task("draw mission list(FLD)", 0x128E9A0);
        Game.Write(banner + 0x38, goals);
        Game.Write(banner + 0x58, goals);
        Game.Write(banner + 0xB0, 1);
        // The 3 stored at this fixed address is what the expected line gives back as "Days until
        // Expulsion: 3".
        Game.Write(unchecked((nint)0x142855858), 3);
        Game.Write(banner + 0x1C8, 1);
        Game.Write(banner + 0x1CC, 1);
        // GoalsSeen is sampled before the key press so the wait below can tell when the banner's
        // goals have been taken in. Only after that is a change of the goal index expected to be
        // reported as an update.
        var seen = DayChange.GoalsSeen;
        Field(8, 1, control: true);
        // The "." key asks for the date on demand. With +0x1CC at 1, the line now also carries the
        // countdown and goal entry 1, "Find the treasure".
        ModHost.Keyboard.Press(".");
        Hears("Sunday, May 1. Evening. Days until Expulsion: 3. Find the treasure.");
        Assert.True(SpinWait.SpinUntil(() => DayChange.GoalsSeen > seen, 3000));
        // Moving +0x1CC from 1 to 2 points at entry 2, "Find the exit", which is expected as a
        // "Goal updated" line.
        Game.Write(banner + 0x1CC, 2);
        Hears("Goal updated: Find the exit.");
    });

    [Fact]
    public void StatUpSaysWhatRoseAndWhereEachStatStands() => Game.Screen(() =>
    {
        // Three tables are laid with Game.Ftd: the five stat names; twenty-five rank labels made
        // of a stat letter plus a rank, K1 to C5, so a stat's labels start at its index times 5;
        // and five 8-byte rows of thresholds.
        Game.Ftd(unchecked((nint)0x1428C4450), 20, "Knowledge", "Guts", "Proficiency", "Kindness", "Charm");
        Game.Ftd(unchecked((nint)0x1428C4420), 20, [.. from s in "KGPIC" from r in "12345" select $"{s}{r}"]);
        var thresholds = Game.Ftd(unchecked((nint)0x1428C4368), 8, "", "", "", "", "");
        // Each row gets four shorts, 2 bytes apart: 10, 20, 30 and 40.
        for (var s = 0; s < 5; s++)
            for (var r = 0; r < 4; r++) Game.Write(thresholds + s * 8 + r * 2, (short)(10 * (r + 1)));
        // Running sums 10, 30, 60, 100: one point short of a sum, on it, and past the last.
        short[] points = [35, 60, 100, 9, 10];
        // Traced against the sums: Knowledge 35 passes 30 but not 60, rank 3; Guts 60 sits on 60,
        // rank 4; Proficiency 100 reaches the last sum, rank 5; Kindness 9 is short of 10, rank 1;
        // Charm 10 is on 10, rank 2.
        for (var s = 0; s < 5; s++) Game.Write(Game.Image + 0x28653DC + s * 2, points[s]);
        var w = Task("STATUS_HERO_PARAMUP", 0xCC5F80);
        Game.Write(w + 12, (short)2);
        Game.Write(w + 22, (short)3);
        Game.Write(w + 8, 5);
        // The expected line speaks the stats in a different order from the name table, so the test
        // also fixes that spoken order.
        Hears("Rank up! Knowledge, rank 3: K3. Knowledge 3, K3. Kindness 1, I1. Proficiency 5, P5. Charm 2, C2. Guts 4, G4.");
    });

    [Fact]
    public void BookMenuSaysTheBookAndHowFarItIsRead() => Game.Screen(() =>
    {
        Game.Names(11, "", "Book A", "Book B");
        var w = Task("cmp_book", 0xBE8DF0);
        // Two books, with the cursor at +0x17A4 on the second (index 1), give "Book B, 2 of 2".
        Game.Write(w + 0x1010, 2);
        Game.Write(w + 0x17A4, (short)1);
        Game.Write(w + 0x30, (ushort)2);
        // The expected line reads the 3 at +0x34 as one and a half and the 4 at +0x36 as the
        // bookmark total, so progress is counted in halves.
        Game.Write(w + 0x34, (ushort)3);
        Game.Write(w + 0x36, (ushort)4);
        Game.Write(w + 2, (byte)4);
        Hears("Reading. What should I read? Book B, 2 of 2, 1 and a half of 4 bookmarks read.");
    });

    [Fact]
    public void JobListingsSayTheJobAndItsNote() => Game.Screen(() =>
    {
        var jobs = Game.Ftd(unchecked((nint)0x1428C4148), 48, "");
        Game.Write(jobs + 8, (short)0);
        Game.Write(jobs + 10, (short)0);
        Game.Ftd(unchecked((nint)0x1428C41C8), 64, "Flower Shop");
        // Message file 5 holds the job's note; the 5 written at +48 is that file's number, and the
        // count of 1 at +24 gives "1 of 1".
        Register(5, Plain("Members: florists."));
        var w = Task("CMP_ARBEIT_BOOK");
        Game.Write(w + 24, 1);
        Game.Write(w + 48, 5);
        Game.Write(w + 2, (ushort)4);
        Hears("Job Listings. What should I do? Flower Shop, 1 of 1. Members: florists.");
    });

    [Fact]
    public void FriendSelectSaysTheFriendUnderTheCursor() => Game.Screen(() =>
    {
        // File 6 holds one message of kind 1 whose two texts are the friends. The task carries the
        // same number 6 at +40, a count of 2 at +32 and 1 at +14, which is expected as "Ann, 2 of
        // 2".
        Register(6, Write([], new Message("", [Text("Ryuji"), Text("Ann")], Kind: 1)).File);
        var w = Task("CMP_FRIEND_SELECT_PROC", 0xC81780);
        Game.Write(w + 14, (short)1);
        Game.Write(w + 32, (short)2);
        Game.Write(w + 36, (short)1);
        Game.Write(w + 40, 6);
        Game.Write(w + 2, (ushort)3);
        Hears("What should I do? Ann, 2 of 2.");
    });

    [Fact]
    public void EveryoneAnswersNamesTheLessonOfTheDatedRowAndEachShare() => Game.Screen(() =>
    {
        Calendar(70, 3);
        var rows = Game.Alloc(8);
        Game.Bytes(rows + 4, [6, 1, 6, 30]);
        var w = Task("AudienceUI");
        // The lesson name is the eleventh text (index 10) of the message at +24, placed behind ten
        // empty ones.
        Game.Write(w + 24, Plain([.. Enumerable.Repeat("", 10), "Literature"]));
        Game.Write(w + 0x10A0, rows);
        // A single dated row: the table at +0x10A0 holds its bytes at +4, and +0x10A8 counts 1
        // row.
        Game.Write(w + 0x10A8, 1);
        Game.Bytes(w + 0xB88, "Mr. Ushimaru"u8);
        Game.Bytes(w + 0xC8C, "Yes."u8);
        Game.Bytes(w + 0xD8C, "No"u8);
        // The two shares, 40 and 60, are expected as percents after their answers, with +0xC88
        // giving 2 answers.
        Game.Write(w + 0x1090, 40);
        Game.Write(w + 0x1094, 60);
        Game.Write(w + 0xC88, 2);
        Game.Write(w + 0x108C, 5);
        Hears("Everyone's Answers. Mr. Ushimaru, Literature. Yes: 40 percent. No: 60 percent.");
    });

    [Fact]
    public void PhanSitePollSaysTheMoveAndOnTheKeyTheFigureAndComment() => Game.Screen(() =>
    {
        var comments = Game.Alloc(0x200);
        Game.Write(comments + 14, (ushort)2);
        Game.Write(comments + 16 + 4, 0x40);
        Game.Bytes(comments + 0x44, "The Thieves are real!"u8);
        var w = Task("cldGoodGauge");
        // The poll figures are in tenths of a percent: 500 is read as 50.0 and 537 as 53.7, which
        // is a rise.
        Game.Write(w + 6704, 500);
        Game.Write(w + 6708, 537);
        Game.Write(w + 508, 1);
        Game.Write(w + 512, 5);
        Game.Write(w + 6792, comments);
        Game.Write(w + 12, 4);
        Hears("Phan-Site poll up, from 50.0 to 53.7 percent.");
        // Shift+, repeats the poll with the side, the figure, the earlier figure and the comment
        // from the table stored at +6792.
        ModHost.Keyboard.Press("Shift+,");
        Hears("Phan-Site poll: Yes, 53.7 percent, up from 50.0. The Thieves are real!");
    });

    [Fact]
    public void ActivityLogSaysEachCategoryInScreenOrder() => Game.Screen(() =>
    {
        var w = Task("drawVoiceThiefProc");
        Game.Write(w + 0x1C, 42);
        // The shares are 30, 30 and 40. The expected line puts the 40 (Daily Life) first, in
        // screen order rather than field order.
        Game.Write(w + 0x17D4, 30);
        Game.Write(w + 0x17D8, 30);
        Game.Write(w + 0x17DC, 40);
        // Slot 20 of the 8-byte pointer table at +0x3460 holds the entry text; the expected line
        // reads its "w/" as "with".
        Game.Write(w + 0x3460 + 20 * 8, Game.Text("Study w/ friends"));
        Game.Write(w, 3);
        Hears("Everyone's Activity Log. Daily Life, 40 percent: Study with friends. Thievery, 30 percent. Confidants, 30 percent. Everyone's average level: 42.");
    });

    [Fact]
    public void AssistSaysItsButtonsAndWhichCanBeUsed() => Game.Screen(() =>
    {
        var w = Task("FLD_PANEL_ASSIST", 0x11F4210);
        // Only bit 9 (0x200) is set at +8, and the expected line marks Network alone as
        // unavailable now.
        Game.Write(w + 8, 0x200);
        Game.Write(w + 0x0E, (short)10);
        Hears("Assist. Confidants, find available Confidants. Status, open social stats. Hideout, go to the hideout. Network, everyone's activity log, unavailable now. close.");
    });

    [Fact]
    public void HideoutCountsOnlyTheRowsItsMaskShows() => Game.Screen(() =>
    {
        var w = Task("safety room", 0x12B0D60);
        // The mask has bits 0, 1 and 6 set. Of ids 0, 1, 3 and 6, only id 3 falls outside it, so
        // three rows count.
        Game.Write(w + 16, 0b100_0011);
        // The 3 here, with the four ids counted at +52, is expected to land on id 6, the third of
        // the three shown rows: "Exit, 3 of 3".
        Game.Write(w + 20, 3);
        int[] ids = [0, 1, 3, 6];
        for (var i = 0; i < ids.Length; i++) Game.Write(w + 24 + i * 4, ids[i]);
        Game.Write(w + 52, 4);
        Game.Write(w, 9);
        Hears("Hideout. Exit, 3 of 3.");
    });

    [Fact]
    public void ThiefAssistSaysTheItemAndThePromptWhenThePickTurnsToAutoRecover() => Game.Screen(() =>
    {
        Game.Names(11, "", "Medicine");
        var rows = Game.Alloc(32);
        // One 8-byte value holds item id 1 (Medicine) in the low half and the owned count 2 in the
        // high half.
        Game.Write(rows + 16, 1UL | 2UL << 32);
        var w = Task("SEL_HERO_PROC");
        Game.Write(w + 28, 1);
        Game.Write(w + 56, rows);
        Game.Write(w + 64, 2);
        Game.Write(w + 4, 4);
        Hears("Thief Assist. Should we use this? Medicine, have 2. 2 of 2.");
        // Setting +28 from 1 to 0 moves to the other of the two picks, which is expected to be
        // Auto-Recover with its own prompt and "1 of 2".
        Game.Write(w + 28, 0);
        Hears("Should we heal up? Auto-Recover. 1 of 2.");
    });

    [Fact]
    public void InfiltrationLogSaysThePalaceAndHowManyEntriesAreNew() => Game.Screen(() =>
    {
        var list = Game.Alloc(16);
        // The low half and the high half are both 1. With two entries from the message at +264 and
        // a count of 2 at +2480, the line is expected to report one of them as new.
        Game.Write(list + 8, 1UL | 1UL << 32);
        var w = Task("dungeon result");
        Game.Write(w + 264, Plain("Entered the palace!", "Found a safe room"));
        Game.Write(w + 2488, list);
        Game.Write(w + 296, 2);
        Game.Write(w + 2480, 2);
        Hears("Infiltration Log, Madarame's Palace. 2 entries, newest first, 1 new.");
    });

    [Fact]
    public void RequestBannerNamesTheCompletedRequest() => Game.Screen(() =>
    {
        // "Stolen Bike" is entry 1 of the 64-byte name table, and the state at +4 is written after
        // the fields that select it.
        Game.Ftd(unchecked((nint)0x1428C4188), 64, "Lost Cat", "Stolen Bike");
        var w = Task("msn_window_proc", 0x1485A30);
        Game.Write(w + 8, 2);
        Game.Write(w + 12, 1);
        Game.Write(w + 4, 6);
        Hears("Request completed: Stolen Bike.");
    });

    [Fact]
    public void PasscodePadSaysTheKeyTheEntryAndARefusal() => Game.Screen(() =>
    {
        // The key under the cursor in the high half; the digits one a byte, 10 for 0.
        var w = Task("field script passcode");
        // The entry bytes are 5, then 0 stored as 0x0A, with 4 in the high half. At state 10 the
        // pad is expected to say the key and then the whole entry.
        Game.Write(w + 1324, 4UL << 32 | 0x0A05);
        Game.Write(w, 10);
        Hears("PIN pad. 5. Entered: 5, 0.");
        // Adding a third byte, 3, to the entry is expected to repeat only the entry.
        Game.Write(w + 1324, 4UL << 32 | 0x030A05);
        Hears("5, 0, 3");
        // State 23 is expected to be read as a refusal.
        Game.Write(w, 23);
        Hears("Error.");
    });

    [Fact]
    public void SayuriPaintingsDescribeTheNearestEaselsVersion() => Game.Screen(() =>
    {
        Field(153, 8);
        // Two easels are laid, one at (100, 0, 100), about 141 units from the origin, and one at
        // (400, 0, 0). The expected description is chosen by the nearest easel's version.
        Laid((1, 53, 82, 2, new Vector3(100, 0, 100)), (2, 53, 82, 0, new Vector3(400, 0, 0)));
        var w = Task("check draw");
        Game.Write(w + 0x10, 56);
        Game.Write(w + 0x0C, 1);
        Hears("Painting: a woman in a blue robe");
    });

    [Fact]
    public void DigitRowsSayADigitLightingAndTheRowsCode() => Game.Screen(() =>
    {
        // The mod's folder is swapped for a fresh temporary one holding navmesh/digit_rows.txt and
        // restored in finally, so later tests do not read these rows.
        var modDir = Utils.ModDir;
        var mod = Directory.CreateTempSubdirectory("digits").FullName;
        Directory.CreateDirectory(Path.Combine(mod, "navmesh"));
        File.WriteAllLines(Path.Combine(mod, "navmesh", "digit_rows.txt"), ["F120_002_00 3 B 1 100 0 55", "F120_002_00 4 B 2 100 0 56"]);
        Utils.ModDir = mod;
        try
        {
            Game.Write(unchecked((nint)0x142855840) + 100 * 4, 150000);
            var models = Laid((55, 1, 1, 0, default), (56, 1, 1, 1, default));
            Field(120, 2);
            // Changes in the first two seconds in a room are the digits settling, not news, so
            // the digit is lit again until it is said.
            string? said = null;
            // Up to ten tries, about 10 s in all: each clears and then relights model 0's flag at
            // +0xA8 and waits up to 700 ms for the line.
            for (var i = 0; i < 10 && said == null; i++)
            {
                Game.Write(models[0] + 0xA8, 0);
                Thread.Sleep(300);
                Game.Write(models[0] + 0xA8, 1);
                said = Game.Said("Blue 1, on.", 700);
            }
            // The full line goes on from the lit digit to the blue row's code.
            Assert.Equal("[speech] Blue 1, on. Blue row: 1 1.", said);
        }
        finally { Utils.ModDir = modDir; }
    });
}
