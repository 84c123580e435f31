using p5r.accessibility.Tests.Support;
using Xunit;
using static p5r.accessibility.Tests.Daily.DailyLayout;
using static p5r.accessibility.Tests.Support.MessageFile;

namespace p5r.accessibility.Tests.Daily;

/// <summary>The camp menu (CAMP_MAIN) and the screens it opens, laid out with each reader's own
/// offsets, and what the started mod says about them.</summary>
public class CampScreenTests
{
    /// <summary>CAMP_MAIN's work, filled by <paramref name="lay"/> before its state (+0), sub-state
    /// (+4) and open command (+10) are set.</summary>
    private static nint Camp(int state, int sub, short command, Action<nint> lay)
    {
        var w = Game.AddTask("CAMP_MAIN", 0x54000);
        lay(w);
        Game.Write(w + 10, command);
        Game.Write(w + 4, sub);
        // State goes last: the reader keys on it, so the sub-state and command must already be in
        // place.
        Game.Write(w, state);
        return w;
    }

    private static void Ren(int level = 0)
    {
        Game.Bytes(Game.Image + 0x2865482, "Ren"u8);
        Game.Write(Game.Image + 0x2851D30 + 8, 1);
        Game.Write(Game.Image + 0x2851D30 + 24, level);
    }

    /// <summary>Steps the panel to its top row until that row is said: the rows are set on the
    /// reader's own poll.</summary>
    private static void PanelSays(string text)
    {
        // At most 10 presses of up, each waiting 400 ms for the row.
        for (var i = 0; i < 10; i++)
        {
            ModHost.Keyboard.Press("I");
            if (Game.Said(text, 400) != null) return;
        }
        Assert.Fail("panel did not say: " + text);
    }

    [Fact]
    public void CampMenuSaysTheMoneyTheCommandAndTheSystemSubmenu() => Game.Screen(() =>
    {
        // 1234567 is said with group separators: "1,234,567 yen".
        Game.Write(Game.Image + 0x28551FC, 1234567);
        var w = Camp(3, 2, 0, w =>
        {
            Game.Write(w + 52, 1);
            // Ten commands with ids 0 to 9. The value 1 at w + 52 puts the cursor on the second,
            // said "2 of 10".
            Game.Write(w + 360, 10);
            for (var i = 0; i < 10; i++) Game.Write(w + 320 + i * 4, i);
        });
        Hears("Camp menu. 1,234,567 yen. Item, 2 of 10. Use/View Items");
        for (var i = 0; i < 6; i++) Game.Write(w + 0x53DA8 + 184 + i * 2, (short)i);
        Game.Write(w + 0x53DA8 + 196, (short)6);
        // Six system entries with the cursor at index 2, said "3 of 6". The command and the state
        // are switched only after this is laid.
        Game.Write(w + 0x53DA8 + 56, (short)2);
        Game.Write(w + 10, (short)8);
        Game.Write(w + 0x53DA8 + 4, 4);
        Game.Write(w, 6);
        Hears("System. Config, 3 of 6. Change Game Settings");
    });

    [Fact]
    public void ItemSaysTheCategoryAndTheItemUnderTheCursor() => Game.Screen(() =>
    {
        // Index 0 is left empty, so item 1 reads as Medicine and item 2 as Hammer.
        Game.Names(11, "", "Medicine"); // items of type 0
        Camp(6, 4, 1, w =>
        {
            var b = w + 4176;
            Game.Write(b + 52, (short)1);
            Game.Write(b + 295544, (short)2);
            Game.Write(b + 640, 1);
            Game.Write(b + 644, (ushort)1);
            // The 3 here is said as "×3".
            Game.Write(b + 646, (ushort)3);
        });
        Hears("Item. Which item do you want to use? Items. New, Medicine ×3, 1 of 2");
    });

    [Fact]
    public void EquipSaysTheMemberAndTheItemWithItsTag() => Game.Screen(() =>
    {
        Game.Names(11, "", "Medicine", "Hammer");
        Ren();
        Game.Write(Game.Image + 0x2851D30 + 0x284, (ushort)2);
        Camp(6, 10, 2, w =>
        {
            var b = w + 301072;
            Game.Write(b + 74, (short)1);
            Game.Write(b + 54, (short)1);
            Game.Write(b + 12364, (ushort)1);
            Game.Write(b + 76, (ushort)2);
            Game.Write(b + 78, (ushort)1);
        });
        Hears("Equip. What will you equip? Ren. Equipped, Hammer ×1, 1 of 1");
    });

    [Fact]
    public void PersonaSaysTheListRowAndTheKeys() => Game.Screen(() =>
    {
        Game.Names(4, "", "Arsene"); // Personas
        Game.Write(Game.Image + 0x2851D74 + 2, (ushort)1);
        // Persona 1 at level 5 is said as "Arsene, level 5".
        Game.Write(Game.Image + 0x2851D74 + 4, (ushort)5);
        Camp(6, 4, 3, w => Game.Write(w + 0x4D680 + 326, (short)1));
        Hears("Persona. Which Persona do you want to change to? Arsene, level 5, in use, 1 of 1. N: Stats. H: Delete.");
    });

