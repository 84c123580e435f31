using System;
namespace p5r.accessibility.Native;

internal static class GameTimer
{
    /// Seconds left on the expiry timer, rounded up to the whole second.
    internal static unsafe int? SecondsLeft()
    {
        var node = TaskRegistry.FindNode("timer(FLD)");
        var work = TaskRegistry.WorkOf(node);
        if (work == 0) return null;
        uint flags = 0; float seconds = -1;
        // Bit 2 of the flags is set only while the timer counts down.
        if (!Utils.TryReadRaw(work + 4, &flags, 4) || (flags & 2) == 0) return null;   // not counting down
        // Only values under 100 hours count. For example, 12.2 seconds reads as 13.
        return Utils.TryReadRaw(work + 8, &seconds, 4) && seconds >= 0 && seconds < 360000
            ? (int)MathF.Ceiling(seconds) : null;
    }

    // Whole minutes read as minutes alone. Anything else reads as its minutes and its seconds.
    internal static string Words(int seconds) => seconds / 60 is var m && seconds % 60 is var s
        ? m == 0 ? Units(s, "second") : s == 0 ? Units(m, "minute") : Units(m, "minute") + " " + Units(s, "second") : "";
    internal static string Units(int n, string unit) => $"{n} {unit}{(n == 1 ? "" : "s")}";
}
