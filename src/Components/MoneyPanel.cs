/*
 * Polls the money panel's task every 50 ms on a background thread and speaks the yen held once for
 * each panel. The task's work address stands for the panel: lastWork goes back to 0 when the task
 * is gone or its state word is below StateShown, so the next panel is spoken afresh.
 */
using System;
using System.Globalization;
using System.Threading;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// Reads the money panel aloud when it shows: the yen held, with the
/// thousands separated.
/// </summary>
internal sealed class MoneyPanel
{
    private const string TaskName = "CMP_DRAW_MONEY_PANEL";
    private const int Function = 0xC4C500;
    private const int StateShown = 3;
    private const int KindYen = 0;

    internal MoneyPanel() =>
        new Thread(Poll) { IsBackground = true, Name = "P5RAccess.MoneyPanel" }.Start();

    private unsafe void Poll()
    {
        nint lastWork = 0;
        short state = 0;
        int value = 0, kind = 0;

        while (true)
        {
            Thread.Sleep(50);
            try
            {
                // Focus loss skips the poll without clearing lastWork, so a panel left open across
                // it is not said twice.
                if (!Utils.GameHasFocus())
                    continue;

                nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName, Function));
                if (work == 0)
                { lastWork = 0; continue; }

                if (!Utils.TryReadRaw(work + 2, &state, 2))
                    continue;
                if (state < StateShown)
                { lastWork = 0; continue; }

                if (work == lastWork) continue;         // this panel is already shown
                if (!Utils.TryReadRaw(work + 368, &kind, 4) ||
                    !Utils.TryReadRaw(work + 32, &value, 4)) continue;

                // Set once both reads succeed but before the kind check, so a panel that is not
                // yen is also marked and not read again each poll.
                lastWork = work;
                if (kind != KindYen || value < 0) continue;

                // "N0" with the invariant culture groups by commas with no decimals: 1234567 is
                // said as "1,234,567".
                Speech.SayEventAsync($"You have {value.ToString("N0", CultureInfo.InvariantCulture)} yen.");
            }
            catch (System.Exception e)
            {
                Utils.LogError("[Money] poll failed: " + e.GetType().Name + ": " + e.Message);
                Thread.Sleep(1000);
            }
        }
    }
}
