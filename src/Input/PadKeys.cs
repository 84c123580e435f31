/*
 * Turns pad input into presses of the mod's hotkeys from a background thread that polls every 10
 * ms. Each poll picks a context (off, outside, panel, battle, battle talk, darts) from the mod's
 * screen state and publishes it, so Take can tell, per pad, which buttons and whether the stick to
 * hide from the game. Trigger states arrive per pad through Triggers and are pooled over the pads
 * the game reads. Newly pressed buttons become keys according to the trigger held, and the stick
 * becomes I/J/K/L, repeating after 400 ms and then every 150 ms.
 */
using p5r.accessibility;
using p5r.accessibility.Components;
using p5r.accessibility.Components.Battle;
using p5r.accessibility.Components.Navigation;
using p5r.accessibility.Native;

namespace p5r.accessibility.Input;

// Pad buttons, triggers and the stick turned into the mod's keys. While a trigger is held, the
// buttons that then belong to the mod are reported as taken (Take), so the game does not act on
// them as well.
static class PadKeys
{
    /// <summary>
    /// XInput button bits as they appear in the pad's button word.
    /// </summary>
    const ushort Up = 0x0001, Down = 0x0002, Left = 0x0004, Right = 0x0008;
    const ushort StartButton = 0x0010, BackButton = 0x0020, L3 = 0x0040, R3 = 0x0080;
    const ushort A = 0x1000, B = 0x2000, X = 0x4000, Y = 0x8000;
    const ushort DPad = Up | Down | Left | Right;
    const ushort Thumbs = L3 | R3;

    /// <summary>
    /// Buttons taken per trigger: the left trigger takes all but A, Start and Back (A joins in map
    /// mode, Start and Back with both triggers); the right trigger leaves L3, Start and Back to the
    /// game.
    /// </summary>
    const ushort LtChords = DPad | Thumbs | B | X | Y;
    const ushort RtChords = DPad | R3 | A | B | X | Y;
    const ushort RtTalkChords = DPad | X;

    const byte TriggerOn = 45, TriggerHold = 20;
    const int StickOn = 19660, StickOff = 11468;            // 0.6 / 0.35 of full
    const int RepeatDelayMs = 400, RepeatEveryMs = 150;

    /// <summary>
    /// Context chosen by the last poll; written by the poll thread and read by Take, hence the
    /// volatile accesses.
    /// </summary>
    static int _context;
    const int VkI = (int)KeyCode.VK_I, VkJ = (int)KeyCode.VK_J;
    const int VkK = (int)KeyCode.VK_K, VkL = (int)KeyCode.VK_L;
    const int VkO = (int)KeyCode.VK_O, VkQuote = (int)KeyCode.VK_OEM_7;

    const int CtxOff = 0, CtxOutside = 1, CtxPanel = 2;
    const int CtxBattle = 3, CtxBattleTalk = 4, CtxDarts = 5;

    /// <summary>
    /// 1 while that pad's trigger counts as down, else 0, indexed by XInput user 0..3.
    /// </summary>
    static readonly int[] _lt = new int[4], _rt = new int[4];

    // Both triggers and Start held outside battle.
    internal static volatile bool MenuChord;

    static Thread _thread;
    /// <summary>
    /// Last pad mask logged, so the debug line appears only when the set of pads changes.
    /// </summary>
    static uint _usersLogged;

    internal static void Start()
    {
        // A second call does nothing, so at most one poll thread is started.
        if (_thread is not null) return;
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.PadKeys" };
        _thread.Start();
    }

    // Whether the right trigger is down on any pad the game reads.
    internal static bool RightTriggerHeld
    {
        get
        {
            uint connected = InputBlock.PadsRead;
            for (int u = 0; u < 4; u++) if ((connected & (1u << u)) != 0 && _rt[u] != 0) return true;
            return false;
        }
    }

    // Trigger state per pad with hysteresis: on at 45, held down to 20.
    internal static void Triggers(uint user, byte lt, byte rt)
    {
        // Example: from released, 44 stays off and 45 turns on; once on, 30 keeps it on and 19
        // turns it off.
        _lt[user] = lt < TriggerOn && (_lt[user] == 0 || lt < TriggerHold) ? 0 : 1;
        _rt[user] = rt < TriggerOn && (_rt[user] == 0 || rt < TriggerHold) ? 0 : 1;
    }

    // The buttons of this pad the game must not see right now, and whether the stick is taken too.
    internal static ushort Take(uint user, out bool stick)
    {
        stick = false;
        // Read once so every branch judges the same context while the poll thread may change it.
        int context = Volatile.Read(ref _context);
        // In battle both thumbs and the stick go to the mod regardless of the triggers.
        if (context == CtxBattle)
        {
            stick = true;
            return (ushort)(L3 | R3);
        }
        if (context == CtxBattleTalk)
        {
            stick = true;
            return (ushort)(L3 | R3 | (_rt[user] != 0 ? RtTalkChords : 0));
        }
        if (context == CtxOff) return 0;
        bool l = _lt[user] != 0, r = _rt[user] != 0;
        // In darts nothing is taken without the left trigger, so the game keeps the stick then.
        if (context == CtxDarts)
        {
            stick = l;
            return l ? (ushort)(LtChords | (r ? StartButton | BackButton : 0)) : (ushort)0;
        }
        if (l)
        {
            stick = true;
            return (ushort)(LtChords | (Hotkeys.MapMode ? A : 0) | (r ? StartButton | BackButton : 0));
        }
        // Without the left trigger the stick is taken only in the panel context, where StickKey
        // turns it into keys.
        stick = context == CtxPanel;
        return r ? RtChords : (ushort)0;
    }

