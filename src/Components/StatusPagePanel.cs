using p5r.accessibility.Components.Battle;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

/// <summary>
/// A persona's status page as panel rows, held while the page is up and rebuilt when what it
/// shows changes.
/// </summary>
internal sealed class StatusPagePanel
{
    // Set in the page's shown flags while the page sits in the background.
    private const uint BackgroundPage = 0x8000000;

    // A shown-flags bit that changes what the page lists, so it's part of the panel's key.
    private const uint Unregistered = 0x10000000;

    private readonly Thread _thread;

    /// <summary>
    /// Starts the polling thread.
    /// </summary>
    internal StatusPagePanel()
    {
        MenuPanel.Init();
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.StatusPagePanel" };
        _thread.Start();
    }

    /// <summary>
    /// Builds the page's rows whenever its key changes, and again every half second while it
    /// stays the same.
    /// </summary>
    private void Poll()
    {
        string shownKey = "";   // the key of the rows last set
        long shownAt = 0;       // when they were set

        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;

                // The skill cursor owns the screen for now. Clearing the key rebuilds the page as
                // soon as it is gone.
                if (PersonaSkillCursor.Active)
                {
                    shownKey = "";
                    continue;
                }

                // The incense screen is treated the same way: stay out, and rebuild when it
                // closes.
                if (FusionScreens.IncenseUp)
                {
                    shownKey = "";
                    continue;
                }

                // Work is 0 in battle, so the status page isn't read there.
                nint work = !BattleState.InBattle ? PersonaStatusPage.Work : 0;
                if (PersonaStatusPage.ShownFlags(work) is not { } flags || (flags & BackgroundPage) != 0)
                {
                    // Rows are cleared only once, and only if we had set them.
                    if (shownKey.Length > 0)
                    {
                        MenuPanel.Clear(this);
                        shownKey = "";
                    }
                    continue;
                }

                var context = FusionScreens.StatusContext;
                var fields = PersonaStatusPage.Fields(work);
                // Any change in the block, the first two fields, the list's count, the
                // unregistered bit or the context heading rebuilds the rows at once.
                string key = $"{work}|{fields?.Item1}|{fields?.Item2}|{fields?.Item5.Count}|{flags & Unregistered}|{context?.Head}";
                long now = Environment.TickCount64;
                // An unchanged key is still rebuilt every 500 ms, so values outside the key stay
                // current.
                if (key == shownKey && now - shownAt < 500) continue;

                bool visible = context == null || !FusionScreens.Silhouette(work);
                var rows = BattlePanels.PersonaRows(work, flags, context?.Head ?? "", context?.Extra,
                    context?.AfterLevel, visible);
                // Null or empty rows leave the earlier rows and key in place, and the next poll
                // tries again.
                if (rows != null && rows.Count > 0)
                {
                    MenuPanel.Set(this, key, rows);
                    shownKey = key;
                    shownAt = now;
                }
            }
            catch (Exception ex)
            {
                Utils.LogError($"[StatusPagePanel] poll failed: {ex.GetType().Name}: {ex.Message}");
                Thread.Sleep(1000);
            }
        }
    }
}
