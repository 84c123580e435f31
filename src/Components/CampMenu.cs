using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// The camp command menu, drawn by CAMP_MAIN (<see cref="TaskRegistry.WorkOf"/>).
///
/// State 3 is the command list: sub-state 2 takes input, +52 is the highlighted row,
/// +360 the row count and +320 + 4i each row's command id. While it's up:
///
/// - state 6 means a command is open (its id at +10); the System command's submenu is a
///   command-list block embedded in the work (<see cref="SystemBlock"/>);
/// - sub-state 4 of the list is the Den's Yes/No question - answer at +1296: 0 Yes, 1 No.
///   The first answer spoken carries the question with it;
/// - each cue goes out only on a real move, so the list's key-repeat twitch stays quiet.
/// </summary>
internal class CampMenu
{
    /// <summary>
    /// Looked up by name on every poll, so the reader finds the menu again each time camp reopens.
    /// </summary>
    private const string TaskName = "CAMP_MAIN";
    /// <summary>The command list's state.</summary>
    private const int StateList = 3;
    /// <summary>The command list's sub-state while it takes input.</summary>
    private const int ListInput = 2;
    /// <summary>A command is open.</summary>
    private const int StateCommand = 6;
    /// <summary>The money on hand (yen), from the module base.</summary>
    private const int MoneyAddress = 0x28551FC;

    /// <summary>The whole camp menu, for the first-use description.</summary>
    private const string Look =
        "A giant white glove spreads its fingers across the screen, the commands scrawled over it in ransom-note letters. Behind it, Joker's face in black and red; on the right, a collage of stars reads: Don't look at me like that. Menu: main.";

    /// <summary>Command id that opens the System submenu.</summary>
    private const int CommandSystem = 8;
    /// <summary>The System submenu's command-list block in CAMP_MAIN's work.</summary>
    private const int SystemBlock = 0x53DA8;
    /// <summary>Command-list sub-state (block +4).</summary>
    private const int SystemInput = 4;

    /// <summary>"Go to Thieves Den?" reads like a question; the voter needs to know what it belongs to.</summary>
    private const string DenQuestion = "Go to Thieves Den?";
    /// <summary>The P Medals, if this save keeps them to spend (<see cref="DenRowExtra"/>).</summary>
    private const int SystemFlags = 0x28DC740;
    /// <summary>
    /// The medals are spoken only while this bit of the word at SystemFlags is set.
    /// </summary>
    private const int MedalsShown = 0x100;
    private const int PMedals = 0x28DF238;
    /// <summary>The list's sub-state while the Den's question is up.</summary>
    private const int DenQuestionState = 4;
    /// <summary>Answer code at +1296: 0 Yes, 1 No.</summary>
    private const int DenAnswer = 0x510;
    /// <summary>The Den's row in the main command list.</summary>
    private const int CommandDen = 9;

    private readonly Thread _thread;

    internal CampMenu()
    {
        // A background thread, so this endless poll never keeps the process alive at exit.
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.CampMenu" };
        _thread.Start();
    }

    /// <summary>The P Medals on hand, when the save shows them, or "".</summary>
    private static unsafe string DenRowExtra()
    {
        uint flags = 0;
        int medals = 0;
        // Short-circuits, so the medals are read only when the flag is set. A count outside 0 to
        // 9999 is treated as a bad read, and "" tells the caller to add nothing.
        if (!Utils.TryReadRaw(Utils.BaseAddress + SystemFlags, &flags, 4) || (flags & MedalsShown) == 0
            || !Utils.TryReadRaw(Utils.BaseAddress + PMedals, &medals, 4) || medals < 0 || medals > 9999)
            return "";
        // Leading space, because the caller joins with ".": "Thieves Den, 10 of 10. Go to Thieves
        // Den." then " 12 P Medals."
        return $" {medals} P Medals.";
    }

