/*
 * A background thread polls the camp tutorial list every 40 ms. Each time, it copies the first 128
 * bytes of the tutorial task's work block. When the focused tab or entry changes, it speaks the
 * entry's title with its position. The screen prompt is added before the first announcement. The
 * tab name is added whenever the tab changes. An empty tab is announced once, after it has been
 * seen on two polls in a row. The variables last, focus and first carry state from one poll to the
 * next. Errors are logged, and polling pauses for a second.
 */
using System;
using System.Threading;
using p5r.accessibility.Native;
using static p5r.accessibility.Utils;

namespace p5r.accessibility.Components;

/// <summary>
/// Reads the focused entry of the camp tutorial list.
/// The selected tab sits at +40 of the work block; each tab has an entry count and an array of
/// (category, number) title ids.
/// </summary>
internal class CampTutorial
{
    private const string TaskName = "CMP_TUTORIAL_PROC";
    /// <summary>
    /// The code reads the list only while the int at +8 of the work block equals this value.
    /// </summary>
    private const int InputState = 4;
    private const int MaxTabs = 8;

    private readonly Thread _thread;

    /// <summary>Entry value marking an empty tab that was already announced.</summary>
    private const int Empty = -2;

    internal CampTutorial()
    {
        // The constructor starts polling at once, on a background thread, so the thread does not
        // keep the process alive.
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.CampTutorial" };
        _thread.Start();
    }

    private unsafe void Poll()
    {
        // The buffer holds the 128-byte snapshot of the work block; text holds one (category,
        // number) pair of shorts.
        byte* buffer = stackalloc byte[128];
        short* text = stackalloc short[2];
        (int Tab, int Index) last = (-1, -1);
        // Holds the tab that was seen empty on the previous poll. It is used to wait one more poll
        // before the empty tab is announced.
        int focus = -1;
        bool first = true;
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!GameHasFocus())
                {
                    continue;
                }
                nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
                if (work == 0
                    || !TryReadRaw(work, buffer, 128))
                {
                    // The task is gone, so all state is reset. The next opening then speaks the
                    // screen prompt again.
                    last = (-1, -1);
                    focus = -1;
                    first = true;
                    continue;
                }
                if (*(int*)(buffer + 8) != InputState)
                {
                    // The task is in another state, so only the position is reset. The screen
                    // prompt is not repeated when input resumes.
                    last = (-1, -1);
                    focus = -1;
                    continue;
                }
                int tab = *(int*)(buffer + 40);
                // The tab must be in 0 to 7, and its pointer must fit in the snapshot. For tab 7,
                // 56 + 56 + 8 = 120, which is within the 128 bytes.
                if ((uint)tab >= MaxTabs || tab * 8 + 56 + 8 > 128)
                {
                    continue;
                }
                // The focused entry is the sum of the ints at +32 and +36. For example, 5 and 2
                // give entry 7, which is spoken as "8 of count".
                int index = *(int*)(buffer + 32) + *(int*)(buffer + 36);
                // Entry counts are 4 bytes apart from +96; tab 7 reads +124, the last int in the
                // snapshot.
                int count = *(int*)(buffer + 96 + tab * 4);
                nint words = *(nint*)(buffer + 56 + tab * 8);
                if (count == 0)
                {
                    // An empty tab is announced only once it holds for a second poll.
                    if ((tab, Empty) == last)
                    {
                        continue;
                    }
                    if (focus != tab)
                    {
                        // On the first poll on an empty tab, the code only records the tab; the
                        // announcement waits for the next poll.
                        focus = tab;
                        continue;
                    }
                    string nothing = "There are no tutorials available.";
                    if (first)
                    {
                        first = false;
                        nothing = "Tutorial. Which tutorial do you want to view? " + nothing;
                    }
                    // Setting last to (tab, Empty) stops the message from repeating until the tab
                    // or its contents change.
                    last = (tab, Empty);
                    Speech.SayAsync(nothing, interrupt: true);
                    continue;
                }
                focus = -1;
                // The code skips unchanged positions, counts outside 1 to 200 and indexes outside
                // the count. The unsigned cast also catches negative indexes. A word pointer below
                // 0x10000 is treated as not loaded.
                if ((tab, index) == last || count <= 0 || count > 200 || (uint)index >= (uint)count || words < 0x10000)
                {
                    continue;
                }
                // Each entry is 4 bytes: the category short followed by the number short.
                if (!TryReadRaw(words + index * 4, text, 4))
                {
                    continue;
                }
                int category = text[0];
                int number = text[1];
                string? title = TutorialText.Title(category, number);
                if (title is null)
                {
                    // An unknown title leaves last unchanged, so the same entry is tried again on
                    // the next poll.
                    continue;
                }
                string utterance = $"{title}, {index + 1} of {count}";
                if (tab != last.Tab)
                {
                    // The tab name is taken from the entry's category, not the tab index. It falls
                    // back to "Tab n" when the category is outside the name table.
                    utterance = ((uint)category < (uint)CategoryTab.Length ? CategoryTab[category] : $"Tab {tab + 1}") + ". " + utterance;
                }
                if (first)
                {
                    first = false;
                    utterance = "Tutorial. Which tutorial do you want to view? " + utterance;
                }
                last = (tab, index);
                Speech.SayAsync(utterance, interrupt: true);
            }
            catch (Exception ex)
            {
                LogError("[TutorialList] poll failed: " + ex.GetType().Name + ": " + ex.Message);
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>
    /// The names are indexed by tutorial category; categories 0 to 6 have a name.
    /// </summary>
    private static readonly string[] CategoryTab = ["Battle", "Velvet Room", "Daily Life", "Dungeon", "System", "Story", "Thieves Den"];
}
