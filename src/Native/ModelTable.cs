namespace p5r.accessibility.Native;

/// <summary>
/// The world's placed-model table: a bucket array in the game's image, each bucket heading a singly
/// linked list of model headers (the next header at +712). A header's first word carries the model
/// id (bits 36 up), the major table (bits 20..32), the minor (the low 16 bits) and the transform
/// binding (bits 58 up); the bound node holds the position at +160. A header that cannot be read
/// whole, or whose position is not finite, is skipped.
/// </summary>
internal static class ModelTable
{
    internal readonly record struct Placed(
        int ResId, int Major, int Minor, int Handle, int Anim, float X, float Y, float Z, uint Flags = 0);

    internal const ulong IdMask = (1UL << 14) - 1; // 0x3FFF — the 14-bit model id at bits 36–49

    private const int Buckets = 43010240; // the bucket array's offset from the image base
    private const int OffNext = 712;
    private const int OffHandle = 8; // u32
    private const int OffFlags = 16; // u32
    private const int OffAnim = 168; // u32
    private const int OffNodePosition = 160;
    private const int MaxChain = 400; // a chain is not walked past this many headers

    /// <summary>
    /// One bucket's placed models whose major table is <paramref name="major"/> (any when negative),
    /// cleared and filled. False when the bucket or a header on its chain could not be read.
    /// </summary>
    internal static unsafe bool TryFind(int bucket, int major, List<Placed> into)
    {
        into.Clear();
        nint head = 0;
        // Buckets are 8-byte pointers, so bucket 3 is read at Buckets + 24 from the image base.
        if (!Utils.TryReadRaw(Utils.BaseAddress + Buckets + bucket * 8, &head, 8)) return false;
        float* pos = stackalloc float[3];
        nint next = 0;
        // MaxChain ends a looping or overlong chain after 400 headers; the walk still returns true
        // with what it gathered.
        for (int n = 0; head != 0 && n < MaxChain; head = next, n++)
        {
            ulong word = 0;
            next = 0;
            nint node = 0;
            int handle = 0, anim = -1;
            uint flags = 0;
            // An unreadable header or link abandons the whole bucket with false, though the list
            // keeps the models already added.
            if (!Utils.TryReadRaw(head, &word, 8) || !Utils.TryReadRaw(head + OffNext, &next, 8)) return false;
            // The binding is the top 6 bits, 0..63; a slot of 0 means no transform, and such a
            // header is skipped.
            int transSlot = Field.TransformSlot((int)(word >> 58)); // the chain's binding, bits 58..64
            // The major table is 12 bits, 0..4095, so a major above that never matches.
            int nm = (int)((word >> 20) & 0xFFF);
            if (major < 0 || nm == major)
            {
                if (transSlot != 0
                    && Utils.TryReadRaw(head + OffHandle, &handle, 4)
                    && Utils.TryReadRaw(head + OffAnim, &anim, 4)
                    && Utils.TryReadRaw(head + OffFlags, &flags, 4)
                    && Utils.TryReadRaw(head + transSlot, &node, 8) && node != 0
                    && Utils.TryReadRaw(node + OffNodePosition, pos, 12)
                    && float.IsFinite(*pos) && float.IsFinite(pos[1]) && float.IsFinite(pos[2]))
                    into.Add(new Placed(
                        (int)((word >> 36) & IdMask), nm, (int)(word & 0xFFFF), handle, anim,
                        *pos, pos[1], pos[2], flags));
            }
        }
        return true;
    }
}
