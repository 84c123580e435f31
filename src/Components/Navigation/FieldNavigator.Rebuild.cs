using p5r.accessibility.Native;
using p5rpc.lib.interfaces;

namespace p5r.accessibility.Components.Navigation;

internal partial class FieldNavigator
{
    /// <summary>
    /// Reloads the area's spots when the place or running field event changes, or re-asks its flags
    /// when forced. Outside the Metaverse it also checks the live prompts at most every 500 ms.
    /// </summary>
    private static void Rebuild(IFlowCaller f, Here h, bool force = false)
    {
        (int Major, int Minor, int Div) here = (h.Major, h.Minor, h.Div);
        Field.TryGetFieldEvent(out var eventMajor, out var eventMinor);
        // A field event starting or ending in the same place counts as a new area, because it
        // brings its own spots and NPCs.
        bool areaChanged = here != _loaded || (eventMajor, eventMinor) != _loadedEvent;
        long now = Environment.TickCount64;
        if (!areaChanged && !Field.IsMetaverse(h.Major) && now - _livePromptsAt >= 500)
        {
            _livePromptsAt = now;
            var prompts = LivePrompts();
            if (prompts.Count != _livePrompts.Count
                || prompts.Any(p => !_livePrompts.TryGetValue(p.Key, out var t) || t != p.Value))
                Compose(h.Major, h.Minor, h.Div);
        }
        if (!areaChanged && !force)
            return;

        if (areaChanged)
        {
            _targets = FieldTargets.Load(h.Major, h.Minor, h.Div);
            _npcSpots = FieldTargets.LoadNpcs(h.Major, h.Minor, h.Div);

            // A running field event brings its own prompts as spots, and its NPC placements
            // replace the area's own for the same slot.
            if (eventMajor > 0)
            {
                var (spots, npcs) = FieldTargets.LoadFieldEvent(eventMajor, eventMinor, h.Div, _targets);
                _targets.AddRange(spots);
                // The event's placements come first, and an area placement is kept only if no
                // event placement has the same Item1.
                _npcSpots = npcs.Concat(_npcSpots.Where(n => npcs.All(e => e.Item1 != n.Item1))).ToList();
                Utils.Log($"[Nav] field event {eventMajor}_{eventMinor}: {spots.Count} spots + {npcs.Count} NPC placements of its own");
            }
            _loaded = here;
            _loadedEvent = (eventMajor, eventMinor);
            ResolveGrapples(h);
            // Cached flag values belong to the old area and must not leak into the new one's
            // lists.
            _flagValue.Clear();
            _wherePending = null;
            ActionEdges = new EdgeSet(h.Major, h.Minor, Edges());
            _selectedKey = "";
            Compose(h.Major, h.Minor, h.Div);
            if (_palaceGoal != null && SaveLoadMenu.LoadOpenings != _palaceLoads)
                _palaceGoal = null;           // a load since the goal was set: the goal is stale
            if (_palaceGoal is { } goal)
                ContinuePalace(f, h, goal);
        }

        // The queue is refilled even on a forced rebuild without an area change, so the flags are
        // asked fresh.
        _toAsk.Clear();
        foreach (uint fl in _targets.SelectMany(t => t.Flags).Distinct().Where(FieldTargets.IsUsed))
            _toAsk.Enqueue(fl);

        // Only one polling thread is ever started. It runs for the life of the process and, being
        // a background thread, does not keep it alive.
        if (_scanPump == null)
        {
            _scanPump = new Thread(() =>
            {
                // With heldBefore true, a first tick without control still records where control
                // was lost. Halving MinValue keeps tickNow - heldSince from overflowing while
                // making it far larger than LeverHoldMs.
                bool heldBefore = true;
                bool heldRecently = false;
                long heldSince = long.MinValue / 2;
                (int Major, int Minor, int Div) whereFrom = (-1, -1, -1);
                while (true)
                {
                    Thread.Sleep(60);
                    try
                    {
                        bool heldNow = Field.JokerCanMove();
                        long tickNow = Environment.TickCount64;
                        if (!heldNow && heldBefore)
                        {
                            whereFrom = Field.TryGetCurrent(out var maj, out var min, out var div)
                                ? (maj, min, div) : (-1, -1, -1);
                            // The lever prompt must have been up within LeverHoldMs of losing
                            // control for the pause to count as a pull.
                            heldRecently = tickNow - heldSince < LeverHoldMs;
                        }
                        // Control came back in the same field it was lost in: whatever ran meanwhile
                        // may have thrown a switch, so the flags are asked again, and a pull made at
                        // a lever just before gets its reach compared.
                        if (heldNow && !heldBefore && whereFrom.Major >= 0
                            && Field.TryGetCurrent(out var m, out var mi, out var d)
                            && (m, mi, d) == whereFrom)
                        {
                            if (heldRecently && _reachBefore is not null)
                            {
                                if (_reachField == whereFrom)
                                {
                                    Volatile.Write(ref _reachCheck, 1);
                                    Flow.TryPostQuiet(PullEnded);
                                }
                            }

                            Volatile.Write(ref _askAgain, 1);
                        }
                        heldBefore = heldNow;
                        // heldSince follows every tick the pull prompt is up, so it holds the last
                        // moment at the lever.
                        bool leverHeavy = heldNow && CheckPrompt.Current is (4, PullLeverAction);  // the lever's pull prompt is up
                        if (leverHeavy)
                            heldSince = tickNow;
                        // _reachPosted lets one NoteReach be posted per lever contact. A failed
                        // post clears it so the next tick retries. No note is taken while a pull's
                        // result is still unsaid.
                        if (!leverHeavy)
                            Volatile.Write(ref _reachPosted, 0);    // past the lever's contact: ready again
                        else if (Volatile.Read(ref _reachCheck) == 0
                            && Interlocked.Exchange(ref _reachPosted, 1) == 0
                            && !Flow.TryPostIfIdle(NoteReach))
                            Volatile.Write(ref _reachPosted, 0);
                        if (heldNow && Volatile.Read(ref _askAgain) == 1)
                            Flow.TryPostIfIdle(AskAgain);
                        if (_toAsk.Count > 0 & heldNow)  // never call into the game at a transition
                            Flow.TryPostIfIdle(ScanStep);
                    }
                    catch (Exception ex)
                    {
                        Utils.LogError($"[NavScan] {ex.GetType().Name}: {ex.Message}");
                        // A repeating error is logged about once a second rather than every 60 ms.
                        Thread.Sleep(1000);
                    }
                }
            }
            )
            { IsBackground = true, Name = "P5RAccess.NavScan" };
            _scanPump.Start();
        }
    }

