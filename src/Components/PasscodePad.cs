using System;
using System.Collections.Generic;
using System.Threading;
using static p5r.accessibility.Native.TaskRegistry;

namespace p5r.accessibility.Components;

/// <summary>The PIN pad of the field script passcode task: which key is under the cursor, what
/// has been entered, and when a digit was pressed, refused, or cleared. Polls the task's work
/// because nothing fires on the keys.</summary>
internal class PasscodePad
{
    private const string Task = "field script passcode";

    // The state codes that speak: the pad taking input, and a refusal.
    private const uint Input = 10;
    private const uint Error = 23;
    private readonly Thread _thread; // keeps polling the game's PIN pad state

    internal PasscodePad()
    {
        _thread = new Thread(Poll) { IsBackground = true, Name = "P5RAccess.PasscodePad" };
        _thread.Start();
    }

    /// <summary>The key at a cursor position (-1 before the cursor is shown): 1-9, then Clear,
    /// 0, Enter as the game lays the pad out.</summary>
    internal static string KeyName(int cursor) => cursor switch { >= 0 and <= 8 => (cursor + 1).ToString(), 9 => "Clear", 10 => "0", 11 => "Enter", _ => "" };

    /// <summary>The entry row: "5, 0, 3", where 10 stands for 0. Null while it is empty.</summary>
    internal static string Entered(ReadOnlySpan<sbyte> digits)
    {
        var entered = new List<string>();
        foreach (var digit in digits)
            if (digit is >= 1 and <= 10)
                entered.Add(digit == 10 ? "0" : digit.ToString());
        // Null rather than an empty string lets callers say "Cleared." or leave out "Entered".
        return entered.Count == 0 ? null : string.Join(", ", entered);
    }

    private unsafe void Poll()
    {
        var open = false;
        uint status = 0;
        int cursor = -1;
        long seen = -1;
        var entry = new sbyte[4];
        while (true)
        {
            Thread.Sleep(40);
            try
            {
                var work = WorkOf(FindNode(Task));
                uint flags = 0;
                if (work == nint.Zero || !Utils.TryReadRaw(work, &flags, 4))
                {
                    // Only a missing task resets the pad. A failed read of a live task keeps the
                    // state, so a passing glitch does not bring back "PIN pad".
                    if (work == nint.Zero) (open, status, cursor, seen) = (false, 0, -1, -1);
                    continue; // not at the pad: forget and wait
                }
                ulong packet = 0;
                // One 8-byte read takes key and entry together. The high half is the key under the
                // cursor. The low half holds the four entry digits, one per byte, and doubles as a
                // change counter. Digits 5, 0, 3 are bytes 05 0A 03 00, so that count is
                // 0x00030A05.
                if (!Utils.TryReadRaw(work + 1324, &packet, 8)) continue;
                var key = (int)(packet >> 32);
                var count = (long)packet & 0xFFFF_FFFF;
                for (var digit = 0; digit < 4; digit++) entry[digit] = (sbyte)(packet >> digit * 8);
                // A refusal is spoken once, on the poll where the state turns to Error.
                if (flags == Error && status != Error) Speech.SayAsync("Error.");
                // Only an entry change seen across two Input polls counts as typed. A change that
                // shows up as the pad returns from another state is taken in silently.
                var typed = status == Input;
                status = flags;
                // The unsigned cast also drops negative keys: -1 becomes 4294967295. Outside
                // Input, seen follows the entry, so coming back does not speak a stale change.
                if (flags != Input || (uint)key > 11) { seen = count; continue; }
                if (!open) // entering the pad: the key under the cursor, then what is there
                {
                    (open, cursor, seen) = (true, key, count);
                    Speech.SayAsync($"PIN pad. {KeyName(key)}." + (Entered(entry) is { } all ? $" Entered: {all}." : ""));
                }
                else if (count != seen && typed) // a digit, a refusal, a clear
                {
                    (seen, cursor) = (count, key);
                    Speech.SayAsync(Entered(entry) ?? "Cleared.");
                }
                else if (key != cursor)
                {
                    (seen, cursor) = (count, key);
                    Speech.SayAsync(KeyName(key));
                }
                else seen = count;
            }
            catch (System.Exception ex)
            {
                Utils.LogError($"[PasscodePad] poll failed: {ex.GetType().Name}: {ex.Message}");
                Thread.Sleep(1000);
            }
        }
    }
}
