namespace p5r.accessibility.Components.Battle;

// Your goals for the battle, from the mission banner, with the time left when a timer runs. They are re-read while
// the battle runs. The period key answers on demand, and a goal the game adds mid-battle is announced.
internal class BattleGoals
{
    private readonly Thread _thread;

    internal BattleGoals()
    {
        string name = "battle goals";
        int vk = 190; // VK_OEM_PERIOD
        // The lambda calls Line() on every press, so each press reads the goals and timer fresh.
        Action act = () => Speech.SayAsync(Line(), true);
        Input.Hotkeys.Register(name, vk, act, false, true, Input.Hotkeys.KeyMode.Field, false, null);
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.BattleGoals" };
        _thread.Start();
    }

    // The line spoken on the hotkey.
    private static string Line()
    {
        return Row() is { } row ? row.Text : "No goals.";
    }

    // The goals and the time left as one row, or null when there is neither.
    internal static PanelCursor.Row? Row()
    {
        // A null goal list counts as empty, so a running timer alone still gives a row.
        List<string> goals = Native.MissionBanner.BattleGoals()?.Select(g => g.Goal).ToList() ?? [];
        string? timer = Native.GameTimer.SecondsLeft() is { } left ? Native.GameTimer.Words(left) + " left" : null;
        if (goals.Count == 0 && timer == null)
            return null;
        string text = goals.Count > 0 ? "Goals: " + Sentences(goals) : "";
        if (timer != null)
            text = text.Length > 0 ? text + " " + timer + "." : Capital(timer) + ".";
        // Speech keeps each goal and the timer as separate items, without the full stops the text
        // adds.
        List<string> speech = new List<string>(goals);
        if (timer != null)
            speech.Add(timer);
        return new PanelCursor.Row(text, speech);
    }

    // Upper-cases the first letter.
    private static string Capital(string s)
    {
        return s.Length > 0 ? char.ToUpperInvariant(s[0]) + s[1..] : s;
    }

    // Each goal gets a full stop unless it already ends a sentence.
    private static string Sentences(IEnumerable<string> goals)
    {
        // ["Win", "Survive!"] gives "Win. Survive!"; an empty goal becomes ".".
        return string.Join(" ", goals.Select(g => g.Length == 0 || g[^1] is not ('.' or '!' or '?') ? g + "." : g));
    }

    private void Poll()
    {
        // Every goal we have already read out, with the moment it was last on screen.
        Dictionary<int, long> known = [];
        string lastKey = "";
        nint battle = 0;
        while (true)
        {
            Thread.Sleep(100);
            try
            {
                nint current = Native.BattleState.InBattle ? Native.BattleState.Package : 0;
                // A new battle, or leaving one, clears what was read, so the first read of each
                // battle announces all of its goals.
                if (current != battle)
                {
                    battle = current;
                    known.Clear();
                    lastKey = "";
                }
                if (battle == 0 || Native.MissionBanner.BattleGoals() is not { } rows)
                    continue;
                string key = string.Join("|", rows.Select(r => r.AbilityId));
                long now = Environment.TickCount64;
                // New goals must be picked before the timestamps below are refreshed, or every
                // goal would already be known.
                List<(int AbilityId, string Goal)> fresh = rows.Where(g => !known.ContainsKey(g.AbilityId)).ToList();
                // Current goals are stamped on every read and before the purge, so none of them can
                // be forgotten while it is on screen.
                foreach ((int id, _) in rows)
                    known[id] = now;
                // Goals are compared by ability id in order, so an unchanged list goes no further.
                if (key == lastKey)
                    continue;
                lastKey = key;
                // Forget a goal once it has been absent longer than any read can be unstable.
                foreach (int id in known.Where(k => now - k.Value > 1000).Select(k => k.Key).ToList())
                    known.Remove(id);
                if (fresh.Count != 0)
                    Speech.SayEventAsync((fresh.Count == 1 ? "New goal" : "New goals") + ": " + Sentences(fresh.Select(g => g.Goal)));
            }
            catch (Exception e)
            {
                Utils.LogError($"[BattleGoals] poll failed: {e.GetType().Name}: {e.Message}");
                // Waits after a failure so a persistent error is not logged every 100 ms.
                Thread.Sleep(1000);
            }
        }
    }
}
