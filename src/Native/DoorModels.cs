using System.Numerics;

namespace p5r.accessibility.Native;

// A room's door models, read from the map's layout list: each record must
// be a model list layout with a transform holding a finite position and a
// readable animation output.
internal static class DoorModels
{
    const int OffMap = 0x2a0;
    const int OffList = 0x7788;
    const int OffTransform = 0x300;
    const int OffPosition = 0xa0;
    const int OffWhich = 0x371;
    const int OffModels = 0x2f0;
    const int OffAnim = 0x70;
    // The record's own kind field: 13 is the model list layout.
    const int LayoutKind = 13;
    const int MaxDoors = 256;
    internal const ulong IdMask = 0x3fff;

    internal readonly record struct Door(int ResId, Vector3 At, int State)
    {
        // States 0 and 10 are shut; 10 is also barred.
        internal bool Shut => State is 0 or 10;
        internal bool Barred => State == 10;
    }

    // Empty when the room's layout list isn't up yet.
    internal static unsafe List<Door> Read()
    {
        var found = new List<Door>();
        var w = Field.Work();
        nint map = 0, list = 0, records = 0;
        int stride = 0, count = 0;
        if (w == 0 || !Utils.TryReadRaw(w + OffMap, &map, 8) ||
            map == 0 || !Utils.TryReadRaw(map + OffList, &list, 8) ||
            list == 0 || !Utils.TryReadRaw(list + 4, &stride, 4) ||
            !Utils.TryReadRaw(list + 8, &count, 4) ||
            !Utils.TryReadRaw(list + 16, &records, 8) ||
            records == 0) return found;

        // A stride below 8 can't hold the record pointer, and the count is capped at 256.
        if (stride < 8 || count is <= 0 or > MaxDoors) return found;

        for (var lp = 0; lp < count; lp++)
        {
            nint layout = 0, transform = 0;
            ulong kind = 0;
            Vector3 at = default;

            // The record's own kind (13 is the model list's).
            if (!(Utils.TryReadRaw(records + (nint)lp * stride, &layout, 8) && layout != 0 &&
                Utils.TryReadRaw(layout, &kind, 8) && (int)(kind >> 58) == LayoutKind &&
                Utils.TryReadRaw(layout + OffTransform, &transform, 8) && transform != 0 &&
                Utils.TryReadRaw(transform + OffPosition, &at, 12) &&
                float.IsFinite(at.X) && float.IsFinite(at.Y) && float.IsFinite(at.Z) &&
                TryPlaying(layout, out var state))) continue;

            // The resource id is bits 36-49 of the kind word, 14 bits from IdMask.
            found.Add(new((int)((kind >> 36) & IdMask), at, state));
        }

        return found;
    }

    // Byte 0x371 picks model[1] when nonzero, else model[0]; when the
    // animation output's gate bit is set, the state is its word at +32,
    // otherwise -1.
    internal static unsafe bool TryPlaying(nint layout, out int state)
    {
        state = -1;
        nint model = 0, output = 0;
        byte which = 0;
        byte bit = 0;
        ushort gate = 0;
        var frames = -1;

        if (!Utils.TryReadRaw(layout + OffWhich, &which, 1) ||
            !Utils.TryReadRaw(layout + OffModels + (which == 0 ? 0 : 8), &model, 8) || model == 0) return false;

        if (!Utils.TryReadRaw(model + OffAnim, &output, 8) || output == 0 ||
            !Utils.TryReadRaw(output + 100, &gate, 2) ||
            !Utils.TryReadRaw(output + 102, &bit, 1)) return false;

        // The bit index is masked to 0-31, but the gate is 16 bits wide, so an index of 16 or more
        // always reads as clear.
        if (((gate >> (bit & 0x1f)) & 1) != 0 && !Utils.TryReadRaw(output + 32, &frames, 4)) return false;

        // A clear gate leaves -1, which counts as neither shut nor barred.
        state = frames;
        return true;
    }
}
