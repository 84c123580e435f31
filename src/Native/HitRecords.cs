using System.Numerics;
using p5r.accessibility.Components.Navigation;

namespace p5r.accessibility.Native;

#pragma warning disable S101 // raw offsets from the reverse-engineered battle layout
#pragma warning disable MA0048, S1144, S3218, S6281, S1643, S125

/// Raw prompt-zone records from the live battle work area. Everything named
/// here is re-read from the work area every frame.
///
/// Work[0x2a0] holds the lists; each list has a 16-byte header followed by
/// 144-byte records. The pane each record renders into decides which roots
/// may list it.
internal static partial class HitRecords
{
    private const int OffMap = 0x2A0;
    private const int KindMap = 0x0B;
    private const int RecordSize = 0x90;     // 144
    private const int DataSize = 0x3C;       // 60
    private const int Header = 0x10;
    private const int MaxRecords = 512;
    private const int MaxObjects = 256;
    private const int ObjectList = 0xEFC;
    private const int FieldList = 0x01;
    /// <summary>A flag slot holding this names no flag, as one holding zero does.</summary>
    internal const uint NoFlag = 0xFFFFFFFF;

    /// Work[0x2a0] → slots 669/660/662/664 with their flag lists, then
    /// +30688 (0x77e0) → popup list → up to 256 objects → lists at +96/+104.
    internal static unsafe List<Hit> Read()
    {
        var found = new List<Hit>();
        var WORK = Field.Work();
        nint map = 0;
        ulong tag = 0;
        // The top six bits of the first qword must equal KindMap (0x0B). A missing work area, a
        // missing map or any other kind yields an empty list.
        if (WORK == 0 || !Utils.TryReadRaw(WORK + OffMap, &map, 8) || map == 0 ||
            !Utils.TryReadRaw(map, &tag, 8) || (int)(tag >> 58) != KindMap) return found;

        // A pair whose visual or flag slot cannot be read is skipped, and the remaining pairs are
        // still walked.
        foreach ((int first, int second) in Lists)
        {
            nint visual = 0, flags = 0;
            if (Utils.TryReadRaw(map + first * 8, &visual, 8) && Utils.TryReadRaw(map + second * 8, &flags, 8))
                ReadList(visual, flags, found);
        }

        nint popup = 0;
        // With no popup list, the hits already gathered from the slot lists are returned.
        if (!Utils.TryReadRaw(map + 0x77E0, &popup, 8) || popup == 0) return found;
        int stride = 0, count = 0;
        nint objects = 0;
        // The popup header holds the stride at +4, the count at +8 and the object array at +0x10.
        // A stride of zero or less is rejected, because it would map every object to the same
        // address or step backwards.
        if (!Utils.TryReadRaw(popup + 0x4, &stride, 4) || !Utils.TryReadRaw(popup + 0x8, &count, 4) ||
            !Utils.TryReadRaw(popup + 0x10, &objects, 8) || objects == 0 || stride <= 0) return found;
        for (int i = 0; i < Math.Min(count, MaxObjects); i++)
        {
            // Widening i before the multiply keeps the product out of 32-bit overflow for large
            // strides.
            nint at = objects + (nint)i * stride;
            nint visual = 0, flags = 0;
            if (Utils.TryReadRaw(at + 0x60, &visual, 8) && Utils.TryReadRaw(at + 0x68, &flags, 8))
                ReadList(visual, flags, found);
        }
        return found;
    }

    /// Work[0x2a0] → list slot 660 → 144-byte records after the 16-byte header.
    /// Records with bit 0 set name their backing data row through record[4];
    /// that 60-byte row holds the text id at +32 and the selector at +34.
    internal static unsafe Dictionary<int, (int Text, int Selector)> Prompts()
    {
        var texts = new Dictionary<int, (int, int)>();
        var WORK = Field.Work();
        nint map = 0, list = 0, fixedText = 0;
        ulong tag = 0;
        uint count = 0;
        if (WORK == 0 || !Utils.TryReadRaw(WORK + OffMap, &map, 8) || map == 0 ||
            !Utils.TryReadRaw(map, &tag, 8) || (int)(tag >> 58) != KindMap) return texts;
        (int listSlot, int fixedSlot) = Lists[1];
        if (!Utils.TryReadRaw(map + listSlot * 8, &list, 8) ||
            !Utils.TryReadRaw(map + fixedSlot * 8, &fixedText, 8) || list == 0 || fixedText == 0 ||
            !Utils.TryReadRaw(list, &count, 4)) return texts;

        // At most 512 records are read, so the buffers are at most 512 * 144 = 73728 and 512 * 60
        // = 30720 bytes.
        int items = (int)Math.Min(count, MaxRecords);
        var buffer = new byte[items * RecordSize];
        var data = new byte[items * DataSize];
        fixed (byte* b = buffer, d = data)
        {
            // Checking items first means no read is made when the list is empty.
            if (items == 0 ||
                !Utils.TryReadRaw(list + Header, b, buffer.Length) ||
                !Utils.TryReadRaw(fixedText + Header, d, data.Length)) return texts;
            for (int i = 0; i < items; i++)
            {
                byte* rec = b + i * RecordSize;
                if ((rec[0] & 1) == 0) continue;
                int selector = rec[4];
                // Selectors below 16 whose bit in 0xBFC1 is clear (1 to 5 and 14) name data row
                // selector - 1. All others use the record's own index. For example, selector 3
                // reads row 2 and selector 7 reads row i.
                int slot = selector < 16 && (0xBFC1 >> selector & 1) == 0 ? selector - 1 : i;
                // Rows beyond the copied data are skipped.
                if ((uint)slot >= (uint)items) continue;
                byte* stored = d + slot * DataSize;
                // Only a positive value at +0x22 is kept. The result is keyed by record index and
                // holds the unsigned text id from +0x20.
                short sealedText = *(short*)(stored + 0x22);
                if (sealedText > 0) texts[i] = (*(ushort*)(stored + 0x20), sealedText);
            }
        }
        return texts;
    }

