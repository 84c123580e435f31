using System;
using System.Threading;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// Speaks the notify windows: the body's message once it can be read,
/// followed by the choice under the cursor where the window asks one,
/// and the choice again whenever the cursor moves.
///
/// Mode 3 is a yes/no, mode 4 the language choice. The message's slot and
/// index are read from the task, from one of two pairs picked by its type.
/// </summary>
internal class NotifyWindow
{
    private const string TaskName = "notifyWindow";
    private const int InputState = 9;   // the window waiting on a pad
    private const int ModeChoice = 3, ModeLanguage = 4;

    private readonly Thread _thread;

    internal NotifyWindow()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.NotifyWindow" };
        _thread.Start();
    }

    /// <summary>
    /// Mode 3 puts No at cursor 0. Any other mode gives an empty string.
    /// </summary>
    private static string Option(int mode, int cursor) => mode switch
    {
        ModeChoice => cursor == 0 ? "No" : "Yes",
        ModeLanguage => cursor == 0 ? "Japanese" : "English",
        _ => "",
    };

    private unsafe void Poll()
    {
        var task = stackalloc byte[768];
        // A new window, or a new message in the same window, is spoken in full.
        var spokenKey = (nint.Zero, 0, 0);
        int spokenCursor = -1;

        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;

                nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
                // Any state other than waiting on a pad resets, so the window is spoken again the
                // next time it waits.
                if (work == 0 || !Utils.TryReadRaw(work, task, 768) || *(int*)task != InputState)
                {
                    spokenKey = default;
                    spokenCursor = -1;
                    continue;
                }

                int mode = *(int*)(task + 456);
                int cursor = *(int*)(task + 476);
                int kind = *(int*)(task + 720);
                // Type 2 and above read slot and message from 724 and 728; lower types read them
                // from 728 and 732.
                int slot = *(int*)(task + (kind >= 2 ? 724 : 728));
                int message = *(int*)(task + (kind >= 2 ? 728 : 732));

                var key = (work, slot, message);
                if (key != spokenKey)
                {
                    string body = MessagePanel.ReadMessage(slot, message);
                    // The key is not stored, so the message is tried again on the next poll.
                    if (body == null) continue;  // the window isn't settled yet
                    spokenKey = key;
                    // The cursor is stored with the body, so the same choice is not said twice.
                    spokenCursor = cursor;
                    string option = Option(mode, cursor);
                    Utils.LogDebug($"[Notify] mode {mode} type {kind} slot {slot} message {message}");
                    Speech.SayAsync(option.Length > 0 ? body + " " + option : body, suppressIfBusy: true);
                }
                else if (cursor != spokenCursor)
                {
                    string option = Option(mode, cursor);
                    // Modes without named choices say nothing on cursor moves. spokenCursor is
                    // left as it was.
                    if (option == null || option.Length == 0) continue;   // not ours to say
                    spokenCursor = cursor;
                    Speech.SayAsync(option, suppressIfBusy: true);
                }
            }
            catch (Exception e)
            {
                Utils.LogError("[Notify] poll failed: " + e.GetType().Name + ": " + e.Message);
                Thread.Sleep(1000);
            }
        }
    }
}