    private static void AskAgain(IFlowCaller f)
    {
        Volatile.Write(ref _askAgain, 0);
        // If a scan is still running, its end will compose and say the change anyway.
        if (_toAsk.Count > 0
            || !Field.TryGetCurrent(out var m, out var mi, out var div) || (m, mi, div) != _loaded) return;
        foreach (uint fl in _targets.SelectMany(t => t.Flags).Distinct().Where(FieldTargets.IsUsed))
            _toAsk.Enqueue(fl);
        // With no used flags, ScanStep never reaches its ending, so the change is said here.
        if (_toAsk.Count == 0)
            SayReachChange(f);
    }

    // Standing at a lever's prompt in a palace: note what can be reached now, so the pull's
    // result can be compared with it.
    private static void NoteReach(IFlowCaller f)
    {
        if (Volatile.Read(ref _reachCheck) == 1)
        {
            Volatile.Write(ref _reachPosted, 0);
            return;
        }
        // These returns leave _reachPosted set, so no new note is taken until the lever's prompt
        // goes away.
        if (!Field.JokerCanMove() || !TryLocate(f, out var h) || !Field.IsMetaverse(h.Major))
            return;
        if (_toAsk.Count > 0)
        {
            Volatile.Write(ref _reachPosted, 0);    // flags still being asked: try again later
            return;
        }
        if ((h.Major, h.Minor, h.Div) != _loaded || MapFor(h) == null)
            return;
        // The poses key is taken before the reach, and SayReachChange compares against it to tell
        // whether the way moved.
        string poses = WalkMap.LivePoses.Key;
        _reachBefore = Reachable(h, null).Select(r => r.Item1).ToHashSet();
        (_reachField, _reachPoses) = ((h.Major, h.Minor, h.Div), poses);
        // Reachable builds every reach category's list, so the selected one is built last.
        RestoreList(h);
    }

    // After a pull: read the area's flags straight from the game, rebuild the lists and say
    // what the pull opened.
    private static void PullEnded(IFlowCaller f)
    {
        if (Volatile.Read(ref _reachCheck) == 0
            || !Field.TryGetCurrent(out var m, out var mi, out var d) || (m, mi, d) != _loaded)
            return;
        foreach (uint fl in _targets.SelectMany(t => t.Flags).Distinct().Where(FieldTargets.IsUsed))
            if (GameFlags.IsSet(fl) is bool set)
                _flagValue[fl] = set;
        Compose(m, mi, d);
        SayReachChange(f, true);
    }

