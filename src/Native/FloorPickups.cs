using System.Collections.Generic;
namespace p5r.accessibility.Native;

// Where each thing that can be picked up stands.
// Field work keeps a count of these records. Each record is 0x20 bytes long and starts with its coordinates.
internal static class FloorPickups
{
    private const int OffCount = 0x14AB0;
    private const int OffFirst = 0x14AC0;
    private const int Stride = 0x20;
    private const int MaxCount = 64;

    internal static unsafe bool TryGet(List<(float X, float Y, float Z)> into)
    {
        into.Clear();
        var work = Field.Work();
        int count = 0;
        // A count outside 0 to 64 is taken as unreadable, so no records past the last real one are
        // read.
        if (work == 0 || !Utils.TryReadRaw(work + OffCount, &count, 4) || count < 0 || count > MaxCount)
            return false;
        float* block = stackalloc float[3];
        for (var i = 0; i < count; i++)
        {
            // Record i starts at work + 0x14AC0 + i * 0x20, and only its first 12 bytes are read.
            // One bad record fails the whole list.
            if (!Utils.TryReadRaw(work + OffFirst + i * Stride, block, 12)) return false;
            if (!float.IsFinite(block[0]) || !float.IsFinite(block[1]) || !float.IsFinite(block[2])) return false;
            into.Add((block[0], block[1], block[2]));
        }
        return true;
    }
}