    /// Work[0x2a0] → list slot 660, the field list Prompts reads, → record number
    /// <paramref name="record"/>: its zone and height as they stand now, when bit 0 marks it
    /// live and its point is finite.
    internal static unsafe bool TryLive(int record, out PromptZone zone, out float height)
    {
        zone = default;
        height = 0;
        var WORK = Field.Work();
        nint map = 0, list = 0;
        ulong tag = 0;
        uint count = 0;
        if (record < 0 || WORK == 0 || !Utils.TryReadRaw(WORK + OffMap, &map, 8) || map == 0 ||
            !Utils.TryReadRaw(map, &tag, 8) || (int)(tag >> 58) != KindMap ||
            !Utils.TryReadRaw(map + Lists[1].Visual * 8, &list, 8) || list == 0 ||
            !Utils.TryReadRaw(list, &count, 4) || record >= Math.Min(count, MaxRecords)) return false;
        byte* rec = stackalloc byte[RecordSize];
        if (!Utils.TryReadRaw(list + Header + (nint)record * RecordSize, rec, RecordSize) ||
            (rec[0] & 1) == 0 || !Finite(rec)) return false;
        zone = Zone(rec);
        height = *(float*)(rec + 20);
        return true;
    }

    /// One list's live records, each with the 60-byte row that holds its flags: the six flag
    /// words at 0, the prompt at +25, the subtype at +30 and the text id at +0x20 (the row
    /// LootSpots reads from the .HTB). The row is found as Prompts finds it.
    private static unsafe void ReadList(nint visual, nint flags, List<Hit> found)
    {
        uint count = 0;
        if (visual == 0 || flags == 0 || !Utils.TryReadRaw(visual, &count, 4)) return;
        int items = (int)Math.Min(count, MaxRecords);
        if (items == 0) return;
        var buffer = new byte[items * RecordSize];
        var data = new byte[items * DataSize];
        fixed (byte* b = buffer, d = data)
        {
            if (!Utils.TryReadRaw(visual + Header, b, buffer.Length) ||
                !Utils.TryReadRaw(flags + Header, d, data.Length)) return;
            for (int i = 0; i < items; i++)
            {
                byte* rec = b + i * RecordSize;
                if ((rec[0] & 1) == 0 || !Finite(rec)) continue;
                int selector = rec[4];
                int slot = selector < 16 && (0xBFC1 >> selector & 1) == 0 ? selector - 1 : i;
                if ((uint)slot >= (uint)items) continue;
                byte* row = d + slot * DataSize;
                var words = new uint[6];
                for (int k = 0; k < 6; k++) words[k] = ((uint*)row)[k];
                found.Add(new Hit(Zone(rec), *(float*)(rec + 20), row[25], row[30], *(ushort*)(row + 0x20), words));
            }
        }
    }

    /// A record's zone, laid out as HookZones reads its own 144-byte records: the shape at +5,
    /// the centre's X and Z at +16 and +24, the radius at +48 and the corners from +0x40. No
    /// offset in src holds the mode, so it is 0, which puts no facing limit on the zone.
    private static unsafe PromptZone Zone(byte* rec) =>
        new(rec[5], 0, new Vector2(*(float*)(rec + 16), *(float*)(rec + 24)), *(float*)(rec + 48),
            Corner(rec, 0x40), Corner(rec, 0x50), Corner(rec, 0x60), Corner(rec, 0x70));

    private static unsafe bool Finite(byte* rec) =>
        float.IsFinite(*(float*)(rec + 16)) && float.IsFinite(*(float*)(rec + 20)) && float.IsFinite(*(float*)(rec + 24));

    /// <summary>
    /// The second coordinate is 8 bytes after the first, not 4.
    /// </summary>
    private static unsafe Vector2 Corner(byte* record, int off) => new(*(float*)(record + off), *(float*)(record + off + 8));

    /// Visual and flag list slots; the same index describes the same record.
    private static readonly (int Visual, int Flags)[] Lists =
        [(669, 670), (660, 661), (662, 663), (664, 665)];

    /// <summary>
    /// No field of a record or its row that src locates marks a door, so IsDoor stays false
    /// unless a caller knows better.
    /// </summary>
    internal readonly record struct Hit(
        PromptZone Zone, float Y, int Prompt, int Sub, int TextId, uint[] Flags, bool IsDoor = false)
    {
        /// <summary>The zone's centre at the record's height: the centre's Y is the world Z.</summary>
        internal Vector3 At => new(Zone.Centre.X, Y, Zone.Centre.Y);
    }
}
