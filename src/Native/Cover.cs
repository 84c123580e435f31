using System.Numerics;
using p5r.accessibility.Components.Navigation;
using static p5r.accessibility.Components.Navigation.CoverWords;

namespace p5r.accessibility.Native;

// What the cover command is doing, the blind player's version of seeing the
// highlighted mark slot.
//
//   Work + 0x2c50  state, 1 while in cover
//   Work + 0x2cb0  current cover
//   Work + 0x2cb8  step
//   Work + 0x31f0  target, kind in the top 4 bits | 28-bit id
//
// Target kind 1 is a cover, 2 a shadow slot.
static class Cover
{
    const int OffState = 0x2c50;
    const int OffCover = 0x2cb0;
    const int OffStep = 0x2cb8;
    const int OffTarget = 0x31f0;

    const int OffTables = 0x2a0;
    const int TableSlot0 = 141;
    const int ArraySlot = 99;

    const int EntrySize = 0xf0;

    internal static unsafe bool TryGet(out State s)
    {
        s = default;

        var w = Field.Work();
        if (w == 0) return false;

        short st = 0, step = 0;
        uint cover = 0, target = 0;

        if (!(Utils.TryReadRaw(w + OffState, &st, 2) &&
            Utils.TryReadRaw(w + OffStep, &step, 2) &&
            Utils.TryReadRaw(w + OffCover, &cover, 4) &&
            Utils.TryReadRaw(w + OffTarget, &target, 4))) return false;

        // The top 4 bits give the kind, so 0x2000_0003 is shadow slot 3.
        var kind = (target >> 28) switch
        {
            0 => Target.None,
            1 => Target.Cover,
            2 => Target.Shadow,
            _ => Target.Other,
        };

        // The current cover's position is read only while the state is 1.
        s = new(
            st == 1,
            step,
            cover,
            st == 1 ? CoverPoint(w, cover) : null,
            target,
            kind,
            kind switch
            {
                Target.Shadow => ShadowPoint(w, target & 0x0fff_ffff),
                Target.Cover => CoverPoint(w, target),
                _ => null,
            });
        return true;
    }

    unsafe static Vector3? CoverPoint(nint w, uint id)
    {
        // The table list at +2A0 starts with a kind 11 header; bits 17-24 of
        // the id pick a kind 12 layer past slot 141, the low 16 bits the
        // column in that layer's index.
        nint table = 0, layer = 0, index = 0;
        ulong raw = 0;
        int count = 0;

        // A header's kind is in the top 6 bits of its first word.
        if (!(Utils.TryReadRaw(w + OffTables, &table, 8) && table != 0 &&
            Utils.TryReadRaw(table, &raw, 8) && raw >> 58 == 11)) return null;

        // For id 0x0004_0005 the layer is 2, read from table slot 143, and the column is 5.
        var kind = (int)id >>> 17 & 0xff;
        var column = (int)id & 0xffff;

        if (!(Utils.TryReadRaw(table + (TableSlot0 + kind) * 8, &layer, 8) && layer != 0 &&
            Utils.TryReadRaw(layer, &raw, 8) && raw >> 58 == 12)) return null;

        // The layer's index is at +792, with its entry count in the first 4 bytes. Entries begin
        // 16 bytes in.
        if (!(Utils.TryReadRaw(layer + 792, &index, 8) && index != 0 &&
            Utils.TryReadRaw(index, &count, 4) && column < count)) return null;

        Ends ends;
        if (!Utils.TryReadRaw(index + 16 + (column * EntrySize) + 0x10, &ends, sizeof(Ends)))
            return null;

        // A zero second end means a single point. Otherwise the midpoint of the two ends is used.
        var at = ends.B == Vector3.Zero ? ends.A : (ends.A + ends.B) / 2;

        // Y is not checked.
        return float.IsFinite(at.X) && float.IsFinite(at.Z) ? at : null;
    }

    const int ShadowAt = 0x6d80;
    const int ShadowStride = 0x700;
    const int ShadowSlots = 20;

    internal const int StepHidden = 5;

    unsafe static Vector3? ShadowPoint(nint w, uint slot)
    {
        // Slots are 0x700 apart from +0x6d80, so slot 2 is at 0x7b80.
        if (slot >= ShadowSlots) return null;

        Vector3 shadow;
        return Utils.TryReadRaw(w + ShadowAt + (nint)slot * ShadowStride, &shadow, 12) &&
            float.IsFinite(shadow.X) && float.IsFinite(shadow.Z)
            ? shadow
            : null;
    }

    internal readonly record struct State(bool Hidden, int Step, uint CoverId, Vector3? CoverAt, uint Target, Target Kind, Vector3? TargetAt);
    struct Ends { public Vector3 A; public float Pad; public Vector3 B; }
}
