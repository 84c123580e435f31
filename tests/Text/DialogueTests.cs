using System.Reflection;
using ModHost;
using p5r.accessibility.Components;
using p5r.accessibility.Tests.Support;
using p5rpc.lib.interfaces;
using Xunit;
using static p5r.accessibility.Tests.Support.MessageFile;

namespace p5r.accessibility.Tests.TextScreens;

/// <summary>
/// Dialogue and text in the started mod. The dialogue reader's hooks are called as the
/// game calls them, the other readers' screens are laid out in the blank game image, and the spoken line is
/// checked.
/// </summary>
public class DialogueTests : TextScreenTest
{
    private const int ShowMessage = 0x1670740, EmitPages = 0x16690B0, SetText = 0x162D9B0, ChatUpdate = 0x1663F50;

    /// <summary>The detour the mod hooked at that offset into the game.</summary>
    private static Delegate Detour(int offset)
    {
        var hook = Hooks.Made[Game.Image + offset];
        return (Delegate)hook.GetType().GetProperty("Function")!.GetValue(hook)!;
    }

    /// <summary>
    /// A frame of the dialogue window, as the game runs it: its chat update for the context, inside which the
    /// game sets the window's text (the stand-in of the update is made to call the SetText hook).
    /// </summary>
    private static void Chat(nint context, nint file, nint text)
    {
        var hook = Hooks.Made[Game.Image + ChatUpdate];
        var original = hook.GetType().GetField("<OriginalFunction>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var blank = original.GetValue(hook);
        Action<nint> game = _ => Detour(SetText).DynamicInvoke(file, text, 1, (nint)0);
        original.SetValue(hook, Delegate.CreateDelegate(original.FieldType, game.Target, game.Method));
        try { Detour(ChatUpdate).DynamicInvoke(context); }
        finally { original.SetValue(hook, blank); }
    }

    /// <summary>The text of a message record's page: its offset is counted from its own field.</summary>
    private static unsafe nint Page(nint record, int page) => record + 28 + page * 4 + *(int*)(record + 28 + page * 4);

    /// <summary>A voice play (F7 61) of cue 5 in the scene bank; each argument byte is stored one higher.</summary>
    private static readonly byte[] Voice = [0xF7, 0x61, 1, 1, 1, 1, 1, 1, 6, 1, 1, 1, 1, 1];

    /// <summary>A context whose current record (+0x30) is <paramref name="record"/>.</summary>
    private static nint Context(nint record)
    {
        var context = Game.Alloc(0x400);
        Game.Write(context + 0x30, record);
        return context;
    }

    [Fact]
    public void DialogueLinesComeWithTheirSpeakerAndVoiceModeLeavesVoicedLinesToBraille()
    {
        var (file, records) = MessageFile.Write(["Ann", "Ryuji"],
            new Message("MSG_001", [Text("Hello there."), Text("Nice day.")]),
            new Message("MSG_002", [[.. Voice, .. Text("Yo.")]], Speaker: 1));
        var context = Context(records[0]);
        Chat(context, file, Page(records[0], 0));
        Heard("Ann: Hello there.");
        // The same speaker going on is not named again.
        Chat(context, file, Page(records[0], 1));
        Heard("Nice day.");
        // A line at the very end of readable memory is still read.
        Game.Bytes(Game.Image + 0x3000000 - 11, Text("Edge line."));
        Chat(context, file, Game.Image + 0x3000000 - 11);
        Heard("Edge line.");

        ModSettings.SetBool(DialogueReader.ReaderKey, true);
        Keyboard.Press("Shift+/");
        try
        {
            Heard("Dialogue reader off, voice mode.");
            Game.Write(context + 0x30, records[1]);
            Chat(context, file, Page(records[1], 0));
            Assert.Equal("[braille] Ryuji: Yo.", Game.Said("Yo."));
            Game.Write(context + 0x30, records[0]);
            Chat(context, file, Page(records[0], 0));
            Heard("Ann: Hello there.");
            Keyboard.Press("Shift+/");
            Heard("Dialogue reader on.");
        }
        finally { ModSettings.SetBool(DialogueReader.ReaderKey, true); }
    }

    [Fact]
    public void DialoguePanelWalksFromTheLineToItsSpeaker()
    {
        var (file, records) = MessageFile.Write(["Ann"], new Message("MSG_001", [Text("Over here.")]));
        var context = Context(records[0]);
        Chat(context, file, Page(records[0], 0));
        Heard("Ann: Over here.");
        // The window stays up while the game keeps updating it.
        using var up = new CancellationTokenSource();
        var frames = Task.Run(async () =>
        {
            while (!up.IsCancellationRequested) { Detour(ChatUpdate).DynamicInvoke(context); await Task.Delay(50); }
        });
        try
        {
            Thread.Sleep(200);
            Keyboard.Press("I");
            Heard("Ann");
        }
        finally { up.Cancel(); frames.Wait(); }
    }

    [Fact]
    public void ChoiceCursorSpeaksTheHighlightedEnabledOption()
    {
        var context = Game.Alloc(0x100);
        Game.Write(Game.Image + 0x2952E78 + 9 * 64, context);
        // Three page slots, each holding the offset of its text from the slot.
        var pages = Game.Alloc(64);
        var at = 12;
        foreach (var (option, i) in new[] { "Go", "Wait", "Leave" }.Select((o, i) => (o, i)))
        {
            Game.Write(pages + i * 4, at - i * 4);
            Game.Bytes(pages + at, Text(option));
            at += option.Length + 1;
        }
        // The second option is disabled, so the second highlight is the third option.
        Game.Write(context + 0x78, 2);
        Game.Write<short>(context + 0x82, 1);
        try
        {
            Detour(EmitPages).DynamicInvoke((nint)0, pages, 3u);
            Detour(ShowMessage).DynamicInvoke(9u, 0u);
            Heard("Leave");
            Game.Write<short>(context + 0x82, 0);
            Heard("Go");
        }
        finally { SelectionCursor.ActiveContext = 0; }
    }

    [Fact]
    public void GenericPromptSpeaksEachOptionWithItsHelpAndWhetherItIsUnavailable()
    {
        // Option 0 names its help (F3 9A, message 1); the disabled mask greys option 1.
        var (file, _) = MessageFile.Write([],
            new Message("SEL", [[0xF3, 0x9A, 1, 1, 2, 1, .. Text("Attack")], Text("Guard")], Kind: 1),
            new Message("HELP", [Text("Strike one foe.")]));
        MessageFile.Register(12, file);
        Game.Write(Game.Image + 0x293D048, 2UL);
        var work = Game.AddTask("SEL_GENELIC_PROC", 64, Game.Image + 0x15F66F0);
        Game.Write(work + 32, 12);
        Game.Write<short>(work + 4, 4);
        Heard("What should I do? Attack, 1 of 2. Strike one foe.");
        Game.Write(work + 24, 1);
        Heard("Guard, unavailable, 2 of 2.");
    }

    [Fact]
    public void ItemPickerSpeaksTheItemHowManyAreOwnedAndWhere()
    {
        // Item 0x3001: name 1 of section 8, and its owned count.
        Game.Names(8, "", "Medicine");
        Game.Write<byte>(Game.Image + 0x2854185, 3);
        var list = Game.Alloc(8);
        Game.Write<ushort>(list + 2, 0x3001);
        var work = Game.AddTask("GENERIC_SELECT_DRAW", 0x1000);
        Game.Write(work + 2380, 2);
        Game.Write(work + 2384, list);
        Game.Write<short>(work + 36, 1);
        Game.Write<short>(work + 4, 3);
        Game.Write<short>(work + 2, 4);
        Heard("What should I do? Medicine, have 3, 2 of 2.");
    }

    [Fact]
    public void MessagePanelSpeaksItsMessageAndTheConfirmationCursor()
    {
        var (file, _) = MessageFile.Write([], new Message("PNL", [Text("Rest here?")]));
        MessageFile.Register(3, file);
        var work = Game.AddTask("MSG_PNL_PROC", 64);
        Game.Write<byte>(work + 10, 3);
        Game.Write<byte>(work + 11, 1);
        Game.Write<byte>(work + 3, 2);
        Heard("Rest here? Yes");
        Game.Write<short>(work + 4, 1);
        Heard("No");
    }

    [Fact]
    public void BacklogSpeaksTheEntryWithItsSpeakerAndAnUnreadableEntryByItsPlace()
    {
        var (file, _) = MessageFile.Write(["Ann"], new Message("MSG_001", [Text("See you.")]));
        MessageFile.Register(4, file);
        // Two entries; only the first node is there. An entry is message, bank, page and choice from +4.
        var entry = Game.Alloc(64);
        Game.Write(entry + 8, 4);
        var node = Game.Alloc(32);
        Game.Write(node + 24, entry);
        var list = Game.Alloc(16);
        Game.Write(list, 2);
        Game.Write(list + 8, node);
        var owner = Game.Alloc(16);
        Game.Write(owner + 8, list);
        var work = Game.AddTask("itfBacklogDraw", 64);
        Game.Write(work, owner);
        Game.Write(work + 12, 8);
        Heard("Text log. Ann: See you. 1 of 2.");
        Game.Write(work + 28, 1);
        Heard("2 of 2.");
    }

    [Fact]
    public unsafe void AutoAdvanceIsSpokenWhenThePlayerSwitchesIt()
    {
        var (file, records) = MessageFile.Write([], new Message("MSG_001", [Text("...")]));
        Detour(ChatUpdate).DynamicInvoke(Context(records[0]));
        // The game reads the keyboard device (its key bytes after its vtable): a key comes down, then goes up.
        var read = Hooks.Made.Values.Select(h => (Delegate)h.GetType().GetProperty("Function")!.GetValue(h)!)
            .First(d => d.Method.Name == "Read" && d.Method.DeclaringType!.Name == "StateHook");
        nint device = Game.Alloc(8 + 256), keys = Game.Alloc(256);
        read.DynamicInvoke(device, 256u, keys);
        *(byte*)(device + 8 + 0x1E) = *(byte*)(keys + 0x1E) = 0x80;
        read.DynamicInvoke(device, 256u, keys);
        *(byte*)(device + 8 + 0x1E) = *(byte*)(keys + 0x1E) = 0;
        read.DynamicInvoke(device, 256u, keys);
        Game.Write<byte>(Game.Image + 0x2855212, 0x40);
        Heard("Auto on.");
        Game.Write<byte>(Game.Image + 0x2855212, 0);
        Heard("Auto off.");
    }

    [Fact]
    public void AnimeSubtitlesAreSpokenWhenTheSettingIsOn()
    {
        ModSettings.SetBool(AnimeSubtitles.EnabledKey, true);
        try
        {
            // The movie's player is the second of the five; its line number is not negative while a line is up.
            var player = Game.Image + 0x2541670 + 1920;
            Game.Bytes(player + 1516, Text("Where am I?"));
            var work = Game.AddTask("scrMoviePlayProc", 0x200);
            Game.Write(work + 272, player);
            Heard("Where am I?");
        }
        finally { ModSettings.SetBool(AnimeSubtitles.EnabledKey, false); }
    }

    [Fact]
    public void CutsceneDescriptionsFollowTheEventClockAndComeBeforeTheirLine()
    {
        Directory.CreateDirectory(Path.Combine(Utils.ModDir, "scenes"));
        File.WriteAllText(Utils.DataPath("E901_002.txt", "scenes"),
            "# a made scene\n0:01 {player} opens the door.\n0:05 Rain falls.\n^Knock knock => A bell rings.\n");
        Game.Bytes(Game.Image + 0x2865482, Text("Ren"));
        var work = Game.AddTask("event_proc", 0x500);
        Game.Write(work + 4, 901);
        Game.Write(work + 8, 2);
        ModStart.Loader.P5RLib.Sequence.Raise(new Sequence.EventInfo { Major = 901, Minor = 2 });
        Game.Write(work + 1064, 45);
        Heard("Ren opens the door.");
        Assert.Null(Game.Said("Rain falls.", 500));
        Game.Write(work + 1064, 160);
        Heard("Rain falls.");

        var (file, records) = MessageFile.Write([], new Message("MSG_001", [Text("Knock knock.")]));
        Chat(Context(records[0]), file, Page(records[0], 0));
        Heard("A bell rings.");
    }

    [Fact]
    public void PersonaLooksAreMatchedThroughTheirModelAndReadAfterTheLine()
    {
        Directory.CreateDirectory(Path.Combine(Utils.ModDir, "gamedata"));
        File.WriteAllText(Utils.DataPath("look_models.txt", "gamedata"), "persona 12 pixie\nenemy 40 Pixie\nbad line\n");
        File.WriteAllText(Utils.DataPath("persona_looks.txt", "gamedata"), "# model<TAB>look\npixie\tA tiny fairy. She glows.\n");
        var looks = (PersonaLooks)typeof(PersonaDescriptions).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
        Assert.Equal(1, looks.Skipped);
        Assert.Equal("A tiny fairy. She glows.", looks.Enemy(40));
        Assert.Null(looks.Persona(13));
        Assert.Equal("Pixie, level 2. Description. A tiny fairy. She glows.", PersonaLooks.After("Pixie, level 2", looks.Persona(12)));
        Assert.Equal(["A tiny fairy.", "She glows."], PersonaDescriptions.Row(looks.Persona(12))!.Value.Items);
    }
}
