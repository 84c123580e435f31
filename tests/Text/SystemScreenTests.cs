using System.Text;
using p5r.accessibility.Components;
using p5r.accessibility.Tests.Support;
using p5rpc.lib.interfaces;
using Xunit;
using static p5r.accessibility.Tests.Support.MessageFile;

namespace p5r.accessibility.Tests.TextScreens;

/// <summary>
/// The boot, title and system screens in the started mod: each screen is laid out in the
/// blank game image under its reader's task name and offsets, and the spoken line is checked.
/// </summary>
public class SystemScreenTests : TextScreenTest
{
    [Fact]
    public void BootScreensSpeakTheWarningAndTheLogoAndTheWarningAgainOnTheNextRun()
    {
        // State 7 of the logo task brings the warning and state 18 the logo. Only the start of the
        // warning is matched because the spoken line goes on past it.
        var work = Game.AddTask("LOGO_DRAW", 64, Game.Image + 0x137CFC0);
        Game.Write(work + 4, 7);
        Assert.NotNull(Game.Said("[speech] Warning. This game will feature flashing screens"));
        Game.Write(work + 4, 18);
        Heard("P-Studio: a black ribbon shape on a white card.");

        // Once the task is gone, the next run of the logo speaks its warning again.
        Game.Reset();
        // The pause gives the mod time to see the reset before the second logo task appears.
        Thread.Sleep(300);
        work = Game.AddTask("LOGO_DRAW", 64, Game.Image + 0x137CFC0);
        Game.Write(work + 4, 7);
        // Matching "Warning." alone is enough to show that the warning was spoken a second time.
        Assert.NotNull(Game.Said("[speech] Warning."));
    }

    [Fact]
    public void TitleSpeaksItsPromptAndTheDensNameOnceItIsOpen()
    {
        // Done, the setup wizard leaves the option row to the title.
        var done = ModSettings.GetBool("setup_done");
        // The earlier value is read first so that the finally block can put it back.
        ModSettings.SetBool("setup_done", true);
        try
        {
            // This is the same task name as the contract test, but with a different function
            // address, so a different reader takes it. State 9 gives the prompt.
            var work = Game.AddTask("TITLE_DRAW", 64, Game.Image + 20505536);
            Game.Write<ushort>(work + 2, 9);
            Assert.NotNull(Game.Said("[speech] Persona 5 Royal. Press any button."));
            // With this image byte at 2, field +10 at 2 and state 12, the den's name is spoken and
            // the option row counts as up.
            Game.Write<byte>(Game.Image + 42846016, 2);
            Game.Write<ushort>(work + 10, 2);
            Game.Write<ushort>(work + 2, 12);
            Assert.NotNull(Game.Said("Thieves Den."));
            Assert.True(TitleMenu.OptionRowUp);
        }
        finally
        {
            // Once the title is gone, so the wizard does not open on it.
            Game.Reset();
            // SpinUntil gives up after two seconds without failing, so the setting is restored
            // either way.
            SpinWait.SpinUntil(() => !TitleMenu.OptionRowUp, 2000);
            ModSettings.SetBool("setup_done", done);
        }
    }

    [Fact]
    public void NetworkPromptSpeaksTheQuestionEachMoveAndTheNotice()
    {
        // Field +4 is the state and +6 the cursor. State 2 speaks the question with Yes, cursor 1
        // moves to No, and state 11 gives the notice.
        var work = Game.AddTask("GAME_SEQUENCE_NEWTORK", 64);
        Game.Write<ushort>(work + 4, 2);
        Assert.NotNull(Game.Said("Do you want to connect? Yes"));
        Game.Write<short>(work + 6, 1);
        Heard("No");
        Game.Write<ushort>(work + 4, 11);
        Assert.NotNull(Game.Said("[speech] You have chosen not to connect to the network."));
    }

