namespace p5r.accessibility.Components.Battle;

/// <summary>
/// Follows the tactics panel's two lists - the members and the options - until the
/// list shown has held still long enough to be read.
/// </summary>
internal static class TacticsLists
{
    /// <summary>
    /// Rows in the tactics options list.
    /// </summary>
    internal const int OptionRows = 5;

    /// <summary>
    /// How long after a step begins before its first list is read.
    /// </summary>
    internal const long FirstListMs = 150;

    /// <summary>
    /// How long the assembled list must hold still before it is believed to be the list.
    /// </summary>
    internal const long SettleMs = 80;

    /// <summary>
    /// One read of a tactics panel. True once the list has held still for SettleMs;
    /// problem names a row count that fits neither list.
    /// </summary>
    internal static bool Follow(nint current, int rows, int teammates, long now, long stepSince,
        ref nint element, ref bool options, ref long since, out string? problem)
    {
        problem = null;
        // The members list has one row per teammate plus one, so 3 teammates give 4 rows.
        var memberShape = rows == teammates + 1;
        var optionShape = rows == OptionRows;
        // The read restarts when the element changes, or when its row count no longer fits the
        // kind believed.
        if (current != element || element != 0 && (options ? !optionShape : !memberShape))
        {
            if (element == 0)
            {
                // The first list waits FirstListMs after the step begins and must have the
                // members' shape.
                if (now - stepSince < FirstListMs) { return false; }
                if (!memberShape) { problem = $"tactics members {rows} vs {teammates}"; return false; }
                options = false;
            }
            else if (memberShape && optionShape) { options = !options; }
            else if (memberShape || optionShape) { options = optionShape; }
            else { problem = $"tactics list {rows} rows, {teammates} teammates"; return false; }
            element = current;
            // Any change restarts the settle timer, so true needs SettleMs with no change.
            since = now;
        }
        return now - since >= SettleMs;
    }
}