    // Says once what became reachable since the lever's prompt was noted. If the poses have not
    // changed yet, a second look may be kept pending.
    private static void SayReachChange(IFlowCaller f, bool lookAgain = false)
    {
        // The exchange makes sure only one caller says a given pull's result.
        if (Interlocked.Exchange(ref _reachCheck, 0) == 0 || _reachBefore is not { } before)
            return;
        long started = Environment.TickCount64;
        if (!Field.JokerCanMove() || !TryLocate(f, out var h)
            || (h.Major, h.Minor, h.Div) != _reachField || MapFor(h) == null)
        {
            _reachBefore = null;
            return;
        }
        if (WalkMap.LivePoses.Key == _reachPoses)
        {
            if (lookAgain)
            {
                // The poses have not moved yet, so the check is kept open for the rescan's end to
                // look again.
                Volatile.Write(ref _reachCheck, 1);
                return;
            }
            _reachBefore = null;
            return;
        }
        _reachBefore = null;
        var fresh = Reachable(h, before).Where(r => !before.Contains(r.Item1)).ToList();
        RestoreList(h);
        Speech.SayEventAsync(fresh.Count == 0
            ? "The way changed. Nothing new to reach."
            : "The way changed. You can reach now: " + string.Join("; ", fresh.Take(3).Select(r => r.Item3))
                + (fresh.Count > 3 ? $"; and {fresh.Count - 3} more." : "."));
        Utils.Log($"[Nav] the way changed ({_reachPoses} -> {WalkMap.LivePoses.Key}): {fresh.Count} newly reachable, {Environment.TickCount64 - started} ms");
    }

    // Every entry of the reach categories that has a walk to it, by category, then nearest first.
    // Given what was reachable before, the first few new ones get their full description.
    private static System.Collections.Generic.List<System.ValueTuple<string, float, string>> Reachable(Here h, System.Collections.Generic.HashSet<string>? before)
    {
        var signs = new Dictionary<string, (float Walk, Cat Cat, Entry Entry)>();
        foreach (var cat in ReachCats)
            foreach (var e in ListFor(h, cat))
                if (_walk.TryGetValue(e, out float walk) // no walk to an action is no action
                    && !signs.ContainsKey(KeyOf(e)))
                    signs[KeyOf(e)] = (walk, cat, e);
        var sorted = signs.OrderBy(s => Array.IndexOf(ReachCats, s.Value.Cat)).ThenBy(s => s.Value.Walk).ToList();
        var words = new Dictionary<string, string>();
        if (before is not null)
            foreach (var cat in sorted.Where(s => !before.Contains(s.Key)).Take(3).Select(s => s.Value.Cat).Distinct().ToList())
                foreach (var e in ListFor(h, cat))
                    if (sorted.Where(s => !before.Contains(s.Key)).Take(3).Any(s => s.Key == KeyOf(e) && s.Value.Cat == cat))
                        words[KeyOf(e)] = Describe(e, h);
        return sorted.Select(s => (s.Key, s.Value.Walk, words.TryGetValue(s.Key, out var w) ? w : s.Key)).ToList();
    }

    // Rebuilds the list of the category currently selected for the area.
    private static void RestoreList(Here h) => ListFor(h, Current(Field.IsMetaverse(h.Major)));

    // Asks up to five of the area's flags a frame; once all are in, the lists are rebuilt, a
    // change of reach is said, and a where-press that waited on the flags is answered.
    private static void ScanStep(IFlowCaller f)
    {
        if (_toAsk.Count == 0)
            return;
        if (!Field.TryGetCurrent(out var m, out var mi, out var div) || (m, mi, div) != _loaded)
        {
            _toAsk.Clear();  // the area was left: nothing of it matters now
            return;
        }
        for (int i = 0; i < 5 && _toAsk.TryDequeue(out uint ask); i++)
        {
            _flagValue[ask] = f.BIT_CHK((int)ask) != 0;

            // let the flow call settle before the next read
            Flow.Settle();
        }
        if (_toAsk.Count == 0)
        {
            Compose(m, mi, div);
            SayReachChange(f);

            // A U press deep in a new area opens an empty list until its flags are asked, so the
            // first answer is said as soon as the last one lands - if it is still the right
            // question (five seconds and the same area: a slower press was not that press)
            if (_wherePending is { } pending && pending == (m, mi, div)
                && Environment.TickCount64 - _wherePendingAt < WherePendingMs)
                WhereNext(f);
            else if (_wherePending is not null)
                Utils.Log($"[Where] a U press waited {(Environment.TickCount64 - _wherePendingAt) / 1000.0:F1} s for the list's flags: dropped");
            // Cleared either way, so a stale press is never answered later.
            _wherePending = null;
        }
    }
}