    static void Poll()
    {
        // last is the previous poll's buttons for edge detection; dir is the stick direction 0..3
        // or -1; next is the tick of the next repeat, MaxValue when none; held is the key being
        // repeated.
        ushort last = 0;
        int dir = -1;
        long next = long.MaxValue;
        (int Vk, bool Shift)? held = null;
        bool thumbChord = false;
        while (true)
        {
            Thread.Sleep(10);
            try
            {
                // Without focus or a pad all state resets, so regaining them cannot fire a stale
                // press or repeat.
                if (!Utils.GameHasFocus() || !InputBlock.TryGetPad(
                        out ushort buttons, out int rx, out int ry, out uint users))
                {
                    MenuChord = false;
                    Volatile.Write(ref _context, CtxOff);
                    last = 0; dir = -1; held = null; thumbChord = false;
                    continue;
                }
                if (users != _usersLogged)
                {
                    _usersLogged = users;
                    Utils.LogDebug($"[PadKeys] pads read by the game: users 0x{users:X}");
                }

                bool battle = BattleState.InBattle;
                bool anyL = false, anyR = false;
                for (int u = 0; u < 4; u++) if ((users & (1u << u)) != 0)
                {
                    anyL |= _lt[u] != 0;
                    anyR |= _rt[u] != 0;
                }
                // Battle moments with dialogue, an all-out attack or results on screen, where the
                // right trigger also gives the speech keys.
                bool balloon = battle && (DialogueReader.DialogueOnScreen || BattleHoldUp.AllOutPlaying || BattleResults.Up);
                // Order matters: the mod menu outranks battle, battle outranks darts, and the
                // panel context applies only when no map, map mode or field movement wants the
                // stick and the menu panel is offered.
                int context = ModMenu.IsOpen ? CtxOff
                    : battle ? (balloon ? CtxBattleTalk : CtxBattle)
                    : Darts.Active ? CtxDarts
                    : MapScreen.IsOpen || Hotkeys.MapMode || Field.CouldMove || !MenuPanel.Offered ? CtxOutside : CtxPanel;
                Volatile.Write(ref _context, context);
                bool chord = !battle && anyL && anyR && (buttons & StartButton) != 0;
                MenuChord = chord;
                // Example: last 0x1010 and buttons 0x1001 give pressed 0x0001 (Up) and released
                // 0x0010 (Start).
                ushort pressed = (ushort)(buttons & ~last), released = (ushort)(last & ~buttons);
                last = buttons;
                // Only the direction is tracked while the mod menu is open, so a stick still held
                // when it closes fires no key.
                if (ModMenu.IsOpen) { dir = Direction(rx, ry, dir); held = null; thumbChord = false; continue; }

                if (battle) { Battle(buttons, pressed, released, ref thumbChord); if (balloon && anyR && pressed != 0) Speaking(pressed); }
                else if (pressed != 0) Buttons(pressed, anyL, anyR && context != CtxDarts);

                int now = Direction(rx, ry, dir);
                // A key fires on each direction change; the repeat is armed only if Hotkeys.Press
                // returns true.
                if (now != dir)
                {
                    dir = now;
                    held = now < 0 ? null : StickKey(now, battle, anyL, anyR, context);
                    next = held is not null && Hotkeys.Press(held.Value.Vk, held.Value.Shift, false)
                        ? Environment.TickCount64 + RepeatDelayMs : long.MaxValue;
                }
                else if (held is not null && Environment.TickCount64 >= next)
                {
                    // Repeats keep firing every 150 ms while the direction holds, whatever Press
                    // returns.
                    Hotkeys.Press(held.Value.Vk, held.Value.Shift, false);
                    next = Environment.TickCount64 + RepeatEveryMs;
                }
            }
            catch (Exception ex) { Utils.LogError("[PadKeys] poll failed: " + ex.GetType().Name + ": " + ex.Message); Thread.Sleep(1000); }
        }
    }

