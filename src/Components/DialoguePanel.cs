/*
 * Polls on a background thread every 50 ms for the captured dialogue line and publishes it to the
 * shared menu panel under a private owner token, but only while dialogue is on screen, outside
 * battle and while Joker cannot move. Rows builds the speaker and text rows, and TextRow focuses
 * the last one. When dialogue ends, the panel is cleared once.
 */
using System;
using System.Collections.Generic;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// Walk-around dialogue as a panel. Exposes the captured line as focusable rows:
/// the speaker (when there is one), then the text, with the text row focused.
internal sealed class DialoguePanel
{
    /// <summary>
    /// Identity token that lets MenuPanel tell this panel's content from other owners'.
    /// </summary>
    private static readonly object Owner = new();

    internal DialoguePanel()
    {
        MenuPanel.Init();
        new System.Threading.Thread(Poll) { IsBackground = true, Name = "P5RAccess.DialoguePanel" }.Start();
    }

    internal static List<PanelCursor.Row> Rows(DialogueReader.Line line)
    {
        var rows = new List<PanelCursor.Row>(2);
        var speaker = line.Speaker;
        if (speaker != null && speaker.Length > 0)
            rows.Add(new PanelCursor.Row(speaker, new[] { speaker }));
        rows.Add(new PanelCursor.Row(line.Text, new[] { line.Text }));
        return rows;
    }

    /// <summary>
    /// With a speaker this gives 1; without one it gives 0.
    /// </summary>
    internal static int TextRow(List<PanelCursor.Row> rows) => rows.Count - 1;

    private static void Poll()
    {
        long current = -1;
        while (true)
        {
            System.Threading.Thread.Sleep(50);
            try
            {
                var line = DialogueReader.Current;
                if (line == null || !DialogueReader.DialogueOnScreen
                    || BattleState.InBattle || Field.JokerCanMove())
                {
                    // A value of -1 means nothing is shown, so Clear runs once per ending rather
                    // than on every tick.
                    if (current >= 0)
                    {
                        MenuPanel.Clear(Owner);
                        current = -1;
                    }
                    continue;
                }
                // Republishes the same serial if another owner has taken the panel.
                if (line.Serial == current && MenuPanel.Owns(Owner))
                    continue;

                var rows = Rows(line);
                // current changes only when TrySet succeeds, so a refused line is tried again on
                // the next tick.
                if (MenuPanel.TrySet(Owner, $"dialogue|{line.Serial}", rows, TextRow(rows)))
                    current = line.Serial;
            }
            catch (Exception e)
            {
                Utils.LogError($"[DialoguePanel] poll failed: {e.GetType().Name}: {e.Message}");
                System.Threading.Thread.Sleep(1000);
            }
        }
    }
}
