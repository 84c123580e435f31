using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using p5r.accessibility.Components.Navigation;
using Beam = p5r.accessibility.Components.Navigation.BeamLine.Beam;

namespace p5r.accessibility.Native;

// The field's laser beams with their corners, each carried only while the switch model it
// hangs on is playing, plus the strip walls listed per field in laser_strips.txt.
internal static class Beams
{
    /// <summary>
    /// Loaded once, on the class's first use, so edits to the file take effect only after a
    /// restart.
    /// </summary>
    private static readonly Dictionary<(int Major, int Minor), int[]> Strips = LoadStrips();

    private const int OffMap = 0x2A0;
    private const int KindMap = 0xB;
    private const int ListSlot = 0x2D9;
    private const int Header = 0x10;
    private const int RowSize = 0xD0;
    private const int MaxRows = 64;
    private const int OffKind = 0x30;
    private const int OffModel = 0x48;
    private const int OffHit = 0x50;
    private const int CornerStride = 0x10;
    private const int KindBeam = 1;
    private const int LayoutKind = 0xD;
    private const int OffPcState = 0x2C50;
    private const int PcHit = 8;
    private const uint LaserTutorialFlag = 0x200000A7;

    internal static unsafe List<Beam> Read()
    {
        List<Beam> lines = new List<Beam>();
        nint work = Field.Work();
        nint map = 0;
        nint array = 0;
        ulong tag = 0;
        uint count = 0;
        // The top six bits of an object's first word tag its kind. A tag other than KindMap, or
        // any failed read, gives an empty list.
        if (work == 0 || !Utils.TryReadRaw(work + OffMap, (void*)&map, 8) || map == 0 ||
            !Utils.TryReadRaw(map, (void*)&tag, 8) || (int)(tag >> 58) != KindMap)
            return lines;
        // The list pointer sits in slot ListSlot of the map, and the list's first four bytes hold
        // the row count.
        if (!Utils.TryReadRaw(map + ListSlot * 8, (void*)&array, 8) || array == 0 ||
            !Utils.TryReadRaw(array, (void*)&count, 4))
            return lines;
        // One buffer serves every row, and the count is capped at MaxRows, so at most 64 rows are
        // read. Row i starts at array + 0x10 + i * 0xD0; row 2, for example, starts at array +
        // 0x1B0.
        fixed (byte* raw = new byte[0xD0])
            for (int i = 0; i < (int)Math.Min(count, MaxRows); i++)
            {
                // A failed row read ends the scan and keeps the beams already gathered.
                if (!Utils.TryReadRaw(array + Header + i * 0xD0, raw, 0xD0))
                    return lines;
                if (raw[0x30] != 0x01)                                      // kind: beam only
                    continue;
                // The model pointer at OffModel must also carry the layout kind tag.
                // DoorModels.TryPlaying supplies the switch state, which becomes the beam's flag.
                nint layer = *(nint*)(raw + 0x48);
                // the beam's model must be the layout kind and carry the switch state
                ulong mtag = 0;
                int flag;
                if (layer == 0 || !Utils.TryReadRaw(layer, (void*)&mtag, 8) || (int)(mtag >> 58) != 0xD ||
                    !DoorModels.TryPlaying(layer, out flag))
                    continue;
                // The height is the float at OffHit + 4. A row whose origin or height is not
                // finite is dropped.
                Vector2 origin = Corner(raw, 0);
                float height = *(float*)(raw + 0x50 + 4);
                if (!float.IsFinite(origin.X) || !float.IsFinite(origin.Y) || !float.IsFinite(height))
                    continue;
                lines.Add(new Beam(origin, Corner(raw, 1), Corner(raw, 2), Corner(raw, 3),
                    height, flag));
            }
        return lines;
    }

    // The walls the field carries now, off the beams read and off the field's strips.
    internal static List<Beam> Walls(int major, int minor) =>
        Live(major, minor).Where(l => l.Item2.State == 3).Select(l => l.Item2).ToList();

    // The live beams, keyed by their index in Read(), and the strip walls keyed above StripKey.
    internal static List<(int light, Beam beam)> Live(int major, int minor)
    {
        // The index is taken before filtering, so a tag stays the beam's position in Read() even
        // after beams with states outside 1 to 3 are dropped.
        List<(int, Beam)> lines = Read().Select((b, i) => (i, b))
            .Where(t => t.b.State is 1 or 2 or 3).Select(t => (t.i, t.b)).ToList();
        // Strip walls always carry state 3, and each needs a live hit record with an area. A field
        // with no entry adds none.
        if (Strips.TryGetValue((major, minor), out int[] records))
            foreach (int record in records)
                if (HitRecords.TryLive(record, out PromptZone zone, out float height) && zone.HasArea)
                    lines.Add((StripKey + record, new Beam(zone.C0, zone.C1, zone.C2, zone.C3,
                        height, 3)));
        return lines;
    }

    // The key a strip wall rides under, far above the indices Read() numbers its own lines by,
    // so neither can ever sit on the other.
    internal const int StripKey = 1000;

    // Whether the laser tutorial has been shown.
    internal static bool Shown => GameFlags.IsSet(LaserTutorialFlag).GetValueOrDefault();

    // Whether the player character is in the state a beam hit puts it in.
    internal static unsafe bool JokerHit()
    {
        nint work = Field.Work();
        short state = 0;
        return work != 0 && Utils.TryReadRaw(work + OffPcState, &state, 2) && state == PcHit;
    }

    /// <summary>
    /// n runs 0 to 3. Corner n holds X at OffHit + n * 0x10 and Z 8 bytes further on.
    /// </summary>
    private static unsafe Vector2 Corner(byte* row, int n) =>
        new(*(float*)(row + 0x50 + n * CornerStride), *(float*)(row + 0x50 + n * CornerStride + 8));

    // The strips each field's walls are raised on: a list of `FMMM_NNN strip_id strip_id ...`,
    // one line a field (MMM = major, NNN = minor); other lines are skipped. No file, no strips.
    private static Dictionary<(int Major, int Minor), int[]> LoadStrips()
    {
        Dictionary<(int, int), int[]> map = [];
        try
        {
            string path = Path.Combine(Utils.ModDir, "navmesh", "laser_strips.txt");
            if (!File.Exists(path))
                return map;
            foreach (string line in File.ReadLines(path))
            {
                string[] fields = line.Split(' ');
                // "F012_034 5 9" gives field (12, 34) with strips 5 and 9. A later line for the
                // same field replaces the earlier one. An id that fails to parse ends the load but
                // keeps the fields read before it.
                if (fields.Length >= 2 && fields[0].Length == 8 && fields[0][0] == 'F')
                    map[(int.Parse(fields[0].AsSpan(1, 3), NumberStyles.Integer),
                        int.Parse(fields[0].AsSpan(5, 3), NumberStyles.Integer))]
                        = fields.Skip(1).Select(int.Parse).ToArray();
            }
        }
        catch (Exception ex) { Utils.LogError($"[Beams] laser_strips.txt: {ex.Message}"); }
        return map;
    }
}
