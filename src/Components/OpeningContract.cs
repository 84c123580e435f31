/*
 * Polls the title task tied to ContractFunction every 40 ms on a background thread and copies the
 * first 36 bytes of its work, the widget record. The unsigned word at offset 2 gives the state: in
 * StatePage the int at offset 32 indexes Pages, and in StateChoice the signed word at offset 28 is
 * the cursor between the two answers. spokenPage and spokenChoice allow one utterance per change,
 * and both go back to -1 when the task is gone or unreadable.
 */
using System;
using System.Threading;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// The opening contract before the first save: its pages, whose text is
/// authored here by page number, and its agree / do not agree choice,
/// read from the title task's widget record.
/// </summary>
internal class OpeningContract
{
    private const string TaskName = "TITLE_DRAW";
    private const int ContractFunction = 0x13713B0;
    private const int StatePage = 16;
    private const int StateChoice = 18;

    private static readonly string[] Pages =
    [
        "This story is a work of fiction.",
        "Similarities between characters or events to persons living or dead in your world are purely coincidental.",
        "Only those who have agreed to the above have the privilege of partaking in this game.",
        "...The contract has been sealed.",
        "The world is not as it should be. It's filled with distortion, and \"ruin\" can no longer be avoided.",
        "Those who oppose fate and desire change... From time to time, they were referred to as Tricksters.",
        "You are the Trickster... Now is the time to rise against the abyss of distortion.",
        "...I see.",
        "Everything that happens from here on in is real... Is that your cognition of this?",
        "...Then unfortunately, I cannot allow you to partake of this game.",
        "I must ask that you leave...",
    ];
    private readonly Thread _thread;

    internal OpeningContract()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.OpeningContract" };
        _thread.Start();
    }

    private static string Choice(int cursor) => cursor == 0 ? "I agree." : "I do not agree.";

    private unsafe void Poll()
    {
        var widget = stackalloc byte[36];
        int spokenChoice = -1, spokenPage = -1;
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;

                nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName, ContractFunction));
                if (work == 0 || !Utils.TryReadRaw(work, widget, 36))
                {
                    spokenChoice = spokenPage = -1;
                    continue;
                }

                int state = *(ushort*)(widget + 2);
                int page = *(int*)(widget + 32);
                if (state == StatePage)
                {
                    // Clearing the choice here makes the choice be said anew when it comes back.
                    // spokenPage is not cleared in the choice state, so returning to the same page
                    // index says nothing until the task goes away.
                    spokenChoice = -1;
                    if (page == spokenPage) continue;
                    spokenPage = page;
                    // The unsigned cast sends negative pages past the bound: -1 becomes 4294967295
                    // and gets null, so only indexes 0 to 10 give text.
                    string text = (uint)page < (uint)Pages.Length ? Pages[page] : null;
                    if (text == null)
                    {
                        // spokenPage is already set, so a page with no text is logged once, not
                        // each poll.
                        Utils.LogDebug($"[Contract] page {page} has no authored text");
                        continue;
                    }
                    // Spoken while the reader is on; otherwise only kept for braille.
                    if (DialogueReader.ReaderOn) Speech.SayAsync(text, suppressIfBusy: true);
                    else Speech.RecordForBraille(text);
                }
                else if (state == StateChoice && (*(ushort*)widget & 2) == 0)
                {
                    int cursor = *(short*)(widget + 28);
                    if (cursor == spokenChoice) continue;
                    spokenChoice = cursor;
                    Speech.SayAsync(Choice(cursor), suppressIfBusy: true);
                }
            }
            catch (Exception e)
            {
                // A failed poll is logged and the loop waits a further second before trying again.
                Utils.LogError("[Contract] poll failed: " + e.GetType().Name + ": " + e.Message);
                Thread.Sleep(1000);
            }
        }
    }

}