    // Outside battle: newly pressed buttons as keys, with the left trigger, the right trigger, or in map mode.
    static void Buttons(ushort pressed, bool l, bool r)
    {
        // Only one group acts per poll: the left trigger wins over the right, and map mode applies
        // with neither.
        if (l)
        {
            if ((pressed & Up) != 0) Key((int)KeyCode.VK_OEM_4);                    // [
            if ((pressed & Down) != 0) Key((int)KeyCode.VK_OEM_6);                  // ]
            if ((pressed & Left) != 0) Key((int)KeyCode.VK_OEM_MINUS);              // -
            if ((pressed & Right) != 0) Key((int)KeyCode.VK_OEM_PLUS);              // +
            if ((pressed & Y) != 0) Key((int)KeyCode.VK_P);
            if ((pressed & X) != 0) Key((int)KeyCode.VK_OEM_5);
            if ((pressed & A) != 0 && Hotkeys.MapMode) Key((int)KeyCode.VK_HOME);
            if ((pressed & B) != 0) Key((int)KeyCode.VK_OEM_2);                     // /
            if ((pressed & L3) != 0) Key((int)KeyCode.VK_BACK);
            if ((pressed & R3) != 0) Key((int)KeyCode.VK_U);
        }
        else if (r)
        {
            // A reads the PhanSite poll when it is on screen outside map mode and otherwise
            // presses comma.
            if ((pressed & A) != 0 && !Hotkeys.MapMode && PhanSitePoll.OnScreen) PhanSitePoll.Read();
            else if ((pressed & A) != 0) Key((int)KeyCode.VK_OEM_COMMA);
            if ((pressed & Y) != 0) Key((int)KeyCode.VK_OEM_PERIOD);
            if ((pressed & R3) != 0) Key((int)KeyCode.VK_G);
            if ((pressed & B) != 0) Key((int)KeyCode.VK_OEM_PERIOD, true);
            // The speech keys join every right-trigger press here, as they do in a battle balloon.
            Speaking(pressed);
        }
        else if (Hotkeys.MapMode)
        {
            if ((pressed & B) != 0) Key((int)KeyCode.VK_ESCAPE);
            if (MapScreen.IsOpen && (pressed & Y) != 0) Key((int)KeyCode.VK_TAB);
        }
    }

    // The right trigger's speech keys: the D-pad and X.
    static void Speaking(ushort pressed)
    {
        if ((pressed & Down) != 0) Key((int)KeyCode.VK_OEM_2, true);         // Shift+/
        if ((pressed & Up) != 0) Key((int)KeyCode.VK_P, false, true);        // Ctrl+P
        if ((pressed & Left) != 0) Key((int)KeyCode.VK_OEM_4, false, true);  // Ctrl+[
        if ((pressed & Right) != 0) Key((int)KeyCode.VK_OEM_6, false, true); // Ctrl+]
        if ((pressed & X) != 0) Speech.Silence();
    }

    // In battle: both thumbs together press F2; a thumb released alone presses O (R3) or ' (L3).
    static void Battle(ushort buttons, ushort pressed, ushort released, ref bool thumbChord)
    {
        // Both thumbs down with one newly pressed fires F2 once and sets thumbChord, so neither
        // thumb's release then presses O or '; the flag clears only once both are up.
        if ((buttons & Thumbs) == Thumbs && (pressed & Thumbs) != 0) { thumbChord = true; Key((int)KeyCode.VK_F2); }
        if (!thumbChord)
        {
            if ((released & R3) != 0) Key(VkO);
            if ((released & L3) != 0) Key(VkQuote);
        }
        if ((buttons & Thumbs) == 0) thumbChord = false;
    }

    // The key for a held stick direction (I, K, J, L for up, down, left, right), or none.
    static (int Vk, bool Shift)? StickKey(int dir, bool battle, bool l, bool r, int ctx)
    {
        // dir codes: 0 up, 1 down, 2 left, 3 right.
        int vk = dir == 0 ? VkI : dir == 1 ? VkK : dir == 2 ? VkJ : VkL;
        if (battle) return (vk, false);
        // In darts without the left trigger only up and down become keys; left and right stay with
        // the game.
        if (ctx == CtxDarts && !l)
            return dir <= 1 ? (vk, false) : null;
        // The left trigger adds Shift; the right trigger alone, or free field movement outside map
        // mode, leaves the stick unmapped.
        if (l) return (vk, true);
        if (r) return null;
        if (!Hotkeys.MapMode && Field.CouldMove) return null;
        return (vk, false);
    }

    // Stick direction with hysteresis: 19660 to enter, 11468 to let go, keeping the last
    // while it is anywhere past the release point.
    static int Direction(int rx, int ry, int held)
    {
        int ax = Math.Abs(rx), ay = Math.Abs(ry);
        // Example: a held right stays right while either axis is at least 11468, even if ry grows
        // past rx; from rest one axis must reach 19660.
        if (held >= 0 && Math.Max(ax, ay) >= StickOff) return held;
        if (Math.Max(ax, ay) < StickOn) return -1;
        // Ties go to the vertical axis, and positive ry is up.
        return ay >= ax ? (ry > 0 ? 0 : 1) : (rx >= 0 ? 3 : 2);
    }

    /// <summary>
    /// Button presses pass through here; the stick path calls Hotkeys.Press directly because it
    /// needs the result.
    /// </summary>
    static void Key(int vk, bool shift = false, bool ctrl = false) => Hotkeys.Press(vk, shift, ctrl);
}
