namespace p5r.accessibility.Input;

/// <summary>
/// The pure decisions about movement input: whether one of the move keys was newly pressed,
/// whether the left stick has newly left its rest zone, and whether a key gives control back.
/// </summary>
internal static class PlayerMove
{
    internal const int LeftDeadZone = 7849;   // the left stick's dead zone
    internal const int RestZone = 5200;       // the stick counts as at rest below this on both axes

    private const int DikLeftShift = 42, DikRightShift = 54;
    internal static bool KeyMove(ReadOnlySpan<ulong> nowDown, ReadOnlySpan<ulong> beforeDown,
        int[] moveDiks)
    {
        foreach (int d in moveDiks)
        {
            // The 256-byte key state is packed eight bytes to a ulong, and the top bit of a byte
            // means down. Example: code 17 is word 2 with bit 128 << 8.
            ulong bit = 128ul << (d & 7) * 8;
            // Codes outside 0..255 are skipped before indexing.
            if ((uint)d < 256 && (nowDown[d >> 3] & bit) != 0 && (beforeDown[d >> 3] & bit) == 0) return true;
        }
        return false;
    }
    internal static bool StickMove(int lx, int ly, ref bool armed)
    {
        // The stick rearms only when both axes are back at rest. Between 5200 and 7849 neither
        // arming nor a move happens, so one push reports one move.
        if (Math.Abs(lx) < RestZone && Math.Abs(ly) < RestZone) { armed = true; return false; }
        if (!Past(lx, ly)) return false;
        bool last = armed;
        armed = false;
        return last;
    }
    internal static bool Past(int lx, int ly) =>
        Math.Abs(lx) > LeftDeadZone || Math.Abs(ly) > LeftDeadZone;
    internal static bool GivenBack(int dik, int[] moveDiks) =>
        dik is DikLeftShift or DikRightShift || Array.IndexOf(moveDiks, dik) >= 0;
}
