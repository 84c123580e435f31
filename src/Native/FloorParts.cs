using System;
using System.Collections.Generic;
using p5r.accessibility.Components.Navigation;

namespace p5r.accessibility.Native;

// The parts placed on the current floor. A manager in field work holds a table of cells. Each cell points at a
// part whose header word gives its kind, and whose node gives its position.
internal static class FloorParts
{
    // The manager's pointer in field work, then its cells from cell 0x8D on.
    private const int OffManager = 0x2A0;
    /// <summary>
    /// Cell n sits at manager + (0x8D + n) * 8, so cell 0 is read from manager + 0x468.
    /// </summary>
    private const int FirstCell = 0x8D;
    private const int Cells = 0x100;

    private const int OffTurns = 0x378;
    private const int OffNode = 0x400;
    private const int OffPosition = 0xA0;   // x, y, z floats

    // The top six bits of a header word give its kind.
    private const int ManagerKind = 11;
    private const int PartKind = 12;

    internal static unsafe bool TryGet(List<WalkMap.FloorPart> into)
    {
        into.Clear();
        var work = Field.Work();
        nint manager = 0;
        ulong tag = 0;
        if (work == 0 || !Utils.TryReadRaw(work + OffManager, &manager, 8) || manager == 0) return false;
        // The top six bits must name the manager kind. Otherwise the pointer is not taken as the
        // table and nothing is read.
        if (!Utils.TryReadRaw(manager, &tag, 8) || (int)(tag >> 58) != ManagerKind) return false;

        float x = 0, y = 0, z = 0;
        for (var slot = 0; slot < Cells; slot++)
        {
            nint part = 0, node = 0;
            byte turns = 0;
            // A cell that cannot be read ends the scan with false, and into keeps the parts added
            // so far. A bad part only skips its own cell.
            if (!Utils.TryReadRaw(manager + (FirstCell + slot) * 8, &part, 8)) return false;
            if (part == 0 || !Utils.TryReadRaw(part, &tag, 8) || (int)(tag >> 58) != PartKind) continue;
            if (!Utils.TryReadRaw(part + OffTurns, &turns, 1)
                || !Utils.TryReadRaw(part + OffNode, &node, 8) || node == 0
                || !Utils.TryReadRaw(node + OffPosition, &x, 4)
                || !Utils.TryReadRaw(node + OffPosition + 4, &y, 4)
                || !Utils.TryReadRaw(node + OffPosition + 8, &z, 4)) continue;
            if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(z)) continue;
            // The part takes bits 20 to 31 and the low 16 bits of its header word. turns & 3 keeps
            // the turn in 0 to 3.
            into.Add(new WalkMap.FloorPart((int)((tag >> 20) & 0xFFF), (int)(tag & 0xFFFF), turns & 3, x, y, z));
        }
        return true;
    }
}
