using System.Numerics;

namespace p5r.accessibility.Native;

// A room's crowd extras: one world position per live unit of the crowd
// task, capped at 512.
internal static class Crowd
{
    // The crowd task's name in the task registry.
    const string TaskName = "field crowd CTRL(NEW)";

    // The task's work: unit count (0x5c), units (0x4a8), each unit's node
    // (+0x18), and the node's transform holding the world position (+0x10).
    const int OffCount = 0x5c;
    const int OffUnits = 0x4a8;
    const int OffUnitNode = 0x18;
    const int OffNodePosition = 0x10;
    const int MaxSpots = 512;

    internal static unsafe bool TryGet(List<Vector3> into)
    {
        var work = TaskRegistry.WorkOf(TaskRegistry.FindNode(TaskName));
        // Zero when the task isn't registered, so the room has no crowd to read.
        if (work is 0) return false;

        var count = 0;
        nint units = 0;
        if (!(Utils.TryReadRaw(work + OffCount, &count, 4) &&
            Utils.TryReadRaw(work + OffUnits, &units, 8) &&
            units is not 0 && count is > 0 and <= MaxSpots)) return false;

        for (var lp = 0; lp < count; lp++)
        {
            nint unit = 0, node = 0, transform = 0;
            Vector3 place;
            // Units are 8-byte pointers. A unit that can't be read or isn't finite is skipped, so
            // fewer spots than the count can be added.
            if (!(Utils.TryReadRaw(units + (nint)lp * 8, &unit, 8) && unit is not 0 &&
                Utils.TryReadRaw(unit + OffUnitNode, &node, 8) && node is not 0 &&
                Utils.TryReadRaw(node + OffNodePosition, &transform, 8) && transform is not 0 &&
                Utils.TryReadRaw(transform, &place, 12) &&
                float.IsFinite(place.X) && float.IsFinite(place.Y) && float.IsFinite(place.Z))) continue;

            into.Add(place);
        }

        // True even when nothing was added. Spots are appended, and `into` is never cleared.
        return true;
    }
}
