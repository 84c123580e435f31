using System.Numerics;
using p5r.accessibility.Components.Navigation;

namespace p5r.accessibility.Native;

#pragma warning disable S101
#pragma warning disable MA0048, S1144, S3218, S6281, S1643, S125

/// <summary>Field attachment zones and their derived positions.</summary>
internal static class HookZones
{
    /// DAT_141879048. Set by six gated builders (FUN_14011b258).
    private const uint HookFlag = 0x2000123B;
    private const int OffMap = 0x2A0;
    private const int KindMap = 0x0B;
    private const int KindModel = 0x0D;
    /// Work-area slot index 671: the zone list.
    private const int ZoneSlot = 0x29F;
    /// Work-area slot index 672: the anchor array.
    private const int AnchorSlot = 0x2A0;
    private const int Header = 0x10;
    private const int ZoneSize = 0x90;
    private const int AnchorSize = 0x50;
    /// DAT_14157d200. The builder's clamp at 140344e77 is
    /// `cmp eax,0x40 ; cmovl`: at most 64 records are read.
    private const int MaxRows = 0x40;
    /// A record matches only within 1 m of the point's height.
    private const float HeightCm = 100.0f;

    /// The hook zone under a field point: within the record's height,
    /// inside its corners, and with a live anchor.
    internal static unsafe bool TryInside(Vector3 at, out Vector3 anchor)
    {
        anchor = default;
        var WORK = Field.Work();
        nint map = 0, list = 0, arr = 0;
        ulong tag = 0;
        // The map must be tagged KindMap, as in HitRecords.
        if (WORK == 0 || !Utils.TryReadRaw(WORK + OffMap, &map, 8) || map == 0 ||
            !Utils.TryReadRaw(map, &tag, 8) || (int)(tag >> 58) != KindMap) return false;
        if (!Utils.TryReadRaw(map + ZoneSlot * 8, &list, 8) || list == 0 ||
            !Utils.TryReadRaw(map + AnchorSlot * 8, &arr, 8) || arr == 0) return false;
        uint count = 0, backing = 0;
        // The anchor array's own count bounds the anchor scan in AnchorOf.
        if (!Utils.TryReadRaw(list, &count, 4) || !Utils.TryReadRaw(arr, &backing, 4) || count == 0) return false;
        // An unreadable flag counts as not set.
        if (!GameFlags.IsSet(HookFlag).GetValueOrDefault()) return false;

        // Record is one static buffer reused for every row and every call.
        fixed (byte* rec = Record)
            for (int i = 0; i < Math.Min(count, MaxRows); i++)
            {
                // A failed row read ends the search instead of skipping that row.
                if (!Utils.TryReadRaw(list + Header + i * ZoneSize, rec, ZoneSize)) return false;
                // Rows with a non-finite radius, height or width are skipped. So are rows more
                // than 100 units from the point's Y: a row at 250 against Y 120 differs by 130 and
                // is skipped.
                float radius = *(float*)(rec + Header), height = *(float*)(rec + 20), width = *(float*)(rec + 24);
                if (!float.IsFinite(radius) || !float.IsFinite(height) || !float.IsFinite(width) ||
                    MathF.Abs(height - at.Y) > HeightCm) continue;
                var zone = new PromptZone(
                    rec[5], 0, new Vector2(radius, width), *(float*)(rec + 48),
                    Corner(rec, 0x40), Corner(rec, 0x50), Corner(rec, 0x60), Corner(rec, 0x70), false, float.NaN);
                // Containment is tested on X and Z. The anchor is found through the short id at
                // +8.
                if (!zone.Contains(at.X, at.Z) || !AnchorOf(arr, backing, *(short*)(rec + 8), out anchor)) continue;
                return true;
            }
        return false;
    }

    /// The anchor position for the record's linked id. A reference that is
    /// not a model, or a model with bit 31 set at +0x2e8, makes it ineligible.
    private static unsafe bool AnchorOf(nint anchors, uint count, short id, out Vector3 at)
    {
        at = default;
        for (int i = 0; i < Math.Min(count, MaxRows); i++)
        {
            nint site = anchors + Header + i * AnchorSize;
            nint reference = 0;
            short storedId = 0;
            ulong tag = 0;
            uint flags = 0;
            Vector3 position = default;
            // The first anchor with a matching id decides the result. A bad position or reference
            // after that returns false rather than trying later anchors.
            if (!Utils.TryReadRaw(site + 0x34, &storedId, 2) || storedId != id) continue;
            if (!Utils.TryReadRaw(site + Header, &position, 12) || !float.IsFinite(position.X) || !float.IsFinite(position.Y) || !float.IsFinite(position.Z)) return false;
            if (!Utils.TryReadRaw(site + 0x40, &reference, 8)) return false;
            // A null reference is accepted as it stands.
            if (reference != 0 && (!Utils.TryReadRaw(reference, &tag, 8) || (int)(tag >> 58) != KindModel ||
                !Utils.TryReadRaw(reference + 0x2E8, &flags, 4) || flags >> 31 != 0)) return false;
            at = position;
            return true;
        }
        return false;
    }

    private static unsafe Vector2 Corner(byte* record, int off) => new(*(float*)(record + off), *(float*)(record + off + 8));

    private static readonly byte[] Record = new byte[ZoneSize];
}
