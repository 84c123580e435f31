/*
 * Watches the title task and speaks what the title screen shows. A background thread polls every
 * 40 ms, finds the title task's node and reads its state and cursor from its work block. A change
 * of state speaks the intro, the New Game fly-through or the press-any-button prompt once. While
 * the option row is up, it names the option under the cursor each time the cursor moves. A new
 * node resets every remembered value, while a missing work block resets only the cursor and state.
 * OptionRowUp and SayAgain are static fields that other code can read or set while the thread
 * runs.
 */
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// The title screen: the intro, the press-any-button prompt, New Game's fly-through and the
/// option row, read off the title task's state at +2 and its cursor at +10.
/// </summary>
internal class TitleMenu
{
    private const string TaskName = "TITLE_DRAW";
    /// <summary>
    /// Passed to FindNode together with TaskName when the title task's node is looked up.
    /// </summary>
    private const int TitleFunction = 20505536;
    private const int StateOffset = 2;
    private const int CursorOffset = 10;
    /// <summary>
    /// The intro runs from state 1 through state 4, both included.
    /// </summary>
    private const int StateIntroFirst = 1;
    private const int StateIntroLast = 4;
    private const int StatePressAnyButton = 9;
    private const int StateNewGameChosen = 16;
    private const int StateOptionRow = 12;

    // The third option's name once the system flags say the den is open.
    private const string DenName = "Thieves Den";
    /// <summary>
    /// An offset from Utils.BaseAddress to a byte of flags; the bit with value 2 decides the third
    /// option's name.
    /// </summary>
    private const int SystemFlags = 42846016;
    private const byte DenOpen = 2;

    /// <summary>
    /// The action whose key KeyBindings reports for End Game in MenuLook.
    /// </summary>
    private const int EndGameAction = 59;

    // Its options by index.
    private static readonly string[] Options = ["New Game", "Load Game", "????", "Config"];

    /// <summary>
    /// Indexed by cursor just like Options, so the two must keep the same order and length.
    /// </summary>
    private static readonly string[] OptionLooks =
    [
        "Giant red graffiti sprayed across the crossing spells NEW GAME, and a tall masked figure looms in the left foreground.",
        "A red cat-shaped figure sits in the right foreground before a huge red screen, holding up a sign that says Load Game. " +
        "Across the street a billboard with a top-hat logo reads Take Your Heart, and a masked figure stands on a round building between them.",
        "Close on a dark vending machine: a cat-shaped figure peers over its top, " +
        "masked figures crouch and lean in from the left, and a girl with a long ponytail waits on the right.",
        "Looking up at the night towers: the lit windows of a skyscraper spell CONFIG, with two masked figures in the foreground.",
    ];

    private const string NewGameLook =
        "The red figures turn grey as the view swoops past the NEW GAME graffiti and over the crossing " +
        "toward a tall round building, chasing a streak of red light; it dives between the towers, a red slash sweeps across the screen, and all goes black.";

    private const string IntroLook =
        "Night over the city. A red streak of light whips between the skyscrapers: Joker, a red silhouette, swings on a " +
        "grappling line past walls of lit windows and lands crouching on a striped crossing, then rises as the crowd flows around him.";

    private const string PressAnyButtonLook =
        "Joker stands in red silhouette on the crossing, coat flaring, with more masked figures in red scattered through a grey crowd, " +
        "and the Persona 5 Royal logo glows above them.";

    private bool introSpoken;   // the intro runs through several states; it's spoken once per title

    /// <summary>
    /// Written on every poll that reads the state, and set back to false whenever the title's work
    /// block is missing.
    /// </summary>
    internal static volatile bool OptionRowUp;   // state 12: the option row is showing

    private readonly Thread _thread;
    /// <summary>
    /// The node seen on the last poll; a different one means a fresh title.
    /// </summary>
    private nint node;

    /// <summary>
    /// The option's name, with the den's name in the third slot once it's open.
    /// </summary>
    private static unsafe string OptionName(int cursor)
    {
        // Only slot 2 can vary; Poll never calls this with a cursor at or past Options.Length.
        if (cursor != 2) return Options[cursor];
        byte flags = 0;
        // A failed read also falls back to the plain "????" name.
        if (!Utils.TryReadRaw(Utils.BaseAddress + SystemFlags, &flags, 1) || (flags & DenOpen) == 0)
            return Options[2];
        return DenName;
    }