    [Fact]
    public void OpeningContractSpeaksItsPagesAndTheChoice()
    {
        // Field +28 is the choice cursor; at 1 with state 18, the disagreeing option is read.
        var work = Game.AddTask("TITLE_DRAW", 64, Game.Image + 0x13713B0);
        Game.Write<ushort>(work + 2, 16);
        Heard("This story is a work of fiction.");
        Game.Write<short>(work + 28, 1);
        Game.Write<ushort>(work + 2, 18);
        Heard("I do not agree.");
    }

    [Fact]
    public void DifficultyRowsComeWithTheGamesHelp()
    {
        // The help is the system message file's record of that name.
        var (file, _) = MessageFile.Write([], new Message("system_camp_difficult_no", [Text("The standard challenge.")]));
        // This image slot holds the system message file that the reader looks the help up in.
        Game.Write(Game.Image + 0x2851A48, file);
        var work = Game.AddTask("CMP_DIFFICULT_SETTING", 64);
        // The cursor is zero-based: cursor 2 over 5 rows is spoken as "3 of 5". The file has no
        // record for the Hard row, so that row is spoken without help.
        Game.Write<short>(work + 6, 2);
        Game.Write<short>(work + 4, 5);
        Heard("Select the difficulty. Normal, 3 of 5. The standard challenge.");
        Game.Write<short>(work + 6, 3);
        Heard("Hard, 4 of 5.");
    }

    [Fact]
    public void NameEntrySpeaksTheBoxEchoesLettersAndDeletionsAndTheOkButton()
    {
        // Field +0x14 at 4 gives the signing prompt, +0x27 opens the keyboard, +0x24D8 holds the
        // last letter, and +0xC94 lands on OK.
        var work = Game.AddTask("name_entry", 0x3000);
        Game.Write(work + 0x14, 4);
        Assert.NotNull(Game.Said("[speech] Sign your name."));
        Game.Write<byte>(work + 0x27, 1);
        Assert.NotNull(Game.Said("[speech] Keyboard. Given name, empty."));
        // The game keeps the letters full-width.
        Game.Write(work + 0x24D8, 'Ａ');
        Heard("cap A");
        // Clearing the letter slot speaks the deletion of the letter it held.
        Game.Write(work + 0x24D8, '\0');
        Heard("Deleted cap A");
        Game.Write<byte>(work + 0xC94, 1);
        Heard("OK. Confirm given name: empty.");
    }

    [Fact]
    public void ConfigSpeaksTheTabThenTheRowItsValueAndOk()
    {
        var tabs = Game.AddTask("ConfigCategoryMenu", 0x100);
        var widget = Game.Alloc(0x100);
        // Widget index 1 picks the Sound Settings tab.
        Game.Write(widget + 0x5c, 1);
        Game.Write(tabs + 0x90, widget);
        Heard("What setting will you change? Sound Settings");

        var page = Game.AddTask("ConfigSoundMenu", 0x200);
        var rows = Game.Alloc(0x100);
        Game.Write(rows + 0x5c, 2);
        // Each row's value is at 0xd0 plus 36 bytes per row, so row 2, spoken "3 of 5", has its
        // value at 0xd0 + 72.
        Game.Write(page + 0xd0 + 2 * 36, 7);
        Game.Write(page + 0x90, rows);
        Heard("SE Volume, 7, 3 of 5");
        // A changed value is spoken on its own, without the row's name.
        Game.Write(page + 0xd0 + 2 * 36, 8);
        Heard("8");
        var ok = Game.Alloc(64);
        // With 0x10 at +28, the OK widget is taken as the focus.
        Game.Write(ok + 28, 0x10);
        Game.Write(page + 0xc0, ok);
        Heard("OK");
    }

