using System;
using System.Threading;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

internal partial class FieldMap
{
    /// <summary>
    /// Follows the Mementos overview (OverviewTask run by OverviewFunction): its focused floor,
    /// spoken when it changes, the first time after the screen opens with its look. The other
    /// travel screens are not followed: ListLine needs a list's cursor block and the block of its
    /// texts, and RailLine and Offer the train map's block, and src names the task of none of
    /// them. So ListUp and ListIntroAt stay unset, and the people the CityPerson hook records are
    /// read by nothing until the train map's block is known.
    /// </summary>
    private void Poll()
    {
        string said = null;
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;
                nint work = TaskRegistry.WorkOf(TaskRegistry.FindNode(OverviewTask, OverviewFunction));
                if (work == 0) { said = null; continue; }
                string line = OverviewLine(work);
                if (line == null || line == said) continue;
                Speech.SayAsync(said == null ? Looks.After(line, "map.overview", OverviewLook) : line, true);
                said = line;
            }
            catch (Exception ex)
            {
                Utils.LogError($"[Map] poll failed: {ex.GetType().Name}: {ex.Message}");
                Thread.Sleep(1000);
            }
        }
    }
}