    [Fact]
    public void RequestSaysTheTabAndTheRequestsStateAndDifficulty() => Game.Screen(() =>
    {
        Game.Ftd(unchecked((nint)0x1428C4188), 64, "Lost Cat");
        var data = Game.Ftd(unchecked((nint)0x1428C4140), 36, "", "");
        Game.Write(data + 36 + 2, (byte)3);
        Game.Write(unchecked((nint)0x142865578) + 8 + 3, (byte)2);
        var ids = Game.Alloc(8);
        Game.Write(ids, 1);
        Camp(6, 4, 6, w =>
        {
            Game.Write(w + 333640 + 424, ids);
            Game.Write(w + 333640 + 432, (short)1);
        });
        Hears("Request. Which request do you want to view? Recent. Identified, Lost Cat, difficulty B, 1 of 1.");
    });

    [Fact]
    public void CalendarSaysThePastDayWithItsEventLogAndJobs() => Game.Screen(() =>
    {
        Game.Ftd(unchecked((nint)0x1428C4180), 64, "Festival");
        Game.Ftd(unchecked((nint)0x1428C43F0), 52, "", "----Studied at the library");
        Game.Ftd(unchecked((nint)0x1428C41C8), 64, "Flower Shop");
        Game.Ftd(unchecked((nint)0x1428C4148), 48, "");
        // 30 April is day 29; its log bytes are said +1 first.
        Game.Write(unchecked((nint)0x14286942C) + 29 * 2 + 1, (byte)1);
        Camp(6, 4, 7, w =>
        {
            var b = w + 0x51E58;
            Game.Write(b + 0x204, 4);
            Game.Write(b + 0x208, 30);
            Game.Write(b + 0x0C, 5);
            Game.Write(b + 0x10, 1);
            Game.Write(b + 0x100, 1);
            Game.Write(b + 0x1B6C, 1);
            Game.Write(b + 0x1B70, 1);
        });
        Hears("Calendar. Which plans do you want to view? Saturday, April 30. Festival. Daily log: Studied at the library. Day Job: Flower Shop.");
    });

    [Fact]
    public void TutorialListSaysTheTabAndTheEntry() => Game.Screen(() =>
    {
        Game.Write(Game.Image + 26661712 + 2 * 4, 3);
        // The title slot is (3 + 2) * 8 = 40 bytes in: the 3 stored for index 2 above plus the
        // entry 2 from the list.
        Game.Ftd(Game.Image + 43357856 + (3 + 2) * 8, 64, "Studying");
        var entries = Game.Alloc(8);
        Game.Write(entries, (short)2);
        var w = Game.AddTask("CMP_TUTORIAL_PROC");
        Game.Write(w + 56, entries);
        Game.Write(w + 96, 1);
        Game.Write(w + 8, 4);
        Hears("Tutorial. Which tutorial do you want to view? Daily Life. Studying, 1 of 1");
    });

    [Fact]
    public void StatusPageOffersItsRowsAndTheSkillCursorSaysCostAndDescription() => Game.Screen(() =>
    {
        Game.Names(4, "", "Arsene");
        Game.Names(1, "", "Agi"); // skills
        Register(8, Plain("", "Deals light Fire damage."));
        // Skill 1: kind 2 (SP) with amount 4 at n * 48, said "4 SP".
        Game.Write(Game.Image + 0x2310C08 + 48 - 2, (byte)2);
        Game.Write(Game.Image + 0x2310C08 + 48, (ushort)4);
        var w = Game.AddTask("shdPersonaStatusDraw");
        Game.Write(w + 66, (ushort)1);
        Game.Write(w + 71, (byte)5);
        Game.Write(w + 0x132, (ushort)1);
        Game.Write(w + 0x190, (ushort)1);
        Game.Write(w, 2);
        PanelSays("Arsene. Level 5.");
        // The same state with 0x200000 added moves the reader to the skill cursor.
        Game.Write(w, 2 | 0x200000);
        Hears("Agi, 1 of 1, 4 SP. Deals light Fire damage.");
    });

    [Fact]
    public void StatsOffersEachLineUpMembersSummary() => Game.Screen(() =>
    {
        Ren(12);
        // 80 is the HP the summary ends with, "HP 80".
        Game.Write(Game.Image + 0x2851D30 + 12, 80);
        Game.Write(Game.Image + 0x2851D30 + 16, 40);
        Game.Write(Game.Image + 0x2853770, (ushort)1);
        Camp(6, 0, 4, _ => { });
        PanelSays("Ren, level 12, HP 80");
    });
}
