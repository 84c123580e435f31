using System.Runtime.InteropServices;
using p5r.accessibility.Native;

namespace p5r.accessibility.Input;

/// <summary>Global key polling for application-style bindings, which P5R doesn't use itself.</summary>
/// <remarks>Polls every 10 ms on a background thread, and only sees keys while the game has focus.</remarks>
internal static class Hotkeys
{
    internal const int VkP = 0x50, VkG = 0x47, VkHome = 0x24, VkEscape = 0x1B;

    /// <summary>Whether Shift is held right now.</summary>
    internal static bool ShiftHeld => (GetAsyncKeyState(VkShift) & 0x8000) != 0;
    internal const int VkPageUp = 0x21, VkPageDown = 0x22, VkEnd = 0x23, VkF8 = 0x77, VkF9 = 0x78;
    internal const int VkF2 = 0x71, VkTab = 0x09, VkBackspace = 0x08;
    internal const int VkLeftBracket = 0xDB, VkRightBracket = 0xDD;
    internal const int VkMinus = 0xBD, VkEquals = 0xBB, VkBackslash = 0xDC;
    internal const int VkComma = 0xBC, VkPeriod = 0xBE, VkSlash = 0xBF;
    private const int VkShift = 0x10, VkControl = 0x11;
    internal const int VkI = 0x49, VkJ = 0x4A, VkK = 0x4B, VkL = 0x4C, VkU = 0x55;

    private const int RepeatDelayMs = 400, RepeatEveryMs = 150;

    private static Thread? _thread;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// A null shift or ctrl matches either state of that modifier.
    /// </summary>
    private sealed class Binding(string name, int vk, bool? shift, bool? ctrl, Action onPress, bool battle, KeyMode mode, bool repeat, bool overlay)
    {
        public readonly string Name = name;
        public readonly int Vk = vk;
        public readonly Action OnPress = onPress;
        public readonly bool? Shift = shift;
        public readonly bool? Ctrl = ctrl;
        public readonly bool Battle = battle;
        public readonly KeyMode Mode = mode;
        /// <summary>Fire again while held.</summary>
        public readonly bool Repeat = repeat;
        /// <summary>Fires in every mode, in battle and out, but only when no other binding takes the same press.</summary>
        public readonly bool Overlay = overlay;
        /// <summary>
        /// The key state from the last poll. A press fires only on the edge from up to down.
        /// </summary>
        public bool WasDown;
        /// <summary>Tick count at which the next repeat fires.</summary>
        public long NextRepeat;
    }

    /// <summary>Registered from the main thread and dispatched from the poll thread, so every use locks it.</summary>
    private static readonly List<Binding> _bindings = [];

    /// <summary>One sample per key per poll, shared by every binding on that key: 0 until read, 1 down, -1 up.</summary>
    private static readonly sbyte[] _keyState = new sbyte[256];

    /// <param name="repeat">Fire again while held, 400 ms after the press then every 150 ms - for steering with the cursor bindings.</param>
    /// <param name="overlay">Lies under every mode: fires in battle and out, on the map and off it, whenever no
    /// ordinary binding takes the same press.</param>
    internal static void Register(string name, int vk, Action onPress,
        bool? shift = null, bool battle = false, KeyMode mode = KeyMode.Field, bool repeat = false, bool? ctrl = null,
        bool overlay = false)
    {
        // The poll thread starts with the first registration and is never started again.
        lock (_bindings) _bindings.Add(new Binding(name, vk, shift, ctrl, onPress, battle, mode, repeat, overlay));
        if (_thread != null) return;
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.Hotkeys" };
        _thread.Start();
    }

    /// <summary>Set to hold every binding back.</summary>
    internal static volatile bool Suspended;
    /// <summary>Set while the map's bindings are live: Field bindings stand down and Map ones fire.</summary>
    internal static volatile bool MapMode;


