namespace p5r.accessibility.Input;

/// <summary>
///   Answers the game's pad poll for user 0 when no pad is connected there: the state is
///   cleared and reported as connected, and every slot's packet number increments whenever its
///   state changes.
/// </summary>
static class VirtualPad
{
    const uint Disconnected = 0x48F;                    // ERROR_DEVICE_NOT_CONNECTED
    static readonly ulong[] _lastLow = new ulong[4];
    static readonly uint[] _lastHigh = new uint[4];
    /// <summary>
    /// Per-slot packet numbers, each starting at 1000.
    /// </summary>
    static readonly uint[] _number = { 1000, 1000, 1000, 1000 };

    /// <summary>
    ///   Whether the answer goes to the game: user 0 reported not connected while the bridge is
    ///   not serving it.
    /// </summary>
    internal static bool ShouldAnswer(uint user, uint originalResult, bool bridgeServing) =>
        user == 0 && originalResult == Disconnected && !bridgeServing;

    /// <summary>The out block is only dereferenced after <see cref="ShouldAnswer"/>'s gate.</summary>
    internal static bool TryAnswer(uint user, uint result, nint state, bool bridgeServing)
    {
        // A null state block is never touched.
        if (state == 0 || !ShouldAnswer(user, result, bridgeServing)) return false;
        Fill(state);
        return true;
    }

    /// <summary>
    /// Clears the 12 bytes after the 4-byte packet number: buttons, triggers and both sticks. The
    /// packet number is left for Stamp.
    /// </summary>
    internal static unsafe void Fill(nint state) => new Span<byte>((void*)(state + 4), 12).Clear();

    internal static unsafe void Stamp(uint user, nint state)
    {
        if (user >= 4) return;
        // Reads the same 12 state bytes as an 8-byte and a 4-byte piece.
        ulong low = *(ulong*)(state + 4);
        ulong high = *(uint*)(state + 12);
        // The number moves only when the state changes, so an unchanged packet number means an
        // unchanged state.
        if (low != _lastLow[user] || high != _lastHigh[user]) { _lastLow[user] = low; _lastHigh[user] = (uint)high; _number[user]++; }
        *(uint*)state = _number[user];
    }
}