    private unsafe void Poll()
    {
        // 368 bytes covers the row count at +360. It also covers the ten row ids the count cap
        // allows: the tenth sits at +320 + 9*4 = +356.
        var w = stackalloc byte[368];
        // Buffer for the System block. 200 bytes reach its count at +196 and the last of six
        // subcommands at +184 + 5*2 = +194.
        var info = stackalloc byte[200];
        bool wasOpen = false, welcome = false;
        // The previous highlight, the previous System subcommand, the open command and the
        // Den question's spoken and last-seen answers - each cues only on real moves, so the
        // list's key-repeat twitch goes quiet.
        int spokenRow = -1, spokenSub = -1, openCommand = -1, denSpoken = -1, denSeen = -1;
        // Set when a new command opens. PollSystem clears it after the System submenu's first cue,
        // so only that cue names the menu.
        bool entering = false;
        while (true)
        {
            // About 25 polls a second. A move is heard within one or two polls.
            Thread.Sleep(40);
            try
            {
                // Nothing is reset while the game is unfocused, so coming back does not repeat the
                // current row.
                if (!Utils.GameHasFocus()) continue;
                nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
                // The task is gone or unreadable. The next time it shows, the welcome plays again
                // and the highlighted row is spoken.
                if (work == 0 || !Utils.TryReadRaw(work, w, 368))
                {
                    wasOpen = false;
                    spokenRow = -1;
                    continue;
                }
                // The welcome is armed only on the closed-to-open step, never again within one
                // visit.
                if (!wasOpen) { wasOpen = true; welcome = true; }

                if (*(int*)w == StateCommand)
                {
                    // Forgetting the row makes the list speak it again on return, and makes
                    // PartyMaxHp.AskAll run again.
                    spokenRow = -1;
                    int command = *(short*)(w + 10);
                    if (command != openCommand)
                    {
                        openCommand = command;
                        // A different command starts with no System row spoken, so its first
                        // highlight is always heard.
                        spokenSub = -1;
                        entering = true;
                    }
                    if (command == CommandSystem)
                    {
                        int listState = -1;
                        Utils.TryReadRaw(work + SystemBlock + 4, &listState, 4);
                        PollSystem(work, listState, info, ref spokenSub, ref entering);
                    }
                    continue;
                }
                // Leaving the command state means reopening the same command counts as new.
                openCommand = -1;

                if (*(int*)w == StateList && *(int*)(w + 4) == DenQuestionState)
                {
                    PollDenQuestion(work, w, ref denSpoken, ref denSeen);
                    // After the question the list row is spoken again, even if the highlight never
                    // moved.
                    spokenRow = -1;
                    continue;
                }
                // Clearing both makes the next Den question speak its question text with the first
                // answer.
                denSpoken = denSeen = -1;

                // Any other state or sub-state: forget the row so the list speaks it again on
                // return.
                if (*(int*)w != StateList || *(int*)(w + 4) != ListInput) { spokenRow = -1; continue; }
                int row = *(int*)(w + 52);
                int count = *(int*)(w + 360);
                // An unchanged row stays quiet. The bounds keep the id read at +320 + 4*row inside
                // the 368-byte copy.
                if (row == spokenRow || count <= 0 || count > 10 || row < 0 || row >= count)
                    continue;
                // The first row of a visit: ask for the party's MAX HP once more on the way in.
                if (spokenRow == -1) PartyMaxHp.AskAll();
                spokenRow = row;
                int cmd = *(int*)(w + 320 + row * 4);
                bool known = Commands.TryGetValue(cmd, out var c);
                // For example "Item, 2 of 10. Use/View Items", or just "3 of 10" for an id the
                // table lacks.
                string speech = known
                    ? (c.Item2.Length > 0 ? $"{c.Item1}, {row + 1} of {count}. {c.Item2}" : $"{c.Item1}, {row + 1} of {count}")
                    : $"{row + 1} of {count}";
                if (!known) Utils.LogDebug($"[Camp] unknown command id {cmd} at row {row}");
                // The Den's row also gives the P Medals, when the save keeps them.
                if (cmd == CommandDen && DenRowExtra() is { Length: > 0 } extra)
                    speech += "." + extra;
                // Only the first spoken row of a visit carries the menu name and the money.
                if (welcome)
                {
                    welcome = false;
                    string money = "Camp menu.";
                    uint yen = 0;
                    // Above 99,999,999 the read is taken as bad and the money is left out.
                    // Otherwise, for example, 1234567 becomes "1,234,567 yen.".
                    if (Utils.TryReadRaw(Utils.BaseAddress + MoneyAddress, &yen, 4) && yen <= 99999999u)
                        money += " " + yen.ToString("N0", CultureInfo.InvariantCulture) + " yen.";
                    Speech.SayAsync(Looks.After(money + " " + speech, "camp.main", Look), true);
                }
                else
                    Speech.SayAsync(speech, true);
            }
            catch (Exception ex)
            {
                // Log it, then back off a second, so a failure that keeps recurring does not flood
                // the log.
                Utils.LogError("[Camp] poll failed: " + ex.GetType().Name + ": " + ex.Message);
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>
    /// The Den's Yes/No question: the answer under the cursor, once it's held for two polls;
    /// the first one spoken carries the question.
    /// </summary>
    private static unsafe void PollDenQuestion(nint work, byte* w, ref int spoken, ref int seen)
    {
        int sel = *(int*)(w + 52), count = *(int*)(w + 360);
        // Speaks only while the highlighted row is the Den command. Anything else gives no answer.
        if (count <= 0 || count > 10 || sel < 0 || sel >= count || *(int*)(w + 320 + sel * 4) != CommandDen) return;
        int ans = 0;
        // Only 0 (Yes) or 1 (No) is accepted.
        if (!Utils.TryReadRaw(work + DenAnswer, &ans, 4) || ans < 0 || ans > 1) return;
        // An answer counts only once two polls in a row agree. The first poll of a new value just
        // records it.
        bool settled = ans == seen;
        seen = ans;
        if (!settled || ans == spoken) return;
        string answer = ans == 0 ? "Yes" : "No";
        // The first answer of a question reads "Go to Thieves Den? Yes". Later answers read just
        // "No" or "Yes".
        Speech.SayAsync(spoken == -1 ? DenQuestion + " " + answer : answer, true);
        spoken = ans;
    }

    /// <summary>
    /// The System submenu: a command-list block whose highlight is the scroll offset at
    /// block+56, with the subcommand under it at +184 + offset*2 and the row count at +196.
    /// The block's list state at +4 has to read 4.
    /// </summary>
    private unsafe void PollSystem(nint work, int listState, byte* s, ref int spokenSub, ref bool entering)
    {
        // Not taking input: forget the row so it is spoken again when input resumes.
        if (listState != SystemInput)
        {
            spokenSub = -1;
            return;
        }
        if (!Utils.TryReadRaw(work + SystemBlock, s, 200)) return;
        int scroll = *(short*)(s + 56);
        int count = *(short*)(s + 196);
        // Also caps the count at the six known rows, so the subcommand read stays inside the
        // 200-byte copy.
        if (scroll == spokenSub || count <= 0 || count > SystemRows.Length || scroll < 0 || scroll >= count) return;
        int sub = *(short*)(s + 184 + scroll * 2);
        // The subcommand indexes SystemRows, so it is range-checked too.
        if (sub < 0 || sub >= SystemRows.Length) return;
        // Tracks the scroll offset, not the subcommand, because moves change the offset.
        spokenSub = scroll;
        var (name, about) = SystemRows[sub];
        // For example "Config, 3 of 6. Change Game Settings".
        string speech = $"{name}, {scroll + 1} of {count}. {about}";
        // First cue after entering the submenu: name the menu once.
        if (entering) { entering = false; speech = Looks.After("System. " + speech, "camp.system", SystemLook); }
        Speech.SayAsync(speech, true);
    }

    /// <summary>The whole submenu, for the first-use description.</summary>
    private const string SystemLook =
        "Joker leaps across the right side in black silhouette, over a star collage marked Menu: System, 08.";

    /// <summary>Command id -> name and what it does.</summary>
    private static readonly Dictionary<int, (string, string)> Commands = new()
    {
        [0] = ("Skill", "Use a Skill"),
        [1] = ("Item", "Use/View Items"),
        [2] = ("Equip", "Change/View Equipment"),
        [3] = ("Persona", "Change/View Personas"),
        [4] = ("Stats", "View Stats/Organize Party"),
        [5] = ("Confidant", "View Confidants"),
        [6] = ("Request", "View Requests"),
        [7] = ("Calendar", "View Plans"),
        [8] = ("System", "Change Game Settings"),
        [9] = ("Thieves Den", "Go to Thieves Den"),
    };

    /// <summary>The System submenu's rows (subcommand index -> name and what it does).</summary>
    private static readonly (string, string)[] SystemRows =
    {
        ("Story", "Read a Synopsis"), ("Tutorial", "View Tutorials"),
        ("Config", "Change Game Settings"), ("Load Data", "Load a Save File"),
        ("Save Data", "Save Progress"), ("Return to Title", "Return to the Title Screen"),
    };
}
