namespace p5r.accessibility.Components.Battle;

/// <summary>
/// Whether an All-Out Attack has finished, from the HP of the enemies before
/// the attack and now: it has not while a foe still standing has less HP than
/// it had before.
/// </summary>
internal static class AllOutFinish
{
    internal static bool IsFinish(System.Collections.Generic.IReadOnlyList<int> before,
        System.Collections.Generic.IReadOnlyList<int> now)
    {
        // Only enemies present in both lists are compared. A foe at 0 HP, or one not hurt, does
        // not hold the finish back.
        for (int e = 0; e < now.Count && e < before.Count; e++)
            if (now[e] > 0 && now[e] < before[e]) return false;
        return true;
    }
}
