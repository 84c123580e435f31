using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// Camp command 4, View Stats/Organize Party (CAMP_MAIN state 6, command at +10): while it is open
/// the panel offers each line-up member's summary (<see cref="CampText.MemberRows"/>), then the
/// social stats. Nothing in src locates the screen's own cursor or the Organize Party swap, so
/// nothing follows them and nothing is spoken.
/// </summary>
internal sealed class CampStats
{
    private const string TaskName = "CAMP_MAIN";
    private const int StateCommand = 6;
    private const int CommandStats = 4;
    private static readonly int[] SocialOrder = [0, 1, 2, 3, 4];

    internal CampStats()
    {
        MenuPanel.Init();
        new Thread(Poll) { IsBackground = true, Name = "P5RAccess.CampStats" }.Start();
    }

    private unsafe void Poll()
    {
        var state = stackalloc byte[12];
        string shown = "";
        long builtAt = 0;
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;
                nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
                if (work == 0 || !Utils.TryReadRaw(work, state, 12) || *(int*)state != StateCommand
                    || *(short*)(state + 10) != CommandStats)
                {
                    if (shown.Length > 0) { MenuPanel.Clear(this); shown = ""; }
                    continue;
                }
                // The rows are rebuilt twice a second, so a change of line-up shows in them; they
                // are handed on only when their text changed.
                long now = Environment.TickCount64;
                if (now - builtAt < 500) continue;
                builtAt = now;
                var rows = new List<PanelCursor.Row>();
                foreach (int id in Party.LineUp()) rows.AddRange(CampText.MemberRows(id));
                rows.AddRange(CampText.SocialRows(SocialOrder));
                string key = string.Join("|", rows.Select(r => r.Text));
                if (rows.Count == 0 || key == shown) continue;
                shown = key;
                MenuPanel.Set(this, "camp.stats", rows);
            }
            catch (Exception ex)
            {
                Utils.LogError($"[Stats] poll failed: {ex.GetType().Name}: {ex.Message}");
                Thread.Sleep(1000);
            }
        }
    }
}
