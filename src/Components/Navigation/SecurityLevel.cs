/*
 * A background thread polls every 50 ms and notes the moment the third eye becomes held in a
 * Metaverse field, with Joker free to move and no battle on. It then waits up to 1500 ms for the
 * gauge to read as visible and speaks the security percentage once. A `_pressedAt` of 0 means no
 * press is pending.
 */
namespace p5r.accessibility.Components.Navigation
{
    // The security meter. When the third eye is pressed in the Metaverse,
    // outside battle, the level is said once the game's gauge shows.
    internal sealed class SecurityLevel
    {
        // How long after the press the gauge may take to show.
        private const long ShowWindowMs = 1500;
        private static readonly nint GaugeOwner = (nint)0x14286C1D0;

        private bool _held;
        private long _pressedAt;

        internal SecurityLevel()
        {
            // Each instance starts its own polling thread, marked background so it does not keep
            // the process alive.
            new Thread(Run) { IsBackground = true, Name = "P5RAccess.SecurityLevel" }.Start();
        }

        private void Run()
        {
            while (true)
            {
                Thread.Sleep(50);
                // A failing tick is logged and polling pauses a second, but the loop never stops.
                try { Tick(); }
                catch (Exception ex) { Utils.LogError($"[Security] {ex.GetType().Name}: {ex.Message}"); Thread.Sleep(1000); }
            }
        }

        private void Tick()
        {
            var held = Native.Field.ThirdEyeHeld()
                && Native.Field.TryGetCurrent(out var field, out _, out _)
                && Native.Field.IsMetaverse(field)
                && Native.Field.JokerCanMove()
                && !Native.BattleState.InBattle;
            // Only the change from released to held records a time, so keeping it held never
            // restarts the wait.
            if (held && !_held) _pressedAt = Environment.TickCount64;
            _held = held;

            if (_pressedAt == 0) return;
            // A press at 10000 ms that is still waiting at 11550 ms is 1550 ms old, over 1500, so
            // it is dropped.
            if (!held || Environment.TickCount64 - _pressedAt > ShowWindowMs)
            {
                _pressedAt = 0;
                return;
            }
            if (!GaugeVisible()) return;
            // Cleared before the level is read, so each press speaks at most once, and not at all
            // when the level is null.
            _pressedAt = 0;
            if (Native.GameCounters.SecurityLevel() is { } v)
            {
                Speech.SayAsync($"Security level {v} percent.", true);
                Utils.LogDebug($"[Security] {v} percent");
            }
        }

        private static unsafe bool GaugeVisible()
        {
            nint owner = 0, widget = 0;
            byte flags = 0;
            float alpha = 0;
            // Each pointer must be at least 65536 before it is followed; the gauge counts as shown
            // if flag bit 0 is set or its alpha is above zero.
            return Utils.TryReadRaw(GaugeOwner, &owner, 8) && owner >= 65536
                && Utils.TryReadRaw(owner + 72, &widget, 8) && widget >= 65536
                && Utils.TryReadRaw(widget + 8, &flags, 1)
                && Utils.TryReadRaw(widget + 68, &alpha, 4)
                && ((flags & 1) != 0 || alpha > 0);
        }
    }
}