    [Fact]
    public void KeyConfigSpeaksTheDeviceCategoryRowAndItsKey()
    {
        // The config text's names, 64-byte rows.
        Game.Ftd(Game.Image + 0x28C41F8, 64, "", "", "", "Confirm");
        // Row 1 of three: action 2, name 3, unlocked on the keyboard; the action's key is Enter (usage 40).
        var rowList = Game.Alloc(48);
        // Row 1 starts 16 bytes into the list. The key table at 0x33A0 has a 64-byte entry per
        // action, so action 2's key pointer goes at 0x33A0 + 128.
        Game.Write(rowList + 16, 2);
        Game.Write(rowList + 24, 3);
        Game.Write<byte>(rowList + 28, 1);
        var key = Game.Alloc(8);
        Game.Write(key, 40);
        var work = Game.AddTask("ConfigKeyConfigMenu", 0xA000);
        Game.Write(work + 0x33A0 + 2 * 64, key);
        // The cursor at +0x9878 is 1 and the count at +0x9960 is 3, which gives "2 of 3".
        Game.Write<short>(work + 0x9878, 1);
        Game.Write(work + 0x9960, 3L);
        Game.Write(work + 0x9958, rowList);
        Heard("Keyboard. Common. Confirm, Enter, 2 of 3");
    }

    [Fact]
    public void LoadScreenSpeaksItsHeaderAndTheSlotsDetails()
    {
        var work = Game.AddTask("load", 0x1000);
        var info = work + 0x30 + 0xE0;
        Game.Write(info, 1);
        Game.Write<byte>(info + 0x10, 12);
        // These are raw strings; the test expects "4", "9" and "Sat" to come out as "Saturday,
        // April 9".
        foreach (var (at, text) in new[] { (0x1A, "4"), (0x1E, "9"), (0x22, "Sat"), (0x2A, "After School"), (0x56, "Shibuya") })
            Game.Bytes(info + at, Encoding.UTF8.GetBytes(text));
        var root = Game.Alloc(0x300);
        var header = Game.Alloc(0x120);
        Game.Write(header, 0x10);
        Game.Bytes(header + 0x9C, Text("LOAD"));
        Game.Write(root + 0x2C8, header);
        Game.Write(work + 0xFC8, root);
        Game.Write(work + 0xE34, 1);
        Game.Write(work + 0x18, 1);
        Game.Write(work + 0x14, 8);
        Assert.NotNull(Game.Said("[speech] LOAD Slot 2, Saturday, April 9, After School, Shibuya, level 12"));
    }

    [Fact]
    public void ReturnToTitleAsksOnceThenSpeaksEachMove()
    {
        // Nothing is written before the first check, so the zeroed cursor speaks Yes along with
        // the question.
        var work = Game.AddTask("CMP_RETURN_TITLE_PROC", 64);
        Heard("Return to the title screen? Yes");
        Game.Write(work + 0x14, 1);
        Heard("No");
    }

    [Fact]
    public void NotifyWindowSpeaksItsMessageWithTheChoiceAndEachMove()
    {
        var (file, _) = MessageFile.Write([], new Message("notify", [Text("Overwrite this save?")]));
        MessageFile.Register(7, file);
        var work = Game.AddTask("notifyWindow", 768);
        Game.Write(work + 456, 3);
        Game.Write(work + 476, 1);
        // Field +728 names bank 7, where the message was registered. At +476, 1 is spoken as Yes
        // and 0 as No.
        Game.Write(work + 728, 7);
        Game.Write(work, 9);
        Heard("Overwrite this save? Yes");
        Game.Write(work + 476, 0);
        Heard("No");
    }

    [Fact]
    public void SequenceChangesAreAnnounced()
    {
        var sequence = ModStart.Loader.P5RLib.Sequence;
        // Movie is raised first, and only the change to DungeonResults is checked.
        sequence.Raise(new Sequence.SequenceInfo { CurrentSequence = Sequence.SequenceType.Movie });
        sequence.Raise(new Sequence.SequenceInfo { CurrentSequence = Sequence.SequenceType.DungeonResults });
        Heard("Dungeon results");
    }
}
