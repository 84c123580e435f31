namespace p5r.accessibility.Components;

// First-launch wizard. Runs once, on the first title-menu screen, and asks about
// dialogue reading, cutscene subtitles, the 3D sounds, the movie descriptions,
// how descriptions are heard and the auto walk limit, writing the answers where
// the F1 menu reads them. Skipping marks setup as done and leaves every setting
// as it is.
//
// The closing line names the menu keys through PadWords.Say, and the title menu
// is asked to speak again once the wizard closes.
internal sealed class SetupWizard {
    internal const string DoneKey = "setup_done";

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    private sealed record Question(string Text, string[] Options, Func<int> Get, Action<int> Set);

    private List<Question> _questions = new();

    private const int PollMs = 15, VkUp = 0x26, VkDown = 0x28, VkLeft = 0x25, VkRight = 0x27,
        VkReturn = 0x0D, VkEscape = 0x1B;

    // XInput button bits as the pad state carries them.
    private const int PadUp = 0x0001, PadDown = 0x0002, PadLeft = 0x0004, PadRight = 0x0008,
        PadA = 0x1000, PadB = 0x2000;

    // The input block slot the wizard holds while it is open.
    private const int BlockSlot = 4;

    internal static volatile bool IsOpen;
    // Re-run on demand - ModMenu's "Run setup again" entry sets it; the poll
    // opens the wizard the next time the game has focus.
    internal static volatile bool Requested;

    internal SetupWizard() {
        // Background thread, so it does not keep the process alive.
        new Thread(Poll) { IsBackground = true, Name = "P5RAccess.SetupWizard" }.Start();
    }


    /// <summary>
    /// The list is rebuilt on every Open. The 3D question then appears only while Hrtf is
    /// available, and "Question x of y" counts what is actually asked. Get and Set work with option
    /// indexes.
    /// </summary>
    private static List<Question> Questions() {
        List<Question> questions = new() {
            new($"Do you want the mod to read only the unvoiced dialogue, or all the dialogue?",
                new[] { "Read only the unvoiced dialogue", "Read all dialogue" },
                () => Components.DialogueReader.ReaderOn ? 1 : 0,
                v => ModSettings.SetBool("dialogue_reader", v == 1))
        };

        // Option 0 is "Yes", so enabled reads as 0.
        questions.Add(new("Do you want to read the subtitles for the game cutscenes?",
            new[] { "Yes", "No" },
            () => Components.AnimeSubtitles.Enabled ? 0 : 1,
            v => ModSettings.SetBool("anime_subtitles", v == 0)));

        // The beacons' headphone mode only means anything where the 3D audio is available.
        if (Audio.NavAudio.Hrtf != null) {
            questions.Add(new($"Do you want to turn on the 3D sounds? You need headphones for it.",
                new[] { "Turn on 3D sounds", "Don't turn on 3D sounds" },
                () => Audio.BeaconVoice.Hrtf3D ? 0 : 1,
                v => { ModSettings.SetBool("hrtf_3d", v == 0); Audio.BeaconVoice.Hrtf3D = v == 0; }));
        }

        questions.Add(new($"Do you want to turn on the movie and cutscene descriptions?",
            new[] { "Yes", "No" },
            () => Components.CutsceneDescriptions.Enabled ? 0 : 1,
            v => ModSettings.SetBool("cutscene_descriptions", v == 0)));

        // The option index is the Looks.Mode value itself.
        questions.Add(new($"How do you want to hear the descriptions for the animations and menus?",
            Looks.ModeNames.Select(n => char.ToUpperInvariant(n[0]) + n[1..]).ToArray(),
            () => Looks.Mode,
            v => Looks.Mode = v));

        questions.Add(new($"Limit auto walk to 20 meters?",
            new[] { "Yes, limit it. Recommended", "No limit" },
            () => Components.Navigation.StickWalker.LimitOn ? 0 : 1,
            v => ModSettings.SetBool("auto_walk_limit", v == 0)));

        return questions;
    }


    private readonly bool[] _was = new bool[6];

    private void Poll() {
        while (true) {
            Thread.Sleep(PollMs);

            try {
                Tick();
            } catch (Exception e) {
                Utils.LogError($"[Setup] {e.GetType().Name}: {e.Message}");
                Thread.Sleep(500);
            }
        }
    }


    private int _step, _choice;
    private bool _dataWarned;

