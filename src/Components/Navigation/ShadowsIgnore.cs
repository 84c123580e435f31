namespace p5r.accessibility.Components.Navigation;

using p5r.accessibility.Native;
using static p5r.accessibility.Native.Shadows;

/// <summary>Toggle: every roaming Shadow in the Metaverse ignores Joker and stands still while the toggle is on.</summary>
/// <remarks>
/// The ignore flag is set for 30 seconds and renewed every four, so it never runs out while the toggle is on.
/// Turning it off resumes every Shadow it paused on the current map, so nothing stays frozen.
/// </remarks>
internal sealed class ShadowsIgnore
{
    internal const string Key = "shadows_ignore";
    private const int Seconds = 30;
    /// <summary>
    /// Renewal every 4 s keeps well inside the 30 s ignore period.
    /// </summary>
    private const int EveryMs = 4000;
    private bool _logged;

    private readonly List<Symbol> _symbols = [];
    private readonly object _lock = new();
    /// <summary>(MapId, kind, scriptId) currently paused, so the off switch resumes only what we touched.</summary>
    private readonly HashSet<(int, int, int)> _paused = [];

    internal ShadowsIgnore()
    {
        new Thread(Run) { IsBackground = true, Name = "P5RAccess.ShadowsIgnore" }.Start();
    }

    private void Run()
    {
        while (true)
        {
            Thread.Sleep(EveryMs);
            try { Tick(); }
            catch (Exception e) { Utils.LogError($"[ShadowsIgnore] {e.GetType().Name}: {e.Message}"); }
        }
    }

    private void Tick()
    {
        // Metaverse field only.
        var enabled = ModSettings.GetBool(Key, false);
        if (!Field.TryGetCurrent(out var block, out var floor, out var div) || !Field.IsMetaverse(block)) return;
        // While Joker cannot move, nothing is set or resumed. The work waits for the next tick.
        if (!Field.JokerCanMove())
        {
            return;
        }
        // Block 5, floor 12 gives 5012. This is distinct only while floor stays below 1000.
        var mapId = block * 1000 + floor;

        if (!enabled)
        {
            List<(int, int)> resume;
            lock (_lock)
            {
                // Entries from other maps are dropped without resuming, since only the current
                // map's scripts are addressed.
                _paused.RemoveWhere(p => p.Item1 != mapId);
                // Copied under the lock because the callback runs later, on the flow side.
                resume = _paused.Select(p => (p.Item2, p.Item3)).ToList();
                _logged = false;
            }
            if (resume.Count == 0) return;
            Flow.TryPostQuiet(f =>
            {
                foreach (var (kind, id) in resume) { f.FLD_RESUME_ENEMY_MOVE(kind, id); Flow.Settle(); }
                // Entries leave the set only after their resume calls ran.
                lock (_lock) foreach (var (kind, id) in resume) _paused.Remove((mapId, kind, id));
                Utils.Log($"[ShadowsIgnore] off: {resume.Count} Shadow(s) walk again");
            });
            return;
        }

        if (!Shadows.TryGet(_symbols)) return;
        // Distinct (kind, id): two slots can share a symbol's (kind, scriptId), and setting the flags twice is wasted work.
        var targets = _symbols.Where(s => s.ScriptId >= 0 && s.ScriptKind is 1 or 2)
            .Select(s => (Kind: s.ScriptKind - 1, s.ScriptId)).Distinct().ToList();
        if (targets.Count == 0) return;
        Flow.TryPostQuiet(f =>
        {
            foreach (var (kind, id) in targets) { f.FLD_SET_ENEMY_IGNORE(kind, id, Seconds); Flow.Settle(); f.FLD_PAUSE_ENEMY_MOVE(kind, id); Flow.Settle(); }
            bool first;
            lock (_lock)
            {
                foreach (var (kind, id) in targets) _paused.Add((mapId, kind, id));
                // Logs once per on period. Switching off rearms it.
                first = !_logged;
                _logged = true;
            }
            if (first) Utils.Log($"[ShadowsIgnore] on: {targets.Count} Shadow(s) ignore Joker and stand still");
        });
    }
}
