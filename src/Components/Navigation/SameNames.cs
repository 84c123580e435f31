namespace p5r.accessibility.Components.Navigation
{
    // Numbers names shared by more than one item, so they can be told apart
    // in a list. The order is worked out on one rule, so the same set gets
    // the same numbering every time: by slot, then by position on the map.
    // Names used only once are left at 0.
    internal static class SameNames
    {
        internal readonly record struct Item(string Name, float X, float Z, int Slot = -1);

        internal static int[] Numbers(IReadOnlyList<Item> items)
        {
            var n = new int[items.Count];
            // Ordinal grouping, so names that differ only in case are numbered apart.
            foreach (var rows in Enumerable.Range(0, items.Count).GroupBy(i => items[i].Name, StringComparer.Ordinal))
            {
                if (rows.Count() < 2) continue;
                var k = 0;
                // Numbers start at 1. Items without a slot (-1) sort before slotted ones. The
                // final tie-break on list index gives equal positions a fixed order.
                foreach (var i in rows.OrderBy(i => items[i].Slot).ThenBy(i => items[i].Z).ThenBy(i => items[i].X).ThenBy(i => i))
                    n[i] = ++k;
            }
            return n;
        }
    }
}