    private void Tick() {
        // Out of focus, every input counts as held. A key already down when focus returns does
        // nothing until it is released and pressed again.
        if (!Utils.GameHasFocus()) { Array.Fill(_was, true); return; }

        if (!IsOpen) {
            if (Requested) {
                Requested = false;
                Open(again: true);
                return;
            }
            // A missing setup_done reads as false, so a fresh install opens the wizard. It waits
            // for the title option row and for the mod menu to be closed.
            if (TitleMenu.OptionRowUp && !ModMenu.IsOpen && !ModSettings.GetBool(DoneKey, false)) {
                Open(again: false);
                return;
            }
            // _dataWarned is only ever set here, so this warning is spoken at most once per
            // process.
            if (TitleMenu.OptionRowUp && !Utils.GameDataReady && !GameDataSetup.Extracting && !_dataWarned) {
                _dataWarned = true;
                Speech.SayEventAsync("The mod's game data is missing, so the scanner, the maps and the Palace guides stay silent. Run the installer again to extract it from your game.");
            }
            return;
        }

        ushort pad = Input.InputBlock.PadButtons;
        bool[] held = {
            KeyDown(VkUp) || KeyDown(VkLeft) || (pad & (PadUp | PadLeft)) != 0,
            KeyDown(VkDown) || KeyDown(VkRight) || (pad & (PadDown | PadRight)) != 0,
            KeyDown(VkReturn) || (pad & PadA) != 0,
            KeyDown(VkEscape) || (pad & PadB) != 0,
        };
        // An input fires only on the tick it goes from released to held. Holding a key gives one
        // step, not repeats.
        var (up, down, choose, back) = (!_was[0] && held[0], !_was[1] && held[1], !_was[2] && held[2], !_was[3] && held[3]);
        Array.Copy(held, _was, held.Length);

        // At most one action per tick, in the order up, down, choose, back.
        if (up) { Pick(-1); return; }
        if (down) { Pick(1); return; }
        if (choose) { Choose(); return; }
        if (back) Finish(skipped: true);
    }


    private void Open(bool again) {
        _questions = Questions();
        _step = 0;
        _choice = -1;
        IsOpen = true;
        // Counts everything as held, so the press that opened the wizard cannot also answer the
        // first question.
        Array.Fill(_was, true);
        p5r.accessibility.Audio.UiSounds.Category?.Play();
        Speech.SayAsync("Mod setup. " + QuestionLine(), interrupt: true);
        // The slot stays held until Finish releases it.
        Input.InputBlock.Block(BlockSlot);
        // The mod's hotkeys stay off until the wizard closes.
        Input.Hotkeys.Suspended = true;
        Utils.Log($"[Setup] open ({(again ? "from the mod menu" : "first title")})");
    }


    private string QuestionLine() =>
        $"Question {_step + 1} of {_questions.Count}. {_questions[_step].Text}";

    private string OptionLine() =>
        $"{_questions[_step].Options[_choice]}, {_choice + 1} of {_questions[_step].Options.Length}.";


    private void Pick(int dir) {
        int n = _questions[_step].Options.Length;
        int next = _choice + dir;
        // _choice runs from -1 (the question itself) to n-1. With two options, down goes -1, 0, 1.
        // A further down gives 2, which is clamped: the edge sound plays and the choice stays 1.
        bool clamped = next < -1 || next >= n;
        if (!clamped) _choice = next;
        (clamped ? Audio.UiSounds.Edge : _choice < 0 ? Audio.UiSounds.Category : Audio.UiSounds.Item)?.Play();
        Speech.SayAsync(_choice < 0 ? QuestionLine() : OptionLine(), interrupt: true);
    }


    private void Choose() {
        var q = _questions[_step];
        // After this line _choice is a valid index, so Set and Options[_choice] never see -1.
        if (_choice < 0) _choice = q.Get(); // Enter on the question hears it and keeps the current answer
        q.Set(_choice);
        Utils.Log($"[Setup] {_step + 1}: {q.Options[_choice]}");

        // Answering the last question closes the wizard without skipping.
        if (_step == _questions.Count - 1) { Finish(skipped: false); return; }

        _step++;
        _choice = -1;
        p5r.accessibility.Audio.UiSounds.Category?.Play();
        Speech.SayAsync(QuestionLine(), interrupt: true);
    }


    private void Finish(bool skipped) {
        // A skip also sets the done flag, so the wizard never opens by itself again. Only
        // Requested reopens it.
        ModSettings.SetBool(DoneKey, true);
        IsOpen = false;
        Input.InputBlock.Release(BlockSlot);
        Input.Hotkeys.Suspended = false;
        string menuHint = Input.PadWords.Say("You can open the mod menu to edit any setting with F1, or LT, RT and Start.");
        Speech.SayAsync((skipped ? "Setup skipped. " : "Setup done. ") + menuHint, interrupt: true);
        // The title menu speaks its row again once the wizard is gone.
        if (TitleMenu.OptionRowUp) TitleMenu.SayAgain = true;
        Utils.Log(skipped ? "[Setup] skipped" : "[Setup] done");
    }


    /// <summary>
    /// The high bit of GetAsyncKeyState means the key is down right now.
    /// </summary>
    private static bool KeyDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
}
