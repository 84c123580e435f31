namespace p5r.accessibility.Components.Battle;

/// <summary>The damage wording.</summary>
internal static class DamageWords
{
    /// <summary>
    /// A running total speaks only its last amount. Otherwise [30, 40, 50] reads "30, 40 and 50".
    /// </summary>
    internal static string Numbers(IReadOnlyList<int> amounts, bool runningTotal)
        => amounts.Count == 0 ? "0"
            : runningTotal || amounts.Count == 1 ? amounts[^1].ToString()
            : string.Join(", ", amounts.Take(amounts.Count - 1)) + " and " + amounts[^1];

    /// <summary>
    /// What the attack above worked out to. When the HP movement is larger than the
    /// amounts account for, the HP movement names the real result.
    /// </summary>
    internal static string Taken(
        IReadOnlyList<int> amounts, bool runningTotal, int hpLost, int hpDrops, bool died)
    {
        var applied = amounts.Count == 0 ? 0 : amounts.Sum();
        // In a running total the last entry already holds the sum.
        if (runningTotal && amounts.Count > 0) { applied = amounts[^1]; }
        // If the amounts cover the HP lost, or the target died, the amounts are spoken as they
        // stand.
        if (died || hpLost <= applied) { return Numbers(amounts, runningTotal) + " damage"; }

        // When the whole line is one repeated amount and divides the HP lost, name
        // how many hits that makes.
        var applications = 0;
        if (!runningTotal && amounts.Count > 0
            && amounts[0] > 0
            && amounts.All(a => a == amounts[0])
            && hpLost % amounts[0] == 0)
        {
            applications = hpLost / amounts[0];
        }
        // For example, amounts all 25 and hpLost 100 read "100 damage in 4 hits", as long as 4 is
        // at least hpDrops.
        return applications > 1 && applications >= hpDrops
            ? $"{hpLost} damage in {applications} hits"
            : $"{hpLost} damage";
    }
}
