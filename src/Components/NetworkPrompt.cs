/*
 * Polls the network sequence task every 40 ms on a background thread, copying the first 48 bytes
 * of its work block. The state word at offset 4 picks between the question and the two notices,
 * and the signed word at offset 6 is the cursor. spokenState and spokenCursor hold what was last
 * said, so the question is said once with its answer, then only the answer on each cursor move,
 * and each notice once. All three trackers go back to -1 when the task is gone or unreadable, so a
 * later run of the sequence is spoken again.
 */
using System;
using System.Threading;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// Reads the network question the first launch raises: "connect to the
/// network?" with its two answers, and the notice that follows either
/// answer. The task's state word tells the question from the notices.
/// </summary>
internal class NetworkPrompt
{
    private const string TaskName = "GAME_SEQUENCE_NEWTORK";
    private const int StateQuestion = 2;
    private const int StateConnectedNotice = 8;
    private const int StateDeclinedNotice = 11;

    private const string Question =
        "Thieves Guild. You can use a variety of features by connecting to the network. Do you want to connect?";
    private const string Connected =
        "You have chosen to connect to the network. You can change this option at any time in the Config menu.";
    private const string Declined =
        "You have chosen not to connect to the network. You can change this option at any time in the Config menu.";

    private readonly Thread _thread;

    internal NetworkPrompt()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.NetworkPrompt" };
        _thread.Start();
    }

    /// <summary>
    /// Only cursor 0 reads as "Yes"; any other value, negative included, reads as "No".
    /// </summary>
    private static string Answer(int cursor) => cursor == 0 ? "Yes" : "No";

    private unsafe void Poll()
    {
        var data = stackalloc byte[48];
        int spokenState = -1, spokenCursor = -1, lastState = -1;

        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;

                nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
                if (work == 0 || !Utils.TryReadRaw(work, data, 48))
                {
                    spokenState = spokenCursor = lastState = -1;
                    continue;
                }

                int state = *(ushort*)(data + 4);
                int cursor = *(short*)(data + 6);
                // When either masked byte test is nonzero the poll says nothing, though the state
                // change above is still logged.
                bool closing = (data[16] & 0x0B) != 0 || (data[44] & 0b11) != 0;
                if (state != lastState)
                {
                    lastState = state;
                    Utils.LogDebug($"[Network] state -> {state} (cursor {cursor})");
                }
                if (closing) continue;

                if (state == StateQuestion)
                {
                    // On first reaching the question the whole text is said with the current
                    // answer, such as "...Do you want to connect? Yes"; after that a cursor change
                    // says only the answer.
                    if (spokenState != state)
                    {
                        Speech.SayAsync(Question + " " + Answer(cursor), suppressIfBusy: true);
                    }
                    else if (cursor != spokenCursor)
                    {
                        Speech.SayAsync(Answer(cursor), suppressIfBusy: true);
                    }
                    spokenState = state;
                    spokenCursor = cursor;
                }
                else if (state == StateConnectedNotice && spokenState != state)
                {
                    Speech.SayAsync(Connected, suppressIfBusy: true);
                    spokenState = state;
                }
                else if (state == StateDeclinedNotice && spokenState != state && cursor == 1)
                {
                    Speech.SayAsync(Declined, suppressIfBusy: true);
                    spokenState = state;
                }
            }
            catch (Exception e)
            {
                // A failed poll is logged and the loop waits a further second before trying again.
                Utils.LogError("[Network] poll failed: " + e.GetType().Name + ": " + e.Message);
                Thread.Sleep(1000);
            }
        }
    }
}
