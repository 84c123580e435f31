using System.Runtime.InteropServices;

namespace p5r.accessibility.Input;

/// <summary>
///   Reads the sticks of the first connected XInput pad. When none is connected, the four slots
///   are searched again at most once a second.
/// </summary>
static class PadState
{
    /// <summary>
    /// The layout must match XInput's XINPUT_STATE: the packet number, then buttons, triggers and
    /// the four stick axes, in that order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XInputState
    {
        public uint Packet;
        public ushort Buttons;
        public byte LeftTrigger, RightTrigger;
        public short LeftX, LeftY, RightX, RightY;
    }

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static extern uint XInputGetStateRaw(uint user, out XInputState state);

    // Marks the read as the mod's own while it runs (InputBlock).
    private static uint XInputGetState(uint user, out XInputState state)
    {
        // The finally clears the flag even if the call throws.
        InputBlock.ModRead = true;
        try { return XInputGetStateRaw(user, out state); }
        finally { InputBlock.ModRead = false; }
    }

    private static int _pad = -1;
    private static long _searchAt;
    private static readonly object _lock = new();

    /// <summary>The four axes read now, -1.0..1.0; false when no pad is plugged in or it cannot be read.</summary>
    internal static bool TryGet(out float lx, out float ly, out float rx, out float ry)
    {
        lx = ly = rx = ry = 0f;
        lock (_lock)
        {
            long now = Environment.TickCount64;
            if (_pad < 0)
            {
                // While no pad is found, the four-slot search runs at most once a second.
                if (now < _searchAt) return false;
                _searchAt = now + 1000;
                for (uint i = 0; i < 4 && _pad < 0; i++)
                    if (XInputGetState(i, out var probe) == 0) _pad = (int)i;
                if (_pad < 0) return false;
            }
            // A failed read forgets the pad, so a later call searches the slots again.
            if (XInputGetState((uint)_pad, out var state) != 0) { _pad = -1; return false; }
            float ox = state.LeftX / 32767f, oy = state.LeftY / 32767f;
            (lx, ly) = (ox, oy);
            (rx, ry) = (state.RightX / 32767f, state.RightY / 32767f);
            return true;
        }
    }
}
