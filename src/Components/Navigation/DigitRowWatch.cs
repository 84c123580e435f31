using p5r.accessibility.Native;

namespace p5r.accessibility.Components.Navigation;

/// <summary>
/// Reads each digit's current animation from the room's laid models and speaks a digit when it lights or goes out.
/// </summary>
internal sealed class DigitRowWatch
{
    /// <summary>
    /// A background thread does not keep the process alive at exit. Poll runs for the life of the
    /// process.
    /// </summary>
    internal DigitRowWatch() => new Thread(Poll) { IsBackground = true, Name = "P5RAccess.DigitRows" }.Start();

    /// <summary>How long after entering a room before changes are spoken.</summary>
    private const long SettleMs = 2000;

    /// <summary>
    /// One buffer is reused by every call, so it must only be filled and read under _readLock.
    /// </summary>
    private static readonly List<LayoutModels.Laid> _laid = new();
    private static readonly object _readLock = new();

    /// <summary>Each laid model's current animation, keyed by its resource id.</summary>
    internal static Dictionary<int, int> Anims()
    {
        // Both the poll thread and Label callers reach this, and both refill the shared _laid.
        lock (_readLock)
        {
            var anims = new Dictionary<int, int>();
            // On failure the map is empty, so every digit reads as unknown and codes come back
            // null.
            if (!LayoutModels.TryGet(_laid)) return anims;
            // TryAdd keeps the first model seen for a resource id. Later duplicates are ignored.
            foreach (var l in _laid) anims.TryAdd(l.ResId, l.Anim);
            return anims;
        }
    }

    /// <summary>A row's code read off its digits in place order.</summary>
    internal static string? CodeOf(IEnumerable<DigitRows.Row> row, IReadOnlyDictionary<int, int> anims) =>
        DigitRows.Code(row.Where(r => r.Place > 0).OrderBy(r => r.Place)
            .Select(r => anims.TryGetValue(r.Model, out var a) ? DigitRows.Lit(a) : null).ToList());

    /// <summary>Speak a row's digit: its colour, place and state, and the row's code.</summary>
    internal static string Label(DigitRows.Row r, string gameName)
    {
        var anims = Anims();
        // This includes the row's place-0 cell. CodeOf drops it before reading digits.
        var row = FieldTargets.DigitRowTable().Where(x => x.Stem == r.Stem && x.Letter == r.Letter).ToList();
        return DigitRows.Label(r, DigitRows.IsDealt(GameFlags.Count(r.Count)),
            anims.TryGetValue(r.Model, out var a) ? DigitRows.Lit(a) : null, CodeOf(row, anims), gameName);
    }

    private static void Poll()
    {
        string? stem = null;
        long settledAt = 0;
        var state = new Dictionary<int, bool>();

        while (true)
        {
            // Polls about ten times a second.
            Thread.Sleep(100);
            try
            {
                if (!Field.TryGetCurrent(out var room, out var wmap, out var objset))
                {
                    // Leaving the room forgets the stem, so coming back resets the state and the
                    // settle timer.
                    stem = null;
                    continue;
                }
                // For example, room 5, wmap 12, objset 3 gives "F005_012_03".
                var stemNow = $"F{room:D3}_{wmap:D3}_{objset:D2}";
                // Only digits with a model and a place above 0 are watched. The place-0 cell is
                // never spoken here.
                var named = FieldTargets.DigitRowTable().Where(r => r.Stem == stemNow && r.Model >= 0 && r.Place > 0).ToList();
                if (named.Count == 0)
                {
                    stem = null;
                    continue;
                }
                if (stemNow != stem)
                {
                    stem = stemNow;
                    // The previous room's readings would otherwise be compared against this room's
                    // models.
                    state.Clear();
                    settledAt = Environment.TickCount64;
                }

                // Until SettleMs after entering, a digit may still be animating from wherever the game
                // last had it: its current animation is not where it ends.
                var settled = Environment.TickCount64 - settledAt >= SettleMs;
                var anims = Anims();
                foreach (var r in named)
                {
                    // A model missing from this read keeps its last state.
                    if (!anims.TryGetValue(r.Model, out var anim)) continue;
                    // Animations other than 0 to 3 leave the state untouched.
                    if (DigitRows.Lit(anim) is not bool lit) continue;
                    var wasLit = state.TryGetValue(r.Model, out var prev);
                    state[r.Model] = lit;
                    // A first sighting only records the state. Speech needs a known earlier state
                    // that differs. State is still updated while unsettled, so early changes pass
                    // silently.
                    if (!wasLit || prev == lit) continue;
                    if (settled && DigitRows.IsDealt(GameFlags.Count(r.Count)))
                    {
                        // The code comes from the same snapshot of anims, over the watched digits
                        // of this letter only.
                        var what = DigitRows.Change(r, lit, CodeOf(named.Where(x => x.Letter == r.Letter), anims));
                        Speech.SayAsync(what, true);
                        Utils.Log($"[DigitRows] {DigitRows.Colour(r.Letter)} {r.Place} (model {r.Model}): animation {anim} - {what}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and the loop carries on after a one-second pause. The
                // thread never exits.
                Utils.LogError("[DigitRows] poll failed: " + ex.GetType().Name + ": " + ex.Message);
                Thread.Sleep(1000);
            }
        }
    }
}
