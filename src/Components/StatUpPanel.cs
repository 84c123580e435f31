using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// The social stat screen after a point or a rank-up: speaks what went up and where every social
/// stat stands, and holds the same as panel rows while the screen is up.
/// </summary>
internal class StatUpPanel
{
    private const string TaskName = "STATUS_HERO_PARAMUP";
    private const int PanelFunction = 13393792;   // 0xCC5F80
    private const int StateShowing = 5;

    private const string Look =
        "A big yellow star fills the screen, a social stat at each point with its rank and title in hand-cut letters.";

    // The work block: flags at 0 (bit 0 set for a point up), the screen's state at 8, then
    // five shorts each of the ranks before, the ranks after and the points given.
    private const int BlockSize = 48;
    private const int StateOffset = 8;
    private const int RanksBefore = 12;
    private const int RanksAfter = 22;
    private const int PointsGiven = 32;

    // The order the screen draws the stats in.
    private static readonly int[] DrawOrder = [0, 3, 2, 4, 1];

    private readonly Thread _thread;

    /// <summary>
    /// Starts the watching thread.
    /// </summary>
    internal StatUpPanel()
    {
        MenuPanel.Init();
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.StatUpPanel" };
        _thread.Start();
    }

    private unsafe void Poll()
    {
        // Allocated once outside the loop, because a stackalloc inside it would grow the stack on
        // every pass.
        byte* scratch = stackalloc byte[BlockSize];
        nint shown = 0;   // the work block of the screen we last held the rows of

        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;

                nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName, PanelFunction));
                if (work == 0 || !Utils.TryReadRaw(work, scratch, BlockSize))
                {
                    // The screen is gone, so it is forgotten. A later screen is then spoken even
                    // if it lands on the same block address.
                    shown = 0;
                    MenuPanel.Clear(this);
                    continue;
                }

                // The screen is not in its showing state, so nothing is held. The value of shown
                // stays, so this block is spoken at most once.
                if (*(int*)(scratch + StateOffset) != StateShowing)
                {
                    MenuPanel.Clear(this);
                    continue;
                }

                // Each work block is spoken and set as rows once.
                if (work == shown) continue;
                shown = work;

                short* before = (short*)(scratch + RanksBefore);
                short* after = (short*)(scratch + RanksAfter);
                short* points = (short*)(scratch + PointsGiven);
                // Bit 0 of the flags tells a point up from a rank up.
                bool pointUp = (*(uint*)scratch & 1u) != 0;

                var raised = new List<string>();
                for (int stat = 0; stat < 5; stat++)
                {
                    // The fallback numbers stats from 1, so index 2 reads "Stat 3".
                    string name = SocialStats.Name(stat) ?? $"Stat {stat + 1}";
                    // A rank that rose is named with its new rank. A given point counts only when
                    // the flags say point up.
                    if (after[stat] > before[stat])
                    {
                        raised.Add(SocialStats.Get(stat) is { } rank
                            ? $"{name}, rank {after[stat]}: {rank.Item2}"
                            : $"{name}, rank {after[stat]}");
                    }
                    else if (pointUp && points[stat] != 0)
                    {
                        raised.Add(name);
                    }
                }

                string spoken = (pointUp ? "Point up!" : "Rank up!")
                    + (raised.Count > 0 ? " " + string.Join(". ", raised) + "." : "");

                var standings = new List<string>();
                // Standings follow the screen's draw order, not index order. Stats that
                // SocialStats can't give are left out.
                foreach (int stat in DrawOrder)
                {
                    if (SocialStats.Get(stat) is { } rank)
                        standings.Add($"{SocialStats.Name(stat)} {rank.Item1}, {rank.Item2}");
                }
                if (standings.Count > 0)
                    spoken = spoken + " " + string.Join(". ", standings) + ".";

                Speech.SayAsync(Looks.After(spoken, "stat.up", Look), true);

                var changes = new List<string>();
                // This is the same test as above, worded for rows, e.g. "up from 2 to 3".
                for (int stat = 0; stat < 5; stat++)
                {
                    string name = SocialStats.Name(stat) ?? $"Stat {stat + 1}";
                    if (after[stat] > before[stat])
                        changes.Add($"{name} up from {before[stat]} to {after[stat]}");
                    else if (pointUp && points[stat] != 0)
                        changes.Add(name + " point up");
                }

                var rows = new List<PanelCursor.Row>();
                if (changes.Count > 0)
                    rows.Add(new PanelCursor.Row(string.Join(". ", changes) + ".", changes));
                rows.AddRange(CampText.SocialRows(DrawOrder));

                // The key carries the block address, so each screen replaces the previous rows.
                MenuPanel.Set(this, $"stat.up.{work:X}", rows);
            }
            catch (Exception ex)
            {
                Utils.LogError($"[StatUp] poll failed: {ex.GetType().Name}: {ex.Message}");
                // This backs off after a failure so a lasting error isn't logged every 40 ms.
                Thread.Sleep(1000);
            }
        }
    }
}
