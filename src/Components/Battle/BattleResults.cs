namespace p5r.accessibility.Components.Battle;

/// <summary>
/// The results screen after a battle. Nothing in the code locates it (no task, no offsets for the
/// EXP, money, items or level-ups), so it has no reader: only what the pad needs, which answers no.
/// </summary>
internal static class BattleResults
{
    /// <summary>While the results screen is up the right trigger gives the speech keys; never, as
    /// the screen can't be told.</summary>
    internal static bool Up => false;
}
