using System;
using System.Threading;
using p5r.accessibility.Native;

namespace p5r.accessibility.Components;

internal partial class FieldMap
{
    /// <summary>
    /// The list's cursor block: its layout (state +2, scroll and cursor +12, count +13648) is the
    /// one Tycoon reads for this task.
    /// </summary>
    private const string SelectTask = "ITF_MPW_SELECT_SIMPLE";

    /// <summary>Looks and their ids by <see cref="MapTasks"/> index.</summary>
    private static readonly (string Id, string Text)[] MapLooks =
        [("map.mementos", MementosLook), ("map.palace", PalaceLook), ("map.list", ListLook), ("map.overview", OverviewLook)];

    /// <summary>
    /// Follows the travel screens: the destination list of a district, a Palace or Mementos (the
    /// focused row and its hint, the place's name first), the train map (the focused station with
    /// its fare and who waits there, and the side panel), and the Mementos overview's focused floor.
    /// src does not say which block each reader takes: the list's texts and the train map are read
    /// from the found map task's own work, the train map while that work is fld_r1_menu's and takes
    /// rail input. Nor does src locate a hangout state, so fares are always named.
    /// </summary>
    private void Poll()
    {
        var mode = Mode.None;
        string said = null;
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                if (!Utils.GameHasFocus()) continue;
                nint work = TaskRegistry.WorkOf(TaskRegistry.FindAny(MapTasks, out int which));
                if (which == 3) work = TaskRegistry.WorkOf(TaskRegistry.FindNode(OverviewTask, OverviewFunction));
                var now = work == 0 ? Mode.None : which == 3 ? Mode.Overview
                    : which == 2 && RailTakesInput(work) ? Mode.Rail : Mode.List;
                // A new screen speaks its first line whole again, with the place and the look.
                if (now != mode)
                {
                    if (mode == Mode.Rail) Withdraw();
                    mode = now;
                    said = null;
                }
                ListUp = mode == Mode.List;
                string line = null;
                if (mode == Mode.List) line = ListLine(TaskRegistry.WorkOf(TaskRegistry.FindNode(SelectTask)), work);
                else if (mode == Mode.Overview) line = OverviewLine(work);
                else if (mode == Mode.Rail && (line = RailLine(work, false, out int station, out bool cardUp, out _)) != null)
                    Offer(work, station, false, cardUp);
                if (line == null || line == said) continue;
                string speech = line;
                if (said == null)
                {
                    var (id, look) = mode == Mode.Rail ? ("map.rail", RailLook) : MapLooks[which];
                    speech = Looks.After(mode == Mode.List && Here() is { } place ? place + " " + line : line, id, look);
                    if (mode == Mode.List) ListIntroAt = Environment.TickCount64;
                }
                said = line;
                Speech.SayAsync(speech, true);
            }
            catch (Exception ex)
            {
                Utils.LogError($"[Map] poll failed: {ex.GetType().Name}: {ex.Message}");
                Thread.Sleep(1000);
            }
        }
    }
}