    private static string MenuLook
    {
        get
        {
            const string look =
                "Title menu. The options run along the bottom in ransom-note letters, and the view swings to a new corner of the night crossing " +
                "for each one. Bottom right: License Information, and End Game";
            string? held = KeyBindings.Keys(EndGameAction);
            // If Keys returns "Esc", the text ends "End Game on Esc."; with no binding it ends at
            // "End Game."
            return look + (held != null ? " on " + held + "." : ".");
        }
    }

    // Set to have the option under the cursor spoken again, with the menu's description.
    internal static volatile bool SayAgain;

    /// <summary>
    /// Starts the polling thread.
    /// </summary>
    internal TitleMenu()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.TitleMenu" };
        _thread.Start();
    }

    /// <summary>
    /// At -1 the next read always differs, so the next option or state is announced.
    /// </summary>
    private int lastCursor = -1;
    private int lastState = -1;

    private unsafe void Poll()
    {
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;

                // This local shadows the field and is compared against this.node.
                nint node = TaskRegistry.FindNode(TaskName, TitleFunction);
                if (node != this.node)
                {
                    // A fresh title: everything restarts with it.
                    this.node = node;
                    introSpoken = false;
                    lastCursor = -1;
                    lastState = -1;
                }

                // Here the node is unchanged, so introSpoken stays set and the intro is not spoken
                // again on a return.
                nint work = TaskRegistry.WorkOf(node);
                if (work == 0)
                {
                    // Not the title: incremental state doesn't carry over.
                    lastCursor = -1;
                    lastState = -1;
                    OptionRowUp = false;
                    continue;
                }

                ushort state = 0;
                ushort cursor = 0;
                // A failed read skips this poll and leaves the remembered state and cursor as they
                // were.
                if (!Utils.TryReadRaw(work + StateOffset, &state, 2)) continue;
                if (!Utils.TryReadRaw(work + CursorOffset, &cursor, 2)) continue;

                OptionRowUp = state == StateOptionRow;

                if (state != lastState)
                {
                    lastState = state;
                    // Entering the option row therefore speaks the option under the cursor at
                    // once, even if it has the same index as before.
                    lastCursor = -1;

                    Utils.LogDebug($"[Title] state -> {state}");
                    if (state >= StateIntroFirst && state <= StateIntroLast)
                    {
                        // The intro: said once, not again per state.
                        if (!introSpoken)
                        {
                            introSpoken = true;
                            // introSpoken is set even when Take declines, so no later intro state
                            // tries again until the node changes.
                            if (Looks.Take("title.intro"))
                                Speech.SayAsync(IntroLook, true);
                        }
                        continue;
                    }

                    if (state == StateNewGameChosen)
                    {
                        if (Looks.Take("title.newgame"))
                            Speech.SayAsync(NewGameLook, true);
                        continue;
                    }

                    if (state == StatePressAnyButton)
                    {
                        string look = Looks.Take("title.press.any") ? $" {PressAnyButtonLook}" : "";
                        // The prompt is spoken on every entry into state 9; only its description
                        // depends on Take.
                        Speech.SayEventAsync($"Persona 5 Royal. Press any button.{look}");
                        continue;
                    }
                }

                if (state != StateOptionRow) continue;

                // These skipped polls leave lastCursor alone, so a cursor move made while the
                // wizard was open is spoken once it closes.
                if (SetupWizard.IsOpen || cursor >= Options.Length) continue;
                bool repeat = SayAgain;
                if (repeat) { SayAgain = false; lastCursor = -1; }    // speak whatever option the cursor sits on now
                if (cursor == lastCursor) continue;
                lastCursor = cursor;

                string at = OptionName(cursor);
                if (Looks.Take($"title.option.{cursor}"))
                    at = $"{at}. {OptionLooks[cursor]}";

                // A repeat always leads with the menu's description; otherwise it comes once.
                if (repeat)
                {
                    // Take's result is ignored here: on a repeat the menu description is put in
                    // front whatever it returns.
                    Looks.Take("title.menu");
                    at = $"{MenuLook} {at}";
                }
                else
                {
                    at = Looks.FirstBefore(at, "title.menu", MenuLook);
                }

                // Repeats go through SayEventAsync, and ordinary cursor moves through SayAsync.
                if (repeat)
                    Speech.SayEventAsync(at);
                else
                    Speech.SayAsync(at, true);
            }
            catch (Exception ex)
            {
                Utils.LogError($"[Title] poll failed: {ex.GetType().Name}: {ex.Message}");
                // The one-second pause keeps a failure that repeats from being logged every 40 ms.
                Thread.Sleep(1000);
            }
        }
    }
}
