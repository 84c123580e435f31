using System.Runtime.InteropServices;
using System.Text.Json;
using ModHost;
using p5r.accessibility.Audio;
using p5r.accessibility.Components;
using p5r.accessibility.Components.Navigation;
using p5r.accessibility.Input;
using p5r.accessibility.Tests.Support;
using Xunit;

namespace p5r.accessibility.Tests;

/// <summary>
/// The mod's own controls in the started mod: the F1 menu, the setup wizard, the speech history
/// keys, and the hotkey rules they rest on. A test that writes settings runs on a settings file
/// of its own; every test leaves the menu and the wizard closed.
/// </summary>
public class ModControlsTests
{
    private const int VkCtrl = 0x11, VkF11 = 0x7A, VkF12 = 0x7B;

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);

    [DllImport("libc", EntryPoint = "unsetenv")]
    private static extern int UnsetEnv(string name);

    [DllImport("user32.dll")]
    private static extern void standin_set_key(int vk, int down);

    [Fact]
    public void F1OpensTheMenuAndTheArrowsWalkItsSectionsAndRows()
    {
        OnOwnSettings(() =>
        {
            Say("F1", "Mod menu. General, 1 of 6.");
            Assert.True(Hotkeys.Suspended);
            Say("Down", "Sound settings, 2 of 6.");
            Say("Up Up", "Restore defaults, 6 of 6.");
            Say("Down", "General, 1 of 6.");
            Say("Enter", "General. Read dialogue, checked.");
            Say("Down", "Cutscene descriptions, checked.");
            Say("Up Up", "Windows voice when no screen reader runs, checked.");
            Say("Esc", "General, 1 of 6.");
            Say("F1", "Mod menu closed.");
            Assert.False(Hotkeys.Suspended);
        });
    }

    [Fact]
    public void AVolumeChangePlaysItsPreviewAndIsKeptAfterARestart()
    {
        var wave = Path.GetTempFileName();
        SetEnv("WINMM_STANDIN_OUT", wave, 1);
        try
        {
            OnOwnSettings(() =>
            {
                Say("F1 Down Down Enter", "Sounds. Beacon, real world, on, 100 percent.");
                Say("Up Up Up", "Minigame aim tone, on, 100 percent.");
                Say("Right", "Minigame aim tone, 110 percent.");
                // The generated tone is played through the wave-out stand-in.
                Assert.True(SpinWait.SpinUntil(() => Samples(wave).Any(s => MathF.Abs(s) > 0.01f), 5000));
                Say("Enter", "Minigame aim tone, off.");
                Say("F1", "Mod menu closed.");

                // A new start reads what the menu saved.
                ModSettings.Load();
                SoundSettings.Load();
                Assert.Equal(110, SoundSettings.Volume(ModSound.MinigameTone));
                Assert.False(SoundSettings.On(ModSound.MinigameTone));
            });
        }
        finally { UnsetEnv("WINMM_STANDIN_OUT"); }
    }

    [Fact]
    public void HelpReadsTheModKeysFromHelpContent()
    {
        var help = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "help_content.json"))).RootElement;
        var groups = help.GetProperty("Help");
        var group = groups[0];
        var item = group.GetProperty("Items")[0];
        OnOwnSettings(() =>
        {
            Say("F1 Up Up Up", "Help, 4 of 6.");
            Say("Enter", "Help. Controls, 1 of 2.");
            Say("Enter", "Controls. Keyboard, 1 of 2.");
            Say("Enter", "Keyboard. Mod keys, 1 of 2.");
            Say("Enter", $"Mod keys. {group.GetProperty("Name")}, 1 of {groups.GetArrayLength()}.");
            Say("Enter", $"{group.GetProperty("Name")}. {item.GetProperty("Name")}. {item.GetProperty("Text")} 1 of");
            Say("F1", "Mod menu closed.");
        });
    }

    [Fact]
    public void RestoreDefaultsNeedsEnterTwiceWithinFiveSecondsAndPutsEveryRowBack()
    {
        OnOwnSettings(() =>
        {
            var defaults = Rows();
            ModSettings.SetInt("room_detail", 1);
            ModSettings.SetInt("opening_where", 0);
            ModSettings.SetBool("anime_subtitles", true);
            ModSettings.SetBool("windows_voice", false);
            Looks.Mode = Looks.Never;
            SoundSettings.SetVolume(ModSound.Item, 30);
            var changed = Rows();
            Assert.NotEqual(defaults, changed);

            Say("F1 Up", "Restore defaults, 6 of 6.");
            Say("Enter", "Press Enter again");
            // Another key between the two presses starts over.
            Say("Down Up Enter", "Press Enter again");
            Assert.Equal(changed, Rows());
            // So does a second press after the five seconds.
            Thread.Sleep(5300);
            Say("Enter", "Press Enter again");
            Assert.Equal(changed, Rows());
            Say("Enter", "Every setting is back to its default.");
            Assert.Equal(defaults, Rows());
            Say("F1", "Mod menu closed.");
        });
    }

    [Fact]
    public void RunTheSetupAgainOpensTheWizardAndEscapeSkipsIt()
    {
        OnOwnSettings(() =>
        {
            Say("F1 Up Up", "Run the setup again, 5 of 6.");
            Say("Enter", "Mod setup. Question 1 of");
            // The wizard takes keys from its second look at them on.
            Thread.Sleep(100);
            Assert.False(ModMenu.IsOpen);
            Assert.True(SetupWizard.IsOpen && Hotkeys.Suspended);
            Say("Esc", "Setup skipped.");
            Assert.False(SetupWizard.IsOpen || Hotkeys.Suspended);
            Assert.True(ModSettings.GetBool(SetupWizard.DoneKey, false));
        });
    }

    [Fact]
    public void TheWizardOpensOnceOnTheTitlesOptionRowAndSavesTheAnswers()
    {
        OnOwnSettings(() =>
        {
            // The title task (TitleMenu: TITLE_DRAW, its state at +2) on its option row, state 12.
            var work = Game.AddTask("TITLE_DRAW", 0x100, Game.Image + 20505536);
            try
            {
                Game.Write<ushort>(work + 2, 12);
                Assert.NotNull(Game.Said("Mod setup. Question 1 of"));
                Thread.Sleep(100);
                Say("Down", "Read only the unvoiced dialogue, 1 of 2.");
                Say("Enter", "Question 2 of");
                Assert.False(DialogueReader.ReaderOn);
                Say("Esc", "Setup skipped.");
                Thread.Sleep(300);
                Assert.False(SetupWizard.IsOpen);
                Assert.DoesNotContain(ModStart.Spoken(), line => line.Contains("Mod setup"));
            }
            finally
            {
                // The title goes, and the wizard's last look at it passes, while setup is still done.
                Game.Reset();
                SpinWait.SpinUntil(() => !TitleMenu.OptionRowUp, 2000);
                Thread.Sleep(100);
            }
        });
    }

    [Fact]
    public void HistoryKeysRepeatTheLastLineAndStepOlderAndNewer()
    {
        _ = ModStart.Loader;
        Speech.SayAsync("History one.");
        Speech.SayAsync("History two.");
        Assert.NotNull(Game.Said("History two."));
        Say("Ctrl+P", "History two.");
        Say("Ctrl+[", "History one.");
        Say("Ctrl+]", "History two.");
        Say("Ctrl+]", "Newest. History two.");
    }

    [Fact]
    public void HistoryKeepsTheLast100LinesAndSaysWhereItStarts()
    {
        _ = ModStart.Loader;
        for (var i = 0; i < 105; i++) Speech.Record($"Old line {i}.");
        // The same line again is not kept twice.
        Speech.Record("Old line 104.");
        for (var i = 0; i < 100; i++) Speech.Step(-1);
        Assert.NotNull(Game.Said("[speech] Old line 5."));
        Speech.Step(-1);
        Assert.NotNull(Game.Said("[speech] Start of history. Old line 5."));
        Speech.Step(1);
        Assert.NotNull(Game.Said("[speech] Old line 6."));
    }

    private static int _field, _overlay, _held;
    private static readonly Lazy<bool> Bindings = new(() =>
    {
        // F11 and F12 are bound by nothing in the mod.
        Hotkeys.Register("test map key", VkF11, () => Interlocked.Increment(ref _field), shift: false, mode: Hotkeys.KeyMode.Map);
        Hotkeys.Register("test overlay", VkF11, () => Interlocked.Increment(ref _overlay), overlay: true);
        Hotkeys.Register("test held key", VkF12, () => Interlocked.Increment(ref _held), ctrl: true, mode: Hotkeys.KeyMode.Both, repeat: true);
        return true;
    });

    [Fact]
    public void HotkeysFireOnTheEdgeWithTheirModifiersRepeatWhenHeldAndOverlaysYield()
    {
        _ = ModStart.Loader;
        _ = Bindings.Value;
        try
        {
            // An overlay takes a press that no binding of the mode takes, and only that.
            Keyboard.Press("F11");
            Assert.Equal((0, 1), (_field, _overlay));
            Hotkeys.MapMode = true;
            Keyboard.Press("F11");
            Assert.Equal((1, 1), (_field, _overlay));
            Keyboard.Press("Shift+F11");
            Assert.Equal((1, 2), (_field, _overlay));
            Hotkeys.Suspended = true;
            Keyboard.Press("F11");
            Assert.Equal((1, 2), (_field, _overlay));
            Hotkeys.Suspended = false;
            Hotkeys.MapMode = false;
            // Keys that come from the pad go by the same rules.
            Assert.False(Hotkeys.Press(VkF11, false, false));
            Assert.Equal(3, _overlay);
            Assert.True(Hotkeys.Press(VkF12, false, true));
            Assert.Equal(1, _held);

            // Held with Ctrl: once at the press, again 400 ms later, then every 150 ms.
            standin_set_key(VkCtrl, 1);
            Thread.Sleep(Keyboard.HoldMs);
            standin_set_key(VkF12, 1);
            Thread.Sleep(300);
            Assert.Equal(2, _held);
            Thread.Sleep(600);
            standin_set_key(VkF12, 0);
            Assert.InRange(_held, 5, 7);
            standin_set_key(VkCtrl, 0);
            Thread.Sleep(50);

            // Pressed without Ctrl it does nothing, even once Ctrl joins the hold.
            var before = _held;
            standin_set_key(VkF12, 1);
            Thread.Sleep(100);
            standin_set_key(VkCtrl, 1);
            Thread.Sleep(600);
            Assert.Equal(before, _held);
        }
        finally
        {
            standin_set_key(VkF12, 0);
            standin_set_key(VkCtrl, 0);
            Hotkeys.Suspended = Hotkeys.MapMode = false;
        }
    }

    /// <summary>Presses each key of <paramref name="keys"/> in turn and waits for the line.</summary>
    private static void Say(string keys, string line)
    {
        foreach (var key in keys.Split(' ')) Assert.True(Keyboard.Press(key));
        Assert.NotNull(Game.Said(line));
    }

    /// <summary>What the menu's rows and sounds read now.</summary>
    private static string Rows() => string.Join(",", new object[]
    {
        DialogueReader.ReaderOn, CutsceneDescriptions.Enabled, AnimeSubtitles.Enabled, Looks.Mode, PersonaDescriptions.Enabled,
        ZoneTracker.StreetNamesOn, NearbyObjects.Enabled, RoomGuide.Enabled, RoomGuide.FullOnEntry, CorridorGuide.Enabled,
        CoverGuide.Enabled, MapCursor.MinimapOn, ModSettings.GetBool("always_camera_north", false), StickWalker.LimitOn,
        ModSettings.GetBool("windows_voice", true), ModSettings.GetBool("hrtf_3d", true), ModSettings.GetBool("always_wall_sounds", true),
        OpeningWinds.Where, SpotSounds.ShadowMode, SpotSounds.SeenOn,
    }.Concat(Enum.GetValues<ModSound>().Select(s => (object)SoundSettings.Gain(s))));

    private static float[] Samples(string file)
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var bytes = new byte[stream.Length / 4 * 4];
        stream.ReadExactly(bytes);
        return MemoryMarshal.Cast<byte, float>(bytes).ToArray();
    }

    /// <summary>
    /// Runs a test on a settings file of its own, from the defaults, then puts back the mod's
    /// folder and what its settings were, with the menu and the wizard closed.
    /// </summary>
    private static void OnOwnSettings(Action test)
    {
        _ = ModStart.Loader;
        var (folder, hrtf) = (Utils.ModDir, BeaconVoice.Hrtf3D);
        Utils.ModDir = Directory.CreateTempSubdirectory("p5r-settings").FullName;
        ModSettings.Load();
        SoundSettings.Load();
        ModStart.Spoken();
        try { test(); }
        finally
        {
            if (SetupWizard.IsOpen) Keyboard.Press("Esc");
            if (ModMenu.IsOpen) Keyboard.Press("F1");
            Utils.ModDir = folder;
            ModSettings.Load();
            SoundSettings.Load();
            BeaconVoice.Hrtf3D = hrtf;
        }
    }
}