    /// <summary>Fires the bindings for a key press that arrived outside the poll, with the battle state read at the call.</summary>
    /// <returns>True if a matching binding repeats.</returns>
    internal static bool Press(int vk, bool shift, bool ctrl)
    {
        if (Suspended)
            return false;

        // The battle state is read once for all matching bindings.
        var inBattle = BattleState.InBattle;
        var repeats = false;
        List<Action> actions = new(2), overlays = new(1);
        lock (_bindings)
            foreach (var b in _bindings)
            {
                // Both passes either mode check. Battle must match exactly, so a binding fires
                // only in battle or only outside it.
                if (b.Vk != vk || (b.Shift != null && b.Shift != shift) || (b.Ctrl != null && b.Ctrl != ctrl)
                    || (!b.Overlay && ((b.Mode == KeyMode.Field && MapMode) || (b.Mode == KeyMode.Map && !MapMode) || b.Battle != inBattle)))
                    continue;
                (b.Overlay ? overlays : actions).Add(b.OnPress);
                repeats |= b.Repeat;
            }
        // Overlay bindings take the press only when nothing else did.
        if (actions.Count == 0) actions = overlays;

        // Handlers run after the lock is released, so a slow one doesn't hold up the poll thread.
        foreach (var a in actions) a();
        return repeats;
    }

    private static bool KeyDown(int vk)
    {
        // A key code past 255 has no cache slot and is read again each time.
        if ((uint)vk >= _keyState.Length) return (GetAsyncKeyState(vk) & 0x8000) != 0;
        // The first binding on a key reads it, and later bindings on that key reuse the sample.
        if (_keyState[vk] == 0) _keyState[vk] = (GetAsyncKeyState(vk) & 0x8000) != 0 ? (sbyte)1 : (sbyte)-1;
        return _keyState[vk] == 1;
    }

    private static void Poll()
    {
        while (true)
        {
            Thread.Sleep(10);
            try
            {
                var gameHasFocus = Utils.GameHasFocus();
                var shiftDown = (GetAsyncKeyState(VkShift) & 0x8000) != 0;
                var ctrlDown = (GetAsyncKeyState(VkControl) & 0x8000) != 0;

                // Samples last one pass, so each poll reads keys afresh.
                Array.Clear(_keyState);
                List<Binding>? overlays = null;
                HashSet<int>? taken = null;
                lock (_bindings)
                {
                    foreach (var b in _bindings)
                    {
                        // Without focus every key counts as up. A key still held when focus
                        // returns fires as a new press.
                        var keyDown = gameHasFocus && KeyDown(b.Vk);
                        var shiftMismatch = b.Shift != null && shiftDown != b.Shift.Value;
                        var ctrlMismatch = b.Ctrl != null && ctrlDown != b.Ctrl.Value;
                        // The first fire of a hold needs the modifiers to match at the moment of
                        // the press.
                        var fire = keyDown && !shiftMismatch && !ctrlMismatch && !b.WasDown;

                        var mismatch = shiftMismatch || ctrlMismatch;
                        var now = Environment.TickCount64;
                        if (fire)
                            b.NextRepeat = now + RepeatDelayMs;
                        else if (keyDown && !b.WasDown)
                            b.NextRepeat = long.MaxValue; // pressed with the wrong modifiers: no repeats for this hold
                        else if (keyDown && !mismatch && b.Repeat && now >= b.NextRepeat)
                        {
                            fire = true;
                            b.NextRepeat = now + RepeatEveryMs;
                        }
                        b.WasDown = keyDown;

                        // Suspension, map mode and battle are checked when the binding fires, not
                        // when it was registered. Overlays wait for the end of the pass.
                        if (fire && b.Overlay && !Suspended)
                            (overlays ??= []).Add(b);
                        else if (fire && !(Suspended || (b.Mode == KeyMode.Map && !MapMode) || (b.Mode == KeyMode.Field && MapMode) || BattleState.InBattle != b.Battle))
                        {
                            (taken ??= []).Add(b.Vk);
                            b.OnPress();
                        }
                        else if (fire)
                            b.NextRepeat = long.MaxValue; // a held key stays quiet until it's pressed again
                    }
                    // An overlay fires only on a key that no ordinary binding took in this pass.
                    if (overlays != null)
                        foreach (var b in overlays)
                            if (taken?.Contains(b.Vk) != true) b.OnPress();
                }
            }
            catch (Exception ex)
            {
                Utils.LogError($"[Hotkeys] poll failed: {ex.GetType().Name}: {ex.Message}");
                // After a failure this backs off for a second, so a fault that keeps recurring
                // isn't logged every 10 ms.
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>Where a binding fires: Field off the map, Map on it, Both in either.</summary>
    internal enum KeyMode { Field, Map, Both }
}
